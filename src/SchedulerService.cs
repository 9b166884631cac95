using RokuRemoteApp.Services.Model;

namespace RokuRemoteApp.Services;

/// <summary>
/// Drives three independent timers: app relaunch, daily power-on and daily power-off. Timer
/// callbacks run on thread-pool threads, so both log events are raised off the WPF UI thread.
/// </summary>
public class SchedulerService
{
    private readonly DeviceService _deviceService;
    private readonly SettingsService _settings;

    // Keep references to the timers so they stay alive.
    private System.Threading.Timer? _launchTimer;
    private System.Threading.Timer? _dailyStartTimer;
    private System.Threading.Timer? _dailyStopTimer;

    public event Action<string>? OnLogLine;
    public event Action<string, string, string, bool>? OnDeviceLogLine;

    /// <summary>
    /// Each timer has its own lock, so resetting one schedule never waits on another. The tick
    /// handlers also take _timerLock when they reset or stop relaunching.
    /// </summary>
    private readonly Lock _timerLock = new();
    private readonly Lock _dailyStartTimerLock = new();
    private readonly Lock _dailyStopTimerLock = new();

    /// <summary>
    /// Called on every tick, so device list changes apply without a reset. A null result is treated
    /// as no devices.
    /// </summary>
    private readonly Func<IEnumerable<TVDevice>> _deviceProvider;

    public SchedulerService(DeviceService deviceService, SettingsService settings, Func<IEnumerable<TVDevice>> deviceProvider)
    {
        _deviceService = deviceService;
        _settings = settings;
        _deviceProvider = deviceProvider; 
    }

    /// <summary>
    /// Each reset disposes the existing timer first, so calling Start again replaces the timers
    /// rather than adding more.
    /// </summary>
    public void Start()
    {
        // Make sure our timers are running and synced to the current settings.
        ResetLaunchTimer();
        ResetDailyStartTimer();
        ResetDailyStopTimer();
    }

    // Stop the timer until next reset/start.
    public void StopLaunchTimer()
    {
        lock(_timerLock)
        {
            _launchTimer?.Dispose();
            _launchTimer = null;
        }

        OnLogLine?.Invoke("Auto Relaunch timer stopped.");
    }

    // Reset our timer to match the current settings values, enable, interval, etc.
    public void ResetLaunchTimer()
    {
        lock (_timerLock)
        {
            _launchTimer?.Dispose();

            if (!_settings.Settings.EnableAutoRelaunch)
            {
                return;
            }

            // A value of 300 gives the first tick 5 minutes after the reset, then one every 5
            // minutes. Zero fires once immediately and never repeats. A negative value makes the
            // Timer constructor throw.
            var interval = TimeSpan.FromSeconds(_settings.Settings.LaunchIntervalSeconds);

            // The timer does not wait for the async tick to finish. If a launch pass takes longer
            // than the interval, passes overlap.
            _launchTimer = new System.Threading.Timer(async _ =>
            {
                await OnLaunchTick().ConfigureAwait(false);
            },
            null, interval, interval);  // initial delay equals the interval
        }

        OnLogLine?.Invoke($"Auto Relaunch timer set to every {_settings.Settings.LaunchIntervalSeconds}s.");
    }

    // Reset our daily start schedule to match the current settings values.
    public void ResetDailyStartTimer()
    {
        lock (_dailyStartTimerLock)
        {

            _dailyStartTimer?.Dispose();

            // Do nothing if the power on schedule isn't enabled.
            if (!_settings.Settings.EnablePowerOnSchedule)
            {
                return;
            }

            // "07:30" parses to 7h30m. Malformed text throws from here out of Start.
            var startTimeOfDay = TimeSpan.Parse(_settings.Settings.PowerOnTime);
            var now = DateTime.Now;

            // Next occurrence at today's time once, then every 24 hours.
            var nextOccurrence = now.Date.Add(startTimeOfDay);
            // Strict comparison: with the time already passed, at 08:00 a 07:30 time gives
            // tomorrow 07:30, due in 23h30m. An exactly equal time fires immediately.
            if (now > nextOccurrence) // already passed
            {
                nextOccurrence = nextOccurrence.AddDays(1);
            }

            var dueIn = nextOccurrence - now;

            _dailyStartTimer = new System.Threading.Timer(
                async _ =>
                {
                    await OnDailyStartTick().ConfigureAwait(false);
                },
                null,
                dueIn,
                TimeSpan.FromDays(1)   // repeat every 24h after the first
            );

            OnLogLine?.Invoke($"Daily start timer set to: {nextOccurrence}.");

        }
    }

