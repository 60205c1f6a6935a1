using System;
using Shared.Client.Resources;
using Shared.Openssl.Exceptions;

namespace Shared.Openssl
{
    internal static class SslErrorCodeExtension
    {
        /// <summary>
        /// Client and CA certificate errors share one localized message; a hostname mismatch
        /// is a subtype of CertificateInvalidException.
        /// </summary>
        public static Exception ToException(this SslErrorCode errorCode)
        {
            switch (errorCode)
            {
                case SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR:
                case SslErrorCode.ERR_CONNECT_CA_CERT_ERROR:
                    return new CertificateInvalidException(I18NHelper.Localize("Exception.InvalidCert"));
                case SslErrorCode.ERR_CONNECT_NAME_ERROR:
                    return new CertificateHostnameNotMatchedException();
                default:
                    return new OpenSslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
            }
        }
    }
}
