// Stand-in for the Jellyfin server, which no package registry serves: it does the host's part for the
// MelvoLia plugin and no more. It constructs the plugin, registers its services and controllers, serves
// the plugin pages and configuration the way Jellyfin's dashboard asks for them, and answers for the
// licence server with a stand-in that refuses every request. It listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Authentication;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Plugins;
using MelvoLia;
using MelvoLia.Licensing;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace JellyfinHost
{
    public static class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        /// <summary>
        /// Settings: Data (the data folder), Port (8096), UICulture (en-US), BaseUrl (""), Users:&lt;name&gt;=&lt;password&gt;.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var settings = builder.Configuration;
            var data = Path.GetFullPath(settings["Data"] ?? "data", Environment.CurrentDirectory);
            var address = "http://127.0.0.1:" + (settings["Port"] ?? "8096");
            var baseUrl = settings["BaseUrl"] ?? string.Empty;
            builder.WebHost.UseUrls(address);
            Environment.SetEnvironmentVariable(LicenseConfig.ServerSetting, address + LicenseServerStandIn.Path);

            var idFile = Path.Combine(data, "system.id");
            if (!File.Exists(idFile))
            {
                Directory.CreateDirectory(data);
                File.WriteAllText(idFile, Guid.NewGuid().ToString("N"));
            }
            var systemId = File.ReadAllText(idFile).Trim();

            var webPath = Path.Combine(AppContext.BaseDirectory, "web");
            var paths = StandIn<IServerApplicationPaths>.Create(new()
            {
                ["get_PluginsPath"] = _ => Path.Combine(data, "plugins"),
                ["get_PluginConfigurationsPath"] = _ => Path.Combine(data, "plugins", "configurations"),
                ["get_WebPath"] = _ => webPath,
            });
            var serverConfiguration = new ServerConfiguration { UICulture = settings["UICulture"] ?? "en-US" };
            var network = new NetworkConfiguration { BaseUrl = baseUrl };
            // GetConfiguration ignores its key here and returns the network settings for any key,
            // while Jellyfin returns the configuration stored under the key asked for.
            var configurationManager = StandIn<IServerConfigurationManager>.Create(new()
            {
                ["get_Configuration"] = _ => serverConfiguration,
                ["get_ApplicationPaths"] = _ => paths,
                ["GetConfiguration"] = _ => network,
            });
            // Only SystemId is answered; any other IServerApplicationHost member throws
            // NotSupportedException, and the session manager below answers only
            // AuthenticateNewSession.
            var appHost = StandIn<IServerApplicationHost>.Create(new() { ["get_SystemId"] = _ => systemId });
            var sessions = new SessionStandIn(settings.GetSection("Users"), systemId);

            var plugin = new Plugin(paths, new XmlSerializerStandIn());
            var services = builder.Services;
            services.AddSingleton(configurationManager);
            services.AddSingleton(appHost);
            services.AddSingleton<IAuthorizationContext>(sessions);
            services.AddSingleton(StandIn<ISessionManager>.Create(new()
            {
                ["AuthenticateNewSession"] = a => sessions.AuthenticateNewSession((AuthenticationRequest)a[0]!),
            }));
            services.AddAuthentication("CustomAuthentication").AddScheme<AuthenticationSchemeOptions, TokenAuthentication>("CustomAuthentication", null);
            // Any signed-in user meets RequiresElevation here, whereas Jellyfin's policy asks for
            // an administrator.
            services.AddAuthorization(o => o.AddPolicy("RequiresElevation", p => p.RequireAuthenticatedUser()));
            services.AddControllers().AddApplicationPart(typeof(Plugin).Assembly).AddJsonOptions(o => o.JsonSerializerOptions.PropertyNamingPolicy = null);
            services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            new PluginServiceRegistrator().RegisterServices(services, appHost);

            var app = builder.Build();
            app.UsePathBase(baseUrl);
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.MapControllers();
            app.MapLicenseServerStandIn();

            app.MapGet("/web/", () => Results.File(Path.Combine(webPath, "index.html"), "text/html"));
            app.MapGet("/web/ConfigurationPage", (string name) =>
            {
                var page = plugin.GetPages().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                var stream = page == null ? null : typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
                return stream == null
                    ? Results.NotFound()
                    : Results.Stream(stream, page!.EmbeddedResourcePath.EndsWith(".js", StringComparison.Ordinal) ? "application/javascript" : "text/html");
            });
            app.MapPost("/Users/AuthenticateByName", async (SignIn body) =>
            {
                try
                {
                    return Results.Json(await sessions.AuthenticateNewSession(new AuthenticationRequest { Username = body.Username, Password = body.Pw }));
                }
                catch (AuthenticationException)
                {
                    return Results.Unauthorized();
                }
            });
            app.MapGet("/Plugins/{id}/Configuration", (Guid id) => id == plugin.Id ? Results.Json<object>(plugin.Configuration) : Results.NotFound())
                .RequireAuthorization("RequiresElevation");
            app.MapPost("/Plugins/{id}/Configuration", async (Guid id, HttpRequest request) =>
            {
                if (id != plugin.Id)
                    return Results.NotFound();
                plugin.UpdateConfiguration((BasePluginConfiguration)(await request.ReadFromJsonAsync(plugin.ConfigurationType))!);
                return Results.NoContent();
            }).RequireAuthorization("RequiresElevation");
            return app;
        }

        public sealed record SignIn(string? Username, string? Pw);
    }
}
