/*
 * Tests how secrets are kept out of the plugin configuration. A plugin built on a temporary folder
 * saves a plain secret, and UserMenuLink's start-up moves it into the secret store. Through the
 * running host, a blank field keeps a saved secret while SecretsClear removes it. SecretStore
 * values are bound to their name and server id, so a copied entry, a truncated one or a different
 * server id reads back empty.
 */
using System.Text.Json;
using JellyfinHost;
using MediaBrowser.Controller;
using MelvoLia.Platform;
using MelvoLia.Secrets;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelvoLia.Tests
{
    public class SecretTests
    {
        [Fact]
        public async Task UserMenuLinkMovesPlainSecretsAtStart()
        {
            var data = Directory.CreateTempSubdirectory("melvolia").FullName;
            // Both path getters answer with the temporary folder, so MelvoLia.xml is written
            // there.
            var plugin = new Plugin(StandIn<IServerApplicationPaths>.Create(new()
            {
                ["get_PluginsPath"] = _ => data,
                ["get_PluginConfigurationsPath"] = _ => data,
            }), new XmlSerializerStandIn());
            plugin.Configuration.TurnstileSecretKey = "plain-secret";
            plugin.SaveConfiguration();

            // Starting the hosted service with server id server moves the plain secret: the XML
            // loses it, SecretsSet names the field and Plugin.Secret returns it.
            await new UserMenuLink(NullLogger<UserMenuLink>.Instance, StandIn<IServerApplicationHost>.Create(new() { ["get_SystemId"] = _ => "server" })).StartAsync(default);

            Assert.DoesNotContain("plain-secret", File.ReadAllText(Path.Combine(data, "MelvoLia.xml")));
            Assert.Equal("TurnstileSecretKey", plugin.Configuration.SecretsSet);
            Assert.Equal("plain-secret", Plugin.Secret("TurnstileSecretKey"));
            Directory.Delete(data, true);
        }

        [Fact]
        public async Task BlankFieldKeepsTheSecretAndClearRemovesIt()
        {
            await using var host = await (await RunningHost.StartAsync()).SignInAsync();
            await host.SaveAsync(c => c.TurnstileSecretKey = "s3cret");

            // Saving with the secret field left as read back (blank) leaves the stored secret
            // untouched.
            await host.SaveAsync(c => c.Tagline = "changed");
            Assert.Equal("s3cret", Plugin.Secret("TurnstileSecretKey"));

            // SecretsClear names the secrets to remove; afterwards both the value and the
            // SecretsSet list are empty.
            await host.SaveAsync(c => c.SecretsClear = "TurnstileSecretKey");
            Assert.Equal(string.Empty, Plugin.Secret("TurnstileSecretKey"));
            Assert.Equal(string.Empty, Plugin.Instance.Configuration.SecretsSet);
        }

        [Fact]
        public void UnreadableValuesReadAsEmptyWithAWarning()
        {
            var folder = Directory.CreateTempSubdirectory("melvolia").FullName;
            var store = new SecretStore(folder, "server-a", "melvolia");
            store.Set("a", "value");
            var items = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(folder, SecretStore.FileName)))!;
            // The encrypted value of a is copied under another name, and a v1 value too short to
            // decode is added; neither can be read.
            items["copied"] = items["a"];
            items["short"] = "v1:AAAA";
            File.WriteAllText(Path.Combine(folder, SecretStore.FileName), JsonSerializer.Serialize(items));

            var reread = new SecretStore(folder, "server-a", "melvolia");
            var warnings = new List<string>();
            // Each unreadable value raises one Warning and reads as empty, two in all here, while
            // a returns what was written.
            reread.Warning += warnings.Add;
            Assert.Equal("value", reread.Get("a"));
            Assert.Equal(string.Empty, reread.Get("copied"));
            Assert.Equal(string.Empty, reread.Get("short"));
            Assert.Equal(2, warnings.Count);
            // A store opened with another server id cannot read a.
            Assert.Equal(string.Empty, new SecretStore(folder, "server-b", "melvolia").Get("a"));
            Directory.Delete(folder, true);
        }
    }
}
