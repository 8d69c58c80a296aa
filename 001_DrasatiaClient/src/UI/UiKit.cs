/*
 * Creates the client's uGUI controls entirely in code, using only stock Unity components and a
 * shared dark-and-amber palette. Every builder starts from Rect, which makes a child GameObject
 * with a RectTransform. Most builders then add an Image, Text or layout component and return that
 * component so callers can keep configuring it. Anchor is an extension method that chains onto
 * those returned RectTransforms. Column and Row size their children, and the LayoutElement heights
 * set by Row, Label, Slider and Input tell those groups how tall each child should be.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasatia.Client.UI
{
    // Builds the game's UI out of plain uGUI components.
    public static class UiKit
    {
        public static readonly Color Panel = new Color(0.070f, 0.065f, 0.06f, 0.86f);
        public static readonly Color PanelEdge = new Color(0.45f, 0.34f, 0.20f, 0.9f);
        public static readonly Color Text = new Color(0.86f, 0.80f, 0.68f);
        public static readonly Color TextDim = new Color(0.55f, 0.50f, 0.42f);
        public static readonly Color Accent = new Color(0.85f, 0.55f, 0.25f);
        public static readonly Color Button = new Color(0.16f, 0.13f, 0.11f, 0.95f);
        public static readonly Color ButtonOn = new Color(0.45f, 0.24f, 0.10f, 0.98f);
        public static readonly Color ButtonOff = new Color(0.10f, 0.09f, 0.09f, 0.7f);
        public static readonly Color Danger = new Color(0.85f, 0.35f, 0.30f);

        // A UI text field has focus.
        public static bool Typing =>
            EventSystem.current != null
            && EventSystem.current.currentSelectedGameObject != null
            && EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() is { isFocused: true };

        private static Font _font;
        /// <summary>
        /// Unity's bool conversion on the Font object means the built-in font is loaded on first
        /// use and cached after that.
        /// </summary>
        public static Font Font => _font ? _font : _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new object's local position and scale instead of preserving
            // its world transform under the parent.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>Eine Bildschirm-Leinwand vor der Kamera, skaliert auf 1920×1080.</summary>
        public static GameObject Canvas(string name, Transform parent, Camera cam, float planeDistance, int sortingOrder)
        {
            var go = Rect(name, parent).gameObject;
            var canvas = go.AddComponent<UnityEngine.Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = cam;
            canvas.planeDistance = planeDistance;
            canvas.sortingOrder = sortingOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A value of 0.5 scales by a blend of the screen's width ratio and height ratio
            // against 1920×1080, so other aspect ratios are not driven by one axis alone.
            scaler.matchWidthOrHeight = 0.5f;
            // Without a GraphicRaycaster, buttons, sliders and inputs under this canvas would
            // receive no pointer events.
            go.AddComponent<GraphicRaycaster>();
            return go;
        }

        /// <summary>
        /// Both offsets default to zero, so Anchor(Vector2.zero, Vector2.one) makes the rect
        /// exactly fill its parent.
        /// </summary>
        public static RectTransform Anchor(this RectTransform rt, Vector2 min, Vector2 max,
            Vector2 offMin = default, Vector2 offMax = default)
        {
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.offsetMin = offMin;
            rt.offsetMax = offMax;
            return rt;
        }

        // A flat coloured panel with an optional outline.
        public static Image PanelBox(string name, Transform parent, Color? color = null, bool edge = true)
        {
            var rt = Rect(name, parent);
            var img = rt.gameObject.AddComponent<Image>();
            img.color = color ?? Panel;
            if (edge)
            {
                var o = rt.gameObject.AddComponent<Outline>();
                o.effectColor = PanelEdge;
                // A positive x and negative y distance draw the outline shifted right and down.
                o.effectDistance = new Vector2(1.5f, -1.5f);
            }
            return img;
        }

        public static VerticalLayoutGroup Column(RectTransform rt, int padding = 14, float spacing = 6f)
        {
            var g = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            g.padding = new RectOffset(padding, padding, padding, padding);
            g.spacing = spacing;
            g.childControlHeight = true;
            g.childControlWidth = true;
            // Height is not force-expanded, so each child gets its preferred height, for example
            // the 24 from Heading or the height from Row, rather than an equal share of the
            // column.
            g.childForceExpandHeight = false;
            g.childForceExpandWidth = true;
            return g;
        }

        public static HorizontalLayoutGroup Row(Transform parent, string name, float spacing = 4f, float height = 34f)
        {
            var rt = Rect(name, parent);
            var g = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
            g.spacing = spacing;
            g.childControlHeight = true;
            g.childControlWidth = true;
            g.childForceExpandHeight = true;
            g.childForceExpandWidth = true;
            // Inside a Column this preferred height is the row's actual height, because the column
            // controls child height without expanding it.
            rt.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
            return g;
        }

        public static Text Label(Transform parent, string text, int size = 16,
            Color? color = null, FontStyle style = FontStyle.Normal, TextAnchor align = TextAnchor.MiddleLeft,
            float height = -1)
        {
            var rt = Rect("Label", parent);
            var t = rt.gameObject.AddComponent<Text>();
            t.font = Font;
            t.text = text;
            t.fontSize = size;
            t.color = color ?? Text;
            t.fontStyle = style;
            t.alignment = align;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.supportRichText = true;
            // With the default of -1 no LayoutElement is added, and a layout group sizes the label
            // from the text's own preferred height.
            if (height > 0)
                rt.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
            return t;
        }

        public static Text Heading(Transform parent, string text) =>
            Label(parent, text.ToUpperInvariant(), 13, Accent, FontStyle.Bold, TextAnchor.LowerLeft, 24f);

        public static Button TextButton(Transform parent, string text,
            UnityEngine.Events.UnityAction onClick, int size = 15)
        {
            // The Button colour block below multiplies this Image colour, so white in the normal
            // state leaves the panel colour unchanged.
            var img = PanelBox("Button_" + text, parent, Button);
            var b = img.gameObject.AddComponent<Button>();
            var colors = b.colors;
            colors.normalColor = Color.white;
            // Components above 1 brighten the panel colour on hover.
            colors.highlightedColor = new Color(1.25f, 1.15f, 1f);
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f);
            colors.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.6f);
            b.colors = colors;
            b.targetGraphic = img;
            // The label is stretched over the whole button so the text centres inside it.
            // SetSelected later finds this Text by searching the children.
            Label(img.transform, text, size, Text, FontStyle.Bold, TextAnchor.MiddleCenter)
                .rectTransform.Anchor(Vector2.zero, Vector2.one);
            if (onClick != null)
                b.onClick.AddListener(onClick);
            return b;
        }

        public static void SetSelected(Button b, bool selected, bool enabled = true)
        {
            b.interactable = enabled;
            ((Image)b.targetGraphic).color = !enabled ? ButtonOff : selected ? ButtonOn : Button;
            var text = b.GetComponentInChildren<Text>();
            if (text)
                text.color = enabled ? (selected ? Color.white : Text) : TextDim;
        }

        public static Slider Slider(Transform parent, float min, float max, float value,
            System.Action<float> onChange)
        {
            var rt = Rect("Slider", parent);
            rt.gameObject.AddComponent<LayoutElement>().preferredHeight = 22;
            var track = PanelBox("Track", rt, Button, edge: false);
            // The track fills only the middle band of the slider's height, from 35% to 65%.
            track.rectTransform.Anchor(new Vector2(0, 0.35f), new Vector2(1, 0.65f));
            var fillArea = Rect("FillArea", rt).Anchor(new Vector2(0, 0.35f), new Vector2(1, 0.65f),
                new Vector2(4, 0), new Vector2(-4, 0));
            var fill = PanelBox("Fill", fillArea, ButtonOn, edge: false);
            fill.rectTransform.Anchor(Vector2.zero, Vector2.one);
            var handleArea = Rect("HandleArea", rt).Anchor(Vector2.zero, Vector2.one,
                new Vector2(8, 0), new Vector2(-8, 0));
            var handle = PanelBox("Handle", handleArea, Accent, edge: true);
            // Only the width matters here, because the Slider takes over the handle's anchors and
            // a zero height delta lets it span the full height.
            handle.rectTransform.sizeDelta = new Vector2(14, 0);
            var s = rt.gameObject.AddComponent<Slider>();
            s.fillRect = fill.rectTransform;
            s.handleRect = handle.rectTransform;
            s.targetGraphic = handle;
            s.minValue = min;
            s.maxValue = max;
            // The value is set before the listener is added, so building the slider does not call
            // onChange with the initial value.
            s.value = value;
            s.onValueChanged.AddListener(v => onChange(v));
            return s;
        }

        public static InputField Input(Transform parent, string placeholder, System.Action<string> onChange)
        {
            var box = PanelBox("Input", parent, new Color(0.03f, 0.03f, 0.03f, 0.9f));
            box.gameObject.AddComponent<LayoutElement>().preferredHeight = 36;
            var text = Label(box.transform, "", 18).rectTransform.Anchor(Vector2.zero, Vector2.one,
                new Vector2(10, 2), new Vector2(-10, -2));
            var t = text.GetComponent<Text>();
            // Rich text is turned off so that tags the user types appear as plain characters
            // instead of changing the formatting.
            t.supportRichText = false;
            var ph = Label(box.transform, placeholder, 16, TextDim, FontStyle.Italic)
                .rectTransform.Anchor(Vector2.zero, Vector2.one, new Vector2(10, 2), new Vector2(-10, -2));
            var field = box.gameObject.AddComponent<InputField>();
            field.textComponent = t;
            field.placeholder = ph.GetComponent<Graphic>();
            field.targetGraphic = box;
            // Input longer than 24 characters is cut off, and onChange is called after every
            // accepted edit.
            field.characterLimit = 24;
            field.onValueChanged.AddListener(v => onChange(v));
            return field;
        }
    }
}
