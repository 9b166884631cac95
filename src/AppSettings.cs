/*
 * Holds the app's user settings: known devices, which app to launch, the relaunch interval and
 * toggle, and optional daily power-on and power-off times kept as text such as "08:00".
 */
namespace RokuRemoteApp.Services
{
    public class AppSettings
    {
        public List<TVDevice> Devices { get; set; } = new();
        public string SelectedAppId { get; set; } = AppConstants.Lanbenor;
        public int LaunchIntervalSeconds { get; set; } = 30;
        public bool EnableAutoRelaunch { get; set; } = true;
        public bool EnablePowerOnSchedule { get; set; } = false;
        public bool EnablePowerOffSchedule { get; set; } = false;
        public string PowerOnTime { get; set; } = "08:00";
        public string PowerOffTime { get; set; } = "22:00";
    }
}
