using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Central coordinator: passes consumables to every handler, queues submitted actions for
    /// processing, and wraps action-center and remedy calls.
    /// </summary>
    public class UserActionLifeCycleLogic : IRemedyConsumer, IUserActionInteractionProvider, IDisposable
    {
        private readonly IActionCenter _actionCenter;
        private readonly StatusProvider _statusProvider;
        private readonly IdentityProvider _identityProvider;
        private readonly IRemedyActionHandler _remedyActionHandler;
        private readonly Queue<IUserAction> _actionProcessingQueue;
        private readonly List<UserActionLifeCycleHandler> _handlers;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly RenewTokenHandler _renewTokenHandler;
        private readonly PasswordRemedyHandler _passwordRemedyHandler;
        private readonly ITokenProvider _tokenProvider;
        private IUserActionEndListener _userActionEndListener;
        public IFIDO2Communication FIDO2Communication { get; }

        public AppSettings AppSettings => _statusProvider.AppSettings;
        readonly object _consumeLock = new object();

        public UserActionLifeCycleLogic(
            IdentityProvider identityProvider,
            IActionCenter actionCenter,
            StatusProvider statusProvider,
            IRemedyActionHandler remedyActionHandler,
            IUntrustedClaimsHandler untrustedClaimsHandler,
            ProviderHandlerFactory providerHandlerFactory,
            IFIDO2Communication fido2Communication,
            ITokenProvider tokenProvider)
        {
            _identityProvider = identityProvider;
            _remedyActionHandler = remedyActionHandler;
            _actionCenter = actionCenter;
            _statusProvider = statusProvider;
            _actionProcessingQueue = new Queue<IUserAction>();
            _providerHandlerFactory = providerHandlerFactory;
            FIDO2Communication = fido2Communication;
            _tokenProvider = tokenProvider;
            _tokenProvider.OnEntitlementTokensUpdated += OnEntitlementTokenUpdated;

            var otpRemedyHandler = new OtpRemedyHandler(this);
            var displayMessageRemedyHandler = new DisplayMessageRemedyHandler(this);
            var reasonRemedyHandler = new ReasonRemedyHandler(this, untrustedClaimsHandler);
            _passwordRemedyHandler = new PasswordRemedyHandler(this);
            _renewTokenHandler = new RenewTokenHandler(this);
            var mfaRenewalHandler = new MfaRenewalHandler(this);
            var updateClientHandler = new UpdateClientHandler(this);
            var passwordWarningRemedyHandler = new PasswordWarningRemedyHandler(this);
            var motdHandler = new MOTDHandler(this);
            var unsupportedShortcutHandler = new UnsupportedShortcutHandler(this);

            // Every consumable and every processed action goes through all handlers in this order.
            _handlers = new List<UserActionLifeCycleHandler>
            {
                otpRemedyHandler,
                displayMessageRemedyHandler,
                reasonRemedyHandler,
                _passwordRemedyHandler,
                _renewTokenHandler,
                mfaRenewalHandler,
                updateClientHandler,
                passwordWarningRemedyHandler,
                motdHandler,
                unsupportedShortcutHandler
            };
        }

        // Just handle the Motd here
        private void OnEntitlementTokenUpdated(AuthorizationData authorizationData)
        {
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                // Only a non-empty message of the day raises a prompt.
                Consume(new MotdConsumable(authorizationData.MessageOfTheDay));
            }
        }

        public void CreateUserInteraction(IConsumable userActionConsumable, IUserActionEndListener userActionListener,
            ConsumableProperties props)
        {
            // Consume runs before the listener is replaced, so actions finishing during Consume
            // notify the previous listener.
            Consume(userActionConsumable, props);
            lock (_actionCenter)
            {
                // Make sure that we only have one old consume going at the time.
                TryRemoveExisting();

                _userActionEndListener = userActionListener;
            }
        }

        public void CreateMultipleUserInteractions(IEnumerable<IConsumable> userActionConsumables, IUserActionEndListener userActionListener,
            ConsumableProperties props)
        {
            foreach (var consumable in userActionConsumables)
            {
                Consume(consumable, props);

                // When multiple remedy actions needs to be consumed, only fullscreen one
                if (props.ShowFullscreen)
                {
                    props.ShowFullscreen = false;
                }
            }
            lock (_actionCenter)
            {
                // Make sure that we only have one old consume going at the time.
                TryRemoveExisting();

                _userActionEndListener = userActionListener;
            }
        }

        public void TryRemoveExisting()
        {
            lock (_actionCenter)
            {
                _userActionEndListener = null;
            }
        }

        /// <summary>
        /// The listener is notified at most once and then cleared.
        /// </summary>
        public void FinishUserActionListener()
        {
            IUserActionEndListener listener;
            lock (_actionCenter)
            {
                listener = _userActionEndListener;
                _userActionEndListener = null;
            }
            listener?.UserActionFinished();
        }

        public void Consume(List<IConsumable> consumables, ConsumableProperties props = null)
        {
            // Iterates a copy so the list can change while consuming; the caller's list is emptied
            // afterwards.
            foreach (var consumable in consumables.ToArray())
            {
                Consume(consumable, props);
            }
            consumables.Clear();
        }

        public void Consume(IConsumable action)
        {
            Consume(action, null);
        }

        public void Consume(IConsumable action, ConsumableProperties props)
        {
            foreach (var handler in _handlers)
            {
                // The lock is taken per handler, so another thread's consumable may run between
                // handlers.
                lock (_consumeLock)
                {
                    handler.Consume(action, props);
                }
            }
        }

        /// <summary>
        /// Handles at most one queued action per call; an empty queue does nothing.
        /// </summary>
        public void Process()
        {
            if (_actionProcessingQueue.Count <= 0)
            {
                return;
            }

            var action = _actionProcessingQueue.Dequeue();
            Log.Debug($"{_actionProcessingQueue.Count} items left in processing queue.");

            // Earlier errors are cleared and the cleared state shown before handlers run, so a new
            // error replaces the old one.
            RemoveError(action);

            Log.Debug($"Processing '{action.PrintClassName()}'");

            foreach (var handler in _handlers)
            {
                handler.Process(action);
            }
        }

        private void RemoveError(IAction action)
        {
            action.RemoveErrorMessages();
            _actionCenter.RequestNewInput(action);
        }

        public bool GetActionWithLock(string id, out IUserAction existingUserAction)
        {
            lock (_actionCenter)
            {
                existingUserAction = _actionCenter.GetUserActionFromId(id);
                return existingUserAction != null;
            }
        }

        public void EnqueueAction(IUserAction action)
        {
            _actionProcessingQueue.Enqueue(action);
        }

        public void RequestNewInput(IAction action, bool processing = false)
        {
            if (action is IUserAction userAction)
            {
                userAction.Processing = processing;
            }

            _actionCenter.RequestNewInput(action);
        }

        public void RemoveRequest(IAction action)
        {
            _actionCenter.RemoveRequest(action, false);
        }

        public ProviderHandler CreateProviderHandlerFromProvider(IdentityProvider provider)
        {
            return _providerHandlerFactory.CreateProviderHandler(provider, _statusProvider.AppSettings, true);
        }

        /// <summary>
        /// Returns null when no provider can be found for the id; callers must check for it.
        /// </summary>
        public ProviderHandler CreateProviderHandler(Guid providerId)
        {
            IdentityProvider idp = null;

            // fetch the provider using the provider id
            if (providerId != Guid.Empty)
            {
                var providerContract = _remedyActionHandler.FetchIdentityProviderById(providerId);

                if (providerContract != null)
                {
                    idp = IdentityProvider.CreateDefaultProviderFromContract(providerContract);
                }
            }
            else
            {
                // if provider id == Guid.Empty - get the provider that triggered the renewal
                idp = _identityProvider;
            }

            if (idp == null)
            {
                Log.Error($"Unable to retrieve identity provider with providerId: {providerId}");
                return null;
            }

            return CreateProviderHandlerFromProvider(idp);
        }

        public void ValidateOtp(OtpRequestInformation otpInfo, ref bool canceled)
        {
            _remedyActionHandler.ValidateOtp(_identityProvider, otpInfo, ref canceled);
        }

        public bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
        {
            return _remedyActionHandler.InitializeOtpSeed(_identityProvider, providerId, out otpSeed);
        }

        public bool ValidateEnterPassword(EnterPasswordInfo enterPasswordInfo, out ErrorMessage errorMessage)
        {
            return _remedyActionHandler.ValidateEnterPassword(enterPasswordInfo, out errorMessage);
        }
        
        public void TokenRenewalResult(ErrorMessage errorMessage)
        {
            _renewTokenHandler.TokenRenewalResult(errorMessage);
        }

        /// <summary>
        /// Returns false instead of throwing when initialization fails with an
        /// ErrorMessageException; otpSeed is then null.
        /// </summary>
        public bool InitializeOnBoardingOtpSeed(out IOtpSeed otpSeed)
        {
            try
            {
                otpSeed = _remedyActionHandler.InitializeOnBoardingOtpSeed(_identityProvider);
                return true;
            }
            catch (ErrorMessageException e)
            {
                otpSeed = null;
                Log.Warn("Failed to initialize MFA. Reason: " + e.ErrorMessage.Message);
                return false;
            }
        }

        public PostAuthenticationResponse ValidateOnBoardingOtp(IOtpSeed seed, string otp, ref bool canceled)
        {
            return _remedyActionHandler.ValidateOnBoardingOtp(_identityProvider, seed, otp, ref canceled);
        }
        
        public void LogoutOnInitializeFailed()
        {
            Logout(new ErrorMessage(Shared.Client.Resources.DisplayMessages.InternalError), false);
        }

        public void Logout(ErrorMessage errorMessage, bool clearCredentials)
        {
            _statusProvider.Logout(errorMessage, clearCredentials);
        }

        /// <summary>
        /// Releases both handlers' provider handlers and unsubscribes so no message of the day is
        /// consumed after disposal.
        /// </summary>
        public void Dispose()
        {
            _renewTokenHandler.CleanUpProviderHandler();
            _passwordRemedyHandler.CleanUpProviderHandler();
            _tokenProvider.OnEntitlementTokensUpdated -= OnEntitlementTokenUpdated;
        }
    }
}
