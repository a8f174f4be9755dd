/*
 * Runs the mod end to end through the example Host and checks what the player would see. Each test
 * builds a Host over a fresh temporary UserData folder with its output discarded, sends commands
 * through Run (each followed by one frame), then asserts on the spotlight, the settings file
 * FlashLightEnhanced.json, the menu entries and the Lumen app's controls. The base class owns
 * setup and teardown and helpers to read or write the settings file and to print a light. The
 * tests follow each WriteFile with Run("") before asserting, so a frame passes after the file
 * changes.
 */
using System.Text.Json;
using FlashLightEnhanced.Example;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.UI;

// The mod, its menu and its phone app keep static state, so tests that start it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlashLightEnhanced.Tests;

/// <summary>
/// Each test starts the mod through the example's host, in a UserData folder of its own, after one
/// frame has bound the flashlight.
/// </summary>
public abstract class HostTests : IDisposable
{
    /// <summary>
    /// Each test has its own temporary folder, so a settings file written by one test is never read
    /// by another; Dispose removes the folder and everything in it.
    /// </summary>
    private readonly string userData = Directory.CreateTempSubdirectory().FullName;
    protected readonly Host Host;

    protected HostTests()
    {
        Host = new Host(userData, TextWriter.Null);
        Host.Run("");
    }

    public void Dispose()
    {
        // Stop comes first, so the mod's scene-unload and deinitialise callbacks run while its
        // UserData folder still exists.
        Host.Stop();
        Directory.Delete(userData, true);
    }

    private string SettingsPath => Path.Combine(userData, "FlashLightEnhanced.json");
    protected string FileText => File.ReadAllText(SettingsPath);
    /// <summary>
    /// Parses the whole file on each read; a file without a LightColor string makes GetProperty or
    /// GetString throw and fails the test.
    /// </summary>
    protected string FileColour => JsonDocument.Parse(FileText).RootElement.GetProperty("LightColor").GetString()!;

    protected void WriteFile(string json) => File.WriteAllText(SettingsPath, json);

    /// <summary>
    /// Prints colour, intensity, range and spot angle in invariant culture; for example, the host's
    /// spotlight prints as the Vanilla string below.
    /// </summary>
    protected static string Describe(Light light) => FormattableString.Invariant($"{light.color} {light.intensity} {light.range} {light.spotAngle}");
}

public sealed class FlashlightTests : HostTests
{
    /// <summary>
    /// The spotlight exactly as the host builds it: colour (1, .95, .85) with alpha 1 from Color's
    /// default, intensity 1.5, range 20, angle 60.
    /// </summary>
    private const string Vanilla = "RGBA(1.000, 0.950, 0.850, 1.000) 1.5 20 60";

    [Fact]
    public void SpotlightHoldsTheFileValuesUntilDisabled()
    {
        string other = Describe(Host.OtherLight);
        WriteFile("""{ "Enabled": true, "LightColor": "#FF8000", "Intensity": 5, "Range": 60, "SpotAngle": 45 }""");
        Host.Run("");
        // #FF8000 gives 0x80 = 128 for green, and 128 / 255 = 0.50196 prints with three decimals
        // as 0.502.
        Assert.Equal("RGBA(1.000, 0.502, 0.000, 1.000) 5 60 45", Describe(Host.Spotlight));
        // The point light beside the spotlight must keep its own values.
        Assert.Equal(other, Describe(Host.OtherLight));

        WriteFile("""{ "Enabled": false, "LightColor": "#FF8000", "Intensity": 5, "Range": 60, "SpotAngle": 45 }""");
        Host.Run("");
        Assert.Equal(Vanilla, Describe(Host.Spotlight));
    }

    [Fact]
    public void ReplacedFlashlightGetsItsOriginalsBackBeforeTheNewOneIsBound()
    {
        Phone phone = PlayerSingleton<Phone>.Instance!;
        // The new flashlight is not parented to the phone, and its Light starts from the stub's
        // defaults (white, 1, 10, 30); the asserts show that after one frame it holds the settings
        // (white, 3, 40, 80) while the first spotlight is back to Vanilla.
        Light replacement = NewFlashlight(phone);
        Host.Run("");
        Assert.Equal(Vanilla, Describe(Host.Spotlight));
        Assert.Equal("RGBA(1.000, 1.000, 1.000, 1.000) 3 40 80", Describe(replacement));

        // A destroyed flashlight is let go of, and the next one is bound.
        UnityEngine.Object.Destroy(phone.PhoneFlashlight!);
        Light third = NewFlashlight(phone);
        Host.Run("");
        Assert.Equal("RGBA(1.000, 1.000, 1.000, 1.000) 3 40 80", Describe(third));
    }

    private static Light NewFlashlight(Phone phone)
    {
        var flashlight = new GameObject("PhoneFlashlight");
        Light light = flashlight.AddComponent<Light>();
        light.type = LightType.Spot;
        phone.PhoneFlashlight = flashlight;
        return light;
    }
}

public sealed class MenuTests : HostTests
{
    [Fact]
    public void HueSavesWhenValidAndSpringsBackWhenNot()
    {
        // 0x66 is 102, and 102 / 255 = 0.4, hence the 0.400 for blue below.
        Host.Run("pref Hue #00FF66");
        Assert.Equal("#00FF66", FileColour);
        Assert.Equal("RGBA(0.000, 1.000, 0.400, 1.000)", Host.Spotlight.color.ToString());

        string before = FileText;
        // "green" fails the #RRGGBB check, so the file stays byte for byte the same and both the
        // settings and the entry still read #00FF66.
        Host.Run("pref Hue green");
        Assert.Equal(before, FileText);
        Assert.Equal("#00FF66", Mod.SharedSettings!.Current.LightColor);
        Assert.Equal("#00FF66", Host.Entry("Hue").BoxedValue);
    }

