using System.Net.WebSockets;

namespace RokuRemoteApp.Services.Samsung
{
    /// <summary>
    /// Samsung Tizen pairing (prompt mode): connecting to the remote-control channel without a
    /// token makes the TV ask its user to allow the remote; once allowed, the TV issues the token
    /// that later commands connect with.
    /// </summary>
    public class SamsungPairingClient : TVPairingClient
    {
        private const int AcceptTimeoutMs = 60000;

        private readonly string _ip;
        private TaskCompletionSource<string>? _tokenTcs;

        public SamsungPairingClient(string ip)
        {
            _ip = ip;
        }

        public async Task InitiatePairingAsync()
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _tokenTcs = tcs;

            ClientWebSocket ws;
            try
            {
                ws = await SamsungTVClient.OpenChannelAsync(_ip, null).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
                throw;
            }

            _ = Task.Run(() => WaitForTokenAsync(ws, tcs));
        }

        /// <summary>
        /// Waits until the user allows the remote on the TV and returns the token it issued.
        /// </summary>
        public Task<string> CompletePairingAsync(string confirmationCode)
        {
            var tcs = _tokenTcs ?? throw new Exception("Pairing was not initiated.");
            return tcs.Task;
        }

        private static async Task WaitForTokenAsync(ClientWebSocket ws, TaskCompletionSource<string> tcs)
        {
            using (ws)
            {
                try
                {
                    using var cts = new CancellationTokenSource(AcceptTimeoutMs);
                    var data = await SamsungTVClient.AwaitConnectAsync(ws, cts.Token).ConfigureAwait(false);
                    var token = data?["token"]?.GetValue<string>();
                    if (string.IsNullOrEmpty(token))
                        throw new Exception("The TV did not issue a token.");
                    tcs.TrySetResult(token);
                    await SamsungTVClient.CloseAsync(ws).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    tcs.TrySetException(new Exception("Timed out waiting for the pairing prompt to be accepted on the TV."));
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }
        }
    }
}
