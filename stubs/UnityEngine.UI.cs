// Stand-in for Unity's UI library (UnityEngine.UI), which no registry serves: images, texts,
// input fields and buttons that hold their values; the host focuses fields and clicks buttons.
// Nothing is drawn.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : Component
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public sealed class Image : Graphic
    {
        public Sprite? sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public sealed class Text : Graphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
    }

    public class Selectable : Component
    {
        public Graphic? targetGraphic { get; set; }
    }

    public sealed class InputField : Selectable
    {
        public enum LineType { SingleLine }

        private string value = "";
        public Text? textComponent { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public Color caretColor { get; set; }
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; }
        public UnityEvent<string> onValueChanged { get; } = new();
        /// <summary>
        /// Set by the host while the player is in this field.
        /// </summary>
        public bool isFocused { get; set; }

        /// <summary>
        /// A different text raises onValueChanged.
        /// </summary>
        public string text
        {
            get => value;
            set
            {
                if (this.value == value) return;
                this.value = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public sealed class Button : Selectable
    {
        /// <summary>
        /// The host invokes it when the player clicks the button.
        /// </summary>
        public UnityEvent onClick { get; } = new();
    }
}
