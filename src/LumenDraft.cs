/*
 * Turns the Lumen form's text into a FlashlightSettings, reporting bad input as false plus a
 * message instead of an exception.
 */
using System;
using System.Globalization;

namespace FlashLightEnhanced
{
    internal static class LumenDraft
    {
        /// <summary>
        /// Numbers are checked in the order Output, Projection, Spread, and the first failure's
        /// message is returned. The hue is trimmed and uppercased, so " #80ff00" becomes "#80FF00".
        /// The numbers are already in range, so Validate can only fail on the colour, hence the
        /// fixed hue message.
        /// </summary>
        public static bool TryBuild(bool enabled, string hue, string output, string projection, string spread,
            out FlashlightSettings settings, out string error)
        {
            settings = new FlashlightSettings();
            error = "";
            if (!Read(output, "Output", 0, 10, out float intensity, out error) ||
                !Read(projection, "Projection", 1, 200, out float range, out error) ||
                !Read(spread, "Spread", 1, 179, out float angle, out error)) return false;
            settings = new FlashlightSettings
            {
                Enabled = enabled,
                LightColor = hue.Trim().ToUpperInvariant(),
                Intensity = intensity,
                Range = range,
                SpotAngle = angle
            };
            try { settings.Validate(); return true; }
            catch (FormatException) { error = "Hue must be #RRGGBB, for example #80FF00."; return false; }
        }

        private static bool Read(string text, string label, float min, float max, out float value, out string error)
        {
            error = "";
            // NumberStyles.Float allows no group separators, so "2,5" fails here rather than being
            // read as 25.
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                float.IsNaN(value) || float.IsInfinity(value) || value < min || value > max)
            { error = $"{label} must be {min} to {max}. Use a dot for decimals."; return false; }
            return true;
        }
    }
}
