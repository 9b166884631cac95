/*
 * Manages one secure WebSocket session to a webOS TV on port 3001 and matches JSON replies to
 * requests by their id. ConnectAsync opens the socket and starts a background receive loop. It
 * then registers, if the subclass supplies a stored client key. After that, SendRequestAsync sends
 * request messages, each with a TaskCompletionSource. That waiter sits in the shared pending table
 * until HandleMessage completes or fails it, or a timeout removes it. Subclasses hook in through
 * three virtual methods: supplying the stored key, receiving a newly issued key and hearing about
 * error messages. Sends are serialized by a semaphore, and losing the connection fails every
 * pending request and clears the registered flag.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Security;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using RokuRemoteApp.Services.Model;

namespace RokuRemoteApp.Services.WebOS
{
    public abstract class WebOSClientBase : IDisposable
    {
        protected const int SecurePort = 3001;
        /// <summary>
        /// Ordinary requests wait ten seconds and registration waits five. A request that passes
        /// its limit is removed from the pending table, so a late reply to it is ignored.
        /// </summary>
        private const int ResponseTimeoutMs = 10000;
        private const int RegisterTimeoutMs = 5000;

        protected readonly string ip;
        /// <summary>
        /// Replaced on every reconnect; the receive loop reads the socket instance it was started
        /// with, not this field.
        /// </summary>
        private ClientWebSocket? _ws;
        /// <summary>
        /// Belongs to the receive loop of the current socket and is cancelled by CloseInternal
        /// before that socket is aborted.
        /// </summary>
        private CancellationTokenSource? _receiveCts;
        /// <summary>
        /// Set by a "registered" message or a finished RegisterWithTVAsync. Cleared by
        /// CloseInternal and FailAllPending. ConnectAsync reuses the socket only while this is
        /// true.
        /// </summary>
        protected bool isRegistered;

        /// <summary>
        /// Maps a message id to the waiter for its reply. An entry is added just before sending and
        /// removed by whichever comes first: reply, error, timeout, send failure or connection
        /// loss.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonNode>> _pending = new();
        /// <summary>
        /// ClientWebSocket allows only one send in flight at a time, so all outgoing text passes
        /// through this one-slot lock.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        protected WebOSClientBase(string ip)
        {
            this.ip = ip;
        }

        /// <summary>
        /// Returning null or empty makes RegisterWithTVAsync return at once, leaving the socket
        /// open but unregistered.
        /// </summary>
        protected virtual string? GetStoredClientKey() => null;

        protected virtual void OnClientKeyReceived(string clientKey)
        {
        }

        /// <summary>
        /// Called for every "error" message, not only those tied to pairing, just before the
        /// matching request is failed.
        /// </summary>
        protected virtual void OnPairingError(Exception error)
        {
        }

        /// <summary>
        /// Opens the WSS connection and registers with the TV if a client-key is
        /// available. Reuses an existing open, registered connection.
        /// </summary>
        protected async Task ConnectAsync()
        {
            // An open socket that never registered does not count, so without a stored key the
            // connection is torn down and reopened on every call.
            if (_ws is { State: WebSocketState.Open } && isRegistered)
                return;

            // CloseInternal cancels the old receive loop first, so that loop's ending exception
            // does not fail any pending request.
            if (_ws != null)
                CloseInternal();

            var ws = new ClientWebSocket();
            // TVs use a self-signed TLS certificate, so bypass validation.
            ws.Options.RemoteCertificateValidationCallback = (object _, System.Security.Cryptography.X509Certificates.X509Certificate? _, System.Security.Cryptography.X509Certificates.X509Chain? _, SslPolicyErrors _) => true;
            ws.Options.SetRequestHeader("Origin", "null");
            ws.Options.SetRequestHeader("User-Agent", "Lanbenor TV Control/1.0");

            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                try
                {
                    await ws.ConnectAsync(new Uri($"wss://{ip}:{SecurePort}"), cts.Token)
                            .ConfigureAwait(false);
                }
                catch
                {
                    // A failed handshake disposes only the new socket; _ws is still null at this
                    // point, so later sends report "Not connected to TV".
                    ws.Dispose();
                    throw;
                }
            }

            _ws = ws;
            _receiveCts = new CancellationTokenSource();
            // The loop must be running before registration, because the "registered" reply that
            // completes RegisterWithTVAsync arrives through it. Nothing awaits this task, so its
            // failures show only as failed pending requests.
            _ = Task.Run(() => ReceiveLoopAsync(ws, _receiveCts.Token));

            await RegisterWithTVAsync().ConfigureAwait(false);
        }

        private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken token)
        {
            // Frames are read 8192 bytes at a time and appended until EndOfMessage, so one text
            // message can span several reads before HandleMessage sees it.
            var buffer = new byte[8192];
            var sb = new StringBuilder();
            try
            {
                while (ws.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // A close frame from the TV ends the loop and fails all outstanding
                            // requests, even though no exception was raised.
                            FailAllPending(new Exception("WebSocket closed"));
                            return;
                        }

                        sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    }
                    while (!result.EndOfMessage);

                    var text = sb.ToString();
                    sb.Clear();
                    HandleMessage(text);
                }
            }
            catch (Exception ex)
            {
                // A loop closed for a reconnect leaves the new connection's requests alone.
                if (!token.IsCancellationRequested)
                    FailAllPending(ex);
            }
        }

        /// <summary>
        /// Malformed JSON and non-object messages are dropped. Messages without an id still run the
        /// registration and error hooks, but they complete no waiter, because Complete and Fail
        /// ignore empty ids.
        /// </summary>
        private void HandleMessage(string text)
        {
            JsonNode? root;
            try
            {
                root = JsonNode.Parse(text);
            }
            catch
            {
                return;
            }

            if (root is not JsonObject message)
                return;

            var type = message["type"]?.GetValue<string>() ?? string.Empty;
            var id = message["id"]?.GetValue<string>() ?? string.Empty;

            switch (type)
            {
                // Nothing happens here, so a register waiter keeps waiting for a later
                // "registered" or "error" with the same id, or for its timeout.
                case "pending":
                    break;
                case "registered":
                    isRegistered = true;
                    // Report the paired client key when the registration payload provides one.
                    if (message["payload"] is JsonObject payload)
                    {
                        var clientKey = payload["client-key"]?.GetValue<string>();
                        if (!string.IsNullOrEmpty(clientKey))
                            OnClientKeyReceived(clientKey);
                    }
                    Complete(id, message);
                    break;
                case "error":
                    // A missing error text yields the message "WebOS error: Unknown error".
                    var error = message["error"]?.GetValue<string>() ?? "Unknown error";
                    var exception = new Exception("WebOS error: " + error);
                    OnPairingError(exception);
                    Fail(id, exception);
                    break;
                case "response":
                    Complete(id, message);
                    break;
            }
        }

        private void Complete(string id, JsonNode message)
        {
            // TryRemove makes completion one-shot: a duplicate reply, or one that arrives after a
            // timeout, finds no entry and is ignored.
            if (!string.IsNullOrEmpty(id) && _pending.TryRemove(id, out var tcs))
                tcs.TrySetResult(message);
        }

        private void Fail(string id, Exception error)
        {
            if (!string.IsNullOrEmpty(id) && _pending.TryRemove(id, out var tcs))
                tcs.TrySetException(error);
        }

        private void FailAllPending(Exception error)
        {
            // Clearing the flag makes the next ConnectAsync rebuild the connection instead of
            // reusing it.
            isRegistered = false;
            foreach (var key in _pending.Keys)
            {
                // TryRemove skips any entry that Complete or Fail took between reading the keys
                // and this call.
                if (_pending.TryRemove(key, out var tcs))
                    tcs.TrySetException(error);
            }
        }

        private async Task RegisterWithTVAsync()
        {
            var clientKey = GetStoredClientKey();
            if (string.IsNullOrEmpty(clientKey))
                return;

            var payload = new JsonObject
            {
                ["client-key"] = clientKey,
                ["manifest"] = BuildManifest()
            };

            var id = "reg" + Guid.NewGuid().ToString();
            var message = new JsonObject
            {
                ["type"] = "register",
                ["id"] = id,
                ["payload"] = payload
            };

            // An "error" reply or five seconds of silence throws here, so ConnectAsync fails and
            // isRegistered stays as it was.
            await SendWithResponseAsync(id, message.ToJsonString(), RegisterTimeoutMs).ConfigureAwait(false);
            isRegistered = true;
        }

        /// <summary>
        /// Sends a URI request and waits for the matching response.
        /// Throws if not connected or if the TV does not respond in time.
        /// </summary>
        protected async Task<JsonNode> SendRequestAsync(string uri, JsonObject? payload)
        {
            // Only an open socket is required; registration is not checked, and the TV decides
            // whether to accept the request.
            var currentWebSocket = _ws;
            if (currentWebSocket == null || currentWebSocket.State != WebSocketState.Open)
                throw new Exception("Not connected to TV");

            var id = Guid.NewGuid().ToString();
            var message = new JsonObject
            {
                ["type"] = "request",
                ["id"] = id,
                ["uri"] = uri
            };
            if (payload != null)
                message["payload"] = payload;

            return await SendWithResponseAsync(id, message.ToJsonString(), ResponseTimeoutMs).ConfigureAwait(false);
        }

        protected Task SendRawAsync(string message) => SendTextAsync(message);

        private async Task<JsonNode> SendWithResponseAsync(string id, string message, int timeoutMs)
        {
            // RunContinuationsAsynchronously keeps the caller's continuation from running inline
            // on the receive-loop thread when HandleMessage completes the task.
            var tcs = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The waiter is stored before sending, so a reply that arrives before the send returns
            // still finds it.
            _pending[id] = tcs;

            try
            {
                await SendTextAsync(message).ConfigureAwait(false);
            }
            catch
            {
                _pending.TryRemove(id, out _);
                throw;
            }

            using var timeoutCts = new CancellationTokenSource(timeoutMs);
            // Task.Delay(-1) never ends on its own. Cancelling timeoutCts after timeoutMs (10000
            // for requests, 5000 for registration) completes it as cancelled, and WhenAny then
            // picks the timeout branch.
            var timeoutTask = Task.Delay(-1, timeoutCts.Token);
            var completed = await Task.WhenAny(tcs.Task, timeoutTask).ConfigureAwait(false);
            if (completed != tcs.Task)
            {
                _pending.TryRemove(id, out _);
                throw new Exception("Request timed out.");
            }
            // Returns the reply object, or rethrows the exception set by Fail or FailAllPending.
            return await tcs.Task.ConfigureAwait(false);
        }

        private async Task SendTextAsync(string message)
        {
            // The field is read once, so the null check and SendAsync act on the same socket even
            // if a reconnect replaces _ws meanwhile.
            var ws = _ws ?? throw new Exception("Not connected to TV");
            var bytes = Encoding.UTF8.GetBytes(message);
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)
                        .ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Builds a new tree on each call, because a JsonNode can belong to only one parent, and
        /// both registration paths embed it in their own payload.
        /// </summary>
        protected static JsonObject BuildManifest()
        {
            const string appId = "com.lanbenor.tvcontrol";

            return new JsonObject
            {
                ["manifestVersion"] = 1,
                ["appVersion"] = "1.0.0",
                ["signed"] = new JsonObject
                {
                    ["created"] = "20140509",
                    ["appId"] = appId,
                    ["vendorId"] = "com.lanbenor",
                    ["localizedAppNames"] = new JsonObject
                    {
                        [""] = "Lanbenor TV Remote",
                        ["en"] = "Lanbenor TV Remote"
                    },
                    ["localizedVendorNames"] = new JsonObject
                    {
                        [""] = "Lanbenor",
                        ["en"] = "Lanbenor"
                    },
                    ["permissions"] = new JsonArray
                    {
                        "CONTROL_INPUT_TEXT",
                        "CONTROL_MOUSE_AND_KEYBOARD",
                        "READ_INSTALLED_APPS",
                        "CONTROL_POWER",
                        "READ_RUNNING_APPS",
                        "CONTROL_AUDIO",
                        "CONTROL_INPUT_MEDIA_PLAYBACK",
                        "CONTROL_INPUT_JOYSTICK",
                        "CONTROL_INPUT_POINTER",
                        "LAUNCH"
                    },
                    ["serial"] = "2f930e2d2cfe083771f68e4fe7bb07"
                },
                ["permissions"] = new JsonArray
                {
                    "LAUNCH",
                    "LAUNCH_WEBAPP",
                    "APP_TO_APP",
                    "CONTROL_AUDIO",
                    "CONTROL_INPUT_TEXT",
                    "CONTROL_POWER",
                    "READ_INSTALLED_APPS",
                    "CONTROL_TV_POWER",
                    "READ_CURRENT_CHANNEL",
                    "READ_RUNNING_APPS",
                    "WRITE_NOTIFICATION_TOAST",
                    "CONTROL_INPUT_MEDIA_PLAYBACK",
                    "CONTROL_INPUT_JOYSTICK",
                    "CONTROL_INPUT_POINTER",
                    "CONTROL_MOUSE_AND_KEYBOARD"
                },
                ["signatures"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["signatureVersion"] = 1,
                        ["signature"] = "eyJhbGdvcml0aG0iOiJSU0EtU0hBMjU2Iiwia2V5SWQiOiJ0ZXN0LXNpZ25pbmctY2VydCIsInNpZ25hdHVyZVZlcnNpb24iOjF9.hrVRgjCW1nJZtecDD4aTeW9GtEk4egFBbfBD8RKJKAVeKqxanYFiELxnwC5IJJFM99fJf9xLEFcLfJvC0JbcaKxSQ8NpXfTz4d10ynbiHKB9oA9nDHoSs2l4YXq6FEpD7fYm/yGHTiKPlMAfqSB1L0eoGlMRuRb+7bkLvGz1A4="
                    }
                }
            };
        }

        /// <summary>
        /// Cancelling before Abort makes the old loop end with its token cancelled, so its catch
        /// leaves pending requests alone. Errors from Cancel and Abort are swallowed so that even a
        /// broken socket can always be discarded.
        /// </summary>
        private void CloseInternal()
        {
            try { _receiveCts?.Cancel(); } catch { }
            try { _ws?.Abort(); } catch { }
            _ws?.Dispose();
            _ws = null;
            isRegistered = false;
        }

        /// <summary>
        /// After disposal _ws is null, so any later send fails with "Not connected to TV" before it
        /// reaches the disposed lock.
        /// </summary>
        public void Dispose()
        {
            CloseInternal();
            _sendLock.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
