namespace BombClash
{
    static class BuildConfig
    {
        /// <summary>
        /// The host of this URL also gives the browser version's address on older Windows.
        /// BOMBCLASH_UPDATE_URL, when set, points the launcher at another update server.
        /// </summary>
        public static readonly string UpdateUrl = System.Environment.GetEnvironmentVariable("BOMBCLASH_UPDATE_URL") ?? "https://updates.example/gate/update/";
        /// <summary>
        /// Base64 modulus and exponent of an RSA public key; BOMBCLASH_UPDATE_KEY, when set, gives
        /// the modulus of the key that signs that server's manifests.
        /// </summary>
        public static readonly string KeyModulus = System.Environment.GetEnvironmentVariable("BOMBCLASH_UPDATE_KEY") ?? "sVsZqTLYJgf7jooZNzySBpX+UdgSVWqKYVWndmHwQHByV+XcmtYotqJiyw0/RvFVQZpcA3luCEabQt1EBiGvBqHtYaNJxBkirdLygR9hVit7i10tYQZ+saoqbTezFUVOA8meEDGqBzc7EoK7K0JitJ6C/ZvY9lV+J3tp1tWYQksUXzWXB1/kfOY7gvRXJbXTlzq1lbFjI+nxrVc+Pmf/GqpxdivIPB6Lr2X0lFJaNEv78hPpxFxTLTfaY3/CyEJzca3dVj5y3rNJDrALRPwub6Yxvj5yCJjvOLUw0uaqpkcoC5zzoyVq776emdMhva1/fyfVcDe1bLV8dys5GNQlQw==";
        public const string KeyExponent = "AQAB";
    }

    enum Phase { Idle, Checking, Hashing, Downloading, Installing, Ready, Error }
}
