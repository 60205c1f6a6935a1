using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Sign-ins other than user name and password, from the program's start: SAML and OIDC through the browser and the
    /// client's callback server (the browser's part done here as curl would), and the user's certificate of Mono's
    /// personal store.
    /// </summary>
    [Collection("Programs")]
    public class ExternalSignInTests : IClassFixture<StandIns>
    {
        private readonly StandIns _standIns;

        public ExternalSignInTests(StandIns standIns)
        {
            _standIns = standIns;
        }

        private static void Run(string program, string arguments, string home)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>
        /// Mono cannot shell-execute a URL, so the client opens the browser the installer's "SAML in Edge" setting names
        /// (HKLM\Software\Evsatix\SamlEdge, the App Paths entry of msedge.exe): here a script that notes each URL.
        /// </summary>
        private static ClientProcess ClientWithBrowser(string deviceId, string home, string opened)
        {
            var browser = Path.Combine(Directory.CreateDirectory(home).FullName, "browser");
            File.WriteAllText(browser, $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
            Process.Start("chmod", $"+x '{browser}'")?.WaitForExit();
            var appPaths = Path.Combine(home, "registry", "LocalMachine", "software", "microsoft", "windows", "currentversion", "app paths", "msedge.exe");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(appPaths).FullName, "values.xml"), $"<values>\n<value name=\"\" type=\"string\">{browser}</value>\n</values>\n");
            return new ClientProcess(deviceId, home, "<value name=\"SamlEdge\" type=\"int\">1</value>\n");
        }

        private static string OpenedUrl(string opened, int count)
        {
            for (var tries = 0; tries < 100 && (!File.Exists(opened) || File.ReadAllLines(opened).Length < count); tries++)
            {
                Thread.Sleep(200);
            }

            return File.ReadAllLines(opened)[count - 1];
        }

        private static Dictionary<string, string> Query(string url) =>
            new Uri(url).Query.TrimStart('?').Split('&').Select(pair => pair.Split('='))
                .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => Uri.UnescapeDataString(pair[1]));

        /// <summary>
        /// The provider's login form posted as a browser does, trusting only the stand-in's CA; returns the page and the
        /// redirect.
        /// </summary>
        private string SignInAtProvider(string url, Dictionary<string, string> fields, out string location)
        {
            var ca = new X509Certificate2(File.ReadAllBytes(Path.Combine(_standIns.State, "ca.pem")));
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.AllowAutoRedirect = false;
            request.ContentType = "application/x-www-form-urlencoded";
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            {
                var check = new X509Chain();
                check.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                check.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                check.ChainPolicy.ExtraStore.Add(ca);
                return check.Build(new X509Certificate2(certificate)) && check.ChainElements[check.ChainElements.Count - 1].Certificate.Thumbprint == ca.Thumbprint;
            };
            var body = Encoding.UTF8.GetBytes(string.Join("&", fields.Select(field => field.Key + "=" + Uri.EscapeDataString(field.Value))));
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                location = response.Headers["Location"];
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void SamlAndOidcSignInsPassTheBrowserAndTheCallbackAndALaterOidcSignInUsesTheKeptRefreshToken()
        {
            var home = ClientProcess.NewHome();
            var opened = Path.Combine(home, "opened");
            using (var client = ClientWithBrowser("device-external", home, opened))
            {
                // The OIDC code exchange checks the system's trust store: the host trusts the identity provider's CA.
                Run("cert-sync", $"--user \"{Path.Combine(_standIns.State, "ca.pem")}\"", home);
                var ui = client.ConnectUi();
                ui.Call("ready");
                ui.Call("setMimeUrl", _standIns.SetupUrls["saml"], false);
                ui.Call("verifyUserApproval");
                Models.Next(ui, Models.LoginAsked("external"));

                Assert.Equal(0, (int)ui.Call("loginSaml")["result"]);
                var saml = OpenedUrl(opened, 1);
                var page = SignInAtProvider(saml.Substring(0, saml.IndexOf('?')), new Dictionary<string, string>(Query(saml)) { ["username"] = "ann", ["password"] = "ann-pass" }, out _);
                var callback = Regex.Match(page, "action=\"([^\"]*)\"").Groups[1].Value;
                Assert.Equal("http://localhost:29001/saml", callback);
                new WebClient().UploadValues(callback, new System.Collections.Specialized.NameValueCollection { { "SAMLResponse", Regex.Match(page, "name=\"SAMLResponse\" value=\"([^\"]*)\"").Groups[1].Value } });
                Models.Next(ui, Models.AllSitesUp);
                _standIns.Gateways.ForEach(gateway => gateway.WaitForLog("accepted: user 'ann'"));

                ui.Call("logout");
                Assert.Equal("oidc", (string)ui.Call("setMimeUrl", _standIns.SetupUrls["oidc"], false)["result"]["identityProvider"]);
                Models.Next(ui, model => (string)model["viewData"]["login"]?["provider"] == "oidc");
                ui.Call("setKeepCredentials", true);
                Assert.Equal(0, (int)ui.Call("switchUserExternal")["result"]);
                var oidc = OpenedUrl(opened, 2);
                Assert.Equal("select_account", Query(oidc)["prompt"]);
                SignInAtProvider(oidc.Substring(0, oidc.IndexOf('?')), new Dictionary<string, string>(Query(oidc)) { ["username"] = "ann", ["password"] = "ann-pass" }, out var redirect);
                Assert.StartsWith("http://localhost:29001/oidc?code=", redirect);
                new WebClient().DownloadString(redirect);
                Models.Next(ui, Models.AllSitesUp);

                ui.Call("logout");
                Models.Next(ui, model => (string)model["viewData"]["login"]?["username"] == "ann");
                ui.Call("loginSaml");
                Models.Next(ui, Models.AllSitesUp);
                client.WaitForLog("renewed with the refresh token");
                Assert.Equal(2, File.ReadAllLines(opened).Length);
            }
        }

        [Fact]
        public void CertificateSignInSignsWithTheUsersCertificateOfThePersonalStore()
        {
            var home = Directory.CreateDirectory(ClientProcess.NewHome()).FullName;
            // certmgr keeps the certificate in Mono's My store and its key in Mono's key pair store.
            Run("certmgr", $"-add -c -p \"\" My \"{Path.Combine(_standIns.State, "user-ann.p12")}\"", home);
            using (var client = new ClientProcess("device-certificate", home))
            {
                var ui = client.ConnectUi();
                ui.Call("ready");
                ui.Call("setMimeUrl", _standIns.SetupUrls["certificate"], false);
                ui.Call("verifyUserApproval");
                var certificate = Models.Next(ui, Models.LoginAsked("certificate"))["viewData"]["login"]["certificateLogin"]["selectedCertificate"];
                Assert.Equal("ann@users.localhost", (string)certificate["subjectAlternativeName"]);
                Assert.True((bool)ui.Call("setPinCaching", false)["result"]);

                Assert.Equal(0, (int)ui.Call("loginCertificate", (string)certificate["thumbprint"])["result"]);
                Models.Next(ui, Models.AllSitesUp);
                _standIns.Gateways.ForEach(gateway => gateway.WaitForLog("accepted: user 'ann'"));
            }
        }
    }
}
