using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Factory;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility;
using Xunit;
using CaProvider = Shared.Client.Logic.Provider.CertificateProvider;

namespace Security.Tests
{
    public class ControllerTests
    {
        // Test PKI made with openssl (valid until 2126): a controller CA, a server certificate it
        // issued for 127.0.0.1 (PKCS#12, empty password, legacy algorithms Mono can read) and an
        // unrelated CA.
        private const string CaDer = "MIIDLTCCAhWgAwIBAgIUfYm0Ju9uinvBcNxz2KNCROyi4TQwDQYJKoZIhvcNAQELBQAwHTEbMBkGA1UEAwwSVGVzdCBDb250cm9s"
            + "bGVyIENBMCAXDTI2MTIxNDAyMTMwM1oYDzIxMjYxMTIwMDIxMzAzWjAdMRswGQYDVQQDDBJUZXN0IENvbnRyb2xsZXIgQ0EwggEi"
            + "MA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQCs8pf3AuFSL0wISCRdFHVMhcuO0u4oCYM94p82v9/atddaI062fHqtfo813fUi"
            + "uiW3jEWFDDMYdVaUP11NSnOvrYuWy3F5Sxbd0xmFTXvexQJpEOW5EnE38ncwnfH9ELgbuMXIkwXhjNiAiiXChx9vkmjqLhPKkGOp"
            + "NiGHVg/lgtHCJst77Ce2hNo2t65kH/y18kZ5tnUfVJac43oSacqNp3nvtXOu2f1R14HuVFWpBTrZYTaa4U2Mxa07tWiqcCeSzgyB"
            + "hlGIooP7+mUcTyXplS+0kv8oR3h0fKHzJXoiD/4zZtNOdy55gSOs6MT5K8lkT1+4bCUAtqcSHBDZhXHBAgMBAAGjYzBhMB0GA1Ud"
            + "DgQWBBSaAR48M1k51VGxzPqMV1hZsHHs/DAfBgNVHSMEGDAWgBSaAR48M1k51VGxzPqMV1hZsHHs/DAPBgNVHRMBAf8EBTADAQH/"
            + "MA4GA1UdDwEB/wQEAwIBBjANBgkqhkiG9w0BAQsFAAOCAQEAhxXbuG92EEF4HjB8hlUbK/TgEJhz3pXjIw/M0YK2u2ASgsLfWIE0"
            + "ZKI6pXR6fkeYwNu0nMjKFPCq/7sAx0qVn6YGsrfFpEGmSedfJlDNlStF1akdPsWAh5aYEqmleMIMU4mXbb6QKEb1JoaVrL60dhIf"
            + "Ju3EqSDGKc1UDX+IW0y7oDjiaBFICNZHSo4JlsvCuTJljSVP7reDusAW+oKtvaPFTZK8MEhM9z9Uho/yB5d86L9nJBekaOLNtunn"
            + "Ea9ipLbh5AmHPOjJJnX7NlzUp9oma1QpltWSrOXZ5NuCzHxZfO3q6ZoH0nPnnAugP3ghNsojJykWx2lKNXKLfEEAmw==";

