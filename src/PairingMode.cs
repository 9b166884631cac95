namespace RokuRemoteApp.Services
{
    /// <summary>
    /// What the user does to pair: type the code the TV shows, accept a prompt on the TV, or
    /// nothing at all.
    /// </summary>
    public enum PairingMode
    {
        Code,
        Prompt,
        NoPairing,
    }
}
