/*
 * Maps a UPnP device description document for XmlSerializer. Root holds the specVersion and device
 * elements, Device holds identity strings plus icon and service lists, and Icon and Service each
 * describe one list entry. The root element must be root in the urn:schemas-upnp-org:device-1-0
 * namespace, or deserialization fails.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RokuRemoteApp.Services.Model
{
    [XmlRoot("root", Namespace = "urn:schemas-upnp-org:device-1-0")]
    public class Root
    {
        [XmlElement("specVersion")]
        public SpecVersion SpecVersion { get; set; }

        [XmlElement("device")]
        public Device Device { get; set; }
    }

    public class SpecVersion
    {
        /// <summary>
        /// Major and Minor are ints, so non-numeric text makes deserialization throw, while a
        /// missing element leaves 0.
        /// </summary>
        [XmlElement("major")]
        public int Major { get; set; }

        [XmlElement("minor")]
        public int Minor { get; set; }
    }

    public class Device
    {
        [XmlElement("deviceType")]
        public string DeviceType { get; set; }

        [XmlElement("friendlyName")]
        public string FriendlyName { get; set; }

        [XmlElement("manufacturer")]
        public string Manufacturer { get; set; }

        [XmlElement("manufacturerURL")]
        public string ManufacturerURL { get; set; }

        [XmlElement("modelDescription")]
        public string ModelDescription { get; set; }

        [XmlElement("modelName")]
        public string ModelName { get; set; }

        [XmlElement("modelNumber")]
        public string ModelNumber { get; set; }

        [XmlElement("modelURL")]
        public string ModelURL { get; set; }

        [XmlElement("serialNumber")]
        public string SerialNumber { get; set; }

        [XmlElement("UDN")]
        public string UDN { get; set; }

        /// <summary>
        /// Reads icon children from inside the iconList wrapper. A document without iconList leaves
        /// this list null, so check for null before iterating.
        /// </summary>
        [XmlArray("iconList"), XmlArrayItem("icon")]
        public List<Icon> IconList { get; set; }

        /// <summary>
        /// Uses the same wrapper form for serviceList and its service items, and is likewise null
        /// when the wrapper is missing.
        /// </summary>
        [XmlArray("serviceList"), XmlArrayItem("service")]
        public List<Service> ServiceList { get; set; }
    }

    public class Icon
    {
        [XmlElement("mimetype")]
        public string MimeType { get; set; }

        /// <summary>
        /// Width, Height and Depth are ints: a missing element gives 0, and non-numeric text fails
        /// the whole deserialization.
        /// </summary>
        [XmlElement("width")]
        public int Width { get; set; }

        [XmlElement("height")]
        public int Height { get; set; }

        [XmlElement("depth")]
        public int Depth { get; set; }

        [XmlElement("url")]
        public string Url { get; set; }
    }

    public class Service
    {
        [XmlElement("serviceType")]
        public string ServiceType { get; set; }

        [XmlElement("serviceId")]
        public string ServiceId { get; set; }

        /// <summary>
        /// Kept as the raw element text; relative URLs are not resolved against any base address
        /// here.
        /// </summary>
        [XmlElement("controlURL")]
        public string ControlURL { get; set; }

        [XmlElement("eventSubURL")]
        public string EventSubURL { get; set; }

        [XmlElement("SCPDURL")]
        public string SCPDURL { get; set; }
    }
}
