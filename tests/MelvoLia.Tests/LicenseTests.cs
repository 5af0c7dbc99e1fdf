/*
 * Tests the licence flow against a running host whose licence checks are refused. A key stored
 * before start-up is checked in the background, so CheckedStatusAsync polls the status until
 * LastCheckAt is set. The second test shows that trial and activate requests validate their fields
 * first, and that a refused activation stores no key.
 */
using System.Net;
using System.Net.Http.Json;
using MelvoLia.Licensing;
using MelvoLia.Secrets;

namespace MelvoLia.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// Polls GET /MelvoLia/License every 50 ms and returns as soon as a check time appears or
        /// after 100 retries (at least five seconds). It returns the last status either way, so a
        /// slow check fails the asserts instead of hanging the test.
        /// </summary>
        private static async Task<LicenseStatusDto> CheckedStatusAsync(RunningHost host)
        {
            for (var i = 0; ; i++)
            {
                var status = (await host.Client.GetFromJsonAsync<LicenseStatusDto>("/MelvoLia/License"))!;
                if (status.LastCheckAt != null || i == 100)
                    return status;
                await Task.Delay(50);
            }
        }

        [Fact]
        public async Task StartupCheckOfAStoredKeyIsRefused()
        {
            await using var host = await (await RunningHost.StartAsync(h =>
            {
                // The key is stored under the same server id that system.id gives the host; a
                // store opened with another server id reads empty.
                File.WriteAllText(Path.Combine(h.Data, "system.id"), "test-server");
                new SecretStore(h.PluginFolder, "test-server", "melvolia").Set(LicenseEntryPoint.KeyName, "KEY-0000-1234");
            })).SignInAsync();

            var status = await CheckedStatusAsync(host);
            Assert.Equal("unlicensed", status.Mode);
            Assert.False(status.AllowsFull);
            Assert.Equal("refused", status.Reason);
            Assert.Null(status.LastCheckOkAt);
            // Only the last four characters of the key are shown.
            Assert.Equal("****1234", status.KeyMasked);
            Assert.Equal("test-server", status.ServerId);

            // Forget answers ok and clears the stored key, so the next status has no masked key.
            Assert.Equal("ok", (await host.PostAsync<LicenseFlowResult>("/MelvoLia/License/Forget", new { })).Status);
            Assert.Null((await CheckedStatusAsync(host)).KeyMasked);
        }

        [Fact]
        public async Task ActionsNeedTheirFieldsAndAKeyIsKeptOnlyWhenAccepted()
        {
            await using var host = await RunningHost.StartAsync();
            Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client.GetAsync("/MelvoLia/License")).StatusCode);
            await host.SignInAsync();

            // An email without @ is refused as invalid with Email among the field errors; an
            // activate request without a key is also invalid.
            var trial = await host.PostAsync<LicenseFlowResult>("/MelvoLia/License/Trial", new PostLicenseTrial { Email = "no-at-sign" });
            Assert.Equal("invalid", trial.Status);
            Assert.Contains("Email", trial.Errors!.Keys);
            Assert.Equal("invalid", (await host.PostAsync<LicenseFlowResult>("/MelvoLia/License/Activate", new PostLicenseActivate())).Status);

            // A well-formed key reaches the licence check and is refused. The status records the
            // action and its error but no key, and the secret store holds nothing under KeyName.
            var activate = await host.PostAsync<LicenseFlowResult>("/MelvoLia/License/Activate", new PostLicenseActivate { Key = "NEW-KEY-5678" });
            Assert.Equal("refused", activate.Status);
            var status = await CheckedStatusAsync(host);
            Assert.Equal("activate", status.LastAction);
            Assert.NotNull(status.ActionError);
            Assert.Null(status.KeyMasked);
            Assert.Equal(string.Empty, Plugin.Secret(LicenseEntryPoint.KeyName));
        }
    }
}
