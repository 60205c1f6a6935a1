using System;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Thread;

namespace Shared.Client.App
{
    /// <summary>
    /// App defines the main entry point for the client application.
    /// </summary>
    public class App : ApplicationContext
    {
        /// <inheritdoc />
        /// <param name="logicFactory">The Client pipeline module instance</param>
        public App(Logic.Factory.LogicFactory logicFactory, Service.IServiceListenerFactory serviceListenerFactory) : base(logicFactory)
        {
            _serviceListenerFactory = serviceListenerFactory;
        }


        /// <summary>
        /// Debug constant to enable custom log configuration
        /// </summary>
        private const bool _isDebug = false;

        /// <summary>
        /// The default behavior of a client to quit on connection lost
        /// </summary>
        public const bool DefaultQuitOnConnectionLost = true;

        private readonly Service.IServiceListenerFactory _serviceListenerFactory;
        private Service.IServiceListener _serviceListener;

        /// <summary>
        /// Register dumping and logging of unhandled exceptions
        /// </summary>
        public static void RegisterAppExceptionHandler() =>
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                var exception = (Exception)args.ExceptionObject;
                Log.Fatal(LogExtensions.CreateCallerLog(nameof(App), $"Unhandled exception '{exception}"));
            };

        /// <summary>
        /// Evaluates to a certain value if this an debug build
        /// </summary>
        /// <typeparam name="TReturnType">Return type</typeparam>
        /// <param name="func">Function to run</param>
        /// <returns>Result of func when release, otherwise null</returns>
        public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType> func)
        {
#if DEBUG
            return default(TReturnType);
#else
            return func();
#endif
        }

        /// <inheritdoc />
        public override void Dispose()
        {
            _serviceListener?.Dispose();
            _serviceListener = null;
            base.Dispose();
        }

        public void RestartServiceListener()
        {
            _serviceListener?.Dispose();
            _serviceListener = _serviceListenerFactory.CreateServiceListener();
            _serviceListener.Start();
        }

        public void RunUntilExit()
        {
            StartBusinessLogic();
            RestartServiceListener();
            WaitForBusinessLogicThread();
        }
    }
}
