/*
 * Mirrors the shared settings into a MelonLoader preferences category, with one entry per setting
 * plus a one-shot restore switch. Each entry change is applied to a fresh copy of the stored
 * settings and saved. Afterwards every entry is rewritten from the store. The synchronising flag
 * stops those rewrites from calling Change again. The revision field lets SyncFromStore skip work
 * when the store has not moved since the last sync.
 */
using System;
using MelonLoader;

namespace FlashLightEnhanced
{
    internal sealed class MenuPreferences
    {
        private readonly SettingsStore store;
        private readonly MelonPreferences_Entry<bool> enabled, restoreDefaults;
        private readonly MelonPreferences_Entry<string> hue;
        private readonly MelonPreferences_Entry<float> output, projection, spread;
        private bool synchronising;
        /// <summary>
        /// Store revision last copied into the entries; Change sets it to -1 to force a resync.
        /// </summary>
        private int revision = -1;

        public MenuPreferences(SettingsStore store)
        {
            this.store = store;
            MelonPreferences_Category category = MelonPreferences.CreateCategory("FlashLightEnhanced", "Flashlight settings");
            var defaults = new FlashlightSettings();
            enabled = category.CreateEntry("Enabled", defaults.Enabled, "Enabled",
                "Enable custom lighting. Disable to restore the original flashlight settings.");
            hue = category.CreateEntry("Hue", defaults.LightColor, "Hue",
                "Beam colour in #RRGGBB format. White: #FFFFFF. Green: #00FF66.");
            output = category.CreateEntry("Output", defaults.Intensity, "Output", "Brightness, from 0 to 10.");
            projection = category.CreateEntry("Projection", defaults.Range, "Projection", "Beam distance, from 1 to 200.");
            spread = category.CreateEntry("Spread", defaults.SpotAngle, "Spread", "Beam angle in degrees, from 1 to 179.");
            restoreDefaults = category.CreateEntry("RestoreDefaults", false, "Restore default settings",
                "Turn on once to restore Hue #FFFFFF, Output 3, Projection 40 and Spread 80. Keeps Enabled unchanged. Reopen this panel to refresh the displayed values.");

            // Entries are filled before the handlers subscribe, so this first write triggers no
            // saves.
            SyncFromStore();
            enabled.OnEntryValueChanged.Subscribe((_, value) => Change(settings => settings.Enabled = value));
            hue.OnEntryValueChanged.Subscribe((_, value) => Change(settings => settings.LightColor = value));
            output.OnEntryValueChanged.Subscribe((_, value) => Change(settings => settings.Intensity = value));
            projection.OnEntryValueChanged.Subscribe((_, value) => Change(settings => settings.Range = value));
            spread.OnEntryValueChanged.Subscribe((_, value) => Change(settings => settings.SpotAngle = value));
            // Only true acts, so the sync that resets the switch to false does nothing.
            restoreDefaults.OnEntryValueChanged.Subscribe((_, value) =>
            { if (value) Change(settings => settings.RestoreAppearanceDefaults()); });
        }

        /// <summary>
        /// The edit is applied to the freshly reloaded stored values. The TrySave result is not
        /// checked; the forced resync writes back whatever the store now holds, so a value the
        /// store did not keep shows its previous setting again.
        /// </summary>
        private void Change(Action<FlashlightSettings> edit)
        {
            if (synchronising) return;
            store.Reload();
            FlashlightSettings settings = store.Current.Copy();
            edit(settings);
            store.TrySave(settings);
            revision = -1;
            SyncFromStore();
        }

        public void SyncFromStore()
        {
            if (revision == store.Revision) return;
            synchronising = true;
            try
            {
                FlashlightSettings settings = store.Current;
                enabled.Value = settings.Enabled;
                hue.Value = settings.LightColor;
                output.Value = settings.Intensity;
                projection.Value = settings.Range;
                spread.Value = settings.SpotAngle;
                // Reset on every sync so the switch works as a one-shot button.
                restoreDefaults.Value = false;
                revision = store.Revision;
            }
            finally { synchronising = false; }
        }
    }
}
