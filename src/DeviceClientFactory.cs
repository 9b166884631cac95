using RokuRemoteApp.Services.Android;
using RokuRemoteApp.Services.AppleTV;
using RokuRemoteApp.Services.FireTV;
using RokuRemoteApp.Services.Model;
using RokuRemoteApp.Services.Roku;
using RokuRemoteApp.Services.Samsung;
using RokuRemoteApp.Services.WebOS;

namespace RokuRemoteApp.Services
{
    /// <summary>
    /// Central switch from device type to the client classes, so a new platform needs an entry in
    /// each method here.
    /// </summary>
    public static class DeviceClientFactory
    {
        /// <summary>
        /// Returns the appropriate ITVClient for the given device type.
        /// </summary>
        public static ITVClient? CreateClient(TVDevice device) => device.DeviceType switch
        {
            DeviceType.Roku    => new RokuClient(),
            DeviceType.Google  => new AndroidTVClient(device.Ip, device.DevicePairingCertificate),
            DeviceType.FireTV  => new FireTVClient(device),
            DeviceType.WebOS   => new WebOSTVClient(device),
            DeviceType.AppleTV => new AppleTVClient(device),
            DeviceType.Samsung => new SamsungTVClient(device),
            _                  => null,
        };

        /// <summary>
        /// Returns a pairing client for the given device type, or null if the device
        /// type does not support runtime pairing.
        /// </summary>
        public static TVPairingClient? CreatePairingClient(TVDevice device) => device.DeviceType switch
        {
            DeviceType.Google  => new AndroidTVPairingClient(device.Ip, null),
            DeviceType.FireTV  => new FireTVPairingClient(device.Ip),
            DeviceType.WebOS   => new WebOSPairingClient(device.Ip),
            DeviceType.AppleTV => new AppleTVPairingClient(device.Ip, device.DialPort),
            DeviceType.Samsung => new SamsungPairingClient(device.Ip),
            _                  => null,
        };

        /// <summary>
        /// Describes what kind of user interaction a pairing session requires.
        /// </summary>
        public static PairingMode GetPairingMode(DeviceType type) => type switch
        {
            DeviceType.Google  => PairingMode.Code
            , DeviceType.FireTV  => PairingMode.Code
            ,DeviceType.AppleTV => PairingMode.Code
            ,DeviceType.WebOS   => PairingMode.Prompt
            ,DeviceType.Samsung => PairingMode.Prompt
            ,_                  => PairingMode.NoPairing
            ,
        };
    }
}
