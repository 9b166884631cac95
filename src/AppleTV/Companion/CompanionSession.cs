/*
 * Wraps a connection that has passed Pair-Verify and carries OPACK dictionaries as encrypted
 * frames of type 8 in both directions. SendMessage and SendReply encode a message, run the
 * plaintext through PrimeTable, then encrypt it with the output key and the next outgoing counter.
 * ReceiveMessage reverses this with the input key and the incoming counter. Each direction's nonce
 * comes from its own counter, so frames have to pass through Encrypt and Decrypt in the order they
 * cross the wire. Start sends the controller preamble and uses short read timeouts to absorb the
 * service's replies and interleaved requests, so they don't reach later callers.
 */
using System;
using System.Collections.Generic;

namespace RokuRemoteApp.Services.AppleTV.Companion
{
    /// <summary>
    /// An encrypted Companion link over the verified connection: OPACK messages
    /// (_i / _t / _c / _x, with xid replies) sent and received as encrypted E_OPACK frames
    /// with per-direction nonce counters, plus the controller's session preamble.
    /// </summary>
    public sealed class CompanionSession
    {
        /// <summary>
        /// Read timeout, in milliseconds, for replies that may never come; after each probe,
        /// ResetReadTimeout restores the 20-second default.
        /// </summary>
        private const int ProbeTimeoutMs = 300;
        private const int DefaultReadTimeoutMs = 20_000;
        /// <summary>
        /// Every encrypted message uses this frame type in both directions, and ReceiveMessage
        /// rejects any other type.
        /// </summary>
        private const int EncryptedOpackFrame = 8;
        /// <summary>
        /// Values of the _t field. GetInt returns -1 for a missing or unreadable _t, and -1 matches
        /// none of these values.
        /// </summary>
        private const int EventMessage = 1;
        private const int RequestMessage = 2;
        private const int ResponseMessage = 3;

        private readonly CompanionConnection _connection;
        /// <summary>
        /// OutputKey encrypts the frames this side sends and InputKey decrypts the frames it
        /// receives.
        /// </summary>
        private readonly CompanionVerifyEngine.SessionKeys _keys;
        /// <summary>
        /// Message counters that become nonces. Both start at zero and rise by one per frame, so
        /// each side has to count the same frames in the same order.
        /// </summary>
        private long _outCounter;
        private long _inCounter;
        /// <summary>
        /// _localSid is chosen in SendSessionStart. _remoteSid takes the _sid the service returns
        /// and stays zero if none arrives.
        /// </summary>
        private int _localSid;
        private int _remoteSid;
        /// <summary>
        /// Transaction ids are taken post-increment, so the first message sent carries xid 1 and
        /// the next carries xid 2.
        /// </summary>
        private long _xid = 1;
        /// <summary>
        /// Tables passed to the OPACK decoder and kept for the session's lifetime: _sendTable
        /// across every sent message through PrimeTable, and _recvTable across every received one.
        /// </summary>
        private readonly List<object?> _sendTable = new();
        private readonly List<object?> _recvTable = new();

        public CompanionSession(CompanionConnection connection, CompanionVerifyEngine.SessionKeys keys)
        {
            _connection = connection;
            _keys = keys;
        }

        /// <summary>
        /// The controller preamble, in order: system info, _touchStart, _sessionStart,
        /// TVRCSessionStart, _tiStart, then the _iMC event interest.
        /// </summary>
        public void Start(string clientId)
        {
            // Each step but the last reads the service's answers before returning, so those
            // answers are consumed before the next preamble message goes out.
            SendSystemInfo(clientId);
            SendTouchStart();
            SendSessionStart();
            SendTVRCSessionStart();
            SendTextInputStart();
            SendIMCSubscription();
        }

        private void SendSystemInfo(string clientId)
        {
            var content = new OrderedDictionary<string, object>
            {
                ["_bf"] = 0,
                ["_cf"] = 512,
                ["_clFl"] = 128,
                ["_i"] = "001122334455",
                ["_idsID"] = clientId,
                ["_pubID"] = "00:11:22:33:44:55",
                ["_sf"] = 256,
                ["_sv"] = "170.18",
                ["model"] = "iPhone10,6",
                ["name"] = "LanbeNor",
            };
            SendMessage("_systemInfo", RequestMessage, content);

            // Answer any requests the service sends right after _systemInfo.
            try
            {
                // First pass: reads with the 20-second default timeout and answers up to three
                // requests. The first non-request message, or any read or decode error, ends the
                // pass.
                for (int i = 0; i < 3; i++)
                {
                    var message = ReceiveMessage();
                    // An event or response here ends the loop; the message is consumed but not
                    // acted on.
                    if (GetInt(message, "_t") != RequestMessage) break;
                    SendReply(Convert.ToString(GetValue(message, "_i")) ?? string.Empty, GetValue(message, "_x"));
                }
            }
            catch (Exception)
            {
                // no further messages
            }

            // Second pass: repeats with the 300 ms probe timeout to catch late requests. The
            // finally block restores the default timeout even when the read times out.
            try
            {
                _connection.SetReadTimeout(ProbeTimeoutMs);
                for (int i = 0; i < 3; i++)
                {
                    var message = ReceiveMessage();
                    if (GetInt(message, "_t") != RequestMessage) break;
                    SendReply(Convert.ToString(GetValue(message, "_i")) ?? string.Empty, GetValue(message, "_x"));
                }
            }
            catch
            {
                // no response in the window is the common case
            }
            finally
            {
                ResetReadTimeout();
            }
        }