    [Fact]
    public void RestoreDefaultsKeepsEnabledAndFileEditsShowInTheEntries()
    {
        Host.Run("pref Enabled false");
        Host.Run("pref Output 7");
        Host.Run("pref Hue #123456");
        // Setting the entry to true brings back the defaults white, 3, 40 and 80, while Enabled
        // stays false and the entry itself reads false again.
        Host.Run("pref RestoreDefaults true");
        FlashlightSettings settings = Mod.SharedSettings!.Current;
        Assert.Equal((false, "#FFFFFF", 3f, 40f, 80f), (settings.Enabled, settings.LightColor, settings.Intensity, settings.Range, settings.SpotAngle));
        Assert.Equal(false, Host.Entry("RestoreDefaults").BoxedValue);

        WriteFile("""{ "Enabled": true, "LightColor": "#0000FF", "Intensity": 9, "Range": 100, "SpotAngle": 30 }""");
        // One frame after the file is rewritten, the entries show its values; Output boxes a
        // float, so 9 compares as 9f.
        Host.Run("");
        Assert.Equal(("#0000FF", 9f, true), (Host.Entry("Hue").BoxedValue, Host.Entry("Output").BoxedValue, Host.Entry("Enabled").BoxedValue));
    }
}

public sealed class LumenTests : HostTests
{
    /// <summary>
    /// Find searches every app screen, including inactive objects, and throws
    /// InvalidOperationException when nothing matches.
    /// </summary>
    private string Status => Host.Find<Text>("Status").text;
    private string Field(string name) => Host.Find<InputField>(name).text;

    [Fact]
    public void OpeningShowsTheStoredSettingsAndApplySavesThem()
    {
        // Spread is set before the app opens, so the opened fields show 45 beside the defaults.
        Host.Run("pref Spread 45");
        Host.Run("open");
        Assert.Equal(("#FFFFFF", "3", "40", "45"), (Field("HueInput"), Field("OutputInput"), Field("ProjectionInput"), Field("SpreadInput")));

        // Lower-case input is saved upper-case; 0x80 again becomes 0.502 for red.
        Host.Run("type HueInput #80ff00");
        Host.Run("type OutputInput 2.5");
        Host.Run("click ApplyButton");
        Assert.Equal("#80FF00", FileColour);
        Assert.Equal("Saved. Your flashlight settings are up to date.", Status);
        Assert.Equal("RGBA(0.502, 1.000, 0.000, 1.000) 2.5 40 45", Describe(Host.Spotlight));
    }

    [Fact]
    public void BadDraftsAndStaleDraftsSaveNothing()
    {
        Host.Run("open");
        string before = FileText;
        Host.Run("type SpreadInput 180");
        Host.Run("click ApplyButton");
        Assert.Equal("Spread must be 1 to 179. Use a dot for decimals.", Status);

        Host.Run("type SpreadInput 80");
        // Five digits fail the colour check, so the preview shows Color.gray, not the last valid
        // hue.
        Host.Run("type HueInput #12345");
        Assert.Equal(Color.gray.ToString(), Host.Find<Image>("ColourPreview").color.ToString());
        Host.Run("click ApplyButton");
        Assert.Equal("Hue must be #RRGGBB, for example #80FF00.", Status);
        Assert.Equal(before, FileText);

        Host.Run("type HueInput #123456");
        // A change made through the menu after the app opened makes the draft stale, so Apply
        // saves nothing and the file keeps #FFFFFF.
        Host.Run("pref Output 9");
        Host.Run("click ApplyButton");
        Assert.Equal("Settings changed elsewhere. Close and reopen Lumen before applying.", Status);
        Assert.Equal("#FFFFFF", FileColour);
    }

    [Fact]
    public void RestoreDefaultsKeepsEnabledAndStepsStopAtTheRange()
    {
        Host.Run("pref Enabled false");
        Host.Run("pref Hue #123456");
        Host.Run("open");
        Host.Run("click DefaultsButton");
        Assert.Equal((false, "#FFFFFF"), (Mod.SharedSettings!.Current.Enabled, FileColour));
        Assert.Equal("Disabled", Host.Find<Button>("EnabledButton").GetComponentInChildren<Text>().text);

        Host.Run("type OutputInput 9.8");
        // The row prefix is needed because Find matches the end of the object path and returns the
        // first match across all screens. The asserts show that steps stop at 10 for Output and at
        // 1 for Projection.
        Host.Run("click OutputRow/PlusButton");
        Host.Run("click OutputRow/PlusButton");
        Assert.Equal("10", Field("OutputInput"));
        Host.Run("type ProjectionInput 3");
        Host.Run("click ProjectionRow/MinusButton");
        Assert.Equal("1", Field("ProjectionInput"));
    }

    [Fact]
    public void TypingFlagFollowsTheFocusAndBackClearsIt()
    {
        Host.Run("open");
        // type focuses this field and clicks unfocus every field, so the typing flag follows that
        // focus.
        Host.Run("type HueInput #FF0000");
        Assert.True(GameInput.IsTyping);
        Host.Run("click BackButton");
        Assert.False(GameInput.IsTyping);
    }
}
