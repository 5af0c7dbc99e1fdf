/*
 * Registers the plugin with the Jellyfin server and turns its saved configuration into branding
 * values, Turnstile keys and an encrypted secret store. The constructor publishes the instance
 * through the static Instance property, so the static Secret method can read the store.
 * InitSecrets must run before any secret can be read; until then Secret returns an empty string
 * and TurnstileKeys gets an empty secret. Secret fields listed in SecretFields pass through
 * SecretIntake.Absorb, once at startup and again on every configuration update, before the base
 * class saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using MelvoLia.Core;
using MelvoLia.Localization;
using MelvoLia.Secrets;

namespace MelvoLia
{
    public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
    {
        public static readonly Guid PluginId = new Guid("690b15d6-5a98-4abb-bf1a-bffaecfc48d5");

        /// <summary>
        /// Each entry pairs a store name with a getter and a setter on the configuration, so
        /// SecretIntake can handle any property the same way. The name must match the one passed to
        /// Secret, as TurnstileKeys does with "TurnstileSecretKey".
        /// </summary>
        public static readonly SecretField<PluginConfiguration>[] SecretFields = new[]
        {
            new SecretField<PluginConfiguration>("TurnstileSecretKey", c => c.TurnstileSecretKey, (c, v) => c.TurnstileSecretKey = v),
        };

        /// <summary>
        /// Stays null until InitSecrets runs, and every reader below allows for that.
        /// </summary>
        private SecretStore _secrets;

        public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
            : base(applicationPaths, xmlSerializer)
        {
            // Set here so static callers reach the live plugin; before construction Instance is
            // null and Secret falls back to an empty string.
            Instance = this;
        }

        public static Plugin Instance { get; private set; }

        public override string Name => "TaldeRo TV";

        public override string Description =>
            Localizer.Translate(
                "Aplicația pentru televizoarele fără aplicație Jellyfin: se deschide în browserul televizorului, interfață proprie în stil Netflix (acasă, rânduri, pagina titlului, căutare, profiluri, player) pentru telecomandă, conectare automată sau cu telefonul (Quick Connect), cont nou de pe telefon, cu numele, sigla, culorile și adresa ta.",
                "The app for TVs without a Jellyfin app: opens in the TV browser, its own Netflix-style interface (home, rows, title pages, search, profiles, player) built for the remote, automatic sign-in or sign-in with the phone (Quick Connect), new account from the phone, with your own name, logo, colours and address.");

        public override Guid Id => PluginId;

        public string BrandingDirectory => Path.Combine(DataFolderPath, "branding");

        /// <summary>
        /// Branding.Text cuts each text to its limit of 40, 30, 80 or 120 characters. Empty results
        /// fall back: AppName "My TV" with a blank ShortName gives ShortName "My TV", and with both
        /// blank the default name is used. Only the Turnstile site key is copied out, never the
        /// secret.
        /// </summary>
        public BrandingValues Values()
        {
            // Reading Configuration once means every field comes from the same object, even if an
            // update replaces it meanwhile.
            var c = Configuration;
            string name = Branding.Text(c.AppName, 40);
            string shortName = Branding.Text(c.ShortName, 30);
            return new BrandingValues
            {
                Name = name.Length > 0 ? name : "TaldeRo TV",
                ShortName = shortName.Length > 0 ? shortName : (name.Length > 0 ? name : "TaldeRo TV"),
                Tagline = Branding.Text(c.Tagline, 80),
                Footer = Branding.Text(c.Footer, 120),
                Accent = Branding.Color(c.AccentColor, "#52b54b"),
                Background = Branding.Color(c.BackgroundColor, "#101418"),
                Language = Branding.Language(c.Language),
                Phone = c.ShowPhoneSignIn,
                Register = c.ShowRegistration,
                LogoVersion = c.LogoVersion,
                AfterSignIn = Branding.AfterSignIn(c.AfterSignIn),
                LiveTv = c.ShowLiveTv,
                RememberPassword = c.RememberPassword,
                TurnstileSiteKey = TurnstileKeys()?.SiteKey ?? string.Empty,
            };
        }

        // Cheile Turnstile pentru serverul curent; null dacă widgetul este oprit sau netconfigurat.
        public TurnstileKeys TurnstileKeys()
        {
            var c = Configuration;
            // The secret comes from the encrypted store, not from the configuration property, so
            // it stays empty until InitSecrets has run. Turnstile.RegistrationKeys is passed along
            // for the registration option.
            return Turnstile.Resolve(
                c.TurnstileEnabled,
                c.TurnstileUseRegistration,
                c.TurnstileSiteKey,
                Secret("TurnstileSecretKey"),
                Turnstile.RegistrationKeys);
        }

        public SecretStore Secrets => _secrets;

        public static string Secret(string name)
        {
            // Gives an empty string when no plugin exists yet, when the store is not initialized,
            // or when Get returns null.
            return Instance?._secrets?.Get(name) ?? string.Empty;
        }

        public void InitSecrets(string serverId, Action<string> log)
        {
            // Makes repeated calls harmless: only the first call builds the store and runs the
            // startup intake.
            if (_secrets != null)
            {
                return;
            }

            _secrets = new SecretStore(DataFolderPath, serverId, "melvolia");
            // Subscribed before Absorb, so warnings raised during the first intake reach the log.
            _secrets.Warning += log;
            var config = Configuration;
            // A null clear list at startup means no stored secret is removed here.
            var intake = SecretIntake.Absorb(config, _secrets, SecretFields, null);
            // Saves when values were absorbed, when the stored mask is stale, or when a clear
            // request is still pending. For example, a saved SecretsClear with nothing absorbed
            // still gets emptied and saved.
            if (intake.Changed || config.SecretsSet != intake.SetMask || !string.IsNullOrEmpty(config.SecretsClear))
            {
                config.SecretsSet = intake.SetMask;
                config.SecretsClear = string.Empty;
                SaveConfiguration();
                if (intake.Changed)
                {
                    log("cheile/parolele din configurație au fost mutate în depozitul criptat secrets.enc.json");
                }
            }
        }

        private void AbsorbSecrets(PluginConfiguration config)
        {
            // Before InitSecrets, incoming configurations keep their secret fields as submitted.
            if (_secrets == null || config == null)
            {
                return;
            }
            // If Absorb throws, the configuration is still saved, with SecretsSet and SecretsClear
            // left as they came in.
            try
            {
                // The submitted SecretsClear is honoured here and then emptied, so the same clear
                // is not applied again.
                var intake = SecretIntake.Absorb(config, _secrets, SecretFields, config.SecretsClear);
                config.SecretsSet = intake.SetMask;
                config.SecretsClear = string.Empty;
            }
            catch (Exception)
            {
            }
        }

        public override void UpdateConfiguration(BasePluginConfiguration configuration)
        {
            // Absorb runs first, so the base class stores the updated mask and the emptied clear
            // list.
            AbsorbSecrets((PluginConfiguration)configuration);
            base.UpdateConfiguration(configuration);
        }

        public IEnumerable<PluginPageInfo> GetPages()
        {
            // Only the first page appears in the main menu with a display name. The other three
            // are its script and a license page with its script.
            return new[]
            {
                new PluginPageInfo
                {
                    Name = "melvolia",
                    DisplayName = "TaldeRo TV",
                    EmbeddedResourcePath = "MelvoLia.Configuration.melvolia.html",
                    EnableInMainMenu = true,
                    MenuIcon = "tv",
                },
                new PluginPageInfo
                {
                    Name = "melvoliajs",
                    EmbeddedResourcePath = "MelvoLia.Configuration.melvolia.js",
                },
                new PluginPageInfo
                {
                    Name = "melvolialicense",
                    EmbeddedResourcePath = "MelvoLia.Configuration.melvolialicense.html",
                },
                new PluginPageInfo
                {
                    Name = "melvolialicensejs",
                    EmbeddedResourcePath = "MelvoLia.Configuration.melvolialicense.js",
                },
            };
        }
    }
}
