/*
 * Declares the four commands each platform client answers, each taking a device request and
 * returning a response with success and detail text.
 */
using RokuRemoteApp.Services.Model;

namespace RokuRemoteApp.Services
{
    /// <summary>
    /// The commands every platform client offers.
    /// </summary>
    public interface ITVClient
    {
        Task<DeviceResponse> LaunchAppAsync(DeviceRequest request);
        Task<DeviceResponse> TurnOnAsync(DeviceRequest request);
        Task<DeviceResponse> TurnOffAsync(DeviceRequest request);
        Task<DeviceResponse> TogglePowerAsync(DeviceRequest request);
    }
}
