// Stand-in for a TV: the real sets are devices these machines lack. Base of the fakes that the
// tests and the example run use on loopback addresses.
using System.Security;

namespace FakeTV;

public abstract class FakeDevice : IAsyncDisposable
{
    protected FakeDevice(string ip, string mac, string friendlyName)
    {
        Ip = ip;
        Mac = mac;
        FriendlyName = friendlyName;
    }

    public string Ip { get; }
    public string Mac { get; }
    public string FriendlyName { get; }
    public bool PowerOn { get; set; } = true;
    /// <summary>The app it was last told to launch (package, app id, bundle id or link).</summary>
    public string? RunningApp { get; set; }

    /// <summary>LOCATION of its UPnP description in SSDP answers; null: not listed in SSDP.</summary>
    public virtual string? DescriptionLocation => null;
    /// <summary>SERVER header of its SSDP answers.</summary>
    public virtual string SsdpServer => "Linux/5.10 UPnP/1.0 FakeTV/1.0";
    /// <summary>Companion link port answered over mDNS; 0: not listed in mDNS.</summary>
    public virtual int CompanionPort => 0;

    public abstract Task StartAsync();
    public abstract ValueTask DisposeAsync();

    protected void Print(string line) => Console.WriteLine($"[{GetType().Name} {Ip}] {line}");

    /// <summary>A UPnP device description as the set serves it at DescriptionLocation.</summary>
    protected string Description(string manufacturer, string modelName, string modelDescription) =>
        $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <root xmlns="urn:schemas-upnp-org:device-1-0">
          <specVersion><major>1</major><minor>0</minor></specVersion>
          <device>
            <deviceType>urn:schemas-upnp-org:device:tvdevice:1</deviceType>
            <friendlyName>{SecurityElement.Escape(FriendlyName)}</friendlyName>
            <manufacturer>{SecurityElement.Escape(manufacturer)}</manufacturer>
            <modelDescription>{SecurityElement.Escape(modelDescription)}</modelDescription>
            <modelName>{SecurityElement.Escape(modelName)}</modelName>
            <UDN>uuid:{Guid.NewGuid()}</UDN>
          </device>
        </root>
        """;
}
