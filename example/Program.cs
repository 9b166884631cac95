/*
 * Loads saved settings, adds newly found devices, pairs those whose platform asks for it, saves,
 * launches the selected app on every device, then runs the scheduler until Enter. The settings'
 * device list is the shared state: discovery appends to it, pairing writes credentials onto its
 * entries, and launch and scheduler read it, so saving after pairing keeps the credentials.
 */
using RokuRemoteApp.Services;
using RokuRemoteApp.Services.Model;

// 1. Settings.
var settings = new SettingsService();
settings.Load();

// 2. Discovery: new devices are added and printed.
await foreach (var device in new DeviceDiscoveryService().DiscoverStreamAsync())
{
    // A device already known by IP is skipped, so rediscovery never duplicates entries.
    if (settings.Settings.Devices.Any(d => d.Ip == device.Ip)) continue;
    settings.Settings.Devices.Add(device);
    Console.WriteLine($"Found {device.DeviceType} \"{device.DisplayName}\" at {device.Ip}");
}

// 3. Pairing, where the platform asks for it.
var deviceService = new DeviceService();
foreach (var device in settings.Settings.Devices)
{
    var mode = DeviceClientFactory.GetPairingMode(device.DeviceType);
    // Skipping paired devices keeps a rerun from pairing them again.
    if (mode == PairingMode.NoPairing || device.DevicePaired) continue;

    try
    {
        // Pair starts the exchange that CompletePairing below needs first.
        await deviceService.Pair(device);
        // Prompt-mode platforms pass an empty code.
        string code = string.Empty;
        if (mode == PairingMode.Code)
        {
            Console.Write($"Code shown on {device.DisplayName}: ");
            code = Console.ReadLine() ?? string.Empty;
        }
        else
        {
            Console.WriteLine($"Accept the prompt on {device.DisplayName}.");
        }

        device.DevicePairingCertificate = await deviceService.CompletePairing(device, code);
        // Set only after CompletePairing returns, so a failure leaves the device unpaired for the
        // next run.
        device.DevicePaired = true;
        Console.WriteLine($"Paired {device.DisplayName}.");
    }
    catch (Exception ex)
    {
        // Catching per device lets the remaining devices still pair.
        Console.WriteLine($"Pairing {device.DisplayName} failed: {ex.Message}");
    }
}

// 4. Save.
Console.WriteLine(settings.Save() is { Length: > 0 } error ? error : "Settings saved.");

// 5. Launch the selected app everywhere.
var requests = settings.Settings.Devices.Select(d => new DeviceRequest(d, settings.Settings.SelectedAppId)).ToList();
await foreach (var response in deviceService.StreamLaunchApps(requests))
{
    Console.WriteLine($"{response.Request.TVDevice.DisplayName}: {(response.Success ? "ok" : "failed")}, {response.ResponseDetail}");
}

// 6. The schedule, until Enter.
var scheduler = new SchedulerService(deviceService, settings, () => settings.Settings.Devices);
scheduler.OnLogLine += line => Console.WriteLine(line);
scheduler.OnDeviceLogLine += (line, name, ip, isError) => Console.WriteLine($"{name} ({ip}): {line}");
scheduler.Start();
Console.WriteLine("Scheduler running. Press Enter to stop.");
// Blocks here so the process stays alive while the scheduler runs.
Console.ReadLine();