        private void SendTouchStart()
        {
            var content = new OrderedDictionary<string, object>
            {
                ["_height"] = 1000.0,
                ["_tFl"] = 0,
                ["_width"] = 1000.0,
            };
            SendMessage("_touchStart", RequestMessage, content);
            // Consumes at most one message in the probe window, whatever its type.
            DrainOneBestEffort("_touchStart");
        }

        private void SendSessionStart()
        {
            // The service's reply to _sessionStart can carry its own session id inside _c.
            _localSid = Random.Shared.Next(int.MaxValue);
            var content = new OrderedDictionary<string, object>
            {
                ["_srvT"] = "com.apple.tvremoteservices",
                ["_sid"] = _localSid,
            };
            SendMessage("_sessionStart", RequestMessage, content);
            try
            {
                _connection.SetReadTimeout(ProbeTimeoutMs);
                // Reads up to three messages. Requests get a generic reply, and the first other
                // message ends the loop after its _c._sid, if present, is stored. For example,
                // request, request, then a response with _sid 42 sends two replies and sets
                // _remoteSid to 42.
                for (int i = 0; i < 3; i++)
                {
                    var response = ReceiveMessage();
                    if (GetInt(response, "_t") == RequestMessage)
                    {
                        SendReply(Convert.ToString(GetValue(response, "_i")) ?? string.Empty, GetValue(response, "_x"));
                        continue;
                    }
                    // The pattern match needs _c to decode as an ordered dictionary. If
                    // Convert.ToInt32 throws on the value, the catch below leaves _remoteSid
                    // unchanged.
                    if (GetValue(response, "_c") is OrderedDictionary<string, object> body
                        && body.TryGetValue("_sid", out object? sid) && sid != null)
                        _remoteSid = Convert.ToInt32(sid);
                    break;
                }
            }
            catch (Exception) { /* no confirming exchange — continue with local _sid */ }
            finally { ResetReadTimeout(); }
        }

        private void SendTVRCSessionStart()
        {
            var content = new OrderedDictionary<string, object>
            {
                ["ProtocolVersionKey"] = "1.2",
            };
            SendMessage("TVRCSessionStart", RequestMessage, content);
            DrainOneBestEffort("TVRCSessionStart");
        }

        private void SendTextInputStart()
        {
            SendMessage("_tiStart", RequestMessage, new OrderedDictionary<string, object>());
            DrainOneBestEffort("_tiStart");
        }

        private void SendIMCSubscription()
        {
            var content = new OrderedDictionary<string, object>
            {
                ["_regEvents"] = new List<object> { "_iMC" },
            };
            // Sent as an event, so no reply is read here; any answer arrives through later
            // ReceiveMessage calls.
            SendMessage("_interest", EventMessage, content);
        }

        /// <summary>Sends an OPACK message; returns the transaction id used.</summary>
        public long SendMessage(string command, int type, OrderedDictionary<string, object> content)
        {
            long xid = _xid++;
            var message = new OrderedDictionary<string, object>
            {
                ["_i"] = command,
                ["_t"] = type,
                ["_c"] = content,
                ["_x"] = xid,
            };
            byte[] plain = OPACKEncoder.Encode(message);
            // Runs before encryption, so the send table takes in every message in the order it is
            // sent.
            PrimeTable(plain);
            _connection.SendFrame(EncryptedOpackFrame, Encrypt(plain));
            return xid;
        }

        /// <summary>
        /// Replies carry an empty body and echo the request's command and _x unchanged, and the
        /// echoed xid is null when the request had none.
        /// </summary>
        public void SendReply(string command, object? receivedXid)
        {
            var message = new OrderedDictionary<string, object>
            {
                ["_i"] = command,
                ["_t"] = ResponseMessage,
                ["_c"] = new OrderedDictionary<string, object>(),
                ["_x"] = receivedXid!,
            };
            byte[] plain = OPACKEncoder.Encode(message);
            PrimeTable(plain);
            _connection.SendFrame(EncryptedOpackFrame, Encrypt(plain));
        }

