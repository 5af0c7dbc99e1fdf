/*
 * Checks how Branding cleans administrator settings before the TV app sees them. Text is trimmed,
 * stripped of control characters and capped in length. Colors must be #rgb or #rrggbb hex,
 * language and after-sign-in choices fall back to defaults, and the access slug is lower-cased or
 * emptied. The first test goes end to end through a configuration save and GET /MelvoLia/Branding;
 * the others call the static helpers directly.
 */
using System.Net.Http.Json;
using MelvoLia.Core;

namespace MelvoLia.Tests
{
    public class BrandingTests
    {
        [Fact]
        public async Task TvAppGetsTheCleanedSettings()
        {
            await using var host = await (await RunningHost.StartAsync()).SignInAsync();
            await host.SaveAsync(c =>
            {
                // ' My\t TV ' reads back as My TV: the outer spaces are trimmed and the tab is
                // gone.
                c.AppName = " My\t TV ";
                // An empty short name falls back to the cleaned full name.
                c.ShortName = string.Empty;
                c.AccentColor = "#ABC";
                // A named color is not hex, so the background falls back to #101418.
                c.BackgroundColor = "blue";
                c.Language = "EN";
                // desktop is not a known choice, so AfterSignIn becomes ui.
                c.AfterSignIn = "desktop";
                c.ShowLiveTv = false;
            });

            var values = (await host.Client.GetFromJsonAsync<BrandingValues>("/MelvoLia/Branding"))!;

            Assert.Equal("My TV", values.Name);
            Assert.Equal("My TV", values.ShortName);
            Assert.Equal("#ABC", values.Accent);
            Assert.Equal("#101418", values.Background);
            Assert.Equal("en", values.Language);
            Assert.Equal("ui", values.AfterSignIn);
            Assert.False(values.LiveTv);
        }

        [Fact]
        public void TextDropsControlCharactersAndKeepsTheLimit()
        {
            Assert.Equal(string.Empty, Branding.Text(null, 5));
            // Trimming and dropping the NUL gives abcdefg, which is then cut to the 5-character
            // limit. If it were cut before the NUL was removed, the result would be abcd.
            Assert.Equal("abcde", Branding.Text("  ab\u0000cdefg ", 5));
        }

        [Fact]
        public void ColorKeepsOnlyShortAndLongHex()
        {
            // Six hex digits pass unchanged; four digits, a missing leading # or non-hex letters
            // each give the fallback.
            Assert.Equal("#a1b2c3", Branding.Color("#a1b2c3", "#000"));
            Assert.Equal("#000", Branding.Color("#a1b2", "#000"));
            Assert.Equal("#000", Branding.Color("a1b2c3", "#000"));
            Assert.Equal("#000", Branding.Color("#ggg", "#000"));
        }

        [Fact]
        public void ChoicesFallBackToTheirDefaults()
        {
            Assert.Equal("ro", Branding.Language("ro"));
            // Unknown language codes such as fr fall back to auto.
            Assert.Equal("auto", Branding.Language("fr"));
            Assert.Equal("web", Branding.AfterSignIn("web"));
            Assert.Equal("ui", Branding.AfterSignIn(null));
        }

        [Fact]
        public void SlugIsLowerCasedOrEmptyWhenInvalid()
        {
            // After trimming and lower-casing, letters, digits and hyphens survive. A space or ../
            // empties the slug, and 64 characters is the longest accepted.
            Assert.Equal("my-tv2", Branding.Slug(" My-TV2 "));
            Assert.Equal(string.Empty, Branding.Slug("my tv"));
            Assert.Equal(string.Empty, Branding.Slug("../tv"));
            Assert.Equal(new string('a', 64), Branding.Slug(new string('a', 64)));
            Assert.Equal(string.Empty, Branding.Slug(new string('a', 65)));
        }
    }
}
