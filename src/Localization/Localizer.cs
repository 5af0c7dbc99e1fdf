/*
 * Picks Romanian or English text from the server's UI culture. Use binds the culture to live
 * configuration that is read on every check, while UseCulture fixes a single value or clears it.
 */
using System;

namespace MelvoLia.Localization
{
    public static class Localizer
    {
        private static Func<string?>? _culture;

        public static void Use(MediaBrowser.Controller.Configuration.IServerConfigurationManager configuration)
        {
            _culture = () => configuration.Configuration?.UICulture;
        }

        internal static void UseCulture(string? culture)
        {
            _culture = culture == null ? null : () => culture;
        }

        public static bool IsRomanian
        {
            get
            {
                string? culture;
                try
                {
                    culture = _culture?.Invoke();
                }
                catch (Exception)
                {
                    culture = null;
                }
                // A missing or blank culture, or a failing lookup, counts as Romanian, as does any
                // culture starting with "ro" such as "ro-RO"; "en-US" gives English.
                return string.IsNullOrWhiteSpace(culture)
                    || culture.StartsWith("ro", StringComparison.OrdinalIgnoreCase);
            }
        }

        public static string Translate(string ro, string en) => IsRomanian ? ro : en;
    }
}
