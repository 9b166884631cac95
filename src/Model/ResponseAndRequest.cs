/*
 * Carries a command to a TV and its outcome. DeviceRequest names the target device and an optional
 * app id, and DeviceResponse pairs that request with a success flag, detail text and an HTTP
 * response message.
 */
namespace RokuRemoteApp.Services.Model
{
    public class DeviceRequest
    {
        public TVDevice TVDevice { get; set; } = new TVDevice();
        public string AppId { get; set; } = string.Empty;

        // Constructor initializing TVDevice and AppId
        public DeviceRequest(TVDevice device, string appId)
        {
            this.TVDevice = device;
            this.AppId = appId;
        }

        /// <summary>
        /// Leaves AppId at its empty default, as the parameterless constructor does.
        /// </summary>
        public DeviceRequest(TVDevice device)
        {
            this.TVDevice = device;
        }

        public DeviceRequest()
        {
        }
    }

    public class DeviceResponse
    {
        public HttpResponseMessage ResponseMessage { get; set; } = new HttpResponseMessage();
        public DeviceRequest Request { get; set; } = new DeviceRequest();
        public string ResponseDetail;
        public bool Success;

        public DeviceResponse(DeviceRequest Request, bool Success, string ResponseDetail)
        {
            // Creates a fresh message with the default status 200 whatever Success is, so the
            // outcome is carried by Success, not by this message.
            this.ResponseMessage = new HttpResponseMessage();
            this.Request = Request;
            this.Success = Success;
            this.ResponseDetail = ResponseDetail;
        }

        public DeviceResponse(HttpResponseMessage ResponseMessage, DeviceRequest Request, bool Success, string ResponseDetail)
        {
            this.ResponseMessage = ResponseMessage;
            this.Request = Request;
            this.Success = Success;
            this.ResponseDetail = ResponseDetail;
        }
    }
}