    // Reset our daily stop schedule to match the current settings values.
    public void ResetDailyStopTimer()
    {
        lock (_dailyStopTimerLock)
        {

            _dailyStopTimer?.Dispose();

            // Do nothing if the power off schedule isn't enabled.
            if (!_settings.Settings.EnablePowerOffSchedule)
            {
                return;
            }

            var startTimeOfDay = TimeSpan.Parse(_settings.Settings.PowerOffTime);
            var now = DateTime.Now;

            // Next occurrence at today's time once, then every 24 hours.
            var nextOccurrence = now.Date.Add(startTimeOfDay);
            if (now > nextOccurrence) // already passed
            {
                nextOccurrence = nextOccurrence.AddDays(1);
            }

            var dueIn = nextOccurrence - now;

            _dailyStopTimer = new System.Threading.Timer(
                async _ =>
                {
                    await OnDailyStopTick().ConfigureAwait(false);
                },
                null,
                dueIn,
                TimeSpan.FromDays(1)   // repeat every 24h after the first
            );

            OnLogLine?.Invoke($"Daily stop timer set to: {nextOccurrence}.");

        }
    }

    private async Task OnLaunchTick()
    {
        try
        {
            // Read once per pass, so every device in the pass gets the same app and setting
            // changes apply without a reset.
            var appId = _settings.Settings.SelectedAppId;

            // Grab our selected device
            var devices = _deviceProvider()?.ToList() ?? new();

            // We don't continue if there are no devices to run the action on.
            if (devices.Count == 0)
            {
                return;
            }

            // Create a list of our device
            var reqs = devices.Select(device =>
                new DeviceRequest
                {
                    TVDevice = device,
                    AppId = appId
                }).ToList();

            // Call our device service to do its thing.
            await foreach (var resp in _deviceService.StreamLaunchApps(reqs))
            {
                var device = resp.Request.TVDevice;

                if (resp.Success)
                {
                    OnDeviceLogLine?.Invoke($"Launch Success", device.DisplayName, device.Ip, false);
                }
                else
                {
                    OnDeviceLogLine?.Invoke($"Launch error. {resp.ResponseDetail}", device.DisplayName, device.Ip, true);
                }
            }
        } catch (Exception ex)
        {
            // Exceptions stop here, so a failed pass leaves the timer running for the next tick.
            OnLogLine?.Invoke($"Auto Relaunch error: {ex.Message}");
        }
    }

    private async Task OnDailyStartTick()
    {
        try
        {
            var appId = _settings.Settings.SelectedAppId;
            
            // Grab our selected device
            var devices = _deviceProvider()?.ToList() ?? new();

            // We don't continue if there are no devices to run the action on.
            if (devices.Count == 0)
            {
                // With no devices, this returns before ResetLaunchTimer, so relaunching is not
                // restarted.
                return;
            }

            // Create a list of our device
            var reqs = devices.Select(x =>
                new DeviceRequest
                {
                    TVDevice = x,
                    AppId = appId
                }).ToList();

            // Call our device service to do its thing.
            await foreach (var resp in _deviceService.StreamLaunchApps(reqs))
            {
                var device = resp.Request.TVDevice;

                if (resp.Success)
                {
                    OnDeviceLogLine?.Invoke($"Daily launch.", device.DisplayName, device.Ip, false);
                }
                else
                {
                    OnDeviceLogLine?.Invoke($"Daily launch error. Marked ON, but did not receive a response.", device.DisplayName, device.Ip, true);
                }
            }

            // Restarts relaunching after power-on, so the next relaunch comes one full interval
            // after this launch.
            ResetLaunchTimer();

        }
        catch (Exception ex)
        {
            OnLogLine?.Invoke($"Daily launch tick error: {ex.Message}");
        }
    }

    private async Task OnDailyStopTick()
    {
        try
        {
            // Grab our selected device
            var devices = _deviceProvider()?.ToList() ?? new();

            // We don't continue if there are no devices to run the action on.
            if (devices.Count == 0)
            {
                // With no devices, this returns before StopLaunchTimer, so relaunching keeps
                // running.
                return;
            }

            // Create a list of our device
            var reqs = devices.Select(x =>
                new DeviceRequest
                {
                    TVDevice = x
                }).ToList();

            // Call our device service to do its thing.
            await foreach (var resp in _deviceService.StreamPowerOffResponses(reqs))
            {
                var device = resp.Request.TVDevice;

                if (resp.Success)
                {
                    OnDeviceLogLine?.Invoke($"Daily stop.", device.DisplayName, device.Ip, false);
                }
                else
                {
                    OnDeviceLogLine?.Invoke($"Daily stop error. Marked OFF, but did not receive a response.", device.DisplayName, device.Ip, true);
                }
            }

            // Relaunches stay off until a reset or Start, including the next daily start tick.
            StopLaunchTimer();

        }
        catch (Exception ex)
        {
            OnLogLine?.Invoke($"Daily stop error: {ex.Message}");
        }
    }
}
