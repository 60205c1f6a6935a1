using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Utility.Json;
using StreamJsonRpc;
using System;
using System.Collections.Generic;

#nullable enable

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Exposes the JSON-RPC methods the server calls over the control channel. Each method turns
    /// the raw JSON payload into a typed action and hands it to the receiver given at construction.
    /// </summary>
    public class ControlChannelClientRpcService
    {
        private readonly IControlChannelRemedyEvents _receiver;

        public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
        {
            _receiver = receiver;
        }

        /// <summary>
        /// Handles a group of alternative remedy actions sent together. Every action in the group
        /// gets the group's GroupId and DisplayName, so the receiver can tell that they belong to
        /// one prompt.
        /// </summary>
        [JsonRpcMethod("remedy-actions-one-of")]
        public void RemedyActionsOneOf(JToken token)
        {
            // A payload that deserializes to null is logged and dropped. Nothing is forwarded in
            // that case.
            if (!ConvertToContract(token, out OneOfContract contract)) return;
            
            Log.Info($"Received one-of with groupId: '{contract.GroupId}', " +
                     $"actionCount: {contract.Actions.Count}");

            // Actions are forwarded one by one, in the order the server listed them.
            foreach (RemedyContract action in contract.Actions)
            {
                // An action whose type matches none of these cases is skipped without a log entry.
                // The other actions in the group are still forwarded.
                switch (action.Type)
                {
                    case "display-message":
                        _receiver.HandleDisplayMessage(new RemedyDisplayMessage(action.Message, action.ActionIdentifier, contract.GroupId));
                        break;
                    case "otp-authentication":
                        // new Guid throws FormatException when ProviderId is not a valid GUID
                        // string. Any actions after this one in the group are then not forwarded.
                        _receiver.HandleOtp(new RemedyOtp(action.Message, new RemedyProperties(action.ClaimSuffix, new Guid(action.ProviderId), contract.DisplayName), action.ActionIdentifier, contract.GroupId));
                        break;
                    case "password-authentication":
                        _receiver.HandleEnterPassword(new RemedyEnterPassword(action.Message, new RemedyProperties(action.ClaimSuffix, action.ProviderId, contract.DisplayName),     action.ActionIdentifier, contract.GroupId));
                        break;
                    case "reason":
                        // Reason actions carry no provider, so Guid.Empty stands in for the
                        // provider id.
                        _receiver.HandleReason(new RemedyReason(action.Message, new RemedyProperties(action.ClaimSuffix, Guid.Empty, contract.DisplayName), action.ActionIdentifier, contract.GroupId));
                        break;
                }
            }
        }

        [JsonRpcMethod("display-message")]
        public void DisplayMessage(JToken token)
        {
            // A single display message outside a group, so it gets no GroupId.
            if (!ConvertToContract(token, out DisplayMessageContract contract)) return;

            Log.Debug("Display Message '" + contract.Message + "'");

            _receiver.HandleDisplayMessage(new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier));
        }

        [JsonRpcMethod("otp-authentication")]
        public void OtpAuthentication(JToken token)
        {
            if (!ConvertToContract(token, out RemedyContract contract)) return;

            Log.Debug("On Otp '" + contract.ProviderId + "'");

            _receiver.HandleOtp(new RemedyOtp(
                contract.Message,
                new RemedyProperties(contract.ClaimSuffix, new Guid(contract.ProviderId), ParseRemedyName(contract)),
                contract.ActionIdentifier));
        }

        [JsonRpcMethod("password-authentication")]
        public void PasswordAuthentication(JToken token)
        {
            if (!ConvertToContract(token, out RemedyContract contract)) return;

            Log.Debug("On EnterPassword '" + contract.Message + "'");

                _receiver.HandleEnterPassword(new RemedyEnterPassword(
                contract.Message,
                new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)),
                contract.ActionIdentifier));
        }

        [JsonRpcMethod("reason")]
        public void Reason(JToken token)
        {
            if (!ConvertToContract(token, out RemedyContract contract)) return;

            Log.Debug("On Reason '" + contract.Message + "'");

            _receiver.HandleReason(new RemedyReason(
                contract.Message,
                new RemedyProperties(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)),
                contract.ActionIdentifier));
        }

        [JsonRpcMethod("token-renewal-notification")]
        public void TokenRenewalNotification(JToken token)
        {
            if (!ConvertToContract(token, out TokenRenewalNotificationContract contract)) return;

            Log.Debug("On Token renewal notification '" + contract.Id + "'");

            _receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
        }

        [JsonRpcMethod("token-revocation")]
        public void TokenRevocation(JToken token)
        {
            if (!ConvertToContract(token, out TokenRevocationContract contract)) return;

            Log.Debug("On Token revocation notification '" + contract.Id + "'");

            _receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
        }

        [JsonRpcMethod("session-removed")]
        public void SessionRemoved(JToken token)
        {
            if (!ConvertToContract(token, out SessionRemovedContract contract)) return;

            Log.Debug("On Session removed notification '" + contract.Reason + "'");

            _receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
        }

        /// <summary>
        /// Receives the app list as a plain JSON object keyed by app id, rather than through
        /// ConvertToContract. For that reason there is no null check here.
        /// </summary>
        [JsonRpcMethod("app-update")]
        public void AppUpdate(JObject apps)
        {
            // Serializing the whole app list is skipped unless debug logging is on, because the
            // payload can be large.
            if (Log.IsDebugEnabled)
            {
                Log.Debug("On Apps Update notification '" + Serializer.ToJson(apps) + "'");
            }

            AppsContract appsContract = new AppsContract
            {
                Apps = apps.ToObject<Dictionary<string, AppContract>>()
            };
            
            _receiver.HandleAppUpdate(appsContract);
        }

        /// <summary>
        /// Picks the label shown for a remedy. Name is used when it is non-empty; otherwise
        /// DisplayName is used, even if DisplayName is itself null.
        /// </summary>
        private static string ParseRemedyName(RemedyContract contract)
        {
            if (string.IsNullOrEmpty(contract.Name))
            {
                // Has no name, use display name instead.
                return contract.DisplayName;
            }

            return contract.Name;
        }

        /// <summary>
        /// Deserializes the token into T. Returns false, after a warning, when the result is null,
        /// for example when the JSON value is null. Other deserialization errors are thrown by
        /// ToObject and are not caught here.
        /// </summary>
        private static bool ConvertToContract<T>(JToken token, out T convertedContract)
        {
            convertedContract = token.ToObject<T>();
            if (convertedContract != null)
            {
                return true;
            }
            else
            {
                Log.Warn("Failed to convert remedy contract.");
                return false;
            }
        }
    }
}
