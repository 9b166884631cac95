/*
 * Controls a paired webOS TV. Its stored client key is the device's pairing certificate and is
 * used to register on each connect. Launch and power-off connect, reusing an open registered
 * socket, then send one ssap request and turn the outcome into a DeviceResponse instead of
 * throwing. Power-on sends a Wake-on-LAN packet to the stored MAC address and waits a fixed 5
 * seconds, without contacting the TV.
 */
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using RokuRemoteApp.Services.Model;

namespace RokuRemoteApp.Services.WebOS
{
    public class WebOSTVClient : WebOSClientBase, ITVClient
    {
        private readonly string _clientKey;
        private readonly string _macAddress;

        public WebOSTVClient(TVDevice device) : base(device.Ip)
        {
            // The pairing certificate field holds the client key that GetStoredClientKey hands to
            // the base class for registration.
            this._clientKey = device.DevicePairingCertificate;
            this._macAddress = device.MacAddress;
        }

        protected override string? GetStoredClientKey() => _clientKey;

        public async Task<DeviceResponse> LaunchAppAsync(DeviceRequest request)
        {
            try
            {
                await ConnectAsync().ConfigureAwait(false);
                var payload = new JsonObject
                {
                    ["id"] = AppConstants.Resolve(AppConstants.WebOsAppIds, request.AppId)
                };
                await SendRequestAsync("ssap://system.launcher/launch", payload).ConfigureAwait(false);
                return new DeviceResponse(request, true, "Successfully launched.");
            }
            catch (Exception ex)
            {
                return new DeviceResponse(request, false, "Launch app failed: " + ex.Message);
            }
        }

        public async Task<DeviceResponse> TurnOffAsync(DeviceRequest request)
        {
            try
            {
                await ConnectAsync().ConfigureAwait(false);
                await SendRequestAsync("ssap://system/turnOff", null).ConfigureAwait(false);
                return new DeviceResponse(request, true, "Successfully powered off.");
            }
            catch (Exception ex) when (ex is not (WebSocketException or OperationCanceledException))
            {
                return new DeviceResponse(request, false, "Power off failed: " + ex.Message);
            }
            catch
            {
                // A refused, timed-out or dropped connection is a TV that is off.
                return new DeviceResponse(request, true, "TV is already off.");
            }
        }

        public async Task<DeviceResponse> TurnOnAsync(DeviceRequest request)
        {
            if (string.IsNullOrEmpty(_macAddress))
                return new DeviceResponse(request, false, "WebOS TV requires a MAC address for power on. Add the MAC address in device settings.");

            try
            {
                NetworkUtils.SendWakeOnLan(_macAddress);
                // Success is reported after the fixed wait whether or not the TV actually woke;
                // only an exception from sending the packet produces a failure.
                await Task.Delay(5000).ConfigureAwait(false);
                return new DeviceResponse(request, true, "Successfully powered on.");
            }
            catch (Exception ex)
            {
                return new DeviceResponse(request, false, "Power on failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns the TV off.
        /// </summary>
        public Task<DeviceResponse> TogglePowerAsync(DeviceRequest request)
        {
            return TurnOffAsync(request);
        }
    }
}
