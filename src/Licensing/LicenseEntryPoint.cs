using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MelvoLia.Api;
using MelvoLia.Core;
using MelvoLia.Platform;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelvoLia.Licensing
{
    /// <summary>
    /// Hosted service that keeps the licence state shown on the license page: it checks the stored key
    /// with the licence server at startup, logs where the TV app is reached, and runs the page's actions.
    /// </summary>
    public sealed class LicenseEntryPoint : IHostedService
    {
        public const string KeyName = "LicenseKey";

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private readonly ILogger<LicenseEntryPoint> _logger;
        private readonly IServerApplicationHost _appHost;
        private readonly IServerConfigurationManager _config;
        private readonly IHostApplicationLifetime _lifetime;

        public LicenseEntryPoint(ILogger<LicenseEntryPoint> logger, IServerApplicationHost appHost, IServerConfigurationManager config, IHostApplicationLifetime lifetime)
        {
            _logger = logger;
            _appHost = appHost;
            _config = config;
            _lifetime = lifetime;
        }

        public LicenseStatusDto Status { get; } = new LicenseStatusDto { Mode = "unlicensed", Reason = "unchecked" };

        public Task StartAsync(CancellationToken cancellationToken)
        {
            Status.ServerId = _appHost.SystemId;
            try
            {
                Plugin.Instance?.InitSecrets(_appHost.SystemId, m => _logger.LogInformation("{Message}", m));
            }
            catch (Exception e)
            {
                _logger.LogWarning("The secret store could not be opened: {Message}", e.Message);
            }
            // The check runs in the background once the server has started, so the start does not wait
            // for the licence server.
            _lifetime.ApplicationStarted.Register(() => Task.Run(async () =>
            {
                await CheckAsync().ConfigureAwait(false);
                LogAccessPath();
            }));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        /// <summary>
        /// Checks the stored key; only a key the licence server accepts makes the mode "licensed".
        /// </summary>
        public async Task<LicenseFlowResult> CheckAsync()
        {
            var key = Plugin.Secret(KeyName);
            var result = await CallAsync("check", null).ConfigureAwait(false);
            var accepted = key.Length > 0 && result.Status == "ok";
            var now = DateTimeOffset.UtcNow;
            Status.LastCheckAt = now;
            if (accepted)
                Status.LastCheckOkAt = now;
            Status.Mode = accepted ? "licensed" : "unlicensed";
            Status.AllowsFull = accepted;
            Status.Reason = accepted ? "ok" : key.Length == 0 ? "no-key" : result.Status;
            Status.LastError = accepted ? null : result.Message ?? result.Status;
            Status.KeyMasked = Mask(key);
            return result;
        }

        /// <summary>
        /// Runs one license page action; the action's name comes from the request type (PostLicenseTrial is "trial").
        /// </summary>
        public async Task<LicenseFlowResult> RunAsync(object request)
        {
            var action = request.GetType().Name.Substring("PostLicense".Length).ToLowerInvariant();
            var missing = request switch
            {
                PostLicenseTrial trial when !trial.Email.Contains('@') => "Email",
                PostLicenseCheckout checkout when !checkout.Email.Contains('@') => "Email",
                PostLicenseActivate activate when string.IsNullOrWhiteSpace(activate.Key) => "Key",
                _ => null,
            };
            LicenseFlowResult result;
            if (missing != null)
            {
                result = new LicenseFlowResult { Status = "invalid", Errors = new Dictionary<string, string[]> { [missing] = new[] { "required" } } };
            }
            else if (request is PostLicenseForget)
            {
                Plugin.Instance?.Secrets?.Set(KeyName, null);
                result = new LicenseFlowResult { Status = "ok" };
            }
            else if (request is PostLicenseCheck)
            {
                result = await CheckAsync().ConfigureAwait(false);
            }
            else
            {
                result = await CallAsync(action, request).ConfigureAwait(false);
                // An accepted activation stores its key; an accepted deactivation removes it (null).
                if (result.Status == "ok" && request is PostLicenseActivate or PostLicenseDeactivate)
                    Plugin.Instance?.Secrets?.Set(KeyName, (request as PostLicenseActivate)?.Key.Trim());
            }

            Status.LastAction = action;
            Status.ActionError = result.Status == "ok" ? null : result.Message ?? result.Status;
            Status.CheckoutUrl = result.CheckoutUrl ?? Status.CheckoutUrl;
            Status.KeyMasked = Mask(Plugin.Secret(KeyName));
            return result;
        }

        /// <summary>
        /// POSTs the action to the licence server with this server's id, the product, the plugin
        /// version and the stored key beside the request's own fields; no answer gives "unavailable".
        /// </summary>
        private async Task<LicenseFlowResult> CallAsync(string action, object? request)
        {
            var body = request == null ? new JsonObject() : JsonSerializer.SerializeToNode(request, request.GetType())!.AsObject();
            body.TryAdd("ServerId", _appHost.SystemId);
            body.TryAdd("Product", Status.Product);
            body.TryAdd("PluginVersion", LicenseConfig.PluginVersion);
            body.TryAdd("Key", Plugin.Secret(KeyName));
            try
            {
                using var response = await Http.PostAsJsonAsync(LicenseConfig.ServerUrl + "/" + action, body).ConfigureAwait(false);
                return await response.Content.ReadFromJsonAsync<LicenseFlowResult>().ConfigureAwait(false)
                    ?? new LicenseFlowResult { Status = "unavailable" };
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
            {
                return new LicenseFlowResult { Status = "unavailable", Message = e.Message };
            }
        }

        private static string? Mask(string key)
        {
            // Only the last four characters of a long key are shown.
            return key.Length == 0 ? null : key.Length <= 8 ? "********" : "****" + key.Substring(key.Length - 4);
        }

        private void LogAccessPath()
        {
            var stored = Plugin.Instance?.Configuration.AccessSlug ?? string.Empty;
            var slug = Branding.Slug(stored);
            var status = new AccessPathStatus
            {
                Slug = stored,
                Valid = stored.Trim().Length == 0 || slug.Length > 0,
                Path = slug.Length > 0 ? "/taldero-tv/" + slug : string.Empty,
                BaseUrl = slug.Length > 0 ? "/taldero-tv/login?path=" + slug : string.Empty,
                Conflict = slug.Length > 0 && AccessPathRewrite.ExistsInWeb(_config.ApplicationPaths.WebPath, slug),
                Licensed = Status.Mode == "licensed",
            };
            _logger.LogInformation(
                "TV app access path {Path}, entry page {BaseUrl} (slug \"{Slug}\", valid {Valid}, conflict {Conflict}, licensed {Licensed})",
                status.Path, status.BaseUrl, status.Slug, status.Valid, status.Conflict, status.Licensed);
        }
    }
}
