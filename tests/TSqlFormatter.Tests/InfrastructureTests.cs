/*
 * Tests for line-ending detection, line splitting and the save and load round trip of Preferences.
 * Detect returns the first line ending in the text, or Environment.NewLine when the text has none.
 * The settings test works in a settings folder with a unique name and deletes it afterwards.
 */
using DaldaTia.Infrastructure.Extensions;
using DaldaTia.Infrastructure.Settings;
using DaldaTia.Utilities.TSqlFormatter.ApplicationData;

namespace TSqlFormatter.Tests;

public class InfrastructureTests
{
    /// <summary>
    /// The first ending wins even when later ones differ, and a lone \r counts as an ending.
    /// </summary>
    [Theory]
    [InlineData("a\r\nb\nc", "\r\n")]
    [InlineData("a\nb\r\nc", "\n")]
    [InlineData("a\rb", "\r")]
    public void LineEndingStyle_DetectsTheFirstLineEnding(string text, string expected) =>
        Assert.Equal(expected, LineEndingStyle.Detect(text));

    [Fact]
    public void LineEndingStyle_FallsBackToTheSystemNewLine() =>
        Assert.Equal(Environment.NewLine, LineEndingStyle.Detect("select 1"));

    /// <summary>
    /// CRLF, LF, CR and CR give five parts, and the two lone CRs leave an empty line between c and
    /// d.
    /// </summary>
    [Fact]
    public void SplitLines_SplitsOnEveryLineEnding() =>
        Assert.Equal(["a", "b", "c", "", "d"], "a\r\nb\nc\r\rd".SplitLines());

    [Fact]
    public void Settings_AreSavedAndAStyleThatNoLongerExistsIsReplacedOnLoad()
    {
        // A new GUID as the name keeps this test's settings apart from any others.
        var preferences = new Preferences("DaldaTia.Tests", Guid.NewGuid().ToString("N"), DaldaTiaSettingsLocationOptions.RoamingAppData);
        try
        {
            preferences.LoadSettings();
            Assert.Equal("Classic", preferences.MySettings.AllSettings.FormattingStyle);

            preferences.MySettings.AllSettings.FormattingStyle = "Comfortable";
            preferences.SaveSettings();
            preferences.LoadSettings();
            Assert.Equal("Comfortable", preferences.MySettings.AllSettings.FormattingStyle);

            // A saved style that is not known falls back to Classic on the next load.
            preferences.MySettings.AllSettings.FormattingStyle = "Gone";
            preferences.SaveSettings();
            preferences.LoadSettings();
            Assert.Equal("Classic", preferences.MySettings.AllSettings.FormattingStyle);
        }
        finally
        {
            // The folder containing the settings folder is deleted, so the saved file does not
            // outlive the test.
            Directory.Delete(Path.GetDirectoryName(preferences.MySettingsFolderPath)!, recursive: true);
        }
    }
}
