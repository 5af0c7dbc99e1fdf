/*
 * A hosted service that, on start, calls the plugin's InitSecrets with the server's system id and
 * then registers a user-menu link to a fixed page. The registration target is found by reflection,
 * so on servers without that type nothing happens. Each configuration change re-registers quietly,
 * picking up the current plugin name, and stop detaches that handler.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelvoLia.Platform
{
    public sealed class UserMenuLink : IHostedService
    {
        public const string Url = "/MelvoLia/browse.html";

        private readonly ILogger<UserMenuLink> _logger;
        private readonly IServerApplicationHost _appHost;

        public UserMenuLink(ILogger<UserMenuLink> logger, IServerApplicationHost appHost)
        {
            _logger = logger;
            _appHost = appHost;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            var plugin = Plugin.Instance;
            if (plugin != null)
            {
                try
                {
                    // A failure here is only logged as a warning; the handler subscription and the
                    // menu registration still run.
                    plugin.InitSecrets(_appHost.SystemId, m => _logger.LogInformation("{Message}", m));
                }
                catch (Exception e)
                {
                    _logger.LogWarning("TaldeRo TV: depozitul de secrete nu a putut fi deschis: {Message}", e.Message);
                }
                plugin.ConfigurationChanged += OnConfigurationChanged;
            }
            Register(quiet: false);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            var plugin = Plugin.Instance;
            if (plugin != null)
                plugin.ConfigurationChanged -= OnConfigurationChanged;
            return Task.CompletedTask;
        }

        private void OnConfigurationChanged(object? sender, MediaBrowser.Model.Plugins.BasePluginConfiguration e)
        {
            Register(quiet: true);
        }

        private void Register(bool quiet)
        {
            try
            {
                // With throwOnError false, a missing type yields null, so method and result stay
                // null and nothing is logged.
                var method = Type.GetType("MediaBrowser.Controller.Taldero.UserMenu, MediaBrowser.Controller", throwOnError: false)
                    ?.GetMethod("Register", new[] { typeof(string), typeof(string), typeof(string), typeof(bool) });
                var name = Plugin.Instance?.Values().Name ?? "TaldeRo TV";
                var result = method?.Invoke(null, new object[] { name, Url, "smart_display", false });
                // Logs only when the call returned boolean true, and only for the startup
                // registration.
                if (result is true && !quiet)
                    _logger.LogInformation("TaldeRo TV: intrarea „{Name}” din meniul utilizatorului e înregistrată (taldero Server)", name);
            }
            catch (Exception e)
            {
                // Any reflection or registration failure is logged at debug level and otherwise
                // ignored.
                _logger.LogDebug(e, "TaldeRo TV: meniul utilizatorului nu e disponibil");
            }
        }
    }
}
