using System;
using System.IO;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Base.Exceptions;
using Time = Shared.Base.Types.Time;

namespace Shared.Client.Logic.Components.Gateway
{
  /// <summary>
  /// Drives one gateway's control connection from a polled Process loop: connects, logs in, then
  /// resends tokens whenever new ones arrive, with backoff between failed rounds.
  /// </summary>
  public class GatewayLogic : IGatewayLogic
  {
    /// <summary>
    /// Extra delay added to the reconnect backoff when the server reports an incompatible API
    /// version, so the client does not retry at full rate against a server it cannot talk to.
    /// </summary>
    private const int TimeoutOnApiIncompatible = 30;

    public bool IsConnected { get; private set; }

    /// <summary>
    /// True until a connection is up and no login or token update is pending; starts true because
    /// _tokenAction begins as Login.
    /// </summary>
    public bool NeedsUpdate => !IsConnected || _tokenAction != TokenActions.Nothing;

    public string GatewayName { get; }

    private IControlChannelClient? _controlChannelClient;
    private IControlChannelRequestHandler? _loginRequestHandler;
    private IControlChannelRequestHandler? _updateTokensRequestHandler;

    private bool _waitingClaimsTokenUpdate;
    private bool _hasIncomingTokenDuringRequest;

    /// <summary>
    /// Starts at Login so the first successful connection always logs in before any update is sent.
    /// </summary>
    private TokenActions _tokenAction = TokenActions.Login;

    private readonly ITokenProvider _tokenProvider;
    private readonly IUntrustedClaimsTokenConsumer _untrustedTokenConsumer;
    private readonly IControlChannelFactory _controlChannelFactory;

    private readonly Timeout _controlChannelReconnectTimeout;

    private readonly object _controlChannelDisposeLock = new object();

    private readonly string _siteId;
    private readonly string _debugName;

    public GatewayLogic(
      string siteId,
      string gatewayName,
      string debugName,
      IControlChannelFactory controlChannelFactory,
      ITokenProvider tokenProvider,
      IUntrustedClaimsTokenConsumer untrustedTokenConsumer,
      Timeout increasingTimeout)
    {
      _siteId = siteId;
      GatewayName = gatewayName;
      _debugName = debugName;
      _tokenProvider = tokenProvider;
      _controlChannelFactory = controlChannelFactory;

      _controlChannelReconnectTimeout = increasingTimeout;

      _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
      _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
      _untrustedTokenConsumer = untrustedTokenConsumer;
      _untrustedTokenConsumer.OnUntrustedClaimsTokenUpdated += HandleUntrustedClaimsTokenUpdated;
    }

    public void AddTimeoutBuffer(int timeout)
    {
      _controlChannelReconnectTimeout.AddTimeoutBuffer(timeout);
    }

    public void ChangeTimeoutBehavior(Timeout.Behavior behavior)
    {
      _controlChannelReconnectTimeout.TimeoutBehavior = behavior;
    }

    /// <summary>
    /// Only marks a login as due; the next Process call that passes the backoff sends it over the
    /// existing channel.
    /// </summary>
    public void ForceReconnect()
    {
      _tokenAction = TokenActions.Login;
    }

    /// <summary>
    /// Drops any pending update handler so the next update request carries the newest tokens. A
    /// pending Login is kept, because login already sends every current token and must not be
    /// downgraded to an update.
    /// </summary>
    private void NewTokenArrived()
    {
      // Tells a request already in flight that its tokens are stale, so ProcessApis follows it
      // with another update.
      _hasIncomingTokenDuringRequest = true;
      _updateTokensRequestHandler = null;
      if (_tokenAction != TokenActions.Login)
      {
        _tokenAction = TokenActions.Update;
      }
    }

    private void HandleClaimsTokenUpdated(AuthenticationData? authenticationData)
    {
      if (authenticationData is null)
      {
        return;
      }

      Log.Debug(this.CreateCallerLog(_debugName, $"New claims token [{authenticationData.ClaimsToken.Info.TokenId}] supplied. Will send it."));
      NewTokenArrived();
      // A fresh claims token ends the wait started by a refresh or rejection in Process, allowing
      // login again.
      _waitingClaimsTokenUpdate = false;
    }

