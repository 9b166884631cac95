/*
 * Forwards both steps of the Apple TV pair-setup ceremony to one companion pairing client built
 * from the given address and port, adding no logic of its own.
 */
using RokuRemoteApp.Services.AppleTV.Companion;

namespace RokuRemoteApp.Services.AppleTV;

/// <summary>TV pairing backend for Apple TV — the companion-link HAP pair-setup ceremony.</summary>
public class AppleTVPairingClient : TVPairingClient
{
    private readonly CompanionPairingClient _client;

    public AppleTVPairingClient(string ip, int companionPort) =>
        _client = new CompanionPairingClient(ip, companionPort);

    public Task InitiatePairingAsync() => _client.InitiatePairingAsync();

    public Task<string> CompletePairingAsync(string confirmationCode) => _client.CompletePairingAsync(confirmationCode);
}
