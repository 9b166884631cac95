namespace RokuRemoteApp.Services
{
    /// <summary>
    /// A pairing session: InitiatePairingAsync starts it on the TV, CompletePairingAsync finishes
    /// it with the code the user entered and returns the credential to store.
    /// </summary>
    public interface TVPairingClient
    {
        Task InitiatePairingAsync();
        Task<string> CompletePairingAsync(string confirmationCode);
    }
}
