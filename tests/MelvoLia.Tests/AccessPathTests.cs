/*
 * Tests that a configured access slug under /web/ is served by the plugin. The running host
 * redirects the bare slug path to its trailing-slash form and rewrites the rest onto the plugin's
 * own routes. AccessPathRewrite.Decide takes a request path, a base path, a slug and a predicate,
 * and returns either a rewrite target or null.
 */
using System.Net;
using MelvoLia.Platform;

namespace MelvoLia.Tests
{
    public class AccessPathTests
    {
        [Fact]
        public async Task CustomPathRedirectsAndRewritesToThePlugin()
        {
            await using var host = await RunningHost.StartAsync();

            var redirect = await host.Client.GetAsync("/web/tv?x=1");
            Assert.Equal(HttpStatusCode.Found, redirect.StatusCode);
            // Only the slash is added; the query string ?x=1 is carried over unchanged.
            Assert.Equal("/web/tv/?x=1", redirect.Headers.Location!.OriginalString);
            // The slug match ignores case, so /web/TV/Branding still reaches the plugin's branding
            // JSON.
            Assert.Contains("\"AfterSignIn\"", await host.Client.GetStringAsync("/web/TV/Branding"));
            // A path one level deeper than the slug does not reach the branding endpoint and
            // yields 404.
            Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/web/tv/x/Branding")).StatusCode);
        }

        [Fact]
        public void DecideLeavesOtherPathsAlone()
        {
            // The predicate reports no slug as taken, so only the path, base and slug decide these
            // results.
            Func<string, bool> none = _ => false;
            // With base path /jf/, /jf/web/tv/app.js becomes /jf/MelvoLia/app.js: the web/tv
            // prefix is swapped for MelvoLia under the same base.
            Assert.Equal("rewrite:/jf/MelvoLia/app.js", AccessPathRewrite.Decide("/jf/web/tv/app.js", "/jf/", "tv", none));
            // The slug root itself maps to the plugin's index.html.
            Assert.Equal("rewrite:/MelvoLia/index.html", AccessPathRewrite.Decide("/web/tv/", string.Empty, "tv", none));
            // Each of these gives null: tvx (which is not the slug tv followed by a slash), a ..
            // segment, an empty slug, and a slug the predicate marks as taken.
            Assert.Null(AccessPathRewrite.Decide("/web/tvx/app.js", string.Empty, "tv", none));
            Assert.Null(AccessPathRewrite.Decide("/web/tv/..", string.Empty, "tv", none));
            Assert.Null(AccessPathRewrite.Decide("/web/tv/app.js", string.Empty, string.Empty, none));
            Assert.Null(AccessPathRewrite.Decide("/web/tv/app.js", string.Empty, "tv", slug => slug == "tv"));
        }
    }
}
