using System;
using System.Collections.Generic;
using System.Diagnostics;
using Shared.Client.App;
using Shared.Debug;
using WindowsShared.CommandLine;
using Windows.Shared.Resources;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Application;
using Stratus.WindowsClient.Application.Interfaces;

namespace Stratus.WindowsClient
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Only the proxy entry point is used here, so the parsers in RunAsRegular are never
            // reached from Main.
            return RunAsProxy(args);
        }

        private static int RunAsRegular(IEnumerable<string> args)
        {
            WindowsParser<object> parsed = WindowsCommandLineParser.Parse<
                ClientOptions,
                PlapOptions,
                PlapBackwardCompatibilityOptions,
                HeadlessOptions,
                UtilityOptions>(args, Console.Out);

            // When no verb is given, the first options type is assumed, so a bare command line
            // runs the normal client. A parse failure returns -1.
            return parsed.MapResultWithFirstIfNoVerb(
                    (ClientOptions opts) => RunApplication(new WindowsApplication(opts), "Running as normal application.", opts),
                    (PlapOptions opts) => RunApplication(new PlapApplication(), "Running as Windows SSO service.", opts),
                    (PlapBackwardCompatibilityOptions opts) => RunApplication(new PlapApplication(), "Running as Windows SSO service.", opts),
                    (HeadlessOptions opts) => RunApplication(new HeadlessApplication(), "Running as Headless service.", opts),
                    (UtilityOptions opts) => RunApplication(new UtilityApplication(opts), "Running as utility application.", opts),
                    _ => -1);
        }

        private static int RunAsProxy(IEnumerable<string> args)
        {
            // The current internet settings are saved before any options are parsed, so they are
            // captured even when the utility verb is chosen.
            Proxy.WindowsProxyAutoConfig.SaveCurrentInternetConfiguration();

            WindowsParser<object> parsed = WindowsCommandLineParser.Parse<
                ProxyOptions,
                UtilityOptions>(args, Console.Out);

            // With no verb given, ProxyOptions is used. An unparsable command line returns -1.
            return parsed.MapResultWithFirstIfNoVerb(
                    (ProxyOptions opts) => RunApplication(new ProxyApplication(opts), "Running as proxy application.", opts),
                    (UtilityOptions opts) => RunApplication(new UtilityApplication(opts), "Running as utility application.", opts),
                    _ => -1);
        }

        /// <summary>
        /// Returns the exit code of the first step that fails: the update check (99), the
        /// requirements check, or Start. An ApplicationException is logged, and the method then
        /// returns 0.
        /// </summary>
        private static int RunApplication(IWindowsApplication application, string startString, WindowsOptions options)
        {
            application.SetupLog(options.GetParsedLogLevel());
            Log.Info(startString);
            App.RegisterAppExceptionHandler();

            if (Log.IsDebugEnabled)
            {
                var arp = RegistryConstants.GetArpFromArchitecture();
                Log.Debug($"Reading Arp from '{arp}'");
            }
            try
            {
                var kernel = FileVersionInfo.GetVersionInfo($"{Environment.SystemDirectory}\\kernel32.dll");
                Log.Info($"OSVersion: Windows {kernel.ProductVersion}");
            }
            catch {}

            // This is read before the configuration is created, so that the migration hooks can
            // wrap CreateConfiguration.
            var upgradeRequired = application.UpgradeRequired();

            try
            {
                if (upgradeRequired) application.PreMigration();
                var windowsConfig = application.CreateConfiguration();
                if (upgradeRequired) application.PostMigration();

                if (windowsConfig?.VersionUpdateLogic != null)
                {
                    // The update check only counts as a release; in other builds res stays 0 and
                    // startup goes on.
                    var res = App.EvaluateIfRelease(() =>
                        application.CheckUpdateAvailable(windowsConfig.VersionUpdateLogic) ? ExitCodes.AutoUpdateTrigger : ExitCodes.Success);
                    if (res != ExitCodes.Success) return res;
                }

                var requirementCode = application.CheckRequirements(windowsConfig);
                if (requirementCode != ExitCodes.Success) return requirementCode;

                return application.Start(windowsConfig);
            }
            catch (ApplicationException e)
            {
                Log.Error(e.Message);
            }

            // This is reached only after an ApplicationException has been logged.
            return ExitCodes.Success;
        }
    }
}
