/*
 * Holds the flashlight's on/off switch and four appearance values with their defaults. It can copy
 * itself and reset only the appearance values. Validate throws FormatException on the first value
 * that is out of range.
 */
using System;
using System.Text.RegularExpressions;

namespace FlashLightEnhanced
{
    public sealed class FlashlightSettings
    {
        public bool Enabled { get; set; } = true;
        public string LightColor { get; set; } = "#FFFFFF";
        public float Intensity { get; set; } = 3f;
        public float Range { get; set; } = 40f;
        public float SpotAngle { get; set; } = 80f;

        /// <summary>
        /// A shallow copy is a full copy here because every property is a value type or a string.
        /// </summary>
        public FlashlightSettings Copy()
            => (FlashlightSettings)MemberwiseClone();

        public void RestoreAppearanceDefaults()
        {
            var defaults = new FlashlightSettings();
            LightColor = defaults.LightColor;
            Intensity = defaults.Intensity;
            Range = defaults.Range;
            SpotAngle = defaults.SpotAngle;
        }

        public void Validate()
        {
            // \A and \z anchor the whole string, so a trailing space or newline fails; only #
            // followed by exactly six hex digits of either case passes.
            if (LightColor == null || !Regex.IsMatch(LightColor, @"\A#[0-9a-fA-F]{6}\z"))
                throw new FormatException("LightColor must use #RRGGBB, for example #FFFFFF.");
            Check(Intensity, 0f, 10f, nameof(Intensity));
            Check(Range, 1f, 200f, nameof(Range));
            Check(SpotAngle, 1f, 179f, nameof(SpotAngle));
        }

        private static void Check(float value, float min, float max, string name)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < min || value > max)
                throw new FormatException($"{name} must be between {min} and {max}.");
        }
    }
}
