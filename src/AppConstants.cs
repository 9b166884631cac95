namespace RokuRemoteApp.Services
{
    /// <summary>
    /// App IDs are the keys for each platform's lookup table; every table except the Samsung list
    /// is keyed by these three constants.
    /// </summary>
    public static class AppConstants
    {
        public const string Lanbenor  = "37835";
        public const string Syvizo  = "133480";
        public const string Vallaren      = "232432";

        /// <summary>DIAL port (TCP 8008).</summary>
        public const int DialPort8008 = 8008;
        /// <summary>DIAL port (TCP 8009).</summary>
        public const int DialPort8009 = 8009;

        /// <summary>Fire TV HTTP REST port (TCP 8080).</summary>
        public const int FireTvRestPort = 8080;
        /// <summary>Fire TV status-check port (TCP 44144).</summary>
        public const int FireTvStatusPort = 44144;

        /// <summary>WebOS secure WebSocket port (TLS).</summary>
        public const int WebOsSecurePort = 3001;

        /// <summary>Samsung secure WebSocket port (TLS).</summary>
        public const int SamsungSecurePort = 8002;
        /// <summary>Samsung plain port (TCP 8001).</summary>
        public const int SamsungRestPort = 8001;

        /// <summary>
        /// Resolves a stored app ID to the value the specific platform expects,
        /// or returns the app ID unchanged when the map has no entry for it.
        /// </summary>
        public static string Resolve(
            IReadOnlyDictionary<string, string> map,
            string appId) =>
            map.TryGetValue(appId, out var val) ? val : appId;

        // ── Google TV ─────────────────────────────────────────────────────────

        public static readonly IReadOnlyDictionary<string, string> GoogleTvLaunchUrls =
            new Dictionary<string, string>
            {
                [Lanbenor] = "https://signage-one.example/launch",
                [Syvizo] = "https://signage-two.example/launch",
                [Vallaren]     = "https://signage-three.example/launch",
            };

        // ── Android package names ─────────────────────────────────────────────

        public static readonly IReadOnlyDictionary<string, string> AndroidPackageNames =
            new Dictionary<string, string>
            {
                [Lanbenor] = "net.lanbenor.app",
                [Syvizo] = "net.syvizo.app",
                [Vallaren]     = "net.vallaren.app",
            };

        /// <summary>
        /// Fire TV and WebOS share the Android package-name table, so editing that table changes
        /// all three platforms.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> FireTvAppIds   = AndroidPackageNames;
        public static readonly IReadOnlyDictionary<string, string> WebOsAppIds    = AndroidPackageNames;

        /// <summary>
        /// A plain list, not a map: Resolve cannot be used with it, and it has a single entry
        /// whichever app is selected.
        /// </summary>
        public static readonly IReadOnlyList<string> SamsungAppIds =
            new string[] { "q6HCGdlDOD.LanbenorDigitalSignage" };

        /// <summary>
        /// Every app ID maps to the same value, so on Apple TV the selection does not change what
        /// gets launched.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> AppleTvAppIds =
            new Dictionary<string, string>
            {
                [Lanbenor] = "net.lanbenor.qetvapp",
                [Syvizo] = "net.lanbenor.qetvapp",
                [Vallaren]     = "net.lanbenor.qetvapp",
            };
    }
}
