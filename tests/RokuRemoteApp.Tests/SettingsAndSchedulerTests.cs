/*
 * Covers SettingsService persistence and SchedulerService timing. Settings are saved to and loaded
 * from SettingsPath, which lies under the temporary home that TestNetwork sets up. The scheduler
 * tests give the scheduler a device provider and settings, start it, and then observe either the
 * fake Rokus it relaunches or the lines it logs.
 */
using FakeTV;
using RokuRemoteApp.Services;
using Xunit;

namespace RokuRemoteApp.Tests;

[Collection("network")]
public class SettingsAndSchedulerTests(TestNetwork net)
{
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanbenor TV Control", "settings.json");

    [Fact]
    public void Settings_SaveThenLoad_GivesDevicesAndScheduleBack_AndBadJsonGivesDefaults()
    {
        var saved = new SettingsService();
        saved.Settings.Devices.Add(new TVDevice
        {
            Ip = "127.0.0.9", Name = "Hall", DeviceType = DeviceType.FireTV, DialPort = 8009,
            MacAddress = "AA:BB:CC:DD:EE:01", DevicePairingCertificate = "{\"token\":\"t\"}", DevicePaired = true,
        });
        saved.Settings.SelectedAppId = AppConstants.Syvizo;
        saved.Settings.EnablePowerOnSchedule = true;
        saved.Settings.PowerOffTime = "21:15";
        // Save reports success by returning an empty string.
        Assert.Equal("", saved.Save());

        var loaded = new SettingsService();
        loaded.Load();
        var device = Assert.Single(loaded.Settings.Devices);
        Assert.Equal(("127.0.0.9", DeviceType.FireTV, "{\"token\":\"t\"}", true), (device.Ip, device.DeviceType, device.DevicePairingCertificate, device.DevicePaired));
        Assert.Equal((AppConstants.Syvizo, true, "21:15"), (loaded.Settings.SelectedAppId, loaded.Settings.EnablePowerOnSchedule, loaded.Settings.PowerOffTime));

        // Corrupting the file makes Load fall back to defaults: no devices, with
        // AppConstants.Lanbenor selected.
        File.WriteAllText(SettingsPath, "{ not json");
        loaded.Load();
        Assert.Empty(loaded.Settings.Devices);
        Assert.Equal(AppConstants.Lanbenor, loaded.Settings.SelectedAppId);
    }

    [Fact]
    public async Task Scheduler_RelaunchesOnEveryDeviceUntilStopped()
    {
        var fakes = new[]
        {
            await net.AddAsync(new FakeRoku(net.NextIp(), net.NextMac())),
            await net.AddAsync(new FakeRoku(net.NextIp(), net.NextMac())),
        };
        var devices = fakes.Select(f => new TVDevice { Ip = f.Ip, DeviceType = DeviceType.Roku }).ToList();
        var settings = new SettingsService();
        settings.Settings.LaunchIntervalSeconds = 1;
        settings.Settings.SelectedAppId = AppConstants.Syvizo;
        var deviceLines = new List<string>();
        var scheduler = new SchedulerService(new DeviceService(), settings, () => devices);
        // The handler locks the list, and the assertions below take the same lock, so a line added
        // during the read cannot disturb it.
        scheduler.OnDeviceLogLine += (line, _, ip, error) => { lock (deviceLines) deviceLines.Add($"{ip} {line} {error}"); };

        scheduler.Start();
        await TestNetwork.Eventually(() => fakes.All(f => f.RunningApp == AppConstants.Syvizo));
        scheduler.StopLaunchTimer();
        await Task.Delay(300);
        lock (deviceLines)
        {
            // Each entry reads address, log line and error flag, so "Launch Success False" marks a
            // successful launch with no error.
            Assert.All(fakes, f => Assert.Contains($"{f.Ip} Launch Success False", deviceLines));
            // Equal counts per address show that every tick launched on both devices, not just
            // one.
            Assert.Equal(deviceLines.Count(l => l.StartsWith(fakes[0].Ip)), deviceLines.Count(l => l.StartsWith(fakes[1].Ip)));
        }

        foreach (var fake in fakes) fake.RunningApp = null;
        // With a one-second interval, 2500 ms covers two ticks, so an unchanged null shows the
        // stopped timer launched nothing.
        await Task.Delay(2500);
        Assert.All(fakes, f => Assert.Null(f.RunningApp));
    }

    [Fact]
    public void Scheduler_DailyTimersLogTheirNextOccurrence()
    {
        var settings = new SettingsService();
        settings.Settings.EnableAutoRelaunch = false;
        settings.Settings.EnablePowerOnSchedule = true;
        settings.Settings.PowerOnTime = "23:59";
        settings.Settings.EnablePowerOffSchedule = true;
        settings.Settings.PowerOffTime = "00:00";
        var lines = new List<string>();
        var scheduler = new SchedulerService(new DeviceService(), settings, () => []);
        scheduler.OnLogLine += lines.Add;

        // Start logs the timers synchronously, so the lines are there as soon as it returns.
        scheduler.Start();

        Assert.Contains($"Daily start timer set to: {DateTime.Today.AddHours(23).AddMinutes(59)}.", lines);
        // 23:59 is still ahead today, so the start timer lands today. 00:00 has already passed, so
        // the stop timer lands at midnight tomorrow.
        Assert.Contains($"Daily stop timer set to: {DateTime.Today.AddDays(1)}.", lines);
    }
}
