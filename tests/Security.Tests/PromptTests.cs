using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Shared.Client.Resources;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Prompts, app shortcuts and the client update from the program's start: the gateway stand-ins send entries
    /// of the shipped notify.json after the login, the UI program answers them.
    /// </summary>
    [Collection("Programs")]
    public class PromptTests
    {
        private JToken _model;

        /// <summary>
        /// The stand-ins, their gateways sending the entries of the shipped notify.json with these methods.
        /// </summary>
        private static StandIns Sending(params string[] methods)
        {
            var notify = Path.Combine(Path.GetTempPath(), "evsatix-notify-" + Guid.NewGuid().ToString("N") + ".json");
            var shipped = JArray.Parse(File.ReadAllText(Path.Combine(StandIns.Root, "stubs", "gateway", "notify.json")));
            File.WriteAllText(notify, new JArray(shipped.Where(entry => methods.Contains((string)entry["method"]))).ToString());
            return new StandIns(notify);
        }

        private UiLinkTests.UiClient SignedIn(StandIns standIns, ClientProcess client)
        {
            var ui = client.ConnectUi();
            ui.Call("ready");
            ui.Call("setMimeUrl", standIns.SetupUrls["local"], false);
            ui.Call("verifyUserApproval");
            Model(ui, Models.LoginAsked("credentials"));
            ui.Call("loginCredentials", "ann", "ann-pass", false);
            Model(ui, model => (string)model["view"] == "connected");
            return ui;
        }

        /// <summary>
        /// The latest model when it is the wanted one, else the first wanted one the client sends after it.
        /// </summary>
        private JToken Model(UiLinkTests.UiClient ui, Func<JToken, bool> wanted)
        {
            while (_model == null || !wanted(_model))
            {
                _model = ui.Next(message => (string)message["method"] == "setModel")["params"];
            }

            return _model;
        }

        private static JToken Action(JToken model, string id) => model["viewData"]["userActions"]?.FirstOrDefault(action => (string)action["id"] == id);

        [Fact]
        public void GatewayRemediesArePromptedAndTheAnswerSendsTheGatewaysTheNewTokens()
        {
            using (var standIns = Sending("remedy-actions-one-of", "display-message"))
            using (var client = new ClientProcess("device-prompts"))
            {
                var ui = SignedIn(standIns, client);
                var model = Model(ui, m => Action(m, "gw-oneof-reason") != null && Action(m, "gw-message") != null);
                Assert.Equal("enterPasswordCredentials", (string)Action(model, "gw-oneof-password")["type"]);

                ui.Call("respondEnterPassword", "gw-oneof-password", "wrong");
                Model(ui, m => (string)Action(m, "gw-oneof-password")?["error"] == DisplayMessages.InvalidPassword);
                ui.Call("respondEnterPassword", "gw-oneof-password", "ann-pass");
                Model(ui, m => Action(m, "gw-oneof-password") == null && Action(m, "gw-oneof-reason") == null);
                standIns.Gateways.ForEach(gateway => gateway.WaitForLog("update-tokens (id"));

                Assert.Equal(0, (int)ui.Call("respondMessage", "gw-message")["result"]);
                Model(ui, m => Action(m, "gw-message") == null);
                Assert.Equal(-1, (int)ui.Call("respondMessage", "gw-message")["error"]["code"]);
            }
        }

        [Fact]
        public void GatewayAppsReachTheUiAndTheProxyClientOffersNoClientUpdate()
        {
            using (var standIns = Sending("app-update"))
            using (var client = new ClientProcess("device-update"))
            {
                var ui = SignedIn(standIns, client);
                var payroll = Model(ui, m => m["viewData"]["appShortcuts"]?.Any(app => (string)app["id"] == "payroll") == true)["viewData"]["appShortcuts"].First(app => (string)app["id"] == "payroll");
                Assert.Equal("reason", (string)payroll["remedies"][0]["type"]);
                client.WaitForLog("Found client update URL 'https://127.0.0.1:");

                Assert.Equal("Could not find clientUpdateAction with id 'client-update'", (string)ui.Call("respondClientUpdate", "client-update")["error"]["message"]);
            }
        }

        [Fact]
        public void PressedAppsPromptTheirRemedyOrTellTheUrlCannotOpenAndTheUiReportsItsSystem()
        {
            using (var standIns = Sending("app-update"))
            using (var client = new ClientProcess("device-apps"))
            {
                var ui = SignedIn(standIns, client);
                Model(ui, m => m["viewData"]["appShortcuts"]?.Any(app => (string)app["id"] == "payroll") == true);

                ui.Call("appTriggered", "payroll");
                Assert.Equal("Payroll", (string)Action(Model(ui, m => Action(m, "gw-app-payroll-reason") != null), "gw-app-payroll-reason")["source"]);
                ui.Call("appCancelled", "gw-app-payroll-reason");
                Model(ui, m => Action(m, "gw-app-payroll-reason") == null);

                // The banner flag reaches the UI with the next model. Mono here opens no URL with the shell
                // (Process.Start answers "Cannot find the specified file").
                ui.Call("portalBannerShown");
                ui.Call("appTriggered", "intranet");
                var model = Model(ui, m => Action(m, "unsupported-shortcut") != null);
                Assert.Equal("Intranet", (string)Action(model, "unsupported-shortcut")["source"]);
                Assert.True((bool)model["sessionDetails"]["portalBannerShown"]);
                ui.Call("respondUnsupportedShortcut", "unsupported-shortcut");
                Model(ui, m => Action(m, "unsupported-shortcut") == null);

                ui.Call("systemInformation", "de-DE", "Linux", "device-apps", new { name = "firefox" }, "portal.example", "6.1");
                client.WaitForLog("Setting system information to locale: de-DE, os: Linux, version: 6.1");
                Assert.Equal("saml", (string)ui.Call("setProvidedUrl", standIns.SetupUrls["saml"])["result"]["identityProvider"]);
            }
        }
    }
}
