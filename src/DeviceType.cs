/*
 * Platforms a device can be; Unknown is zero, the default.
 */
namespace RokuRemoteApp.Services
{
    public enum DeviceType
    {
        Unknown,
        Roku,
        Google,
        FireTV,
        WebOS,
        AppleTV,
        Samsung,
    }
}
