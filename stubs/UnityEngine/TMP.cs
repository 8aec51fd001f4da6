// Stand-in for TextMeshPro (TMPro) and the TextCore enums it takes: text components keep their
// text and settings; sizes are a plain estimate from the text length and the font size.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;
using UnityStandIn;
using Object = UnityEngine.Object;

namespace UnityEngine.TextCore
{
    public enum OTL_FeatureTag : uint { }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA = 4169 }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, Left = 4097 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0 }
    public enum AtlasPopulationMode { Dynamic = 1 }

    public struct VertexGradient
    {
        internal Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color topLeft, Color topRight, Color bottomLeft, Color bottomRight)
        {
            this.topLeft = topLeft; this.topRight = topRight; this.bottomLeft = bottomLeft; this.bottomRight = bottomRight;
        }
    }

    public class TMP_FontAsset : Object
    {
        internal Font fonte;
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }

        /// <summary>
        /// Every argument but the font is ignored and no atlas or glyphs are made; TMP builds a
        /// sampled atlas of the given size and mode.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode)
            => font == null ? null : new TMP_FontAsset { fonte = font, name = font.name };
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset _padrao;
        /// <summary>The stand-in's built-in font asset (no glyphs: text is measured by estimate).</summary>
        public static TMP_FontAsset defaultFontAsset => _padrao ? _padrao : (_padrao = new TMP_FontAsset { name = "LiberationSans SDF" });
    }

    public class TMP_Text : Graphic
    {
        string _texto = "";

        public virtual string text
        {
            get => _texto;
            set => _texto = value ?? "";
        }

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public bool richText { get; set; } = true;
        public List<OTL_FeatureTag> fontFeatures { get; set; } = new List<OTL_FeatureTag>();
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }

        /// <summary>Width of the longest line (0.5 em per visible character plus spacing), height of the lines.</summary>
        public Vector2 GetPreferredValues(string text) => Medir(text, 0f);

        /// <summary>As above, with lines wrapped at width when width > 0 and wrapping is on.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height) => Medir(text, width);

        /// <summary>
        /// Only fontSize, characterSpacing, lineSpacing, richText and textWrappingMode shape the
        /// estimate; the font asset, auto-sizing and overflow mode change nothing here, while TMP
        /// lays text out from glyph metrics. At fontSize 36, "Entrar" is 6 × 18 = 108 wide and 43.2
        /// high.
        /// </summary>
        Vector2 Medir(string texto, float largura)
        {
            var visivel = richText ? Tela.SemTags(texto ?? "") : texto ?? "";
            float porChar = fontSize * 0.5f + characterSpacing * fontSize / 100f;
            float maior = 0f;
            int linhas = 0;
            foreach (var linha in visivel.Split('\n'))
            {
                float w = linha.Length * porChar;
                maior = Math.Max(maior, w);
                linhas += largura > 0f && textWrappingMode == TextWrappingModes.Normal && w > largura
                    ? (int)Math.Ceiling(w / largura) : 1;
            }
            if (largura > 0f && textWrappingMode == TextWrappingModes.Normal) maior = Math.Min(maior, largura);
            float alturaLinha = fontSize * 1.2f + lineSpacing * fontSize / 100f;
            return new Vector2(maior, linhas * alturaLinha);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard = 0, Password = 7 }

        string _texto = "";

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public Color caretColor { get; set; }
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; }
        public ContentType contentType { get; set; }
        public char asteriskChar { get; set; } = '*';

        /// <summary>True for the field last typed into or clicked (UnityStandIn.Tela).</summary>
        public bool isFocused => Tela.Focado == this;

        /// <summary>Setting a different text shows it in textComponent.</summary>
        public string text
        {
            get => _texto;
            set
            {
                value = value ?? "";
                // There is no onValueChanged on this field, so setting text notifies nobody; TMP's
                // setter raises onValueChanged.
                if (value == _texto) return;
                _texto = value;
                if (textComponent != null) textComponent.text = Mostrado;
            }
        }

        internal string Mostrado => contentType == ContentType.Password ? new string(asteriskChar, _texto.Length) : _texto;
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        int _valor;
        public RectTransform template { get; set; }
        public TMP_Text captionText { get; set; }
        public TMP_Text itemText { get; set; }
        public List<OptionData> options { get; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; } = new DropdownEvent();

        /// <summary>Setting a different index (clamped to the options) shows it and fires onValueChanged.</summary>
        public int value
        {
            get => _valor;
            set
            {
                value = Math.Max(0, Math.Min(value, options.Count - 1));
                if (value == _valor) return;
                _valor = value;
                RefreshShownValue();
                onValueChanged.Invoke(value);
            }
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = _valor < options.Count ? options[_valor].text : "";
        }
    }

    public static class TMP_TextUtilities
    {
        /// <summary>-1 when the text holds no &lt;link&gt;; 0 (the first link) otherwise, since there is no geometry to hit.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
            => text != null && text.richText && text.text.IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : -1;
    }
}
