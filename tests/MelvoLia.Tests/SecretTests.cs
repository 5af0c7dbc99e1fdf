using System.Text.Json;
using System.Xml.Serialization;
using MelvoLia.Secrets;

namespace MelvoLia.Tests
{
    public class SecretTests
    {
        [Fact]
        public async Task PlainSecretFoundAtStartupIsMoved()
        {
            await using var host = await RunningHost.StartAsync(h =>
            {
                var folder = Directory.CreateDirectory(Path.Combine(h.Data, "plugins", "configurations")).FullName;
                using var file = File.Create(Path.Combine(folder, "MelvoLia.xml"));
                new XmlSerializer(typeof(PluginConfiguration)).Serialize(file, new PluginConfiguration { TurnstileSecretKey = "plain-secret" });
            });

            Assert.DoesNotContain("plain-secret", File.ReadAllText(Path.Combine(host.Data, "plugins", "configurations", "MelvoLia.xml")));
            Assert.Equal("TurnstileSecretKey", Plugin.Instance.Configuration.SecretsSet);
            Assert.Equal("plain-secret", Plugin.Secret("TurnstileSecretKey"));
        }

        [Fact]
        public async Task BlankFieldKeepsTheSecretAndClearRemovesIt()
        {
            await using var host = await (await RunningHost.StartAsync()).SignInAsync();
            await host.SaveAsync(c => c.TurnstileSecretKey = "s3cret");

            await host.SaveAsync(c => c.Tagline = "changed");
            Assert.Equal("s3cret", Plugin.Secret("TurnstileSecretKey"));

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
            items["copied"] = items["a"];
            items["short"] = "v1:AAAA";
            File.WriteAllText(Path.Combine(folder, SecretStore.FileName), JsonSerializer.Serialize(items));

            var reread = new SecretStore(folder, "server-a", "melvolia");
            var warnings = new List<string>();
            reread.Warning += warnings.Add;
            Assert.Equal("value", reread.Get("a"));
            Assert.Equal(string.Empty, reread.Get("copied"));
            Assert.Equal(string.Empty, reread.Get("short"));
            Assert.Equal(2, warnings.Count);
            Assert.Equal(string.Empty, new SecretStore(folder, "server-b", "melvolia").Get("a"));
            Directory.Delete(folder, true);
        }
    }
}
