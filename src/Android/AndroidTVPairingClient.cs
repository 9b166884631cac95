using System;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace RokuRemoteApp.Services.Android
{
    /// <summary>
    /// Pairs with an Android TV on its pairing port: the TV shows a six-hex-digit code, the secret
    /// made from it and both certificates admits the client certificate, and that certificate's PEM,
    /// followed by the TV's certificate, is the credential.
    /// </summary>
    public class AndroidTVPairingClient : AndroidTVClientBase, TVPairingClient
    {
        private const int PairingPort = 6467;
        private const int ResponseTimeoutMs = 10000;
        private const int ProtocolVersion = 2;
        private const int StatusOk = 200;
        private const int HexadecimalEncoding = 3;
        private const int CodeLength = 6;
        private const int InputRole = 1;

        private readonly string _certificatePem;
        private Task? _initiation;

        /// <summary>
        /// Creates a pairing client; with no client certificate a new self-signed one is made.
        /// </summary>
        public AndroidTVPairingClient(string ip, string? clientCertificatePem)
            : base(ip, PairingPort, SslProtocols.Tls12, clientCertificatePem)
        {
            _certificatePem = clientCertificatePem ?? CertificateUtils.CreateClientCertificatePem();
            if (clientCertificatePem == null)
                SetClientCertificate(_certificatePem);
        }

        /// <summary>
        /// Sends the pairing request, the options and the configuration, each answered by the TV,
        /// after which the TV shows the code.
        /// </summary>
        public Task InitiatePairingAsync() => _initiation = InitiateAsync();

        private async Task InitiateAsync()
        {
            var stream = await Task.Run(GetNetworkStream).ConfigureAwait(false);
            var encoding = AndroidTVMessage.Encode((1, HexadecimalEncoding), (2, CodeLength));
            await ExchangeAsync(stream, 10, AndroidTVMessage.Encode((1, "com.lanbenor.tvcontrol"), (2, "Lanbenor TV Control"))).ConfigureAwait(false);
            await ExchangeAsync(stream, 20, AndroidTVMessage.Encode((1, encoding), (3, InputRole))).ConfigureAwait(false);
            await ExchangeAsync(stream, 30, AndroidTVMessage.Encode((1, encoding), (2, InputRole))).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the secret made from the code the TV shows and returns the PEM credential, which pins
        /// the TV's certificate for the remote connection. A code whose first two digits do not match
        /// the secret's first byte is wrong and is sent nowhere.
        /// </summary>
        public async Task<string> CompletePairingAsync(string confirmationCode)
        {
            await (_initiation ?? throw new Exception("Pairing was not initiated.")).ConfigureAwait(false);
            var stream = GetNetworkStream();

            var client = _clientCertificate!.GetRSAPublicKey()!.ExportParameters(false);
            using var serverCertificate = X509CertificateLoader.LoadCertificate(stream.RemoteCertificate!.GetRawCertData());
            var server = serverCertificate.GetRSAPublicKey()!.ExportParameters(false);
            var secret = SHA256.HashData([.. client.Modulus!, .. client.Exponent!, .. server.Modulus!, .. server.Exponent!,
                .. Convert.FromHexString(confirmationCode.Substring(2, 4))]);
            if (secret[0] != Convert.ToByte(confirmationCode.Substring(0, 2), 16))
                throw new Exception("The code is wrong.");

            await ExchangeAsync(stream, 40, AndroidTVMessage.Encode((1, secret))).ConfigureAwait(false);
            Dispose();
            return _certificatePem + serverCertificate.ExportCertificatePem() + "\n";
        }

        /// <summary>
        /// Sends one pairing message in the outer message and waits for the TV's answer, which must
        /// carry status 200.
        /// </summary>
        private static async Task ExchangeAsync(SslStream stream, int field, byte[] message)
        {
            using var cts = new CancellationTokenSource(ResponseTimeoutMs);
            var outer = AndroidTVMessage.Encode((1, ProtocolVersion), (2, StatusOk), (field, message));
            await stream.SendMessageAsync(outer, cts.Token).ConfigureAwait(false);
            var answer = AndroidTVMessage.Decode(await stream.ReadMessageAsync(cts.Token).ConfigureAwait(false));
            if (answer.Number(2) != StatusOk)
                throw new Exception($"Android TV refused pairing (status {answer.Number(2)}).");
        }
    }
}
