using System;

namespace MelvoLia.Licensing
{
    /// <summary>
    /// Licence settings: the running plugin's version and the licence server's address.
    /// </summary>
    public static class LicenseConfig
    {
        public const string ServerSetting = "MELVOLIA_LICENSE_SERVER";
        public const string DefaultServer = "https://store.example/api/license";

        public static string PluginVersion { get; } = typeof(LicenseConfig).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

        /// <summary>
        /// Read on each call, so a changed setting takes effect without a restart.
        /// </summary>
        public static string ServerUrl =>
            Environment.GetEnvironmentVariable(ServerSetting) is { Length: > 0 } url ? url.TrimEnd('/') : DefaultServer;
    }
}