        private const string OtherCaDer = "MIIDCTCCAfGgAwIBAgIUSaUXLk0ffg22I6l+yqeB0Jf2RQowDQYJKoZIhvcNAQELBQAwEzERMA8GA1UEAwwIT3RoZXIgQ0EwIBcN"
            + "MjYxMjE0MDIxMzA0WhgPMjEyNjExMjAwMjEzMDRaMBMxETAPBgNVBAMMCE90aGVyIENBMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8A"
            + "MIIBCgKCAQEAsKlXoG7wMaFuBuV7KESvvWRFUYA3JxHykghl8EB8j68/ytAmNb55EsTpBEJ/A29rd3GeVu9Z0MnPIR+/p0UWrPzE"
            + "Mm6SEo5OV1z+9GzWiVn1Sx9zs3h+imbhqAPMl8W8DPKUqFzMFqKzXE1Hvr8IbXpyfGAN14xNPDfefsIUrwBa0uKGHgGsfJMxOJpm"
            + "7a588/6OZytibok7yvoKb3shYvS/xehICme/0IDvikjMUrEsQSO3PX0nYeCFi0d4bp28KlcUQKkwfwI8Gc9GgQnTj33Vt69FXOdr"
            + "XK2DLYLTogqPROwjzHNjRw5Mp193fL8+z9BoBBhIz8t/2dbJzGgc1wIDAQABo1MwUTAdBgNVHQ4EFgQUI7txOOuVb5Mk1jllYTf4"
            + "OsZtT4YwHwYDVR0jBBgwFoAUI7txOOuVb5Mk1jllYTf4OsZtT4YwDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOCAQEA"
            + "VT6YDpnEpvOTQnojchmI1ly4Is86IiQY8vkeIAaNbgZz7NIofgr06dxIBlV2TekpjVzJoT/u48MAxMhCLDDKjgTZoSIgWlSkt56h"
            + "I5ZUZQJW2wQhRLhX17rjmVkYWkH3aD5FJ4qPv7ODNZz0y+TISj+STUWb8fqH6bip7nIi+ScRO7p+J9CBn7x4xKT2paeroa3/nruH"
            + "iOMLKTNNYEIzlBdOddxoox5gLS6jpDmBYbHdpaHLKJbkddKZDsd3U9QzYEOHYfm7ZnBVpJ1OP1dxQlmUaUp75HlYd5+AfdZDc2G1"
            + "z2bZ+4l6Ah/hdb2bTa6GxxGO9MJ+Heu3JiW5kf6UpQ==";

