/*
 * Keeps an in-memory FlashlightSettings in step with a JSON file and bumps Revision each time a
 * new value is accepted, which callers compare to detect changes. Reload is polled: it copies a
 * legacy file once if the new one is missing, writes defaults when no file exists, and reparses
 * only when the file text differs from the last text seen. TrySave goes the other way, writing
 * through a temporary file and recording the written text so the next Reload skips it. Failures
 * keep the previous Current and are reported through the warning callback.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FlashLightEnhanced;

/// <summary>
/// Reads the external JSON configuration and rejects invalid replacements.
/// </summary>
public sealed class SettingsStore
{
    private readonly string path;
    private readonly string? legacyPath;
    /// <summary>
    /// Set after the first migration check that does not throw, so the legacy copy is tried once
    /// unless an earlier attempt failed.
    /// </summary>
    private bool migrationChecked;
    private readonly Action<string> info;
    private readonly Action<string> warning;
    /// <summary>
    /// Last file text seen, whether or not it parsed, so an unchanged invalid file is not parsed
    /// again.
    /// </summary>
    private string? lastText;
    /// <summary>
    /// Last reported error message, used to avoid repeating the same warning on every poll.
    /// </summary>
    private string? lastError;
    public FlashlightSettings Current { get; private set; } = new();
    public int Revision { get; private set; }

    public SettingsStore(string path, Action<string> info, Action<string> warning, string? legacyPath = null)
    {
        this.path = path;
        this.legacyPath = legacyPath;
        this.info = info;
        this.warning = warning;
    }

    /// <summary>
    /// Validates and atomically replaces the configuration. Returns false when
    /// the current values remain authoritative after a persistence failure.
    /// </summary>
    public bool TrySave(FlashlightSettings settings)
    {
        string? temporary = null;
        try
        {
            settings.Validate();
            var copy = settings.Copy();
            string replacement = JsonSerializer.Serialize(copy, new JsonSerializerOptions { WriteIndented = true });
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A random name keeps concurrent saves from sharing a temporary file; File.Move with
            // overwrite then replaces the target.
            temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, replacement);
            File.Move(temporary, path, true);
            Current = copy;
            lastText = replacement;
            lastError = null;
            Revision++;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException)
        {
            warning("Could not save flashlight settings; keeping previous values. " + exception.Message);
            return false;
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only cleans up after a
            // failure, and cleanup errors are ignored.
            if (temporary != null) { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }

    public void Reload()
    {
        try
        {
            if (!migrationChecked)
            {
                if (!File.Exists(path) && legacyPath != null && File.Exists(legacyPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.Copy(legacyPath, path, false);
                    info("Migrated previous project configuration to: " + path);
                }
                migrationChecked = true;
            }
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // CreateNew throws if the file appears first, and that IOException is caught
                // below.
                using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                JsonSerializer.Serialize(file, Current, new JsonSerializerOptions { WriteIndented = true });
                info("Created configuration: " + path);
            }
            string text = File.ReadAllText(path);
            if (text == lastText) return;
            lastText = text;
            var parsed = JsonSerializer.Deserialize<FlashlightSettings>(text,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new FormatException("Configuration must be a JSON object.");
            parsed.Validate();
            Current = parsed;
            Revision++;
            lastError = null;
            info("Loaded flashlight settings: " + path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or FormatException)
        {
            string message = exception.Message;
            if (message != lastError)
                warning("Keeping last valid flashlight settings. " + path + ": " + message);
            lastError = message;
        }
    }
}