        public OrderedDictionary<string, object> ReceiveMessage()
        {
            CompanionConnection.Frame frame = _connection.ReceiveFrame();
            // Frames of any other type throw before decryption, so they don't advance the incoming
            // counter.
            if (frame.Type != EncryptedOpackFrame)
                throw new InvalidOperationException($"Expected an encrypted OPACK frame, got type={frame.Type}");
            byte[] plain = Decrypt(frame.Payload, frame.Type, frame.Payload.Length);
            return OPACKDecoder.DecodeDict(plain, _recvTable);
        }

        /// <summary>
        /// Sends a request and reads messages until the matching reply (by xid), answering
        /// any request the service interleaves with a generic reply.
        /// </summary>
        public OrderedDictionary<string, object> SendRequestAwaitingReply(string command,
            OrderedDictionary<string, object> content)
        {
            long xid = SendMessage(command, RequestMessage, content);
            // Bounded by message count, not by time. After 20 messages without a response bearing
            // this xid it throws TimeoutException, and each read still obeys the connection's read
            // timeout. Events and responses for other xids are dropped.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                var message = ReceiveMessage();
                int type = GetInt(message, "_t");
                object? messageXid = GetValue(message, "_x");
                // Converting with Convert.ToInt64 lets the xid compare equal whatever integer type
                // the decoder produced.
                if (type == ResponseMessage && messageXid != null && Convert.ToInt64(messageXid) == xid)
                    return message;
                if (type == RequestMessage)
                    SendReply(Convert.ToString(GetValue(message, "_i")) ?? string.Empty, messageXid);
            }
            throw new TimeoutException("Timed out waiting for a reply to " + command);
        }

        private void PrimeTable(byte[] plain)
        {
            // Decode failures are ignored, so building the table never stops a send.
            try { OPACKDecoder.Decode(plain, _sendTable); } catch (Exception) { }
        }

        /// <summary>
        /// Reads one message with the short probe timeout, so that a service response to the
        /// message just sent doesn't compete with later command replies. Exceptions are
        /// swallowed: an absent response is the common case.
        /// </summary>
        private void DrainOneBestEffort(string context)
        {
            try
            {
                // A read that times out throws, and the catch below turns that into a normal
                // return.
                _connection.SetReadTimeout(ProbeTimeoutMs);
                ReceiveMessage();
            }
            catch (Exception)
            {
                // no response in the window is the common case
            }
            finally
            {
                ResetReadTimeout();
            }
        }

        private void ResetReadTimeout()
        {
            // A failure to restore the timeout is swallowed so that it can't replace the outcome
            // of the probe whose finally block calls this.
            try { _connection.SetReadTimeout(DefaultReadTimeoutMs); } catch { }
        }

        private static object? GetValue(OrderedDictionary<string, object> message, string key) =>
            message.TryGetValue(key, out object? value) ? value : null;

        private static int GetInt(OrderedDictionary<string, object> message, string key)
        {
            object? value = GetValue(message, key);
            // Strings and byte arrays are refused before conversion, so a _t of "2" reads as -1
            // and is not treated as a request.
            if (value == null || value is string || value is byte[]) return -1;
            try { return Convert.ToInt32(value); } catch (Exception) { return -1; }
        }

        private byte[] Encrypt(byte[] plain)
        {
            // The counter is taken before encrypting and advances even if encryption throws.
            // Counter 258 (0x102) gives the nonce 02 01 00 00 followed by eight zero bytes.
            long counter = _outCounter++;
            // The header is rebuilt for the ciphertext length, which is the plaintext plus the
            // 16-byte tag, and passed to the cipher with the nonce. For a 40-byte message it
            // describes a 56-byte payload of type 8.
            byte[] frameHeader = CompanionConnection.BuildHeader(EncryptedOpackFrame, plain.Length + 16);
            return HAPCrypto.ChaCha20Encrypt(_keys.OutputKey, BuildNonce(counter), plain, frameHeader);
        }

        private byte[] Decrypt(byte[] ciphertext, int frameType, int framePayloadLength)
        {
            // The incoming counter advances even when decryption fails, so the next frame is
            // opened with the following counter.
            long counter = _inCounter++;
            // The header is rebuilt from the received frame's own type and payload length, so it
            // matches how the peer framed it.
            byte[] frameHeader = CompanionConnection.BuildHeader(frameType, framePayloadLength);
            return HAPCrypto.ChaCha20Decrypt(_keys.InputKey, BuildNonce(counter), ciphertext, frameHeader);
        }

        /// <summary>Low four bytes of the counter, little-endian, padded to a 12-byte nonce.</summary>
        private static byte[] BuildNonce(long counter) => new byte[]
        {
            (byte)(counter & 0xff),
            (byte)((counter >> 8) & 0xff),
            (byte)((counter >> 16) & 0xff),
            (byte)((counter >> 24) & 0xff),
            0, 0, 0, 0, 0, 0, 0, 0,
        };
    }
}
