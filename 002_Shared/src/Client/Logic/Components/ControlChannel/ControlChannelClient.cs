using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using StreamJsonRpc;
using Shared.Communication;
using Shared.Debug;
using Shared.Extensions;
using Shared.Communication.Rpc;
using System.Threading;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Wraps one JsonRpc connection; tokens go out through login and update-tokens, and gateway
    /// error codes come back as typed exceptions.
    /// </summary>
    public class ControlChannelClient : IControlChannelClient, IControlChannelEvents, IDisposable
    {
        private readonly JsonRpc _rpc;
        private readonly int _clientVersion;
        private readonly string _debugName;

        private string _claimsTokenId;
        private string _entitlementTokenId;

        public ControlChannelClient(JsonRpc rpc, int clientVersion, string debugName)
        {
            // The channel is treated as connected from construction, before any request succeeds.
            Connection = Connection.Connected;

            _clientVersion = clientVersion;
            _debugName = debugName;
            _rpc = rpc;
            _rpc.Disconnected += HandleDisconnect;
        }

        public void Dispose()
        {
            // Unsubscribe first so disposing the rpc does not raise the handler a second time; the
            // explicit call after it then fires the closed event exactly once.
            _rpc.Disconnected -= HandleDisconnect;
            _rpc.Dispose();
            HandleDisconnect(null, null);
        }

        public Connection Connection { get; private set; }

        /// <inheritdoc />
        public event ControlChannelClosedDelegate OnControlChannelClosed;

        public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Info(_debugName.CreateCallerLog("Begin login request with '" + claimsToken.Info.TokenId + "'."));

            // The token ids are kept so that any later error can name the token that needs
            // replacing.
            _claimsTokenId = claimsToken.Info.TokenId;
            _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
            var handler = new ControlChannelRequestHandler(_debugName);

            var contract = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken),
                EntitlementToken = entitlementToken.Raw
            };

            // Not awaited; the result reaches the caller through the handler returned below.
            var task = RequestWithTaskAsync<bool>("login", contract);
            // The continuation runs on the default scheduler whatever the task outcome, and faults
            // turn into an error result instead of an exception.
            task.ContinueWith(resultTask => ContinueTaskResult(task, handler.CreateRequest(), "Login"),
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

            return handler;
        }

        public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Debug(_debugName.CreateCallerLog("Begin update-tokens request."));

            // Either token may be null on update, and the previous id is kept for any token that
            // isn't sent.
            if (claimsToken != null)
            {
                _claimsTokenId = claimsToken.Info.TokenId;
            }

            if (entitlementToken != null)
            {
                _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
            }

            var handler = new ControlChannelRequestHandler(_debugName);

            var contract = new AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken = untrustedClaimsToken == null ? null : TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken),
                EntitlementToken = entitlementToken?.Raw
            };

            var task = RequestWithTaskAsync<bool>("update-tokens", contract);
            task.ContinueWith(resultTask => ContinueTaskResult(task, handler.CreateRequest(), "UpdateTokens"),
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

            return handler;
        }

        private void ContinueTaskResult<T>(Task<T> task, Action<AsyncRequestResult<T>, string> callback, string requesterName)
        {
            if (task.IsFaulted)
            {
                // Unwraps the AggregateException; an error type that isn't recognized yields a
                // null error object.
                var exception = task.Exception.InnerException ?? task.Exception;
                callback(new AsyncRequestResult<T>(default, ConvertFromErrorCode(exception)), requesterName);
            }
            else if (task.IsCanceled)
            {
                // A cancellation, such as the timeout firing, is reported as an IOException.
                callback(new AsyncRequestResult<T>(default, new IOException()), requesterName);
            }
            else
            {
                callback(new AsyncRequestResult<T>(task.Result, null), requesterName);
            }
        }

        private Task<T> RequestWithTaskAsync<T>(string method, AuthTokenContract contract)
        {
            // Stamped on every request so the gateway can check version compatibility.
            contract.Version = _clientVersion;

            try
            {
                // The source is disposed only once the request has completed, so the timeout stays
                // active while the request is pending.
                var timeoutTokenSource = CommunicationHelper.GetTimeoutTokenSource();
                var requestTask = _rpc.InvokeWithParameterObjectAsync<T>(method, contract, timeoutTokenSource.Token);
                requestTask.ContinueWith(_ => timeoutTokenSource.Dispose(), TaskScheduler.Default);
                return requestTask;
            }
            catch (RpcException e)
            {
                // Only exceptions thrown synchronously land here; failures of the running request
                // go through ContinueTaskResult.
                throw ConvertFromErrorCode(e);
            }
            catch (Exception e) when (e is IOException || e is TaskCanceledException || e is AggregateException)
            {
                throw new IOException(e.Message);
            }
        }

        private Exception ConvertFromErrorCode(Exception e)
        {
            if (e is RpcException rpcException)
            {
                // The wire code maps to enum positions by ordinal, so reordering the enum changes
                // the mapping.
                return ConvertFromErrorCode((ControlChannelErrorCodes)rpcException.RpcError.Code, rpcException);
            }
            else if (e is RemoteInvocationException remoteInvocationException)
            {
                return ConvertFromErrorCode((ControlChannelErrorCodes)remoteInvocationException.ErrorCode, remoteInvocationException);
            }
            else if (e is ConnectionLostException)
            {
                // A lost connection is reported as plain I/O so callers can treat it like a
                // timeout.
                return new IOException();
            }

            // Other exception types give null, which means no error object is produced.
            return null;
        }

        private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
        {
            switch (code)
            {
                case ControlChannelErrorCodes.NoSession:
                    return new SessionNotFoundException();

                case ControlChannelErrorCodes.ClaimsTokenInvalid:
                    // An invalid claims token only needs refreshing, while an expired or revoked
                    // one needs a new token.
                    return new ClaimsTokenNeedsRefreshException(code.ToString(), e, _claimsTokenId);

                case ControlChannelErrorCodes.ClaimsTokenExpired:
                case ControlChannelErrorCodes.ClaimsTokenRevoked:
                    return new NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);

                case ControlChannelErrorCodes.EntitlementTokenInvalid:
                case ControlChannelErrorCodes.EntitlementTokenExpired:
                case ControlChannelErrorCodes.EntitlementTokenRevoked:
                    return new NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);

                case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                    Log.Warn(_debugName.CreateCallerLog("Gateway did not accept the device claims."));
                    return new UntrustedClaimsTokenInvalidException(code.ToString(), e);

                case ControlChannelErrorCodes.ServerError:
                    return new OperationFailedException(_debugName.CreateCallerLog("Internal Server Error on gateway. " + e.Message + "."), e);

                default:
                    // Codes not handled above, including InvalidMessage and out-of-range values,
                    // end up here.
                    return new OperationFailedException(_debugName.CreateCallerLog("Something is not right. " + e.Message + "."), e);
            }
        }

        private void HandleDisconnect(object sender, JsonRpcDisconnectedEventArgs args)
        {
            Log.Debug(_debugName.CreateCallerLog("Control channel is disconnected."));
            // args is null when called from Dispose, so only real disconnects get logged.
            if (args != null)
            {
                string disconnectMessage = $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";
                // Stream errors are logged at debug level, and any other reason is raised to a
                // warning.
                if (args.Reason == DisconnectedReason.StreamError)
                {
                    Log.Debug(disconnectMessage);
                }
                else
                {
                    Log.Warn(disconnectMessage);
                }
            }
            Connection = Connection.Disconnected;
            NotifyOnControlChannelClosed(DisconnectReason.General);
        }

        private void NotifyOnControlChannelClosed(DisconnectReason reason)
        {
            OnControlChannelClosed?.Invoke(reason);
        }

        /// <summary>
        /// Member order is the wire contract, with NoSession as 0, ServerError as 1 and so on, so
        /// members must only ever be appended.
        /// </summary>
        private enum ControlChannelErrorCodes
        {
            NoSession,
            ServerError,
            InvalidMessage,
            ClaimsTokenInvalid,
            EntitlementTokenInvalid,
            ClaimsTokenExpired,
            EntitlementTokenExpired,
            EntitlementTokenRevoked,
            ClaimsTokenRevoked,
            UntrustedClaimsTokenInvalid
        }
    }
}