        private const string ServerP12 = "MIIJgQIBAzCCCUcGCSqGSIb3DQEHAaCCCTgEggk0MIIJMDCCA+cGCSqGSIb3DQEHBqCCA9gwggPUAgEAMIIDzQYJKoZIhvcNAQcB"
            + "MBwGCiqGSIb3DQEMAQMwDgQIpFaeQfzSPZICAggAgIIDoBbdQPIjpmiiA3lFBjhg/UMKgQIfsgbMXzZApa6AGuFQQ51guxEWL2BQ"
            + "nm0j5OQ8lLfaL2szHOB1D1Rk3PPgUvZtwOsGzE72RVFz0EIAZkroDO3EH87uIWQLUJs1CznBOTD6T838cGxsHL85FuyCoFLQ08f9"
            + "9ydeofSb60WvXJL5eRJ0C20/ksv2Hlc4wwhihTHd+ZPuLYvKO/3iaAqYHSpeAoPvcTXW1iXDssWwNf2TgddGpiZUuo1II3y3I+/+"
            + "jrMrHqVcijq16a8QLH696PPvoerlMLl06iOApUFImTLUv8R8UW2qkEUiQjFbQnRUOcg3R5EnaWT2f3r/9LJ4cQmJZq5E8uYpZx7M"
            + "6GuE76Jzlzlm7do4otPyL6GG7my2Epp0GlXhMUo+Iu6/C68eh2Z0BhsiDnpa2Fr08DTr30Hg/1vp2fxk3in8TLx6A55A3FXWsdil"
            + "5viQTSUApm7bd/of47DaQ3jIUg+YOIxkdN8s5O4puXmomjldzxO+QhiLQ3CJN7XSDC60Y31yIV8XDbexK84Nl+CWTrgssOIv2/vW"
            + "fQ7cyPAWIN1vPryZPgCrSmbebJaKMwAXguHhGFW7FkoISx5nJhzNMnfF/xaqQ5T7fPG8e0mEktBxa14Jqp4m45jJ32QTP0jDC25l"
            + "8nGFwjUZbnEKiTZUD028MNvpaWqZgWgIWx/tOi2FXbOkxvLZi2Q9uYeUvwWpnH9biWAEN6bBDgK9A6LKOKi2AWzhvpMwK4wpFuII"
            + "VJjfzKV/N3hX2Y+m/exijTGIbJ6vomoJnf6222AItnPdciTx6QNXLrWk9uycOEWD2iYZLxOY+iBFLxnM92s7tjv+dmRFrWEnGx/t"
            + "LNKrawr4LeGyn40dyOnUN7fRneGi+I+t4k1idEsibo8I7vKNq/GO/5wLVwtWQeQ5T0bqzctFLMjZ9/bz/vgqcTNbP8Wqo+ScLqqn"
            + "0CHywJpLtM3uBVIyP93atBs9r6uECKOH7iIPOFC8VUUIfupCztC5KvoFpy/whhFdTbg6LilfhyuHBXF/N6Q7HHj3rN5cA+XG+eFg"
            + "G2nDxxESEZqJb9jE4e0I/BzWwhCQpk9wIpBaljLomjH5whvNY/53idz4rstdXVcmu4iZOndkBzC3afUCxrwLCT1kEcUTHlYfyKVS"
            + "os+77vf+o2fbyn/VBrUuyulEMQLw40bYL4vT8a+/dqR+IxdLUFZ4PkxBkjqqP6WnweOTsP5ReNQ0xFh+1CwwggVBBgkqhkiG9w0B"
            + "BwGgggUyBIIFLjCCBSowggUmBgsqhkiG9w0BDAoBAqCCBO4wggTqMBwGCiqGSIb3DQEMAQMwDgQIGFoF+5R8mJYCAggABIIEyAXd"
            + "3/x+X1mvMUzC7I10QvDMrJHNA8m2B+xW6E81Q5QEmcu1+uSZfPe7+dtxVFTj5IJcKzH/pVaEUrYDr6aQoJ+P+/Vj5yL+ye7/E6vo"
            + "q4V7TjJiPpRxTVBuKadF2MFqCeTPvGCstNSJa7WxzlXeecsO9V6proXWEQtvpCk+W0q465cFw/vmOR8fi0gKvWhoZgw/BbTGSGn0"
            + "UrFGjuxUDIvDEmld4y5XmrlcZiR8vKZL0pdayrVrKoPuWAGCCoFis9wxWGnVmzO1i9lMkE72x+CQw1tZj2eD7cFkfPSoojuATLGl"
            + "x9aAfgdaf6OtAfbm4Mw8Qqt0KWMx0XSG5zBberiydD4DVrd8EpBFIwkVXa+eXD6+vM+o2qFQYitbzQXl8YaJ/Qpm7KeQd0Xbb+1u"
            + "JNoU1GUAKhIC1y91h0XNjxYc4aHzVO1apiG9T6MRLwYhA80MLy0P/lL0wAvlzYOxmhv7RrhRTNqIfPZByiM4NZzS/BgW25G88mE/"
            + "Z8q/w3le5KmhnTgc55bO9WL3FYY4jSCQGT00lVC/sJC/Njn3gMBGymFlhtyPaEUvjWulYY37cJQNnQh4U/EHeN7tGcuNTUcY5XGM"
            + "ZH6d+DJURYveLyf9GRtEkijKtVV/mRZI3rgTtzvGhGv0tSyVUNbL2juKk4oAYxn9lOo41hwksPr9IdWY/gGZXYx3NI87jyvpBsl0"
            + "s3g7Lci2+eQW2NWQq6KPHPUnKA9TRszA+7cVvVslBXnr+Z3etrKO9D72F9cy/4ENeUFkXZmpaXpCuwYgqAWX+wO104VYFR6PSg6w"
            + "EJSsAY+Y9AIsRH9wbTVXfvVov1T8DwNSgbzyWXnTPZ0cMQlacMPgLTjlqjrfxZeo0V02i8plCjyIFxeXYMll/Aw3KgVNnfNge9dm"
            + "ghstxSTyIoC05YLSqXdzsl3N20d4N0EFxOeXmcNfQLFpndYIalvJ/EmTIHBrmfxALFSU+a0Kxp3HSWDg2PwaWGZ1KtweoQNxsDks"
            + "sjPQnQvqu61f1CFzKGCGD4HeBMdQ6PnHflAp6b73DXsPM2B2sLXJR/fzc/FELoJCujH7fU7dN6eWL1ZIO0djJLVk0FvOdjgkYesn"
            + "Kz2tvp2mdi9NCahAMdYaedxlNU2UfhctwMRMPHUeLFaBWmQzQgwLlFzYH/60ZOJUDmgbrwB71rdCQyZkeKrztYR0EjdqsjsDCism"
            + "OKGoKVfgAug8n+QdXgY+CbdGmpKZ6LKTrv6GvssrmqW3AgkLotLG5i15s0lEunaBB3EFpHEedGH6Q5Q+HtroU2ZUnf0QCX/SY81j"
            + "HCbJxjfD0zX9SlRIgthAoUE90grWXWT2gALKbZuDPRbgbkVYMJpcCZ4Y0y13YbwBgbpt1abmEqV6iRGJRbmADtCP747sih8Skm67"
            + "Urnp2ZABlcYWZZHR5UcR2XUF4CqOVpA4XZkfW90rdTpevNqe39Qbi2F220Ej+urcvNiJxhvIuh4XSsmW1jcln51gb5pICzknGByi"
            + "Cx6ymLs0TbCrmXfkbTnHOYjcb6MrYNvymPZxIYh7j7VM9WaCJlQAtjMqckkJJOq4muhejo291hvGiBSWRW+v+eCi8yrG5cMlZO0A"
            + "Sk8IUA9nN4tKXTVRFydRo1px0k8tUDElMCMGCSqGSIb3DQEJFTEWBBTaOIl/fitzbwLsxbXMdSIjlibl8zAxMCEwCQYFKw4DAhoF"
            + "AAQULEB/xqYCgek6uy3lnOvI/mVgmLgECIn02If/+idhAgIIAA==";

