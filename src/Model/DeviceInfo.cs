/*
 * Describes the device-info XML document for XmlSerializer as a flat set of optional properties,
 * with each XmlElement naming the exact, case-sensitive element it fills. Every property is a
 * nullable string, including flags such as is-tv and numbers such as uptime or screen-size, so any
 * element text deserializes as is and callers convert it themselves. Elements missing from the
 * document leave their property null, and elements with no matching property are skipped by the
 * serializer without error.
 */
using System.Xml.Serialization;

namespace RokuRemoteApp.Services.Model
{
    /// <summary>
    /// The root element must be named device-info and carry no namespace, or deserialization fails.
    /// </summary>
    [XmlRoot("device-info")]
    public class DeviceInfo
    {
        [XmlElement("udn")]
        public string? Udn { get; set; }

        [XmlElement("serial-number")]
        public string? SerialNumber { get; set; }

        [XmlElement("device-id")]
        public string? DeviceId { get; set; }

        [XmlElement("advertising-id")]
        public string? AdvertisingId { get; set; }

        [XmlElement("user-profile-type")]
        public string? UserProfileType { get; set; }

        [XmlElement("vendor-name")]
        public string? VendorName { get; set; }

        [XmlElement("model-name")]
        public string? ModelName { get; set; }

        [XmlElement("model-number")]
        public string? ModelNumber { get; set; }

        [XmlElement("model-region")]
        public string? ModelRegion { get; set; }

        /// <summary>
        /// Kept as text instead of bool, so a flag holds whatever string the device sent, and a
        /// caller testing it has to compare text.
        /// </summary>
        [XmlElement("is-tv")]
        public string? IsTV { get; set; }

        [XmlElement("is-stick")]
        public string? IsStick { get; set; }

        [XmlElement("screen-size")]
        public string? ScreenSize { get; set; }

        [XmlElement("panel-id")]
        public string? PanelId { get; set; }

        [XmlElement("mobile-has-live-tv")]
        public string? MobileHasLiveTV { get; set; }

        [XmlElement("ui-resolution")]
        public string? UIResolution { get; set; }

        [XmlElement("tuner-type")]
        public string? TunerType { get; set; }

        [XmlElement("supports-ethernet")]
        public string? SupportsEthernet { get; set; }

        /// <summary>
        /// Holds the raw text of wifi-mac with no format check or normalisation.
        /// </summary>
        [XmlElement("wifi-mac")]
        public string? WifiMac { get; set; }

        [XmlElement("wifi-driver")]
        public string? WifiDriver { get; set; }

        /// <summary>
        /// This element name mixes upper and lower case, and XML names are case-sensitive, so the
        /// spelling must match the document exactly for the value to be read.
        /// </summary>
        [XmlElement("has-wifi-5G-support")]
        public string? HasWifi5GSupport { get; set; }

        [XmlElement("network-type")]
        public string? NetworkType { get; set; }

        [XmlElement("network-name")]
        public string? NetworkName { get; set; }

        [XmlElement("friendly-device-name")]
        public string? FriendlyDeviceName { get; set; }

        [XmlElement("friendly-model-name")]
        public string? FriendlyModelName { get; set; }

        [XmlElement("default-device-name")]
        public string? DefaultDeviceName { get; set; }

        [XmlElement("user-device-name")]
        public string? UserDeviceName { get; set; }

        [XmlElement("user-device-location")]
        public string? UserDeviceLocation { get; set; }

        [XmlElement("build-number")]
        public string? BuildNumber { get; set; }

        [XmlElement("software-version")]
        public string? SoftwareVersion { get; set; }

        [XmlElement("software-build")]
        public string? SoftwareBuild { get; set; }

        [XmlElement("secure-device")]
        public string? SecureDevice { get; set; }

        [XmlElement("language")]
        public string? Language { get; set; }

        [XmlElement("country")]
        public string? Country { get; set; }

        [XmlElement("locale")]
        public string? Locale { get; set; }

        /// <summary>
        /// time-zone and time-zone-name map to separate properties, so either one can be present
        /// without the other.
        /// </summary>
        [XmlElement("time-zone")]
        public string? TimeZone { get; set; }

        [XmlElement("time-zone-name")]
        public string? TimeZoneName { get; set; }

        /// <summary>
        /// Numeric in meaning but stored as text, so it must be parsed before any arithmetic, and
        /// it is null when the element is absent.
        /// </summary>
        [XmlElement("uptime")]
        public string? Uptime { get; set; }

        [XmlElement("power-mode")]
        public string? PowerMode { get; set; }

        [XmlElement("supports-suspend")]
        public string? SupportsSuspend { get; set; }

        [XmlElement("supports-find-remote")]
        public string? SupportsFindRemote { get; set; }

        [XmlElement("developer-enabled")]
        public string? DeveloperEnabled { get; set; }

        [XmlElement("search-enabled")]
        public string? SearchEnabled { get; set; }

        [XmlElement("voice-search-enabled")]
        public string? VoiceSearchEnabled { get; set; }

        [XmlElement("supports-private-listening")]
        public string? SupportsPrivateListening { get; set; }

        [XmlElement("headphones-connected")]
        public string? HeadphonesConnected { get; set; }

        [XmlElement("supports-airplay")]
        public string? SupportsAirPlay { get; set; }

        [XmlElement("has-play-on-roku")]
        public string? HasPlayOnRoku { get; set; }

        [XmlElement("support-url")]
        public string? SupportUrl { get; set; }

        /// <summary>
        /// Last mapped element. Any other element the device sends needs its own property with a
        /// matching XmlElement name before its value is read.
        /// </summary>
        [XmlElement("grandcentral-version")]
        public string? GrandcentralVersion { get; set; }
    }
}
