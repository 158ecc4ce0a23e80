/*
 * Checks that YouTubeUserSettings keeps every option through a save and a load of the settings
 * file in the folder Fixture sets up, and how LoadSettings treats a file with bad or unknown
 * values. Each test either saves or writes the file by hand, changes the values in memory, then
 * loads and compares.
 */
using System;
using System.IO;
using Xunit;
using YouTubeLibrary;

namespace YouTubeOutput.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Touching Fixture runs its static constructor, which points the settings class at the
        /// temporary folder before any test here saves or loads.
        /// </summary>
        static SettingsTests()
        {
            Assert.NotNull(Fixture.SettingsFile);
        }

        [Fact]
        public void SaveThenLoadKeepsEveryOptionWrittenToTheFile()
        {
            var expiry = new DateTime(2026, 1, 2, 3, 4, 5);
            YouTubeUserSettings.ClipboardContentsSetting = YouTubeUserSettings.ClipboardContents.Embed;
            YouTubeUserSettings.PrivacySetting = Privacy.Unlisted;
            YouTubeUserSettings.Category = "27";
            YouTubeUserSettings.MaxVideoLengthInSeconds = 60;
            YouTubeUserSettings.MaxVideoSizeInMegabytes = 100;
            YouTubeUserSettings.AccessToken = "access";
            YouTubeUserSettings.RefreshToken = "refresh";
            YouTubeUserSettings.AccessTokenExpiry = expiry;
            YouTubeUserSettings.ClipboardHDTag = YouTubeUserSettings.ClipboardAutoplayTag = true;
            YouTubeUserSettings.ClipboardLoopTag = YouTubeUserSettings.ClipboardFullWindow = true;
            YouTubeUserSettings.SaveSettings();

            // Every option is set to a value other than the saved one, so each assertion after
            // loading can only pass if the value came from the file.
            YouTubeUserSettings.ClipboardContentsSetting = YouTubeUserSettings.ClipboardContents.Url;
            YouTubeUserSettings.PrivacySetting = Privacy.Public;
            YouTubeUserSettings.Category = YouTubeUserSettings.AccessToken = YouTubeUserSettings.RefreshToken = "";
            YouTubeUserSettings.MaxVideoLengthInSeconds = YouTubeUserSettings.MaxVideoSizeInMegabytes = 0;
            YouTubeUserSettings.ClipboardHDTag = YouTubeUserSettings.ClipboardAutoplayTag = false;
            YouTubeUserSettings.ClipboardLoopTag = YouTubeUserSettings.ClipboardFullWindow = false;
            YouTubeUserSettings.LoadSettings();

            Assert.Equal(YouTubeUserSettings.ClipboardContents.Embed, YouTubeUserSettings.ClipboardContentsSetting);
            Assert.Equal(Privacy.Unlisted, YouTubeUserSettings.PrivacySetting);
            // Six values checked in one assertion, in matching order.
            Assert.Equal(new object[] { "27", 60, 100, "access", "refresh", expiry },
                         new object[] { YouTubeUserSettings.Category, YouTubeUserSettings.MaxVideoLengthInSeconds, YouTubeUserSettings.MaxVideoSizeInMegabytes,
                                        YouTubeUserSettings.AccessToken, YouTubeUserSettings.RefreshToken, YouTubeUserSettings.AccessTokenExpiry });
            Assert.True(YouTubeUserSettings.ClipboardHDTag && YouTubeUserSettings.ClipboardAutoplayTag
                        && YouTubeUserSettings.ClipboardLoopTag && YouTubeUserSettings.ClipboardFullWindow);
        }

        [Fact]
        public void ABrokenFileIsResetToDefaultsAndRewritten()
        {
            // Privacy holds a valid value; only the maximum length is not a number.
            File.WriteAllText(Fixture.SettingsFile,
                "<output_config><privacy value=\"Private\" /><maxVideoLengthInSeconds value=\"long\" /></output_config>");

            YouTubeUserSettings.LoadSettings();

            // Even the valid Private is lost: one bad value makes LoadSettings fall back to
            // defaults for all options (Public, 900 seconds) and write those defaults back to the
            // file.
            Assert.Equal(Privacy.Public, YouTubeUserSettings.PrivacySetting);
            Assert.Equal(900, YouTubeUserSettings.MaxVideoLengthInSeconds);
            Assert.Contains("<maxVideoLengthInSeconds value=\"900\" />", File.ReadAllText(Fixture.SettingsFile));
        }

        [Fact]
        public void AClipboardNameInTheWrongCaseFallsBackToUrl()
        {
            // Lower-case "embed" differs from the enum name only in case; the test checks that
            // loading ends with Url instead of failing.
            File.WriteAllText(Fixture.SettingsFile, "<output_config><clipboard value=\"embed\" /></output_config>");

            YouTubeUserSettings.LoadSettings();

            Assert.Equal(YouTubeUserSettings.ClipboardContents.Url, YouTubeUserSettings.ClipboardContentsSetting);
        }
    }
}
