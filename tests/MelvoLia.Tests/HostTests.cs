/*
 * Checks the running host's dashboard wiring and how the plugin configuration hides secrets. The
 * /web/ shell, both configuration pages and their scripts are served. A Turnstile secret saved
 * through the configuration endpoint then reads back blank and is listed by name in SecretsSet. It
 * stays out of both the plugin XML and secrets.enc.json as plain text, yet Plugin.Secret still
 * returns it.
 */
using System.Net.Http.Json;

namespace MelvoLia.Tests
{
    public class HostTests
    {
        [Fact]
        public async Task DashboardOpensBothPagesAndSavesThroughThePlugin()
        {
            await using var host = await (await RunningHost.StartAsync()).SignInAsync();

            Assert.Contains("ApiClient", await host.Client.GetStringAsync("/web/"));
            // Each page names its controller script as __plugin/ followed by the script's
            // configuration page name.
            Assert.Contains("data-controller=\"__plugin/melvoliajs\"", await host.Client.GetStringAsync("/web/ConfigurationPage?name=melvolia"));
            Assert.Contains("data-controller=\"__plugin/melvolialicensejs\"", await host.Client.GetStringAsync("/web/ConfigurationPage?name=melvolialicense"));
            foreach (var script in new[] { "melvoliajs", "melvolialicensejs" })
            {
                // Asked for by script name, the same ConfigurationPage endpoint answers with a
                // JavaScript module.
                var response = await host.Client.GetAsync("/web/ConfigurationPage?name=" + script);
                Assert.Equal("application/javascript", response.Content.Headers.ContentType!.MediaType);
                Assert.Contains("export default function", await response.Content.ReadAsStringAsync());
            }

            await host.SaveAsync(c => c.TurnstileSecretKey = "typed-secret");

            var saved = (await host.Client.GetFromJsonAsync<PluginConfiguration>(RunningHost.ConfigurationPath))!;
            Assert.Equal(string.Empty, saved.TurnstileSecretKey);
            Assert.Equal("TurnstileSecretKey", saved.SecretsSet);
            // Neither file contains the typed secret as plain text.
            Assert.DoesNotContain("typed-secret", File.ReadAllText(Path.Combine(host.Data, "plugins", "configurations", "MelvoLia.xml")));
            Assert.DoesNotContain("typed-secret", File.ReadAllText(Path.Combine(host.PluginFolder, "secrets.enc.json")));
            Assert.Equal("typed-secret", Plugin.Secret("TurnstileSecretKey"));
        }
    }
}