        internal static readonly string CaFingerprint =
            string.Concat(SHA256.Create().ComputeHash(Convert.FromBase64String(CaDer)).Select(b => b.ToString("x2")));

        private static readonly string Providers = "{\"data\":[{\"name\":\"local\",\"type\":\"localdatabase\"}]}";

        [Fact]
        public void SetupUrlGivesTheControllerAddressAndItsConfig()
        {
            var config = Base64UrlEncoder.Encode("{\"caFingerprint\":\"" + CaFingerprint + "\",\"identityProviderName\":\"local\"}");

            var uri = UrlFormatter.ValidateControllerUrl("evsatix://Controller.Example.com:8443/" + config, out var urlConfig);

            Assert.Equal(new Uri("https://controller.example.com:8443/"), uri);
            Assert.Equal(CaFingerprint, urlConfig.CaFingerprint);
            Assert.Equal("local", urlConfig.IdentityProviderName);
        }

        [Fact]
        public void SetupUrlWithoutCaFingerprintIsRefused()
        {
            var config = Base64UrlEncoder.Encode("{\"identityProviderName\":\"local\"}");

            var e = Assert.Throws<UrlException>(() => UrlFormatter.ValidateControllerUrl("controller.example.com/" + config, out _));

            Assert.Equal(DisplayMessages.UnsupportedUrl, e.UserFriendlyError);
        }

        [Fact]
        public void ServerCertificateNotIssuedByTheStoredCaIsRefused()
        {
            using (var controller = new TestController(StandardAnswers()))
            {
                var storage = new UiLinkTests.Storage();
                storage.StoreCaCertificate("127.0.0.1", OtherCaDer);
                var loginApi = CreateLoginApi(storage, out _);

                var e = Assert.Throws<ErrorMessageException>(() =>
                    loginApi.InitializeController(controller.Url, CaFingerprint, "local", out _, out _));

                Assert.Equal(DisplayMessages.InvalidCertificateError, e.Message);
                Assert.False(loginApi.IsControllerInitialized());
            }
        }

        [Fact]
        public void EveryRequestChecksTheServerCertificateAgainstTheCa()
        {
            using (var controller = new TestController(StandardAnswers()))
            {
                var fetcher = new MultiFetcherEndpoint(10).GetFetcher(controller.Url, null, OtherCaDer, null);

                Assert.Throws<CertificateInvalidException>(() => fetcher.Fetch<CertificateContract, object>(ControllerFetcher.CaCertificatePath, null, new object[0]));
            }
        }

