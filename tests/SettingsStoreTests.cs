/*
 * Tests that the settings store creates its JSON file with defaults on first reload, picks up an
 * external edit exactly once, keeps the last valid settings and warns once on a broken file,
 * migrates the legacy file only when the new one is absent, and refuses to save invalid settings.
 * The LumenDraft tests check that numeric fields are validated before the colour and that the
 * colour is normalised.
 */
using System.Text.Json;
using FlashLightEnhanced;

namespace FlashLightEnhanced.Tests;

public sealed class SettingsStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temporary folder, and
    /// Dispose removes it recursively.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly List<string> warnings = new();
    private string FilePath => Path.Combine(folder, "FlashLightEnhanced.json");
    private string LegacyPath => Path.Combine(folder, "BetterFlashlightReborn.json");

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Each warning the store raises is appended to warnings so tests can count them, while the
    /// other callback is ignored.
    /// </summary>
    private SettingsStore Store() => new(FilePath, _ => { }, warnings.Add, LegacyPath);

    [Fact]
    public void FirstReloadCreatesTheFileWithDefaultsAndAnEditIsTakenUpOnce()
    {
        SettingsStore store = Store();
        store.Reload();
        Assert.Equal("#FFFFFF", JsonDocument.Parse(File.ReadAllText(FilePath)).RootElement.GetProperty("LightColor").GetString());
        int revision = store.Revision;

        File.WriteAllText(FilePath, """{ "Enabled": false, "LightColor": "#FF8000", "Intensity": 5, "Range": 60, "SpotAngle": 45 }""");
        store.Reload();
        // A second reload of an unchanged file must not count as another edit, so Revision rises
        // by exactly one.
        store.Reload();
        Assert.Equal(("#FF8000", 5f, false), (store.Current.LightColor, store.Current.Intensity, store.Current.Enabled));
        Assert.Equal(revision + 1, store.Revision);
    }

    [Theory]
    [InlineData("""{ "LightColor": "#FF80""")]
    [InlineData("""{ "LightColor": "orange" }""")]
    [InlineData("""{ "Range": 500 }""")]
    public void InvalidFileKeepsTheLastValidSettingsAndWarnsOnce(string text)
    {
        SettingsStore store = Store();
        store.Reload();
        int revision = store.Revision;
        File.WriteAllText(FilePath, text);
        store.Reload();
        store.Reload();
        // Default values and an unchanged Revision show that the bad file was ignored.
        Assert.Equal(("#FFFFFF", 40f, revision), (store.Current.LightColor, store.Current.Range, store.Revision));
        Assert.Single(warnings);
    }

    [Fact]
    public void LegacyFileIsMigratedOnlyWhenTheNewFileIsMissing()
    {
        File.WriteAllText(LegacyPath, """{ "LightColor": "#00FF00" }""");
        SettingsStore store = Store();
        store.Reload();
        Assert.Equal("#00FF00", store.Current.LightColor);

        // Now both files exist, so the existing new file must win and stay byte-for-byte
        // untouched.
        File.WriteAllText(LegacyPath, """{ "LightColor": "#0000FF" }""");
        File.WriteAllText(FilePath, """{ "LightColor": "#FF0000" }""");
        SettingsStore next = Store();
        next.Reload();
        Assert.Equal("#FF0000", next.Current.LightColor);
        Assert.Equal("""{ "LightColor": "#FF0000" }""", File.ReadAllText(FilePath));
    }

    [Fact]
    public void TrySaveRefusesInvalidSettingsAndLeavesTheFile()
    {
        SettingsStore store = Store();
        store.Reload();
        string before = File.ReadAllText(FilePath);
        Assert.False(store.TrySave(new FlashlightSettings { SpotAngle = 180 }));
        Assert.Equal(before, File.ReadAllText(FilePath));
        // A SpotAngle of 80 is the default that remains after the rejected save.
        Assert.Equal(80f, store.Current.SpotAngle);
    }
}

public sealed class LumenDraftTests
{
    [Fact]
    public void NumbersAreCheckedBeforeTheColourWithADotForDecimals()
    {
        // Both the output and the colour are invalid, but the error names Output, which shows that
        // numbers are checked first.
        Assert.False(LumenDraft.TryBuild(true, "green", "11", "40", "80", out _, out string error));
        Assert.StartsWith("Output must be 0 to 10", error);
        // A comma is rejected as a decimal separator.
        Assert.False(LumenDraft.TryBuild(true, "#FFFFFF", "2,5", "40", "80", out _, out error));
        Assert.StartsWith("Output", error);
        Assert.False(LumenDraft.TryBuild(true, "green", "2.5", "40", "80", out _, out error));
        Assert.StartsWith("Hue", error);
    }

    [Fact]
    public void ColourIsTrimmedAndUpperCased()
    {
        Assert.True(LumenDraft.TryBuild(false, " #80ff00 ", "2.5", "1", "179", out FlashlightSettings settings, out _));
        Assert.Equal(("#80FF00", 2.5f, false), (settings.LightColor, settings.Intensity, settings.Enabled));
    }
}
