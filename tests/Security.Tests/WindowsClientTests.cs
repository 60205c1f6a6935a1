using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Shared.Client.Tokens;
using Shared.Proxy;
using Shared.Debug;
using Stratus.WindowsClient.Migration;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Proxy;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.Utility;
using Windows.Shared.SettingsManagement;
using WindowsShared.CommandLine;
using Xunit;

namespace Security.Tests
{
    public class WindowsClientTests
    {
        private static int ParseProxyCommandLine(params string[] args)
        {
            return WindowsCommandLineParser.Parse<ProxyOptions, UtilityOptions>(args, TextWriter.Null)
                .MapResultWithFirstIfNoVerb((ProxyOptions options) => options.LogToConsole ? 2 : 1, (UtilityOptions options) => options.Rdp != null ? 3 : 4, _ => -1);
        }

        [Fact]
        public void CommandLineWithoutVerbRunsTheProxyClient()
        {
            Assert.Equal(1, ParseProxyCommandLine());
            Assert.Equal(2, ParseProxyCommandLine("-c"));
            Assert.Equal(2, ParseProxyCommandLine("client", "-c"));
        }

        [Fact]
        public void CommandLineUtilityVerbAndBadOptions()
        {
            Assert.Equal(3, ParseProxyCommandLine("utility", "-r", "rdp://full%20address=s:host"));
            Assert.Equal(-1, ParseProxyCommandLine("--bogus"));
            Assert.Equal(-1, ParseProxyCommandLine("utility", "-x"));
        }

        [Fact]
        public void CommandLineLogLevel()
        {
            var level = WindowsCommandLineParser.Parse<ProxyOptions, UtilityOptions>(new[] { "-l", "debug" }, TextWriter.Null)
                .MapResultWithFirstIfNoVerb((ProxyOptions options) => options.GetParsedLogLevel(), (UtilityOptions options) => LogLevel.Fatal, _ => LogLevel.Fatal);
            Assert.Equal(LogLevel.Debug, level);
        }

        [Fact]
        public void RdpUriBecomesMstscArguments()
        {
            var arguments = RdpUriParser.Parser("rdp://full%20address=s:host.example:3389&screen%20mode%20id=i:2&desktopwidth=i:1024&desktopheight=i:768&use%20multimon=i:1");
            Assert.Equal("/v:host.example:3389 /f /w:1024 /h:768 /multimon", arguments);
            Assert.Equal("/v:host /w:800 /h:600", RdpUriParser.Parser("rdp://full%20address=s:host&screen%20mode%20id=i:1&use%20multimon=i:0&desktopwidth=i:800&desktopheight=i:600"));
        }

