/*
 * Exercises the plugin's HTTP API against a running host. The first part covers TV sign-in through
 * POST /MelvoLia/Login, with its status codes and short error values. The second covers the logo
 * endpoint, which takes data URLs from an administrator, counts versions and serves the stored
 * image back. Sign-in tests start with the bare client and sign in only to change the Turnstile
 * settings; logo uploads need the administrator token that SignInAsync puts on the client.
 */
using System.Net;
using System.Net.Http.Json;
using MelvoLia.Api;
using MelvoLia.Core;

namespace MelvoLia.Tests
{
    public class ApiTests
    {
        /// <summary>
        /// Posts a TvLoginRequest with a MediaBrowser-style Authorization header that names client,
        /// device and device id but carries no token. The token argument fills the Turnstile field
        /// and stays null unless given.
        /// </summary>
        private static async Task<HttpResponseMessage> LoginAsync(RunningHost host, string? username, string password, string? token = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/MelvoLia/Login")
            {
                Content = JsonContent.Create(new TvLoginRequest { Username = username, Password = password, Turnstile = token }),
            };
            request.Headers.TryAddWithoutValidation("Authorization", "MediaBrowser Client=\"TV\", Device=\"Living room\", DeviceId=\"tv-1\", Version=\"1.0\"");
            return await host.Client.SendAsync(request);
        }

        [Fact]
        public async Task TvSignsInThroughJellyfin()
        {
            await using var host = await RunningHost.StartAsync();

            // admin/secret is the user the running host is started with.
            var response = await LoginAsync(host, "admin", "secret");

            response.EnsureSuccessStatusCode();
            // A successful sign-in returns a JSON object whose AccessToken is not empty.
            Assert.NotEmpty((await response.Content.ReadFromJsonAsync<Dictionary<string, object>>())!["AccessToken"].ToString()!);
        }

        [Fact]
        public async Task SignInRefusals()
        {
            await using var host = await RunningHost.StartAsync();
            // Each refusal comes with an HTTP status and a machine-readable Error value: wrong
            // credentials give 401 with credentials.
            var wrong = await LoginAsync(host, "admin", "wrong");
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
            Assert.Equal("credentials", (await wrong.Content.ReadFromJsonAsync<TvLoginError>())!.Error);
            // A username of only blank space counts as missing: 400 with error username.
            var nameless = await LoginAsync(host, " ", "secret");
            Assert.Equal(HttpStatusCode.BadRequest, nameless.StatusCode);
            Assert.Equal("username", (await nameless.Content.ReadFromJsonAsync<TvLoginError>())!.Error);

            // Turning on Turnstile with a site and a secret key makes login need a token; without
            // one, even correct credentials get 403 with turnstile-missing.
            await (await host.SignInAsync()).SaveAsync(c =>
            {
                c.TurnstileEnabled = true;
                c.TurnstileSiteKey = "site";
                c.TurnstileSecretKey = "secret";
            });
            var gated = await LoginAsync(host, "admin", "secret");
            Assert.Equal(HttpStatusCode.Forbidden, gated.StatusCode);
            Assert.Equal("turnstile-missing", (await gated.Content.ReadFromJsonAsync<TvLoginError>())!.Error);
        }

        [Fact]
        public async Task UploadedLogoIsServedToTheTvApp()
        {
            await using var host = await (await RunningHost.StartAsync()).SignInAsync();

            // The SVG data URL is decoded, sanitized and stored. The served copy is rewritten as
            // XML, so <rect width='1'/> comes back as <rect width="1" />.
            var svg = await host.PostAsync<LogoResult>("/MelvoLia/Logo", new LogoUpload { DataUrl = "data:image/svg+xml;base64," + Convert.ToBase64String("<svg xmlns='http://www.w3.org/2000/svg'><rect width='1'/></svg>"u8.ToArray()) });
            Assert.True(svg.Ok && svg.Custom);
            Assert.Contains("<rect width=\"1\" />", await host.Client.GetStringAsync("/MelvoLia/Logo"));

            // A PNG upload replaces the SVG and gives Version 2. The served content type follows
            // the data URL, and the bytes are exactly the decoded base64.
            var png = await host.PostAsync<LogoResult>("/MelvoLia/Logo", new LogoUpload { DataUrl = "data:image/png;base64,iVBORw0KGgo=" });
            var served = await host.Client.GetAsync("/MelvoLia/Logo");
            Assert.Equal(2, png.Version);
            Assert.Equal("image/png", served.Content.Headers.ContentType!.MediaType);
            Assert.Equal(Convert.FromBase64String("iVBORw0KGgo="), await served.Content.ReadAsByteArrayAsync());
            // Branding carries the same LogoVersion as the upload result.
            Assert.Equal(2, (await host.Client.GetFromJsonAsync<BrandingValues>("/MelvoLia/Branding"))!.LogoVersion);

            // An upload without a DataUrl removes the custom logo; after that, GET /MelvoLia/Logo
            // answers 404.
            var removed = await host.PostAsync<LogoResult>("/MelvoLia/Logo", new LogoUpload());
            Assert.True(removed.Ok && !removed.Custom);
            Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/MelvoLia/Logo")).StatusCode);
        }

        [Fact]
        public async Task LogoRefusals()
        {
            await using var host = await RunningHost.StartAsync();
            // An SVG with an onload handler, first used to show that uploads need a signed-in
            // administrator.
            var upload = new LogoUpload { DataUrl = "data:image/svg+xml;base64," + Convert.ToBase64String("<svg xmlns='http://www.w3.org/2000/svg' onload='alert(1)'/>"u8.ToArray()) };
            Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client.PostAsJsonAsync("/MelvoLia/Logo", upload)).StatusCode);
            await host.SignInAsync();

            // Once signed in, the upload is answered with a result but refused with error svg,
            // because the sanitizer rejects the event attribute.
            var hostile = await host.PostAsync<LogoResult>("/MelvoLia/Logo", upload);
            Assert.False(hostile.Ok);
            Assert.Equal("svg", hostile.Error);
            // A GIF data URL fails with type and broken base64 fails with data; after all these
            // refusals no logo is stored.
            Assert.Equal("type", (await host.PostAsync<LogoResult>("/MelvoLia/Logo", new LogoUpload { DataUrl = "data:image/gif;base64,R0lG" })).Error);
            Assert.Equal("data", (await host.PostAsync<LogoResult>("/MelvoLia/Logo", new LogoUpload { DataUrl = "data:image/png;base64,%%%" })).Error);
            Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/MelvoLia/Logo")).StatusCode);
        }
    }
}
