/*
 * Checks that the plugin description follows the server's UI culture, and that a missing or
 * Romanian culture makes the localizer use Romanian.
 */
using MelvoLia.Localization;

namespace MelvoLia.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public async Task DescriptionFollowsTheServerCulture()
        {
            // Arguments after null are host settings; --UICulture en-GB gives the English
            // description.
            await using var host = await RunningHost.StartAsync(null, "--UICulture", "en-GB");

            Assert.Equal(new Guid("690b15d6-5a98-4abb-bf1a-bffaecfc48d5"), Plugin.Instance.Id);
            Assert.StartsWith("The app for TVs", Plugin.Instance.Description);
        }

        [Fact]
        public void MissingCultureCountsAsRomanian()
        {
            // Null and upper-case RO both count as Romanian; en-US does not.
            Localizer.UseCulture(null);
            Assert.True(Localizer.IsRomanian);
            Localizer.UseCulture("RO");
            Assert.True(Localizer.IsRomanian);
            Localizer.UseCulture("en-US");
            Assert.False(Localizer.IsRomanian);
        }
    }
}