        /// <summary>
        /// Puts executables named like the Windows tools first on PATH; each writes its arguments,
        /// one a line, to NAME.args.
        /// </summary>
        private static string FakeTools(params string[] names)
        {
            var folder = Path.Combine(Path.GetTempPath(), "evsatix-tools-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var name in names)
            {
                var path = Path.Combine(folder, name);
                File.WriteAllText(path, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{path}.args.tmp'\nmv '{path}.args.tmp' '{path}.args'\n");
                Process.Start("chmod", $"+x '{path}'")?.WaitForExit();
            }

            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            return folder;
        }

        private static string[] ArgumentsOf(string folder, string name)
        {
            var path = Path.Combine(folder, name + ".args");
            for (var i = 0; i < 100 && !File.Exists(path); i++)
            {
                Thread.Sleep(50);
            }

            return File.ReadAllLines(path);
        }

        [Fact]
        public void SshAndSmbLinksPassTheirArgumentsToTheTools()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                var folder = FakeTools("putty.exe", "net.exe", "explorer.exe");

                Assert.True(SshUri.Run("ssh://host.example:2222/", "jane doe"));
                Assert.Equal(new[] { "jane doe@host.example", "-P", "2222" }, ArgumentsOf(folder, "putty.exe"));

                Assert.True(SmbUri.Run("smb://jane:p'w d@server/share"));
                Assert.Equal(new[] { "USE", @"\\server\share", "p'w d", "/USER:jane", "/PERSISTENT:NO" }, ArgumentsOf(folder, "net.exe"));
                Assert.Equal(new[] { @"\\server\share" }, ArgumentsOf(folder, "explorer.exe"));

                // A path that is no share is refused before net.exe or explorer.exe starts.
                Assert.Throws<Exception>(() => SmbUri.Run("smb:server/share"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void SettingsManagerKeepsLogLevelAndControllerUrl()
        {
            var settings = new SettingsManager();
            var level = settings.LogLevel;
            var url = settings.ControllerUrl;
            try
            {
                settings.LogLevel = LogLevel.Debug;
                Assert.Equal(LogLevel.Debug, new SettingsManager().LogLevel);
                settings.LogLevel = (LogLevel)42;
                Assert.Equal(LogLevel.Fatal, settings.LogLevel);

                // The installer decryption refuses, so the stored URL is used as it is.
                settings.ControllerUrl = new Uri("https://controller.example/sdp");
                Assert.Equal(new Uri("https://controller.example/sdp"), new SettingsManager().ControllerUrl);
                settings.ControllerUrl = null;
                Assert.Null(settings.ControllerUrl);
            }
            finally
            {
                settings.LogLevel = level;
                settings.ControllerUrl = url;
            }
        }

        [Fact]
        public void KeychainStoresLoadsAndRemovesCredentials()
        {
            var profile = Guid.NewGuid().ToString();
            Keychain.StoreCredentials(new Credentials("jane", "secret"), profile);
            var (username, password) = Keychain.GetCredentials(profile);
            Assert.Equal(("jane", "secret"), (username, password));

            Keychain.RemoveCredentials(profile);
            Assert.Equal(("", ""), (Keychain.GetCredentials(profile).Username, Keychain.GetCredentials(profile).Password));
        }

        [Fact]
        public void KeychainRenamesKeysUnderItsPrefix()
        {
            var keychain = new Keychain("EvsatixTest" + Guid.NewGuid().ToString("N") + ":");
            keychain.StoreCustomValue("old.cookie", "value");
            keychain.RenameKeys("old.", "new.");
            Assert.Null(keychain.GetCustomValue("old.cookie"));
            Assert.Equal("value", keychain.GetCustomValue("new.cookie"));
            keychain.Wipe();
            Assert.Null(keychain.GetCustomValue("new.cookie"));
        }

        [Fact]
        public void ProxySettingsRoundTripThroughTheRegistry()
        {
            var proxyAutoConfig = new WindowsProxyAutoConfig();
            var original = proxyAutoConfig.GetOsProxyConfig();
            try
            {
                var config = new OsProxyConfig
                {
                    AutoConfigUrl = "http://localhost:3198/proxy.pac", IsAutoConfigUrlEnabled = true, ProxyOverride = "*.corp;<local>",
                    HttpProxy = new ProxyProperties("proxy.corp", "8080", true), SocksProxy = new ProxyProperties("socks.corp", "1080", true)
                };
                proxyAutoConfig.SetOsProxyConfig(config);
                Assert.Equal(config, proxyAutoConfig.GetOsProxyConfig());

                var single = new OsProxyConfig { HttpProxy = new ProxyProperties("proxy.corp", "8080", true) };
                proxyAutoConfig.SetOsProxyConfig(single);
                var read = proxyAutoConfig.GetOsProxyConfig();
                Assert.Equal(single, read);
                Assert.Equal("", read.AutoConfigUrl);
            }
            finally
            {
                proxyAutoConfig.SetOsProxyConfig(original);
            }
        }

        private sealed class RecordingMigration : MigrationTemplate
        {
            public readonly List<string> Ran = new List<string>();

            public RecordingMigration() : base(1)
            {
            }

            private Task[] Record(string step)
            {
                Ran.Add(step);
                return new Task[0];
            }

            public override IEnumerable<Task> PreMigrationApplication() => Record("pre application");
            public override IEnumerable<Task> PreMigrationSystem() => Record("pre system");
            public override IEnumerable<Task> PostMigrationApplication() => Record("post application");
            public override IEnumerable<Task> PostMigrationSystem() => Record("post system");
        }

        [Fact]
        public void MigrationsRunTheStepsOfTheirMigrateType()
        {
            var migration = new RecordingMigration();

            migration.PreMigration(MigrateType.Application);
            migration.PostMigration(MigrateType.Application);
            migration.PreMigration(MigrateType.System);
            migration.PostMigration(MigrateType.System);

            Assert.Equal(new[] { "pre application", "post application", "pre system", "post system" }, migration.Ran);
        }

        [Fact]
        public void RegistryManagerWritesNestedKeys()
        {
            var key = "Software\\EvsatixTests\\" + Guid.NewGuid().ToString("N");
            var query = new RegistryQuery("HKCU\\" + key + "\\Nested\\Value");
            try
            {
                Assert.True(RegistryManager.WriteRegValue(query, "data"));
                Assert.Equal("data", RegistryManager.ReadRegValue(query));
                using (var nested = Registry.CurrentUser.OpenSubKey(key + "\\Nested"))
                {
                    Assert.Equal("data", nested?.GetValue("Value"));
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
        }
    }
}
