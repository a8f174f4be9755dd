/*
 * Builds and runs the Lumen phone screen, which has a header, an enabled toggle, a colour field
 * with a preview and two presets, three numeric fields with minus and plus steppers, and Restore
 * defaults and Apply buttons. Edits only change the form and mark it dirty; Apply checks the text
 * through LumenDraft and saves it to the shared store, while Restore defaults saves at once. One
 * static instance is driven from outside through TickCurrent. TickCurrent reloads the form when
 * the app opens, or when the store revision moves while nothing is unsaved. It also holds the
 * game's typing flag while an input field has focus.
 */
using System;
using System.Globalization;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using S1API.PhoneApp;
using S1API.UI;
using S1API.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace FlashLightEnhanced
{
    public sealed class LumenApp : PhoneApp
    {
        /// <summary>
        /// Shared palette; Background also serves as the text colour on controls filled with Accent
        /// (Apply and the enabled toggle).
        /// </summary>
        private static readonly Color Background = new(.018f, .022f, .018f);
        private static readonly Color Card = new(.055f, .067f, .055f);
        private static readonly Color Accent = new(.5f, 1f, 0f);
        private static readonly Color Muted = new(.64f, .71f, .62f);
        /// <summary>
        /// The instance TickCurrent drives; set when the UI is created and cleared by OnDestroyed
        /// or ShutdownCurrent.
        /// </summary>
        private static LumenApp current;
        /// <summary>
        /// Sprite built on the first LoadIcon call and reused afterwards.
        /// </summary>
        private static Sprite icon;
        private InputField hue, output, projection, spread;
        private Text enabledLabel, status;
        private Image enabledImage, swatch;
        private GameObject root;
        /// <summary>
        /// draftEnabled is the unsaved toggle state; dirty means the form has edits since the last
        /// load; synchronising hides programmatic field writes from MarkDirty; wasOpen detects the
        /// closed-to-open change; ownsTyping records that this app set the typing flag.
        /// </summary>
        private bool draftEnabled, dirty, synchronising, wasOpen, ownsTyping;
        private int fontSize;
        /// <summary>
        /// Store revision the form was last filled from; Apply and Tick compare it with
        /// Store.Revision to notice saves made elsewhere.
        /// </summary>
        private int loadedRevision = -1;
        /// <summary>
        /// Realtime before which further tick failures are not logged.
        /// </summary>
        private float nextError;

        protected override string AppName => "FlashLightEnhanced_Lumen";
        protected override string AppTitle => "Lumen";
        protected override string IconLabel => "Lumen";
        protected override string IconFileName => "FlashLightEnhanced/Lumen.png";
        protected override Sprite IconSprite => LoadIcon();
        /// <summary>
        /// Throws while the shared settings are unavailable, so any handler that touches the store
        /// fails with that message.
        /// </summary>
        private SettingsStore Store => Mod.SharedSettings ?? throw new InvalidOperationException("Settings are not ready.");

        protected override void OnCreatedUI(GameObject container)
        {
            root = container;
            current = this;
            // Scales text to 3.8% of the container height, clamped to 12..30; a 600-pixel
            // container gives round(22.8) = 23.
            fontSize = Mathf.Clamp(Mathf.RoundToInt(container.GetComponent<RectTransform>().rect.height * .038f), 12, 30);
            // A raycast target over the whole container catches clicks on empty parts of the
            // screen.
            var fullscreenBackground = container.AddComponent<Image>();
            fullscreenBackground.color = Background;
            fullscreenBackground.raycastTarget = true;

            // Panel and Label take anchors as fractions of the parent in the order left, bottom,
            // right, top.
            Image appIcon = Panel("Icon", container.transform, Color.white, .035f, .845f, .14f, .98f).GetComponent<Image>();
            appIcon.sprite = LoadIcon();
            appIcon.preserveAspect = true;

            Label("Title", "LUMEN", container.transform, .17f, .89f, .75f, .98f, fontSize + 12, Accent);
            Label("Subtitle", "FLASHLIGHT ENHANCED", container.transform, .17f, .835f, .75f, .9f, fontSize - 3, Muted);
            // Typing is released before closing so the flag cannot stay set after the app is gone.
            MakeButton("Back", "Back", container.transform, .85f, .87f, .96f, .96f, () =>
            {
                ReleaseTyping();
                CloseApp();
            });
            status = Label("Status", "Changes are saved when you press Apply.", container.transform, .04f, .77f, .96f, .825f, fontSize - 3, Muted);

            GameObject enabledRow = Row("Enabled", "Custom appearance", container.transform, .65f, .75f);
            // The toggle flips only the draft; nothing is stored until Apply.
            enabledImage = MakeButton("Enabled", "", enabledRow.transform, .69f, .14f, .97f, .86f, () =>
            {
                draftEnabled = !draftEnabled;
                UpdateEnabled();
                MarkDirty();
            }).GetComponent<Image>();
            enabledLabel = enabledImage.GetComponentInChildren<Text>();

            GameObject hueRow = Row("Hue", "Colour / #RRGGBB", container.transform, .52f, .63f);
            hue = Field("Hue", hueRow.transform, .61f, .15f, .91f, .85f);
            swatch = Panel("ColourPreview", hueRow.transform, Color.white, .93f, .19f, .98f, .81f).GetComponent<Image>();
            // Writing hue.text fires onValueChanged, which marks the form dirty and refreshes the
            // swatch through Field's listener.
            MakeButton("Green", "Green", hueRow.transform, .31f, .18f, .44f, .82f, () => hue.text = "#80FF00");
            MakeButton("White", "White", hueRow.transform, .46f, .18f, .59f, .82f, () => hue.text = "#FFFFFF");

            // Arguments after the row bounds are step, minimum and maximum, matching the ranges
            // LumenDraft enforces.
            output = NumberRow("Output", "Brightness / 0-10", container.transform, .39f, .50f, .5f, 0f, 10f);
            projection = NumberRow("Projection", "Distance / 1-200", container.transform, .26f, .37f, 5f, 1f, 200f);
            spread = NumberRow("Spread", "Degrees / 1-179", container.transform, .13f, .24f, 5f, 1f, 179f);

            MakeButton("Defaults", "Restore defaults", container.transform, .04f, .025f, .37f, .105f, RestoreDefaults);
            GameObject apply = MakeButton("Apply", "Apply", container.transform, .70f, .025f, .96f, .105f, Apply);
            apply.GetComponent<Image>().color = Accent;
            apply.GetComponentInChildren<Text>().color = Background;

            // Runs last because it writes into every field and the toggle built above.
            LoadSettings();
            Mod.LogInfo("Lumen phone interface created.");
        }

        /// <summary>
        /// Exceptions stay inside this call; typing is released on failure and a warning is logged
        /// at most once every 30 seconds of real time.
        /// </summary>
        internal static void TickCurrent()
        {
            LumenApp app = current;
            if (app == null) return;
            try { app.Tick(); }
            catch (Exception exception)
            {
                app.ReleaseTyping();
                if (Time.realtimeSinceStartup >= app.nextError)
                {
                    app.nextError = Time.realtimeSinceStartup + 30f;
                    Mod.LogWarning("Lumen UI update failed: " + exception.Message);
                }
            }
        }

        private void Tick()
        {
            // A null root means OnDestroyed has run, so the static reference is dropped.
            if (root == null) { ShutdownCurrent(); return; }
            bool open = IsOpen();
            // On opening, a fresh reload replaces any draft left over from the last visit.
            if (open && !wasOpen) { Store.Reload(); LoadSettings(); }
            // While edits are pending, outside saves do not overwrite them; Apply then refuses
            // because the revisions differ.
            if (open && !dirty && loadedRevision != Store.Revision) LoadSettings();
            if (open)
            {
                // The flag is claimed on every frame that a field has focus. It is released as
                // soon as no field has focus or the app is closed.
                if (hue.isFocused || output.isFocused || projection.isFocused || spread.isFocused)
                {
                    Il2CppScheduleOne.GameInput.IsTyping = true;
                    ownsTyping = true;
                }
                else ReleaseTyping();
            }
            else ReleaseTyping();
            wasOpen = open;
        }

        protected override void OnPhoneClosed() => ReleaseTyping();

        /// <summary>
        /// base.OnDestroyed runs before the widget references are cleared; a later Tick sees the
        /// null root and calls ShutdownCurrent.
        /// </summary>
        protected override void OnDestroyed()
        {
            ReleaseTyping();
            if (current == this) current = null;
            base.OnDestroyed();
            root = null;
            hue = output = projection = spread = null;
            enabledLabel = status = null;
            enabledImage = swatch = null;
        }

        /// <summary>
        /// current is cleared before cleanup, so TickCurrent stops using this instance even if
        /// OnDestroyed throws.
        /// </summary>
        internal static void ShutdownCurrent()
        {
            LumenApp app = current;
            current = null;
            if (app == null) return;
            try { app.OnDestroyed(); }
            catch (Exception exception) { Mod.LogWarning("Lumen cleanup: " + exception.Message); }
        }

        private void ReleaseTyping()
        {
            // Clears the flag only when this app set it, leaving a flag set elsewhere alone.
            if (!ownsTyping) return;
            Il2CppScheduleOne.GameInput.IsTyping = false;
            ownsTyping = false;
        }

        private void MarkDirty()
        {
            // LoadSettings writes fields programmatically, which fires onValueChanged; this guard
            // keeps those writes from counting as edits.
            if (synchronising) return;
            dirty = true;
            Message("Unsaved changes - press Apply.", false);
            UpdateSwatch();
        }

        private void LoadSettings()
        {
            // The finally block keeps synchronising from staying true if the store throws, which
            // would otherwise silence every later edit.
            synchronising = true;
            try
            {
                var settings = Store.Current;
                draftEnabled = settings.Enabled;
                hue.text = settings.LightColor;
                output.text = Format(settings.Intensity);
                projection.text = Format(settings.Range);
                spread.text = Format(settings.SpotAngle);
                loadedRevision = Store.Revision;
                dirty = false;
                UpdateEnabled();
                UpdateSwatch();
                Message("Changes are saved when you press Apply.", false);
            }
            finally { synchronising = false; }
        }

        /// <summary>
        /// The store is reloaded and compared with the revision the form came from. A save made
        /// elsewhere in between blocks this one; reopening the app reloads the form through Tick.
        /// </summary>
        private void Apply()
        {
            Store.Reload();
            if (loadedRevision != Store.Revision)
            {
                Message("Settings changed elsewhere. Close and reopen Lumen before applying.", true);
                return;
            }
            if (!LumenDraft.TryBuild(draftEnabled, hue.text, output.text, projection.text, spread.text, out FlashlightSettings settings, out string error))
            { Message(error, true); return; }
            if (!Store.TrySave(settings))
            { Message("Save failed. Previous settings retained; check the mod log.", true); return; }
            // Reloading after the save refills the form with the stored values, such as an
            // uppercased hue, records the new revision and clears dirty. The message follows it
            // because LoadSettings writes its own status text.
            LoadSettings();
            Message("Saved. Your flashlight settings are up to date.", false);
            ReleaseTyping();
        }

        /// <summary>
        /// Saves at once without a revision check, starting from the stored copy so Enabled is
        /// kept; LoadSettings then discards any unsaved draft.
        /// </summary>
        private void RestoreDefaults()
        {
            Store.Reload();
            FlashlightSettings settings = Store.Current.Copy();
            settings.RestoreAppearanceDefaults();
            if (!Store.TrySave(settings))
            { Message("Could not restore defaults; previous settings retained.", true); return; }
            LoadSettings();
            Message("Defaults restored. Enabled is unchanged.", false);
            ReleaseTyping();
        }

        private void UpdateEnabled()
        {
            enabledLabel.text = draftEnabled ? "Enabled" : "Disabled";
            enabledLabel.color = draftEnabled ? Background : Muted;
            enabledImage.color = draftEnabled ? Accent : new Color(.14f, .17f, .14f);
        }

        private void UpdateSwatch()
        {
            if (swatch == null) return;
            // Shows grey when the text does not parse as a colour.
            swatch.color = ColorUtility.TryParseHtmlString(hue.text, out Color value) ? value : Color.gray;
        }

        private void Message(string text, bool error)
        {
            status.text = text;
            status.color = error ? new Color(1f, .47f, .35f, 1f) : Muted;
        }

        /// <summary>
        /// Lays out label text on the left, then minus, the field and plus; the step buttons share
        /// the row's range.
        /// </summary>
        private InputField NumberRow(string title, string description, Transform parent, float bottom, float top, float step, float min, float max)
        {
            GameObject row = Row(title, description, parent, bottom, top);
            InputField field = Field(title, row.transform, .54f, .15f, .83f, .85f);
            MakeButton("Minus", "-", row.transform, .4f, .15f, .51f, .85f, () => Adjust(field, -step, min, max));
            MakeButton("Plus", "+", row.transform, .86f, .15f, .97f, .85f, () => Adjust(field, step, min, max));
            return field;
        }

        /// <summary>
        /// Text that does not parse is left unchanged; otherwise the result is clamped, so 9.8 +
        /// 0.5 in Output gives 10. The text write triggers MarkDirty.
        /// </summary>
        private static void Adjust(InputField field, float delta, float min, float max)
        {
            if (!float.TryParse(field.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) ||
                float.IsNaN(number) || float.IsInfinity(number)) return;
            field.text = Format(Mathf.Clamp(number + delta, min, max));
        }

        private GameObject Row(string title, string description, Transform parent, float bottom, float top)
        {
            GameObject row = Panel(title + "Row", parent, Card, .04f, bottom, .96f, top);
            Label(title + "Label", title, row.transform, .025f, .46f, .38f, .91f, fontSize, Color.white);
            Label(title + "Help", description, row.transform, .025f, .06f, .38f, .46f, fontSize - 4, Muted);
            return row;
        }

        private InputField Field(string name, Transform parent, float left, float bottom, float right, float top)
        {
            // Builds a single-line field of at most 16 characters whose changes all go through
            // MarkDirty.
            GameObject box = Panel(name + "Input", parent, new Color(.015f, .020f, .015f), left, bottom, right, top);
            Text text = Label("Text", "", box.transform, .05f, .05f, .95f, .95f, fontSize, Color.white);
            text.alignment = TextAnchor.MiddleCenter;
            InputField input = box.AddComponent<InputField>();
            input.textComponent = text;
            input.targetGraphic = box.GetComponent<Image>();
            input.lineType = InputField.LineType.SingleLine;
            input.characterLimit = 16;
            input.caretColor = Accent;
            input.customCaretColor = true;
            input.selectionColor = new Color(.3f, .6f, .1f, .6f);
            EventHelper.AddListener<string>(_ => MarkDirty(), input.onValueChanged);
            return input;
        }

        private GameObject MakeButton(string name, string title, Transform parent, float left, float bottom, float right, float top, Action action)
        {
            // Returns the button's panel; its Image is the click graphic and its child Text is the
            // label.
            GameObject button = Panel(name + "Button", parent, new Color(.13f, .18f, .10f), left, bottom, right, top);
            Label("Label", title, button.transform, .03f, .03f, .97f, .97f, fontSize, Accent).alignment = TextAnchor.MiddleCenter;
            Button control = button.AddComponent<Button>();
            control.targetGraphic = button.GetComponent<Image>();
            EventHelper.AddListener(action, control.onClick);
            return button;
        }

        /// <summary>
        /// Zero offsets make the panel fill exactly the anchored fraction of its parent; the layer
        /// is copied from the parent.
        /// </summary>
        private static GameObject Panel(string name, Transform parent, Color colour, float left, float bottom, float right, float top)
        {
            var gameObject = new GameObject(name);
            var rect = gameObject.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(left, bottom);
            rect.anchorMax = new Vector2(right, top);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            gameObject.layer = parent.gameObject.layer;
            gameObject.AddComponent<Image>().color = colour;
            return gameObject;
        }

        /// <summary>
        /// Best fit shrinks text to five points below size, but never below 8. Raycasts are off so
        /// labels do not block button clicks. Rich text is off so user text shows literally.
        /// </summary>
        private static Text Label(string name, string value, Transform parent, float left, float bottom, float right, float top, int size, Color colour)
        {
            Text text = UIFactory.Text(name, value, parent, size, TextAnchor.MiddleLeft);
            RectTransform rect = text.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(left, bottom);
            rect.anchorMax = new Vector2(right, top);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            text.gameObject.layer = parent.gameObject.layer;
            text.color = colour;
            text.raycastTarget = false;
            text.supportRichText = false;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = Math.Max(8, size - 5);
            text.resizeTextMaxSize = size;
            return text;
        }

        /// <summary>
        /// Decodes the embedded PNG once and caches the sprite. It throws if the resource is
        /// missing or cannot be decoded, destroying the texture first.
        /// </summary>
        private static Sprite LoadIcon()
        {
            if (icon != null) return icon;
            const string name = "FlashLightEnhanced.Lumen.png";
            using Stream resource = typeof(LumenApp).Assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException("Embedded Lumen icon is missing.");
            using var memory = new MemoryStream();
            resource.CopyTo(memory);
            // The 2x2 size is replaced by the image's own size when LoadImage succeeds.
            var texture = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(texture, memory.ToArray()))
            { UnityEngine.Object.Destroy(texture); throw new InvalidOperationException("Could not decode the Lumen icon."); }
            texture.filterMode = FilterMode.Bilinear;
            icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
            return icon;
        }

        /// <summary>
        /// Invariant "G" format writes decimals with a dot, such as 2.5, matching the invariant
        /// parsing in Adjust and LumenDraft.
        /// </summary>
        private static string Format(float value) => value.ToString("G", CultureInfo.InvariantCulture);
    }
}