        [Fact]
        public void LoginDecodesTheClaimsAndEntitlementTokensOfTheController()
        {
            var claimsToken = Jwt("{\"tokenId\":\"claims-1\",\"distinguishedName\":\"CN=ann\",\"expires\":\"2030-01-02T03:04:05Z\"," +
                                  "\"plainClaims\":{\"username\":\"ann\"}}", deflate: true);
            var entitlementToken = Jwt("{\"tokenId\":\"entitlement-1\",\"expires\":\"2030-01-02T03:04:05Z\",\"allocatedIp\":{\"v4\":\"10.0.0.5\"}," +
                                       "\"entitlements\":[{\"name\":\"web\",\"policyNames\":[\"staff\"]}]}", deflate: false);
            var answers = StandardAnswers();
            answers["POST /api/authentication"] = (200, "{\"claimsToken\":\"" + claimsToken + "\"}");
            answers["POST /api/entitlements"] = (200, "{\"sites\":[{\"id\":\"site-1\",\"name\":\"Office\",\"gateways\":[{\"name\":\"gw\",\"host\":\"gw.example.com\",\"weight\":1}]," +
                                                      "\"entitlementToken\":\"" + entitlementToken + "\"}]}");
            using (var controller = new TestController(answers))
            {
                var storage = new UiLinkTests.Storage();
                // A VPN certificate already stored, so the login needs no key generation.
                storage.StoreClientCertificate(ControllerCertificate.CreateCertificateStorageName(controller.Url, "CN=ann"), "stored");
                var loginApi = CreateLoginApi(storage, out var tokens);
                loginApi.InitializeController(controller.Url, CaFingerprint, "local", out _, out _);

                loginApi.Login(new LoginData { IdentityProvider = new CredentialProvider("local", false, new Credentials("ann", "secret")) },
                    new AuthenticationDisplayMessages());

                Assert.Equal(new ClaimsTokenInfo("claims-1", "CN=ann", "ann", new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc)), tokens.ClaimsToken.Info);
                var site = Assert.Single(tokens.AuthorizationData.Tokens);
                Assert.Equal("10.0.0.5", site.TokenInfo.AllocatedIpv4);
                Assert.Equal("gw.example.com", Assert.Single(site.SiteInfo.Gateways).Host);
                Assert.Equal("web", Assert.Single(site.SiteEntitlements.Entitlements).Name);
                Assert.True(controller.Requests.Any(r => r.StartsWith("POST /api/entitlements") && r.Contains("Authorization: Bearer " + claimsToken)));
                Assert.True(controller.Requests.All(r => r.Contains("Accept: application/vnd.torlavio.client-v4+json")));
            }
        }

