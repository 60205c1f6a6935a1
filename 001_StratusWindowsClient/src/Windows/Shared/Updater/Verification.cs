using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Shared.Cryptography;
using Shared.Debug;
using Windows.Shared.Security;

namespace Windows.Shared.Updater
{
    public static class Verification
    {
        #region MyRegion

        /// <summary>
        /// Base64 PEM bodies of the accepted publisher certificates, filled once by the static
        /// constructor. An update file passes only if its signer matches one of these entries.
        /// </summary>
        private static readonly List<string> CertificateList;

        #endregion

        /// <summary>
        /// Returns true only when the file carries an embedded signature that the system accepts
        /// and its signing certificate matches a pinned entry. A file with no certificate is
        /// rejected before the signature check runs.
        /// </summary>
        public static bool VerifyCert(string path)
        {
            Log.Info($"Verifying certificate of '{path}'.");
            var cert = path.GetAppCertificate();
            if (cert == null)
            {
                Log.Info("Couldn't find any certificate on file.");
                return false;
            }

            // The full certificate text goes to debug level only. Thumbprint and simple name are
            // logged at info level so a rejected file can be compared against the pinned list.
            Log.Debug($"Certificate: {cert}");
            Log.Info($"Certificate Thumbprint: {cert.GetSha2Thumbprint()}");
            Log.Info($"Certificate SimpleName: {cert.GetSimpleName()}");

            // Both checks are required. The system check proves the signature chain and file
            // integrity, and the pinned match limits acceptance to these publishers. Because of
            // short-circuit evaluation, the pinned comparison runs only after the signature check
            // passes.
            return WinTrust.VerifyEmbeddedSignature(path) && IsCertValid(cert);
        }

