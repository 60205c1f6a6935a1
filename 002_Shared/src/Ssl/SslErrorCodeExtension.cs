using Shared.Client.Resources;
using Shared.Ssl.Exceptions;

namespace Shared.Ssl
{
    /// <summary>
    /// Maps native connect error codes to exception types; unmapped codes become
    /// SslConnectException.
    /// </summary>
    internal static class SslErrorCodeExtension
    {
        public static System.Exception ToException(this SslErrorCode errorCode)
        {
            switch (errorCode)
            {
                case SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR:
                case SslErrorCode.ERR_CONNECT_CA_CERT_ERROR:
                case SslErrorCode.ERR_CONNECT_CRL_ERROR:
                    return new CertificateInvalidException(I18NHelper.Localize("Exception.InvalidCert"));
                case SslErrorCode.ERR_CONNECT_NAME_ERROR:
                    return new CertificateHostnameNotMatchedException();
                default:
                    return new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
            }
        }
    }
}