        [Fact]
        public void LoginTurnsRefusalsIntoOnBoardingOrSignInErrors()
        {
            var answers = StandardAnswers();
            using (var controller = new TestController(answers))
            {
                var loginApi = CreateLoginApi(new UiLinkTests.Storage(), out _);
                loginApi.InitializeController(controller.Url, CaFingerprint, "local", out _, out _);
                var loginData = new LoginData { IdentityProvider = new CredentialProvider("local", false, new Credentials("ann", "secret")) };

                answers["POST /api/authentication"] = (412, "{\"otpRequired\":true,\"otpMessage\":\"Enter your code\"}");
                var onBoarding = Assert.Throws<OnBoardingOtpException>(() => loginApi.Login(loginData, new AuthenticationDisplayMessages()));
                Assert.Equal("Enter your code", onBoarding.OtpMessage);

                answers["POST /api/authentication"] = (401, "{\"message\":\"wrong password\"}");
                var refused = Assert.Throws<ErrorMessageException>(() => loginApi.Login(loginData, new AuthenticationDisplayMessages()));
                Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed, refused.Message);
            }
        }

        [Theory]
        [InlineData(303, typeof(HttpSeeOtherException))]
        [InlineData(402, typeof(HttpLicenseException))]
        [InlineData(404, typeof(HttpNotFoundException))]
        [InlineData(500, typeof(HttpInternalServerError))]
        [InlineData(503, typeof(HttpException))]
        public void ErrorStatusesBecomeTheHttpExceptionsTheCallersCatch(int status, Type expected)
        {
            var answers = new Dictionary<string, (int, string)> { ["GET /api/certificates/ca/next"] = (status, "{}") };
            using (var controller = new TestController(answers))
            using (var fetcher = new ControllerFetcherFactory().CreateControllerFetcher(4, controller.Url, null, CaDer, 10))
            {
                var e = Assert.Throws(expected, () => fetcher.GetNextCaCertificate(null));

                Assert.Equal(status, ((HttpException)e).StatusCode);
            }
        }

        [Fact]
        public void NotAcceptableCarriesTheApiVersionsTheControllerSupports()
        {
            var answers = new Dictionary<string, (int, string)> { ["GET /api/certificates/ca"] = (406, "{\"minSupportedVersion\":5,\"maxSupportedVersion\":6}") };
            using (var controller = new TestController(answers))
            using (var fetcher = new ControllerFetcherFactory().CreateControllerFetcher(4, controller.Url, null, CaDer, 10))
            {
                var e = Assert.Throws<ControllerApiVersionIncompatibleException>(() => fetcher.GetCaCertificate());

                Assert.Equal(5, e.MinVersion);
                Assert.Equal(6, e.MaxVersion);
            }
        }

        internal static Dictionary<string, (int, string)> StandardAnswers()
        {
            return new Dictionary<string, (int, string)>
            {
                ["GET /api/certificates/ca"] = (200, "{\"certificate\":\"" + CaDer + "\"}"),
                ["GET /api/identity-providers"] = (200, Providers)
            };
        }

        private static string Jwt(string payload, bool deflate)
        {
            var bytes = Encoding.UTF8.GetBytes(payload);
            if (deflate)
            {
                var deflated = new MemoryStream();
                using (var deflater = new DeflateStream(deflated, CompressionMode.Compress))
                {
                    deflater.Write(bytes, 0, bytes.Length);
                }
                bytes = deflated.ToArray();
            }
            var header = deflate ? "{\"alg\":\"RS256\",\"zip\":\"DEF\"}" : "{\"alg\":\"RS256\"}";
            return Base64UrlEncoder.Encode(header) + "." + Base64UrlEncoder.Encode(bytes) + ".c2lnbmF0dXJl";
        }

        private static ControllerLoginApi CreateLoginApi(UiLinkTests.Storage storage, out TokenProvider tokens)
        {
            tokens = new TokenProvider();
            var certificates = new CaProvider(storage, tokens);
            var deviceInfo = new DeviceInfo { DeviceId = "device-1", MachineName = "host", Platform = "linux" };
            var controllerApi = new ControllerApi(storage, certificates, tokens, new NoDeviceClaims(), deviceInfo, 10, 300000);
            return new ControllerLoginApi(controllerApi, certificates, storage, tokens);
        }

        /// <summary>
        /// HTTPS on 127.0.0.1 with the test server certificate; answers "METHOD /path" from the
        /// table (404 otherwise) and records each request.
        /// </summary>
        internal sealed class TestController : IDisposable
        {
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly Dictionary<string, (int, string)> _answers;
            private readonly X509Certificate2 _certificate = new X509Certificate2(Convert.FromBase64String(ServerP12), "");

            public readonly List<string> Requests = new List<string>();

            public TestController(Dictionary<string, (int, string)> answers)
            {
                _answers = answers;
                _listener.Start();
                Task.Run(Serve);
            }

            public ControllerUrl Url => new ControllerUrl(new Uri($"https://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}"));

            private void Serve()
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = _listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    using (client)
                    using (var tls = new SslStream(client.GetStream()))
                    {
                        try
                        {
                            tls.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                            Answer(tls);
                        }
                        catch (Exception e) when (e is IOException || e is AuthenticationException)
                        {
                        }
                    }
                }
            }

            private void Answer(Stream tls)
            {
                var reader = new StreamReader(tls, Encoding.ASCII);
                var request = new StringBuilder();
                var length = 0;
                string line;
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    request.Append(line).Append('\n');
                    if (line.StartsWith("Content-Length:"))
                    {
                        length = int.Parse(line.Substring(15).Trim());
                    }
                }
                if (request.Length == 0)
                {
                    return;
                }
                var body = new char[length];
                for (var read = 0; read < length;)
                {
                    read += reader.Read(body, read, length - read);
                }
                var text = request.Append('\n').Append(body).ToString();
                lock (Requests)
                {
                    Requests.Add(text);
                }
                var target = string.Join(" ", text.Split(' ').Take(2));
                var (status, content) = _answers.TryGetValue(target, out var answer) ? answer : (404, "{}");
                var response = Encoding.UTF8.GetBytes($"HTTP/1.1 {status} Status {status}\r\nContent-Type: application/json\r\n" +
                                                      $"Content-Length: {Encoding.UTF8.GetByteCount(content)}\r\nConnection: close\r\n\r\n{content}");
                tls.Write(response, 0, response.Length);
                tls.Flush();
            }

            public void Dispose()
            {
                _listener.Stop();
            }
        }

        private sealed class NoDeviceClaims : IUntrustedClaimsHandler
        {
            public event UntrustedClaimsTokenUpdated OnUntrustedClaimsTokenUpdated;
            public UntrustedClaimsToken UntrustedClaimsToken { get; } = new UntrustedClaimsToken();
            public void AddReasonClaim(string claimSuffix, string value) { }
            public void StartDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
                Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction) { }
            public void CleanUp() { }
        }
    }
}
