using System;
using Shared.Client.Resources;
using Shared.Openssl.Exceptions;

namespace Shared.Openssl
{
    internal static class SslErrorCodeExtension
    {
        /// <summary>
        /// Expired and unverifiable certificates share one localized message; a hostname mismatch
        /// is a subtype of CertificateInvalidException.
        /// </summary>
        public static Exception ToException(this SslErrorCode errorCode)
        {
            switch (errorCode)
            {
                case SslErrorCode.ERR_CERTIFICATE_EXPIRED:
                case SslErrorCode.ERR_CERTIFICATE_VERIFY_FAILED:
                    return new CertificateInvalidException(I18NHelper.Localize("Exception.InvalidCert"));
                case SslErrorCode.ERR_CONNECT_NAME_ERROR:
                    return new CertificateHostnameNotMatchedException();
                default:
                    return new OpenSslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
            }
        }
    }
}
