using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using System;
using System.Threading.Tasks;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Drives one login action: shows it through the action center and completes a task with the
    /// next LoginState. NeedsProcessing asks the caller to run ProcessAsync.
    /// </summary>
    public abstract class LoginHandler<T> : ILoginHandler, IDisposable where T: ILoginAction, new()
    {
        protected readonly IActionCenter ActionCenter;
        private readonly T _consumerLoginAction;

        /// <summary>
        /// Replaced on each ProcessAsync, because a completed TaskCompletionSource cannot be set
        /// again.
        /// </summary>
        private TaskCompletionSource<LoginHandlerResult> _taskSource;
        /// <summary>
        /// While true, only authenticating input requests are shown, so autologin runs without
        /// showing the form.
        /// </summary>
        private bool _autoStartOngoing;
        
        protected abstract bool CanAutoLogin(bool allowAutoLogin);
        protected abstract void HandleInput(T action);
        protected abstract void HandleCancel (T action);
        protected abstract void DefaultActionData(T action);
        protected abstract void RemoveErrorMessages(T action);

        protected LoginHandler(IActionCenter actionCenter)
        {
            _consumerLoginAction = new T();
            ActionCenter = actionCenter;
            
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        }

        public void Release()
        {
            // Cancelling the task makes AutoLogin return false and any awaiting caller see a
            // cancellation.
            _taskSource.TrySetCanceled();
        }
        
        // Executed when the app is (re)opened, handles whether we are already logged in or need to login.
        public bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin, bool displayAction = false)
        {
            loginResult = null;

            if (!CanAutoLogin(allowAutoLogin))
            {
                Log.Debug("Autologin not possible");
                return false;
            }

            // Set before HandleInput so the RequestNewInput calls inside it stay silent.
            _autoStartOngoing = true;

            DefaultActionData(_consumerLoginAction);

            if (displayAction)
            {
                RequestNewInput(_consumerLoginAction, true);
            }

            HandleInput(_consumerLoginAction);

            // Prevent handling on cancel for autostart
            _autoStartOngoing = false;

            // Not completed means HandleInput needs user input, so the caller falls back to the
            // Login state.
            if (!_taskSource.Task.IsCompleted)
            {
                Log.Debug($"Task could not complete on autologin");
                loginResult = new LoginHandlerResult(LoginState.Login, _consumerLoginAction.ErrorMessage);
                return false;
            }

            try
            {
                loginResult = _taskSource.Task.Result;
                
                Log.Debug($"Task completed on autologin with next state '{loginResult}'");
                // NeedsProcessing counts as failure here, because autologin cannot drive the extra
                // processing round.
                return loginResult.LoginState != LoginState.NeedsProcessing;
            }
            catch (AggregateException e) when (e.InnerException is TaskCanceledException)
            {
                // TaskCancelledException, done on App exit
                return false;
            }
        }

        public Task<LoginHandlerResult> StartAsync ()
        {
            DefaultActionData(_consumerLoginAction);

            // Subscribed on each StartAsync and removed in Finish; calling it twice without Finish
            // would subscribe twice.
            _consumerLoginAction.OnUserInput += HandleLoginActionInput;
            _consumerLoginAction.OnCancel += HandleLoginActionCancel;

            RequestNewInput(_consumerLoginAction);
            _consumerLoginAction.LogoutErrorMessage = null;

            return _taskSource.Task;
        }

        public Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null)
        {
            Log.Info($"User input required for '{GetType().Name}'.");

            _consumerLoginAction.ErrorMessage = errorMessage;
            _consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;

            return StartAsync();
        }

        public Task<LoginHandlerResult> ProcessAsync()
        {
            RemoveErrorMessagesInternal(_consumerLoginAction);
            // A new source is created before HandleInput so its Finish or RequireProcessing
            // completes the task returned here.
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
            HandleInput(_consumerLoginAction);

            return _taskSource.Task;
        }

        private void HandleLoginActionInput()
        {
            if (_consumerLoginAction.GoToSetup)
            {
                Finish(LoginState.Setup);
                return;
            }

            if (_consumerLoginAction.GoToLogin)
            {
                Finish(LoginState.Login);
                return;
            }

            Log.Debug($"Process new action data");
            // Shows the authenticating state, then completes the task so the caller runs
            // ProcessAsync.
            RequestNewInput(_consumerLoginAction, true);
            RequireProcessing();
        }

        protected void RequireProcessing()
        {
            // TrySetResult: a task already finished keeps its first result.
            _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing, null));
        }
        
        private void HandleLoginActionCancel()
        {
            Log.Debug($"Process cancel for action");
            RequestNewInput(_consumerLoginAction, true);
            HandleCancel(_consumerLoginAction);
        }

        public virtual void Dispose()
        {
            // Setup state on dispose also unsubscribes the events and removes the request from the
            // action center.
            Finish(LoginState.Setup);
        }

        protected void Finish(LoginState state)
        {
            Finish(new LoginHandlerResult(state));
        }

        protected void Finish(LoginHandlerResult result)
        {
            Log.Debug($"Finish handler with new state '{result.LoginState}'");

            // Events are removed before cleanup so late user input cannot reach a finished
            // handler.
            _consumerLoginAction.OnUserInput -= HandleLoginActionInput;
            _consumerLoginAction.OnCancel -= HandleLoginActionCancel;

            CleanUp(_consumerLoginAction);

            ActionCenter.RemoveRequest(_consumerLoginAction, true);
            // Completion comes last so awaiting code sees the action removed and cleaned up.
            _taskSource.TrySetResult(result);
        }

        protected virtual void CleanUp(T action) { }

        protected void RequestNewInput (T action, bool authenticating = false)
        {
            if (_autoStartOngoing && !authenticating)
            {
                Log.Debug("No action data requested because autostart is ongoing");
                return;
            }

            Log.Debug($"Request new data for action '{action.PrintClassName()}'");
            action.Authenticating = authenticating;
            ActionCenter.RequestNewInput(action);
        }

        private void RemoveErrorMessagesInternal(T action)
        {
            action.ErrorMessage = null;
            RemoveErrorMessages(action);
        }
    }

    public class LoginHandlerResult
    {
        public LoginState LoginState { get; }    
        public ErrorMessage ErrorMessage { get; }

        public LoginHandlerResult(LoginState loginState, ErrorMessage errorMessage = null)
        {
            LoginState = loginState;
            ErrorMessage = errorMessage;
        }
    }
}