    private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
    {
      // Expired entitlement tokens are not announced; ProcessInternal fails the round anyway while
      // they stay expired.
      if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
      {
        return;
      }

      Log.Debug(this.CreateCallerLog(_debugName, $"New entitlement token supplied. Will send it."));
      NewTokenArrived();
    }

    private void HandleUntrustedClaimsTokenUpdated(UntrustedClaimsToken? untrustedClaimsToken)
    {
      if (untrustedClaimsToken == null)
      {
        return;
      }

      Log.Debug(this.CreateCallerLog(_debugName, $"New device claims supplied. Will send it."));
      NewTokenArrived();
    }

    public void Dispose()
    {
      CleanUp();
    }

    /// <summary>
    /// Unsubscribes from token events and leaves no action pending, so Process does nothing further
    /// after Dispose.
    /// </summary>
    private void CleanUp()
    {
      DisposeControlChannel();
      _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
      _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
      _untrustedTokenConsumer.OnUntrustedClaimsTokenUpdated -= HandleUntrustedClaimsTokenUpdated;
      _waitingClaimsTokenUpdate = false;
      _tokenAction = TokenActions.Nothing;
    }

    /// <summary>
    /// Locked because disposal can come from Dispose as well as from the processing loop. Handlers
    /// are cleared even with no client, since they belong to the channel they were created on.
    /// </summary>
    private void DisposeControlChannel()
    {
      lock (_controlChannelDisposeLock)
      {
        _loginRequestHandler = null;
        _updateTokensRequestHandler = null;

        if (_controlChannelClient is null)
        {
          return;
        }

        Log.Debug(this.CreateCallerLog(_debugName, "Disposing control channel client"));

        _controlChannelFactory.CleanUp();
        _controlChannelClient.Dispose();
        _controlChannelClient = null;
      }
    }

    /// <summary>
    /// Runs at most once per backoff interval. A Failed result or any handled exception leaves the
    /// backoff growing and marks the gateway disconnected; any other result resets it.
    /// </summary>
    public void Process(Time currentTime)
    {
      if (!_controlChannelReconnectTimeout.HasTimedOut(currentTime))
      {
        return;
      }

      try
      {
        // Arms the next interval before the work, so an exception still delays the following
        // attempt.
        _controlChannelReconnectTimeout.ActivateTimeout(currentTime);

        ProcessResult result = ProcessInternal();
        if (result != ProcessResult.Failed)
        {
          _controlChannelReconnectTimeout.Reset();
          if (result == ProcessResult.Success)
          {
            // Continue and Aborted also reset the backoff but do not set IsConnected; only a
            // finished round on a connected channel does.
            if (_controlChannelClient?.Connection == ControlChannel.Interfaces.Connection.Connected)
            {
              IsConnected = true;
            }
          }

          return;
        }
      }
      catch (ClaimsTokenNeedsRefreshException claimsTokenRefreshException)
      {
        Log.Warn(this.CreateCallerLog(_debugName, $"Could not process the claims token. Reason: {claimsTokenRefreshException.Message}."));
        // Login is retried only once the provider agrees to refresh; it is held back until the new
        // claims token arrives.
        if (_tokenProvider.RefreshClaimsToken(claimsTokenRefreshException.TokenId))
        {
          _tokenAction = TokenActions.Login;
          _waitingClaimsTokenUpdate = true;
        }
      }
      catch (NewClaimsTokenRequiredException newClaimsTokenRequiredException)
      {
        Log.Warn(this.CreateCallerLog(_debugName, $"Rejected the claims token. Reason: {newClaimsTokenRequiredException.Message}."));
        // The rejected token id is passed with 0 to the provider; login waits for a replacement
        // claims token as in the refresh case.
        if (_tokenProvider.UpdateTokenId(newClaimsTokenRequiredException.TokenId, 0))
        {
          _tokenAction = TokenActions.Login;
          _waitingClaimsTokenUpdate = true;
        }
      }
      catch (NewEntitlementTokenRequiredException newEntitlementTokenRequiredException)
      {
        Log.Warn(this.CreateCallerLog(_debugName, $"Rejected the entitlement token. Reason: '{newEntitlementTokenRequiredException.Message}."));
        // No new login is forced here; the replacement entitlement token arrives through
        // HandleEntitlementTokensUpdated as an update.
        _tokenProvider.UpdateTokenId(newEntitlementTokenRequiredException.TokenId, 0);
      }
      catch (ApiVersionIncompatibleException apiVersionIncompatibleException)
      {
        Log.Error(this.CreateCallerLog(_debugName, $"Incompatible API version '{apiVersionIncompatibleException.Message}'."));
        _controlChannelReconnectTimeout.AddTimeoutBuffer(TimeoutOnApiIncompatible);
      }
      catch (SessionNotFoundException)
      {
        Log.Warn(this.CreateCallerLog(_debugName, $"Session not found."));
        // Reset ignores backoff so a fresh login is attempted on the next Process call, without
        // waiting for a new claims token.
        _controlChannelReconnectTimeout.Reset();
        _tokenAction = TokenActions.Login;
        _waitingClaimsTokenUpdate = false;
      }
      catch (IOException ioException)
      {
        Log.Warn(this.CreateCallerLog(_debugName, $"Connection/request failed. Reason: '{ioException.Message}'."));
      }
      catch (Exception e) when (e is UntrustedClaimsTokenInvalidException || e is OperationFailedException)
      {
        Log.Error(this.CreateCallerLog(_debugName, $"Connection to failed due to '{e.Message}'."));
      }

      IsConnected = false;
    }

