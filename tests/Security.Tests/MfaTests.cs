using System;
using System.Linq;
using System.Security.Cryptography;
using Shared.Client.Resources;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// On-boarding MFA run from the program's start: the proxy client as a process, the UI program's calls on its
    /// pipe, and the controller and gateway stand-ins as the README starts them.
    /// </summary>
    [Collection("Programs")]
    public class MfaTests : IClassFixture<StandIns>
    {
        private readonly StandIns _standIns;

        public MfaTests(StandIns standIns)
        {
            _standIns = standIns;
        }

        /// <summary>RFC 6238 code (HMAC-SHA1, 6 digits, 30 s) of a base32 secret, at the step `offset` steps from now.</summary>
        private static string Totp(string secret, int offset = 0)
        {
            var key = new byte[secret.Length * 5 / 8];
            for (var bit = 0; bit < key.Length * 8; bit++)
            {
                var value = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(secret[bit / 5]);
                key[bit / 8] |= (byte)(((value >> (4 - bit % 5)) & 1) << (7 - bit % 8));
            }

            var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30 + offset);
            Array.Reverse(counter);
            var hash = new HMACSHA1(key).ComputeHash(counter);
            var code = ((hash[hash[19] & 15] & 0x7f) << 24 | hash[(hash[19] & 15) + 1] << 16 | hash[(hash[19] & 15) + 2] << 8 | hash[(hash[19] & 15) + 3]) % 1000000;
            return code.ToString("D6");
        }

        [Fact]
        public void TotpEnrolmentRefusesAWrongCodeThenConnectsAndTheNextSignInOnTheDeviceNeedsNoCode()
        {
            var home = ClientProcess.NewHome();
            using (var client = new ClientProcess("device-mfa", home))
            {
                var ui = client.ConnectUi();
                ui.Call("ready");
                ui.Call("setMimeUrl", _standIns.SetupUrls["local"], false);
                ui.Call("verifyUserApproval");
                Models.Next(ui, Models.LoginAsked("credentials"));

                ui.Call("loginCredentials", "bob", "bob-pass", false);
                var secret = (string)Models.Next(ui, Models.LoginAsked("mfaCode"))["viewData"]["mfa"]["otpSecret"];
                var wrong = new[] { "000000", "111111", "222222", "333333" }.First(code => Enumerable.Range(-1, 3).All(step => Totp(secret, step) != code));
                Assert.Equal(0, (int)ui.Call("loginMfaCode", wrong)["result"]);
                Assert.Equal(DisplayMessages.InvalidOtp, (string)Models.Next(ui, model => model["viewData"]["login"]?["errorMessage"] != null)["viewData"]["login"]["errorMessage"]);

                ui.Call("loginMfaCode", Totp(secret));
                Models.Next(ui, Models.AllSitesUp);
                client.WaitForLog("A new on-boarding cookie received, storing");

                ui.Dispose();
                Assert.Equal(0, client.WaitForExit(20));
            }

            using (var client = new ClientProcess("device-mfa", home))
            {
                var ui = client.ConnectUi();
                ui.Call("ready");
                Models.Next(ui, Models.LoginAsked("credentials"));
                ui.Call("loginCredentials", "bob", "bob-pass", false);
                client.WaitForLog("On-boarding cookie available");
                Models.Next(ui, Models.AllSitesUp);
            }
        }
    }
}
