using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RokuRemoteApp.Services.Android
{
    /// <summary>
    /// The Android TV credential: a self-signed RSA client certificate and its private key as PEM
    /// text, to which pairing adds the TV's certificate.
    /// </summary>
    public static class CertificateUtils
    {
        /// <summary>
        /// Loads the first certificate with its private key from PEM text holding both. The PKCS#12
        /// round trip gives a certificate whose key SslStream can use for client authentication.
        /// </summary>
        public static X509Certificate2 LoadCertificateFromPEM(string pem)
        {
            using var certificate = X509Certificate2.CreateFromPem(pem, pem);
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
        }

        /// <summary>
        /// Makes a new self-signed RSA client certificate and returns it with its private key as PEM
        /// text.
        /// </summary>
        public static string CreateClientCertificatePem()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=Lanbenor TV Control", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            return certificate.ExportCertificatePem() + "\n" + rsa.ExportPkcs8PrivateKeyPem() + "\n";
        }
    }
}
