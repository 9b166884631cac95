/*
 * Pairs this remote with a Fire TV in two steps that share one FireTVClient. InitiatePairingAsync
 * launches the remote app over DIAL, pauses, then asks the TV to display a PIN.
 * CompletePairingAsync verifies the PIN the user typed and returns the resulting token wrapped in
 * JSON.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace RokuRemoteApp.Services.FireTV
{
    public class FireTVPairingClient : FireTVClientBase, TVPairingClient
    {
        private const string FriendlyName = "LanbeNor Remote";
        private readonly FireTVClient _client;

        public FireTVPairingClient(string ip) : this(ip, 0) { }

        public FireTVPairingClient(string ip, int dialPort) : base(ip, dialPort)
        {
            // The shared client starts with an empty token, since none exists until pairing
            // succeeds.
            _client = new FireTVClient(ip, dialPort, string.Empty, null);
        }

        public async Task InitiatePairingAsync()
        {
            await SendDialRequestAsync("POST", "/apps/FireTVRemote", null).ConfigureAwait(false);
            
            // Give the Fire TV a moment to wake its Dial listener
            await Task.Delay(1500).ConfigureAwait(false);

            await _client.DisplayPinAsync(FriendlyName).ConfigureAwait(false);
        }

        public async Task<string> CompletePairingAsync(string confirmationCode)
        {
            // Null or whitespace-only input trims to empty and is rejected before any network
            // call.
            string pin = confirmationCode?.Trim() ?? string.Empty;
            if (pin.Length == 0)
                throw new Exception("Please enter the PIN shown on your Fire TV.");

            string token = await _client.VerifyPinAsync(pin).ConfigureAwait(false);
            // A null or empty token from verification counts as failure.
            if (string.IsNullOrEmpty(token))
                throw new Exception("Incorrect PIN or pairing timed out. Please be sure the TV is on and try again.");

            // Return a JSON blob containing the pairing token.
            var dict = new JsonObject { ["token"] = token };
            // A token "abc" yields {"token":"abc"}.
            return dict.ToJsonString();
        }
    }
}
