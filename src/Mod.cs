/*
 * Rewrites the color, intensity, range and spot angle of spotlights under the phone's flashlight
 * object, and puts their captured values back when the feature is off, the flashlight object
 * changes, or the mod shuts down. OnInitializeMelon builds the shared SettingsStore and menu.
 * OnLateUpdate then, at most once per real-time second, reloads the store, syncs the menu, rebinds
 * to the current flashlight and applies settings. Each bound spotlight's original values live in
 * an OriginalLight entry, and comparing appliedRevision with the store's Revision decides when a
 * restore pass is due.
 */
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

[assembly: MelonInfo(typeof(FlashLightEnhanced.Mod), "FlashLightEnhanced", "1.0.0", null)]

namespace FlashLightEnhanced;

/// <summary>
/// Applies the runtime settings to the game's enabled flashlight spotlight only.
/// </summary>
public sealed class Mod : MelonMod
{
    /// <summary>
    /// Backs the static logging helpers, which do nothing while this is null, before initialization
    /// and after deinitialization.
    /// </summary>
    private static Mod? instance;
    internal static SettingsStore? SharedSettings { get; private set; }
    internal static void LogInfo(string message) => instance?.LoggerInstance.Msg(message);
    internal static void LogWarning(string message) => instance?.LoggerInstance.Warning(message);
    /// <summary>
    /// One entry per bound spotlight, holding the values it had before the first Apply; emptied by
    /// Restore.
    /// </summary>
    private readonly List<OriginalLight> originals = new();
    private SettingsStore? store;
    private MenuPreferences? menu;
    private GameObject? flashlight;
    private float nextCheck;
    private float nextError;
    /// <summary>
    /// Store revision last acted on; -1 never matches the store, so the next pass counts as a
    /// change and a disabled setting restores again.
    /// </summary>
    private int appliedRevision = -1;
    private bool warnedMissingLight;

    public override void OnInitializeMelon()
    {
        instance = this;
        store = new(Path.Combine(MelonEnvironment.UserDataDirectory, "FlashLightEnhanced.json"),
            message => LoggerInstance.Msg(message), message => LoggerInstance.Warning(message),
            Path.Combine(MelonEnvironment.UserDataDirectory, "BetterFlashlightReborn.json"));
        store.Reload();
        SharedSettings = store;
        menu = new(store);
        LoggerInstance.Msg("Ready. Configuration reloads every second; the game controls the flashlight toggle.");
    }

    public override void OnLateUpdate()
    {
        // Runs every frame, ahead of the one-second throttle below.
        LumenApp.TickCurrent();
        // Real time is used so the check keeps its pace regardless of the game's time scale.
        if (Time.realtimeSinceStartup < nextCheck) return;
        nextCheck = Time.realtimeSinceStartup + 1f;
        store!.Reload();
        menu!.SyncFromStore();

        try
        {
            var phone = PlayerSingleton<Phone>.Instance;
            var currentFlashlight = phone != null ? phone.PhoneFlashlight : null;
            // A different or vanished flashlight object puts the old lights back first, so
            // originals from the old object are not kept.
            if (flashlight != currentFlashlight)
            {
                Restore();
                flashlight = currentFlashlight;
                warnedMissingLight = false;
            }
            if (flashlight == null) return;

            // Passing true includes inactive children, so a light under a disabled object is still
            // captured.
            var lights = flashlight.GetComponentsInChildren<Light>(true);
            bool foundSpotLight = false;
            foreach (var item in lights)
            {
                if (item == null || item.type != LightType.Spot) continue;
                foundSpotLight = true;
                bool alreadyCaptured = false;
                foreach (var original in originals)
                    if (original.Light == item) { alreadyCaptured = true; break; }
                if (!alreadyCaptured)
                {
                    originals.Add(new OriginalLight(item));
                    // Forces the disabled branch below to run a restore pass on this tick even if
                    // the store revision is unchanged.
                    appliedRevision = -1;
                    LoggerInstance.Msg($"Bound local flashlight spotlight: {item.name}");
                }
            }
            // Drops entries whose Light Unity now reports as destroyed.
            originals.RemoveAll(original => original.Light == null);
            if (!foundSpotLight && !warnedMissingLight)
            {
                warnedMissingLight = true;
                LoggerInstance.Warning("No spotlight under PhoneFlashlight; leaving vanilla behaviour intact.");
            }

            // While enabled, settings are written on every pass, once per second. While disabled,
            // originals are restored only once per revision, so later game changes to the light
            // are left alone.
            foreach (var original in originals)
            {
                if (original.Light == null) continue;
                if (store.Current.Enabled) Apply(original.Light, store.Current);
                else if (appliedRevision != store.Revision) original.Restore();
            }
            appliedRevision = store.Revision;
        }
        catch (System.Exception e)
        {
            // Failures are retried on each one-second pass but logged at most once per 30 seconds.
            if (Time.realtimeSinceStartup >= nextError)
            {
                nextError = Time.realtimeSinceStartup + 30f;
                LoggerInstance.Warning($"Flashlight binding failed; will retry: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Reads LightColor as a leading character followed by two-digit hex pairs at indexes 1, 3 and
    /// 5, each divided by 255. For example "#FF8000" gives red 1, green about 0.502 and blue 0. A
    /// string that does not fit throws, and the caller's catch reports it.
    /// </summary>
    private static void Apply(Light light, FlashlightSettings settings)
    {
        string rgb = settings.LightColor;
        light.color = new(byte.Parse(rgb.Substring(1, 2), NumberStyles.HexNumber) / 255f,
                          byte.Parse(rgb.Substring(3, 2), NumberStyles.HexNumber) / 255f,
                          byte.Parse(rgb.Substring(5, 2), NumberStyles.HexNumber) / 255f, 1);
        light.intensity = settings.Intensity;
        light.range = settings.Range;
        light.spotAngle = settings.SpotAngle;
    }

    /// <summary>
    /// Puts back every live captured light, then forgets all of them and the flashlight, so the
    /// next pass rebinds from scratch and appliedRevision starts over.
    /// </summary>
    private void Restore()
    {
        foreach (var original in originals)
            if (original.Light != null) original.Restore();
        originals.Clear();
        flashlight = null;
        appliedRevision = -1;
    }

    /// <summary>
    /// Shuts down the current Lumen Phone app when the main scene is unloaded.
    /// </summary>
    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        if (sceneName == "Main") LumenApp.ShutdownCurrent();
    }

    /// <summary>
    /// Shuts down the app, undoes the light changes and clears the static references, after which
    /// the logging helpers become no-ops.
    /// </summary>
    public override void OnDeinitializeMelon()
    {
        LumenApp.ShutdownCurrent();
        Restore();
        SharedSettings = null;
        instance = null;
    }

    /// <summary>
    /// Snapshot of the four properties Apply changes, taken when a spotlight is first bound.
    /// </summary>
    private sealed class OriginalLight
    {
        public readonly Light Light;
        private readonly Color color;
        private readonly float intensity, range, angle;
        public OriginalLight(Light light)
        {
            Light = light;
            color = light.color;
            intensity = light.intensity;
            range = light.range;
            angle = light.spotAngle;
        }
        public void Restore()
        {
            Light.color = color;
            Light.intensity = intensity;
            Light.range = range;
            Light.spotAngle = angle;
        }
    }
}