    /// <summary>
    /// Returns Failed without touching the connection while either token set is expired.
    /// </summary>
    private ProcessResult ProcessInternal()
    {
      if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ||
          _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
      {
        return ProcessResult.Failed;
      }

      // A dropped channel is disposed and rebuilt in the same round rather than waiting for the
      // next one.
      if (_controlChannelClient != null && _controlChannelClient.Connection == ControlChannel.Interfaces.Connection.Disconnected)
      {
        Log.Warn(this.CreateCallerLog(_debugName, "Gateway connection is lost. Will reconnect."));
        DisposeControlChannel();
      }

      if (_controlChannelClient is null)
      {
        Log.Info(this.CreateCallerLog(_debugName, "Creating a new connection."));
        try
        {
          _controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
        }
        catch (IOException ioException)
        {
          Log.Error(this.CreateCallerLog(_debugName, $"Connection problem with reason: {ioException.Message}."));
          return ProcessResult.Failed;
        }

        _loginRequestHandler = null;
        _updateTokensRequestHandler = null;

        // Every new channel needs a fresh login, whatever action was pending on the old one.
        _tokenAction = TokenActions.Login;
      }

      return ProcessApis(_controlChannelClient);
    }

    private bool ControlChannelConnected()
    {
      return _controlChannelClient != null && _controlChannelClient.Connection == ControlChannel.Interfaces.Connection.Connected;
    }