        /// <summary>
        /// A match needs both the thumbprint and the simple name to be equal. An unknown
        /// certificate is compared against every entry, and each entry is parsed again on every
        /// call.
        /// </summary>
        private static bool IsCertValid(X509Certificate2 cert)
        {
            foreach (string singleCert in CertificateList)
            {
                // The entries are Base64 text without PEM headers. The certificate constructor
                // accepts this text as bytes and decodes it.
                var certificateBytes = System.Text.Encoding.UTF8.GetBytes(singleCert);
                var backCert = new X509Certificate2(certificateBytes);
                if (backCert.Thumbprint == cert.Thumbprint && backCert.GetSimpleName() == cert.GetSimpleName())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The list is built once before first use of the class. Adding a publisher means appending
        /// another Base64 body here, and order does not affect the result.
        /// </summary>
        static Verification()
        {
            List<string> lst = new List<string>();
            lst.Add(@"MIIFRDCCBCygAwIBAgIQCzSxQNUx5Uxsn1zmDcpCSjANBgkqhkiG9w0BAQsFADBy
MQswCQYDVQQGEwJVUzEVMBMGA1UEChMMRGlnaUNlcnQgSW5jMRkwFwYDVQQLExB3
d3cuZGlnaWNlcnQuY29tMTEwLwYDVQQDEyhEaWdpQ2VydCBTSEEyIEFzc3VyZWQg
SUQgQ29kZSBTaWduaW5nIENBMB4XDTE4MDUyOTAwMDAwMFoXDTIxMDYwMjEyMDAw
MFowgYAxCzAJBgNVBAYTAlVTMRAwDgYDVQQIEwdGbG9yaWRhMRUwEwYDVQQHEwxD
b3JhbCBHYWJsZXMxIzAhBgNVBAoTGkN5eHRlcmEgVGVjaG5vbG9naWVzLCBJbmMu
MSMwIQYDVQQDExpDeXh0ZXJhIFRlY2hub2xvZ2llcywgSW5jLjCCASIwDQYJKoZI
hvcNAQEBBQADggEPADCCAQoCggEBAK3DQfF1bNpU8Ot9XAh38vvWXmfL9oDpVCQX
K59fiDtK/kv8Jb19jHaH9eTfdZ+kVfyJVZu7Qdwc941FzF7SWTMUb+gSrIPgTTfU
P06RW3/Sc5tSBKH9XmF8OrTXREBwqYOAzX4nLdXbRJulKXylF8Osg14dTK8VaYvn
/g3j2MxzeTN0oAfWiMfdP1XadtRQHmeVi03Lbs54j3unXEkUBay8d15oh2Mg0UZN
NI4G6MVm6P2Jk026sZvgkvgp4eIeKyRwwoIUjJhqbplTZ7rJM3Ksz43eW7GHRTMs
wckMHP3q1lgyBCHQ25ETtid/LPfWjZgos5apo8H7bM0Y/PU6rtUCAwEAAaOCAcUw
ggHBMB8GA1UdIwQYMBaAFFrEuXsqCqOl6nEDwGD5LfZldQ5YMB0GA1UdDgQWBBTa
rLrScA5sexTX2AnqsYUWojAtwzAOBgNVHQ8BAf8EBAMCB4AwEwYDVR0lBAwwCgYI
KwYBBQUHAwMwdwYDVR0fBHAwbjA1oDOgMYYvaHR0cDovL2NybDMuZGlnaWNlcnQu
Y29tL3NoYTItYXNzdXJlZC1jcy1nMS5jcmwwNaAzoDGGL2h0dHA6Ly9jcmw0LmRp
Z2ljZXJ0LmNvbS9zaGEyLWFzc3VyZWQtY3MtZzEuY3JsMEwGA1UdIARFMEMwNwYJ
YIZIAYb9bAMBMCowKAYIKwYBBQUHAgEWHGh0dHBzOi8vd3d3LmRpZ2ljZXJ0LmNv
bS9DUFMwCAYGZ4EMAQQBMIGEBggrBgEFBQcBAQR4MHYwJAYIKwYBBQUHMAGGGGh0
dHA6Ly9vY3NwLmRpZ2ljZXJ0LmNvbTBOBggrBgEFBQcwAoZCaHR0cDovL2NhY2Vy
dHMuZGlnaWNlcnQuY29tL0RpZ2lDZXJ0U0hBMkFzc3VyZWRJRENvZGVTaWduaW5n
Q0EuY3J0MAwGA1UdEwEB/wQCMAAwDQYJKoZIhvcNAQELBQADggEBAKSNHpvaDFv6
vzWkR6jqiNv0ecsccgNZX1jJSL/u6pHteobPeHcZPbczTMaP3rXdnklzjOFGRE79
NVwAVLjxqjy8DzTjGO3Nxp5dXgJVBBZ3kuXjiTmcuYuR0/ovbKnEw6fabJh2mzix
IoXNx/ZDt/3PJ7mIjjFbpzN8Smjxv8JMxvBqHoaGX3mhI+gBxCojg1rG3gsIY6Dk
2V0nfsRTWz/4DYvnhSB55rAVcgJJYevYAW//g+6hJ6KWqq8QZGM5oR/NxzBi7x0T
dTiOFBS9kat90JL+n0KnKBrKV8f1y8TtsxkfU6Sdrx/xEAyQJ0kwM2ZIRdx4j4wF
7ypM6Of40UE=");
            lst.Add(@"MIIGfjCCBGagAwIBAgIQBHZBPa/lbujeDDbgrDUArzANBgkqhkiG9w0BAQsFADBp
MQswCQYDVQQGEwJVUzEXMBUGA1UEChMORGlnaUNlcnQsIEluYy4xQTA/BgNVBAMT
OERpZ2lDZXJ0IFRydXN0ZWQgRzQgQ29kZSBTaWduaW5nIFJTQTQwOTYgU0hBMzg0
IDIwMjEgQ0ExMB4XDTIxMDUyOTAwMDAwMFoXDTI0MDYwNTIzNTk1OVowgYIxCzAJ
BgNVBAYTAlVTMRAwDgYDVQQIEwdGbG9yaWRhMRUwEwYDVQQHEwxDb3JhbCBHYWJs
ZXMxJDAiBgNVBAoTG0N5eHRlcmEgQ3liZXJzZWN1cml0eSwgSW5jLjEkMCIGA1UE
AxMbQ3l4dGVyYSBDeWJlcnNlY3VyaXR5LCBJbmMuMIIBIjANBgkqhkiG9w0BAQEF
AAOCAQ8AMIIBCgKCAQEAyk0EtVM7C7yP5SQYwo/6h6UOMteFsXEQIH2Svc7pX+9+
gQIo+gwg1P0v0g6mFwXt+c94VEuPKIC0ewPvWUL/6D6fcQldEnlnModx6ViOLPbb
PXODMwo077htfNEAJoPbIaWHuNQyhK6pP1EbjQ2a+4QgnRQeJ5/bObGOg/qaBiah
0hhGGCFMOsYGqYwKp/3y6sp21pNyp3MBaQOtAreJbvpXSDcFKd2yjO7WNBlDeJnT
18BQlbuuszOLtlNPVRm9LAeSktvY0goK2ZjgTvEkFfuunBk0rKIg+JJZTI2kdXmZ
Y1wUGW9y1C01GKORBBIj5JPWG8em3AFrHj52wactXQIDAQABo4ICBjCCAgIwHwYD
VR0jBBgwFoAUaDfg67Y7+F8Rhvv+YXsIiGX0TkIwHQYDVR0OBBYEFPWo8n1uQsuY
IBOKLzOytQIr7oyRMA4GA1UdDwEB/wQEAwIHgDATBgNVHSUEDDAKBggrBgEFBQcD
AzCBtQYDVR0fBIGtMIGqMFOgUaBPhk1odHRwOi8vY3JsMy5kaWdpY2VydC5jb20v
RGlnaUNlcnRUcnVzdGVkRzRDb2RlU2lnbmluZ1JTQTQwOTZTSEEzODQyMDIxQ0Ex
LmNybDBToFGgT4ZNaHR0cDovL2NybDQuZGlnaWNlcnQuY29tL0RpZ2lDZXJ0VHJ1
c3RlZEc0Q29kZVNpZ25pbmdSU0E0MDk2U0hBMzg0MjAyMUNBMS5jcmwwPgYDVR0g
BDcwNTAzBgZngQwBBAEwKTAnBggrBgEFBQcCARYbaHR0cDovL3d3dy5kaWdpY2Vy
dC5jb20vQ1BTMIGUBggrBgEFBQcBAQSBhzCBhDAkBggrBgEFBQcwAYYYaHR0cDov
L29jc3AuZGlnaWNlcnQuY29tMFwGCCsGAQUFBzAChlBodHRwOi8vY2FjZXJ0cy5k
aWdpY2VydC5jb20vRGlnaUNlcnRUcnVzdGVkRzRDb2RlU2lnbmluZ1JTQTQwOTZT
SEEzODQyMDIxQ0ExLmNydDAMBgNVHRMBAf8EAjAAMA0GCSqGSIb3DQEBCwUAA4IC
AQAxPKUB8I2Q6pYqmTHWmI5Y3ZfXtAX3Gv810ll/UVgfstfZoCh3n2uo9DlSZnjo
W+Y/WUfZAy6eQ3wBD0woPZRZQgc95r83ZzPyMxrT4XNN6+X6yL9vfZ170VNVSGAi
gn6jbtlXQYrtNDYGLZTymRFN4uc82y9Z5M/WuKFc+wI+XYtyL3pKevvuFWB9sgjl
7aM/8Mhh0Jo/P6FJ3y9zOwsTh3gt88DK42wPaysnjvIGcDvm3m7d3VhQyvcnSB3g
JimYoOy2RgedOKJC8eWH/v6mtcFJ0AHCMAhQpU2qbuAYui7eHSAWhO49qbTGKGvC
5PLZYbl57gUjmvqhHsAVdnEHBNUHXXE2+U6MsrAQDf71XTh6FVjbNbMbb8ScHGM5
C4rn0g9dnq6ZH+OT1EXeLWFXVBvdx8b1YTumbkMFO5muCJ0vB/P+8eE9JZrmwkYZ
VPg1wX15SDRs2YUMRxzxC83fEyyAjPzGMO6dJw5agSzvYlYuGQD/WR9h9pP4tQqH
/DHYBrES87FaTw/PakhhpoeABQPW9cMNOMcM5X1RGIkWxlqUUIgjhuKrODZfrFG6
25OIs3//vindkha8kwvjFnyGyHuDglf9CraXZ0pbYnvQIMruXcRZigNoIeGQAXhe
tirabgdD4Z+m+JBC6afGdDBQNkCBm1DTQy2jhkAB5+hvEA==");
            lst.Add(@"MIIHfjCCBWagAwIBAgIQD8g+glo/NhENFZBdOtN0FTANBgkqhkiG9w0BAQsFADBp
MQswCQYDVQQGEwJVUzEXMBUGA1UEChMORGlnaUNlcnQsIEluYy4xQTA/BgNVBAMT
OERpZ2lDZXJ0IFRydXN0ZWQgRzQgQ29kZSBTaWduaW5nIFJTQTQwOTYgU0hBMzg0
IDIwMjEgQ0ExMB4XDTIyMDIxODAwMDAwMFoXDTI1MDIxOTIzNTk1OVowgYIxCzAJ
BgNVBAYTAlVTMRAwDgYDVQQIEwdGbG9yaWRhMRUwEwYDVQQHEwxDb3JhbCBHYWJs
ZXMxJDAiBgNVBAoTG0FwcGdhdGUgQ3liZXJzZWN1cml0eSwgSU5DLjEkMCIGA1UE
AxMbQXBwZ2F0ZSBDeWJlcnNlY3VyaXR5LCBJTkMuMIICIjANBgkqhkiG9w0BAQEF
AAOCAg8AMIICCgKCAgEAr98HLU071Fch5KoqZ9CqCg+uIozxE3ggEsLwFKk4zi0+
Ruf0hj8YX0ZwLeBgMgW8MiogKcygy0ij7Yyi3Rt6qkykHJb0X1R26l/+QZB7wMcC
EAQg8IWXPJmHr3npzEaBiG1nO06F5f8/j8dUo62uUQbg3GIpJuNkcCQP7ea59mqY
BrxKNXQjfSlAI8no+C/L2xUVTYuZ9Knk1TAGZa9ee5oLtJIlve6/60eK1bOJWTrK
Ik0wI1mIi9FhxTqNnLHSEIdgEl9UPRsUH3zPFettNA01gHJJYxOZCIrA3gO/SSvg
91r2bUMlx9sUY/1Xzzo/FIPP05ZAWasx4zLkIj8wWdbjg2ayc5mGAwO5YTl2OOFb
SaJ/AIu6+ISe9lto4AZzEjL2vmYgAmxar7FuiiNqEuNKY2pdVXnECio0rNd8SBOG
T0m5J7Zv+BYqNQdAszR/dfs0ajT4gn6Ca1BuxaJxCGO25TFLHGeWWczliWryPKqG
yqNk59DLf1bluHDYRUWKjK0AbC7evQ5G+d5lxHGFO8w1rN0hoA5lMgrQB2XnXwxu
mFHCC3KkhstpxikV3sLZGm1cKkqIjaTq3Du15z6LM4MtQ9Mcwa+TdR4ZS9mkvSK3
njk18cE5ieag7fjzrKMxMBMxhydS67/FZ5/rPDwwiTmNuJjx4DoZ1b9H/vuioXkC
AwEAAaOCAgYwggICMB8GA1UdIwQYMBaAFGg34Ou2O/hfEYb7/mF7CIhl9E5CMB0G
A1UdDgQWBBSF9d9yZVmO3bUMuDJKpnx9oi6NmDAOBgNVHQ8BAf8EBAMCB4AwEwYD
VR0lBAwwCgYIKwYBBQUHAwMwgbUGA1UdHwSBrTCBqjBToFGgT4ZNaHR0cDovL2Ny
bDMuZGlnaWNlcnQuY29tL0RpZ2lDZXJ0VHJ1c3RlZEc0Q29kZVNpZ25pbmdSU0E0
MDk2U0hBMzg0MjAyMUNBMS5jcmwwU6BRoE+GTWh0dHA6Ly9jcmw0LmRpZ2ljZXJ0
LmNvbS9EaWdpQ2VydFRydXN0ZWRHNENvZGVTaWduaW5nUlNBNDA5NlNIQTM4NDIw
MjFDQTEuY3JsMD4GA1UdIAQ3MDUwMwYGZ4EMAQQBMCkwJwYIKwYBBQUHAgEWG2h0
dHA6Ly93d3cuZGlnaWNlcnQuY29tL0NQUzCBlAYIKwYBBQUHAQEEgYcwgYQwJAYI
KwYBBQUHMAGGGGh0dHA6Ly9vY3NwLmRpZ2ljZXJ0LmNvbTBcBggrBgEFBQcwAoZQ
aHR0cDovL2NhY2VydHMuZGlnaWNlcnQuY29tL0RpZ2lDZXJ0VHJ1c3RlZEc0Q29k
ZVNpZ25pbmdSU0E0MDk2U0hBMzg0MjAyMUNBMS5jcnQwDAYDVR0TAQH/BAIwADAN
BgkqhkiG9w0BAQsFAAOCAgEAgT9kBSWsNnCCpAwwxAuJe4NVfgp25wC5+6tiByfz
YrACo4MhElXTc0msKFhzyJDyAHgdRORqNpBATenYOWYF/+cU0OX9MJ9YJ4AesDjG
ISyJHsN8BdQJlUv75CeelKo0OPSqhXojn1+NR0vy1QRaOln67O66gkiE2lrvYw0Z
uo0NSvnDF8F9FUHB/7sWco+pe84FwqR6ZeyOd7L0ncHwRFIOfmUMnVEaLST3/za1
IoR1kjNH8UtlzTAYLv112XnvNLX/WnwBxTh0gMBQHWEla/l2gqvRlfVcHeeJX2SX
TDvP+GYtOv0e67dChXsuMbG49FlvN7/lUb9i4p5hQiIOIZWOo8IBUmrGxeqqBpmL
nFFcpPjQBEp8FViawBMpRFXiNdMaqJ+R4b5aJuH4I4zjMze3OigK2uAfSfGWkG2Y
8fMlRBoCPNyrR4YEyX6+KGHoxpgHzPOwyh61DvLsJwD85gVXi62+RdZuX6+HdDPP
w4bo+mBXcj55OtCuJaDVUJULpLgnK3f+Pdi11s7rgmR1KVAFsg8XKAY44Ze/L1eu
XbMMyVgC+XX79cudXuwQL4iJpfOFOLJ7UNMZK0fnCtXxncKtD4OBMn3AujW9Ottj
++ggM3OwMshjUkFbne/78DJkq3dcjdu3R/ckkanjCz6LzMOS6MtdIoxGC1GkADIY
3GA=");
            CertificateList = lst;
        }
    }
}
