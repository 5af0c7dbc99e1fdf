using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;

// The plugin keeps process-wide state (Plugin.Instance, the localizer's culture, the licence server setting).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvoLia.Tests
{
    /// <summary>
    /// The stand-in Jellyfin host, started in-process on loopback with a fresh data folder and the user admin/secret.
    /// </summary>
    internal sealed class RunningHost : IAsyncDisposable
    {
        public const string ConfigurationPath = "/Plugins/690b15d6-5a98-4abb-bf1a-bffaecfc48d5/Configuration";

        private WebApplication _app = null!;

        public string Data { get; } = Directory.CreateTempSubdirectory("melvolia").FullName;

        public string PluginFolder => Path.Combine(Data, "plugins", "MelvoLia");

        public HttpClient Client { get; private set; } = null!;

        /// <summary>Starts the host; <paramref name="prepare"/> sees the data folder first.</summary>
        public static async Task<RunningHost> StartAsync(Action<RunningHost>? prepare = null, params string[] settings)
        {
            var host = new RunningHost();
            prepare?.Invoke(host);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            host._app = JellyfinHost.Program.Build(new[] { "--Data", host.Data, "--Port", port.ToString(), "--Users:admin=secret", "--Logging:LogLevel:Default=Warning" }.Concat(settings).ToArray());
            await host._app.StartAsync();
            host.Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:" + port) };
            return host;
        }

        /// <summary>Signs in as the administrator for the admin-only endpoints.</summary>
        public async Task<RunningHost> SignInAsync()
        {
            var response = await Client.PostAsJsonAsync("/Users/AuthenticateByName", new { Username = "admin", Pw = "secret" });
            var result = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
            Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("MediaBrowser", "Client=\"tests\", Token=\"" + result!["AccessToken"] + "\"");
            return this;
        }

        public async Task<T> PostAsync<T>(string path, object body)
        {
            var response = await Client.PostAsJsonAsync(path, body);
            return (await response.Content.ReadFromJsonAsync<T>())!;
        }

        /// <summary>Saves the plugin configuration the way the settings page does.</summary>
        public async Task SaveAsync(Action<PluginConfiguration> change)
        {
            var config = (await Client.GetFromJsonAsync<PluginConfiguration>(ConfigurationPath))!;
            change(config);
            (await Client.PostAsJsonAsync(ConfigurationPath, config)).EnsureSuccessStatusCode();
        }

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            Client.Dispose();
            Directory.Delete(Data, true);
        }
    }
}
