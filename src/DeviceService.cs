/*
 * Sends commands to TVs and manages pairing sessions. Pairing goes through a TVPairingClient that
 * is cached per device IP, so a later CompletePairing reaches the same client that Pair started.
 * Commands go through Invoke, which checks pairing readiness, builds a new client from the factory
 * and turns failures into unsuccessful DeviceResponse values rather than exceptions. The Stream
 * methods run one Invoke per request at the same time and yield each response as soon as it is
 * ready.
 */
using RokuRemoteApp.Services.Model;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace RokuRemoteApp.Services
{
    public class DeviceService
    {
        /// <summary>
        /// Holds pairing session state between Pair and CompletePairing, keyed by device IP; this
        /// class never removes entries.
        /// </summary>
        private readonly Dictionary<string, TVPairingClient> pairingClients;

        public DeviceService()
        {
            pairingClients = new Dictionary<string, TVPairingClient>();
        }

        /// <summary>
        /// Starts pairing; the task ends once the TV shows its code or prompt, and fails with
        /// InitiatePairingAsync's exception.
        /// </summary>
        public async Task Pair(TVDevice device)
        {
            TVPairingClient pairingClient = GetOrCreatePairingClient(device);
            // A null client means the factory could not build one for this device, so pairing is
            // skipped without error.
            if (pairingClient == null)
            {
                return;
            }

            await pairingClient.InitiatePairingAsync();
        }
        
        public async Task<string> CompletePairing(TVDevice device, string confirmationCode)
        {
            TVPairingClient pairingClient = GetOrCreatePairingClient(device);

            // An empty string tells the caller that no pairing client could be created for the
            // device.
            if (pairingClient == null)
            {
                return "";
            }
            
            return await pairingClient.CompletePairingAsync(confirmationCode);
        }

        private TVPairingClient GetOrCreatePairingClient(TVDevice device)
        {
            // The cache is keyed only on IP, so two devices with the same IP share one client.
            if (!pairingClients.TryGetValue(device.Ip, out var pairingClient))
            {
                pairingClient = DeviceClientFactory.CreatePairingClient(device);

                // A null result is not cached, so the factory is tried again on the next call.
                if (pairingClient == null)
                {
                    return null;
                }

                pairingClients[device.Ip] = pairingClient;
            }

            return pairingClient;
        }

        public Task<DeviceResponse> LaunchApp(TVDevice device, string appId)
        {
            DeviceRequest request = new DeviceRequest(device, appId);
            return Invoke(request, (client, req) => client.LaunchAppAsync(req));
        }

        public Task<DeviceResponse> TogglePower(DeviceRequest request)
        {
            return Invoke(request, (client, req) => client.TogglePowerAsync(req));
        }

        public IAsyncEnumerable<DeviceResponse> StreamLaunchApps(List<DeviceRequest> requests) =>
            StreamResponses(requests, (client, req) => client.LaunchAppAsync(req));
        public IAsyncEnumerable<DeviceResponse> StreamPowerOnResponses(List<DeviceRequest> requests) =>
            StreamResponses(requests, (client, req) => client.TurnOnAsync(req));
        public IAsyncEnumerable<DeviceResponse> StreamPowerOffResponses(List<DeviceRequest> requests) =>
            StreamResponses(requests, (client, req) => client.TurnOffAsync(req));

        private static async Task<DeviceResponse> Invoke(DeviceRequest request,
            Func<ITVClient, DeviceRequest, Task<DeviceResponse>> command)
        {
            // Readiness is checked before a client is created, so an unpaired device never gets a
            // connection attempt.
            if (!IsReady(request, out DeviceResponse notReady))
            {
                return notReady;
            }

            ITVClient client = DeviceClientFactory.CreateClient(request.TVDevice);

            if (client == null)
            {
                return new DeviceResponse(request, false, "Unknown device type.");
            }

            // Any exception from the command becomes a failed response, so callers and the
            // streaming tasks get a result instead of a throw.
            try
            {
                return await command(client, request);
            }
            catch
            {
                return new DeviceResponse(request, false, "Unable to communicate with device.");
            }
        }

        private static async IAsyncEnumerable<DeviceResponse> StreamResponses(
            List<DeviceRequest> requests,
            Func<ITVClient, DeviceRequest, Task<DeviceResponse>> command)
        {
            // The channel is unbounded, so writers never wait on a slow reader. Responses come out
            // in the order they finish, not in request order.
            var channel = Channel.CreateUnbounded<DeviceResponse>();

            var tasks = new List<Task>(requests.Count);
            foreach (var request in requests)
            {
                tasks.Add(Task.Run(async () =>
                {
                    var response = await Invoke(request, command);
                    await channel.Writer.WriteAsync(response);
                }));
            }

            // The continuation runs however the tasks end and completes the writer, which lets
            // ReadAllAsync finish. With an empty list this happens at once and nothing is yielded.
            _ = Task.WhenAll(tasks).ContinueWith(_ => channel.Writer.Complete());

            await foreach (var response in channel.Reader.ReadAllAsync())
            {
                yield return response;
            }
        }
        
        private static bool IsReady(DeviceRequest request, out DeviceResponse notReady)
        {
            TVDevice device = request.TVDevice;
            
            // Only device types that need pairing are blocked, and only while DevicePaired is
            // false.
            if (DeviceClientFactory.GetPairingMode(device.DeviceType) != PairingMode.NoPairing &&
                !device.DevicePaired)
            {
                notReady = new DeviceResponse(request, false, "Cannot control device until it is paired.");
                return false;
            }

            notReady = null;
            return true;
        }
    }
}
