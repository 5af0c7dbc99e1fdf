/*
 * Tests Turnstile key resolution, verification and host handling. Keys come either from the
 * plugin's own settings or from a loaded assembly named Registration; this file builds that
 * assembly at run time so that SharedTurnstile.Get returns a settable static field. Resolve picks
 * keys from one source, and Evaluate turns a verification response JSON into an outcome based on
 * success, host and action. Hosts reduces server address lists to bare host names.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Reflection.Emit;
using MelvoLia.Api;
using MelvoLia.Core;

namespace MelvoLia.Tests
{
    public class TurnstileTests
    {
        /// <summary>
        /// With this secret the status reports TestKeys, and Evaluate accepts a hostname that is
        /// not in the list.
        /// </summary>
        private const string TestSecret = "1x0000000000000000000000000000000AA";

        /// <summary>
        /// An empty host list, under which Evaluate accepts any hostname.
        /// </summary>
        private static readonly string[] Everywhere = Array.Empty<string>();

        /// <summary>
        /// Loads an assembly named Registration whose SharedTurnstile.Get returns the Keys field, as the Registration plugin does.
        /// </summary>
        private static readonly Lazy<FieldInfo> RegistrationKeys = new(() =>
        {
            // The type is public, abstract and sealed, which is how a static class appears. Get
            // only loads Keys and returns it, so setting the field changes what Get reports.
            var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Registration"), AssemblyBuilderAccess.Run);
            var type = assembly.DefineDynamicModule("Registration").DefineType("Registration.Integration.SharedTurnstile", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            var keys = type.DefineField("Keys", typeof(string[]), FieldAttributes.Public | FieldAttributes.Static);
            var il = type.DefineMethod("Get", MethodAttributes.Public | MethodAttributes.Static, typeof(string[]), Type.EmptyTypes).GetILGenerator();
            il.Emit(OpCodes.Ldsfld, keys);
            il.Emit(OpCodes.Ret);
            return type.CreateType().GetField("Keys")!;
        });

        [Fact]
        public async Task StatusShowsRegistrationKeysWithoutTheSecret()
        {
            // Keys is a process-wide static, so it is reset in finally and later tests see no
            // Registration keys.
            RegistrationKeys.Value.SetValue(null, new[] { "site-key", TestSecret });
            try
            {
                await using var host = await (await RunningHost.StartAsync()).SignInAsync();
                await host.SaveAsync(c =>
                {
                    c.TurnstileEnabled = true;
                    c.TurnstileUseRegistration = true;
                });

                // The raw body is checked too, so the secret cannot hide in a field that
                // TurnstileStatus does not deserialize.
                var body = await host.Client.GetStringAsync("/MelvoLia/Turnstile");
                var status = (await host.Client.GetFromJsonAsync<TurnstileStatus>("/MelvoLia/Turnstile"))!;
                Assert.DoesNotContain(TestSecret, body);
                Assert.True(status.Enabled && status.Active && status.FromRegistration && status.RegistrationAvailable && status.RegistrationHasKeys && status.TestKeys);
                // Only the site key reaches the TV app's branding.
                Assert.Equal("site-key", (await host.Client.GetFromJsonAsync<BrandingValues>("/MelvoLia/Branding"))!.TurnstileSiteKey);
            }
            finally
            {
                RegistrationKeys.Value.SetValue(null, null);
            }
        }

        [Fact]
        public void ResolveTakesValidKeysFromOneSourceOnly()
        {
            // Each of these gives null: Turnstile disabled, Registration chosen but with no keys,
            // or a secret containing a quote. Otherwise the site key is trimmed and
            // FromRegistration is false.
            Assert.Null(Turnstile.Resolve(false, false, "site", "secret", () => null));
            Assert.Null(Turnstile.Resolve(true, true, "site", "secret", () => null));
            Assert.Null(Turnstile.Resolve(true, false, "site", "sec\"ret", () => null));
            Assert.Equal(new TurnstileKeys("site", "secret", false), Turnstile.Resolve(true, false, " site ", "secret", () => null));
        }

        [Fact]
        public void EvaluateNeedsSuccessThenHostAndAction()
        {
            var hosts = new[] { "tv.example" };
            // The hostname compares case-insensitively, and tv-login is the expected action.
            Assert.Equal(TurnstileOutcome.Ok, Turnstile.Evaluate("{\"success\":true,\"hostname\":\"TV.example\",\"action\":\"tv-login\"}", "secret", hosts));
            // success must be a JSON true; the string "true" and text that is not JSON are both
            // rejected.
            Assert.Equal(TurnstileOutcome.Rejected, Turnstile.Evaluate("{\"success\":\"true\"}", "secret", hosts));
            Assert.Equal(TurnstileOutcome.Rejected, Turnstile.Evaluate("not json", TestSecret, hosts));
            // With the test secret, a foreign hostname still passes.
            Assert.Equal(TurnstileOutcome.Ok, Turnstile.Evaluate("{\"success\":true,\"hostname\":\"other\"}", TestSecret, hosts));
            // When hosts are listed, a missing hostname fails the host check.
            Assert.Equal(TurnstileOutcome.WrongHost, Turnstile.Evaluate("{\"success\":true}", "secret", hosts));
            Assert.Equal(TurnstileOutcome.Ok, Turnstile.Evaluate("{\"success\":true,\"hostname\":\"other\"}", "secret", Everywhere));
            // A wrong action is reported only after success and host have passed.
            Assert.Equal(TurnstileOutcome.WrongAction, Turnstile.Evaluate("{\"success\":true,\"hostname\":\"tv.example\",\"action\":\"login\"}", "secret", hosts));
        }

        [Fact]
        public void HostsDropsSchemesAndPorts()
        {
            // Comma-separated addresses are split. Schemes, paths and ports are dropped and
            // bracketed IPv6 loses its brackets. The two ::1 entries collapse into one, and the
            // 254-character name and null are left out.
            var hosts = Turnstile.Hosts("https://TV.example:8920/web, 10.0.0.2:8096", "[::1]:8096", "::1", new string('a', 254), null);
            Assert.Equal(new[] { "10.0.0.2", "::1", "tv.example" }, hosts.Select(h => h.ToLowerInvariant()).OrderBy(h => h, StringComparer.Ordinal));
        }
    }
}
