using System;
using System.Threading;
using Newtonsoft.Json;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Thread;
using static Shared.Ssl.SslWrapper;

namespace Shared.Client.App
{
    /// <summary>
    /// This is the client application context. It instantiates the business logic that contains all pipeline logic
    /// and runs it on its own thread.
    /// </summary>
    public class ApplicationContext : IDisposable
    {
        /// <summary>
        /// Kept in a static field so the delegate passed to native code is not collected while the
        /// shim still calls it.
        /// </summary>
        private static readonly LogCallback LogCallback = LogFunction;
        private BusinessLogic _businessLogic;
        private LongThreadHandle _businessLogicThread;


        /// <inheritdoc />
        /// <param name="logicFactory">The Client pipeline module instance</param>
        protected ApplicationContext(Logic.Factory.LogicFactory logicFactory, bool waitForReady = true) : this(
            logicFactory.CreateBusinessLogic(waitForReady))
        {
        }

        /// <inheritdoc />
        /// <param name="businessLogic">The Client pipeline module instance</param>
        private ApplicationContext(BusinessLogic businessLogic)
        {
            _businessLogic = businessLogic;
        }

        public virtual void Dispose()
        {
            // A second Dispose returns here, as the logic is cleared below.
            if (_businessLogic == null) return;

            _businessLogic.Shutdown();
            _businessLogic.Dispose();
            _businessLogic = null;
        }

        protected void ShutdownBusinessLogic()
        {
            Log.Debug("Shutdown business logic");
            _businessLogic?.Shutdown();
        }

        protected void StartBusinessLogic()
        {
            Log.Info($"Running as user '{Environment.UserName}'.");
            // Must run before the thread starts so shim messages emitted during startup are routed
            // to the log.
            SetShimLogging(); // if we start business logic, we should start logging outside event handler
            _businessLogicThread = LongThread.Run(() =>
            {
                _businessLogic.Start();
                Log.Debug("BusinessLogic Thread ended");
            }, "Business Logic");
        }

        private static void SetShimLogging()
        {
            // Debug or Info logging gets the more verbose shim level; Warn and above get the low
            // level.
            var shimLogLevel = Log.Level < LogLevel.Warn ? ShimLogLevel.Level2 : ShimLogLevel.Level1;
            set_log_callback(LogCallback, shimLogLevel);
        }

        private static void LogFunction(string text)
        {
            Log.Debug($"SHIM: '{text}'");
        }

        protected void WaitForBusinessLogicThread()
        {
            Log.Debug("Waiting for logic thread to end");
            // Throws if StartBusinessLogic was never called, since the thread handle is still
            // null.
            _businessLogicThread.Wait();
            Log.Debug("Logic thread ended");
        }
    }
}
