/*
 * Holds the plugin's saved settings, which Plugin reads for branding, Turnstile and secret
 * handling. The default colours match the fallbacks in Plugin.Values.
 */
using MediaBrowser.Model.Plugins;

namespace MelvoLia
{
    public class PluginConfiguration : BasePluginConfiguration
    {
        public string AppName { get; set; } = "TaldeRo TV";
        public string ShortName { get; set; } = "TaldeRo TV";
        public string Tagline { get; set; } = string.Empty;
        public string Footer { get; set; } = string.Empty;
        public string AccentColor { get; set; } = "#52b54b";
        public string BackgroundColor { get; set; } = "#101418";
        public string Language { get; set; } = "auto";
        public string LogoFile { get; set; } = string.Empty;
        /// <summary>
        /// Passed through unchanged as BrandingValues.LogoVersion.
        /// </summary>
        public int LogoVersion { get; set; }
        public bool ShowPhoneSignIn { get; set; } = true;
        public bool ShowRegistration { get; set; } = true;
        public string AfterSignIn { get; set; } = "ui";
        public bool ShowLiveTv { get; set; } = true;

        public bool RememberPassword { get; set; }

        public bool TurnstileEnabled { get; set; }
        public string TurnstileSiteKey { get; set; } = string.Empty;
        /// <summary>
        /// Listed in Plugin.SecretFields, so Plugin hands it to SecretIntake.Absorb at startup and
        /// on each update.
        /// </summary>
        public string TurnstileSecretKey { get; set; } = string.Empty;
        public bool TurnstileUseRegistration { get; set; }

        public string AccessSlug { get; set; } = "tv";
        /// <summary>
        /// Plugin writes the intake's SetMask here.
        /// </summary>
        public string SecretsSet { get; set; } = string.Empty;
        /// <summary>
        /// Names the secrets to remove on the next update. Plugin empties it after each intake.
        /// </summary>
        public string SecretsClear { get; set; } = string.Empty;
    }
}
