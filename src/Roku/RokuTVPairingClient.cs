using RokuRemoteApp.Services.Model;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Zeroconf;

namespace RokuRemoteApp.Services.Roku
{
    /// <summary>
    /// Roku's ECP needs no pairing: there is nothing to start, and no credential to return.
    /// </summary>
    public class RokuTVPairingClient : TVPairingClient
    {
        /// <summary>
        /// Completes at once. CompletePairingAsync ignores the code and returns an empty
        /// credential.
        /// </summary>
        public Task InitiatePairingAsync() => Task.CompletedTask;

        public Task<string> CompletePairingAsync(string confirmationCode) => Task.FromResult(string.Empty);
    }
}
