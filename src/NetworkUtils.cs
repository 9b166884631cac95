/*
 * Wakes a device by sending a Wake-on-LAN magic packet for its MAC address as a UDP broadcast.
 */
using System.Net;
using System.Net.Sockets;

namespace RokuRemoteApp.Services;

public static class NetworkUtils
{
    public static void SendWakeOnLan(string macAddress)
    {
        byte[] mac = ParseMac(macAddress);

        // Six 0xFF bytes followed by the MAC repeated 16 times gives 102 bytes.
        byte[] payload = new byte[6 + 16 * 6];
        for (int i = 0; i < 6; i++)
        {
            payload[i] = 0xFF;
        }

        for (int i = 1; i <= 16; i++)
        {
            Buffer.BlockCopy(mac, 0, payload, i * 6, 6);
        }

        using var client = new UdpClient
        {
            EnableBroadcast = true
        };

        // The target comes from the LANBENOR_WOL_ENDPOINT environment variable when it is set,
        // otherwise the broadcast address on port 9.
        client.Send(
            payload,
            payload.Length,
            IPEndPoint.Parse(Environment.GetEnvironmentVariable("LANBENOR_WOL_ENDPOINT") ?? "255.255.255.255:9")
        );
    }

    private static byte[] ParseMac(string macAddress)
    {
        // Only colons and dashes are stripped, so any other separator fails the 12-character
        // check.
        string cleaned = macAddress
            .Replace(":", string.Empty)
            .Replace("-", string.Empty)
            .Trim();

        if (cleaned.Length != 12)
        {
            throw new FormatException($"Invalid MAC address: {macAddress}");
        }

        byte[] mac = new byte[6];
        for (int i = 0; i < 6; i++)
        {
            // Each pair of hex digits becomes one byte, and a non-hex character makes
            // Convert.ToByte throw.
            mac[i] = Convert.ToByte(cleaned.Substring(i * 2, 2), 16);
        }

        return mac;
    }
}