    private ProcessResult ProcessApis(IControlChannelClient controlChannelClient)
    {
      // Skipped while a claims token refresh is awaited, so a login is never sent with the
      // rejected token.
      if (ControlChannelConnected() && _tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
      {
        ProcessResult result = HandleLoginRequest(controlChannelClient);
        // Aborted never comes from HandleLoginRequest; no claims token yields Success, which ends
        // the round as if logged in.
        if (result != ProcessResult.Aborted)
        {
          if (result == ProcessResult.Failed)
          {
            Log.Info(this.CreateCallerLog(_debugName, "Rejected the login request."));
          }

          if (result != ProcessResult.Success)
          {
            return result;
          }

          Log.Info(this.CreateCallerLog(_debugName, "Successfully logged in."));
        }

        // Tokens that arrived while the login was in flight were not in it, so an update is sent
        // right after.
        if (!_hasIncomingTokenDuringRequest)
        {
          _tokenAction = TokenActions.Nothing;
          return result;
        }
        else
        {
          _tokenAction = TokenActions.Update;
        }
      }

      if (ControlChannelConnected() && _tokenAction == TokenActions.Update)
      {
        ProcessResult result = HandleUpdateTokensRequest(controlChannelClient);
        if (result != ProcessResult.Aborted)
        {
          if (result == ProcessResult.Failed)
          {
            Log.Info(this.CreateCallerLog(_debugName, "Rejected the update-tokens request."));
          }

          if (result != ProcessResult.Success)
          {
            return result;
          }

          Log.Info(this.CreateCallerLog(_debugName, "Successfully updated tokens."));
          // Stay in Update so the tokens that came during the request are sent on the next round.
          if (_hasIncomingTokenDuringRequest)
          {
            return ProcessResult.Continue;
          }
        }

        _tokenAction = TokenActions.Nothing;
      }

      return ProcessResult.Success;
    }

    #region Login

    private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
    {
      if (_loginRequestHandler is null)
      {
        if (!CreateLoginRequest(controlChannelClient, out _loginRequestHandler))
        {
          return ProcessResult.Success;
        }
      }

      // Requests are asynchronous; each Process call polls once and keeps the handler until a
      // result is collected.
      if (!_loginRequestHandler.ResultCollected())
      {
        return ProcessResult.Continue;
      }

      // The handler is cleared before reading the result, so a throwing GetResult does not leave a
      // used handler for the next round.
      IControlChannelRequestHandler requestHandler = _loginRequestHandler;
      _loginRequestHandler = null;

      bool loginResult = requestHandler.GetResult();

      if (!loginResult)
      {
        return ProcessResult.Failed;
      }

      return ProcessResult.Success;
    }

    private bool CreateLoginRequest(IControlChannelClient controlChannelClient, out IControlChannelRequestHandler? requestHandler)
    {
      requestHandler = null;

      ClaimsToken? claimsToken = _tokenProvider.ClaimsToken;
      UntrustedClaimsToken? untrustedClaimsToken = _untrustedTokenConsumer.UntrustedClaimsToken;
      EntitlementToken? entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);

      if (claimsToken is null)
      {
        _loginRequestHandler = null;
        return false;
      }

      Log.Info(this.CreateCallerLog(_debugName, $"Logging in."));

      // Cleared at send time: only tokens arriving after this point count as newer than the ones
      // sent.
      _hasIncomingTokenDuringRequest = false;

      requestHandler = controlChannelClient.BeginLogin(claimsToken, untrustedClaimsToken, entitlementToken);
      return true;
    }

    #endregion

    #region Update Tokens

    private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
    {
      if (_updateTokensRequestHandler is null)
      {
        if (!CreateTokenUpdateRequest(controlChannelClient, out _updateTokensRequestHandler))
        {
          return ProcessResult.Aborted;
        }
      }

      if (!_updateTokensRequestHandler.ResultCollected())
      {
        return ProcessResult.Continue;
      }

      IControlChannelRequestHandler requestHandler = _updateTokensRequestHandler;
      _updateTokensRequestHandler = null;

      bool updateResult = requestHandler.GetResult();

      if (!updateResult)
      {
        return ProcessResult.Failed;
      }

      return ProcessResult.Success;
    }

    private bool CreateTokenUpdateRequest(IControlChannelClient controlChannelClient, out IControlChannelRequestHandler? requestHandler)
    {
      requestHandler = null;

      ClaimsToken? claimsToken = _tokenProvider.ClaimsToken;
      UntrustedClaimsToken? untrustedClaimsToken = _untrustedTokenConsumer.UntrustedClaimsToken;
      EntitlementToken? entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);

      // An update is sent if at least one token exists; with none the update is Aborted and the
      // action drops to Nothing.
      if (claimsToken is null && untrustedClaimsToken is null && entitlementToken is null)
      {
        _updateTokensRequestHandler = null;
        return false;
      }

      Log.Info(this.CreateCallerLog(_debugName, $"Updating tokens."));

      _hasIncomingTokenDuringRequest = false;

      requestHandler = controlChannelClient.BeginUpdateTokens(claimsToken, untrustedClaimsToken, entitlementToken);
      return true;
    }

    #endregion

    /// <summary>
    /// Pending work on the control channel; Update is never used in place of a needed Login.
    /// </summary>
    private enum TokenActions
    {
      Nothing = 0,
      Login,
      Update
    }
  }
}
