/*
 * Pairs with a webOS TV that has no stored key by sending a PROMPT register message and waiting
 * for the client key the TV issues. InitiatePairingAsync must run first: it creates the key
 * waiter, connects without registering and sends the register message. The base class routes a
 * "registered" client key to OnClientKeyReceived and any "error" to OnPairingError, and these
 * settle the waiter. CompletePairingAsync then waits up to 60 seconds for that result.
 */
using System.Text.Json.Nodes;
using System.Text.Json;
using RokuRemoteApp.Services.Model;

namespace RokuRemoteApp.Services.WebOS
{
    public class WebOSPairingClient : WebOSClientBase, TVPairingClient
    {
        /// <summary>
        /// Sixty seconds for the user to accept the prompt on the TV.
        /// </summary>
        private const int AcceptTimeoutMs = 60000;
        private TaskCompletionSource<string>? _clientKeyTcs;

        public WebOSPairingClient(string ip) : base(ip)
        {
        }

        public async Task InitiatePairingAsync()
        {
            // A new waiter for each pairing attempt, created before connecting so that a key
            // arriving early is not lost.
            _clientKeyTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            await ConnectAsync().ConfigureAwait(false);

            var payload = new JsonObject
            {
                ["forcePairing"] = false,
                ["pairingType"] = "PROMPT",
                ["manifest"] = BuildManifest()
            };

            var message = new JsonObject
            {
                ["type"] = "register",
                ["id"] = "reg" + Guid.NewGuid().ToString(),
                ["payload"] = payload
            };

            // Sent raw, without an entry in the pending table, so the reply reaches the caller
            // only through the two overrides below.
            await SendRawAsync(message.ToJsonString()).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits until the user confirms the pairing prompt on the TV and the client-key
        /// arrives over the open connection.
        /// </summary>
        public async Task<string> CompletePairingAsync(string confirmationCode)
        {
            // Calling this before InitiatePairingAsync throws, because there is no waiter yet.
            var tcs = _clientKeyTcs ?? throw new Exception("Pairing was not initiated.");
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(AcceptTimeoutMs)).ConfigureAwait(false);
            if (completed != tcs.Task)
                throw new Exception("Timed out waiting for the pairing prompt to be accepted on the TV.");

            return await tcs.Task.ConfigureAwait(false);
        }

        protected override void OnClientKeyReceived(string clientKey)
        {
            // TrySetResult keeps only the first key; later "registered" messages leave the result
            // unchanged.
            _clientKeyTcs?.TrySetResult(clientKey);
        }

        protected override void OnPairingError(Exception error)
        {
            _clientKeyTcs?.TrySetException(error);
        }
    }
}
