// Stand-in for TextMesh Pro: TMP_Text and TextMeshProUGUI, which hold their text and settings and draw nothing.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public interface ITextPreprocessor
    {
        string PreprocessText(string text);
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        // The measuring used for preferred sizes: a character is half the font size wide and a
        // line 1.2 font sizes high (there are no glyphs to measure).
        private const float CharacterWidth = 0.5f;
        private const float LineHeight = 1.2f;

        private static readonly Regex Tags = new Regex("<[^>]*>");

        [SerializeField] private string _text = string.Empty;

        public float fontSize = 36f;
        public float fontSizeMin = 18f;
        public float fontSizeMax = 72f;
        /// <summary>
        /// Auto-sizing is never applied here, so fontSize stays as set. TextMesh Pro fits it
        /// between fontSizeMin and fontSizeMax.
        /// </summary>
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public FontStyles fontStyle = FontStyles.Normal;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
        public bool richText = true;
        public int maxVisibleCharacters = 99999;
        /// <summary>
        /// The preprocessor is held but never called in this stub. TextMesh Pro runs text through
        /// it before parsing.
        /// </summary>
        public ITextPreprocessor textPreprocessor;

        public virtual string text
        {
            get { return _text; }
            set { _text = value ?? string.Empty; }
        }

        public void SetText(string sourceText)
        {
            text = sourceText;
        }

        public void SetText(string sourceText, float arg0)
        {
            text = Format(sourceText, new[] { arg0 });
        }

        public void SetText(string sourceText, float arg0, float arg1)
        {
            text = Format(sourceText, new[] { arg0, arg1 });
        }

        // Nothing is drawn, so there is no mesh to update.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        public Vector2 GetPreferredValues(string text)
        {
            return Measure(text, float.PositiveInfinity);
        }

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            return Measure(text, width);
        }

        // Width of the longest line and height of all lines, wrapping at the given width when
        // wrapping is on.
        private Vector2 Measure(string source, float width)
        {
            string plain = source ?? string.Empty;
            if (richText) plain = Tags.Replace(plain, string.Empty);
            float characterWidth = fontSize * CharacterWidth;
            bool wrap = textWrappingMode != TextWrappingModes.NoWrap && !float.IsInfinity(width) && width > 0f;
            int perLine = wrap ? Mathf.Max(1, Mathf.FloorToInt(width / Mathf.Max(0.0001f, characterWidth))) : int.MaxValue;
            int lines = 0;
            int longest = 0;
            foreach (string line in plain.Split('\n'))
            {
                int length = line.Length;
                int count = wrap ? Mathf.Max(1, (length + perLine - 1) / perLine) : 1;
                lines += count;
                longest = Mathf.Max(longest, wrap ? Mathf.Min(length, perLine) : length);
            }
            return new Vector2(longest * characterWidth, lines * fontSize * LineHeight);
        }

        // TMP's numeric format: {index} or {index:decimals}, e.g. "{0:2}" gives two decimals.
        private static string Format(string source, float[] args)
        {
            if (source == null) return string.Empty;
            var builder = new StringBuilder(source.Length + 8);
            int i = 0;
            while (i < source.Length)
            {
                char c = source[i];
                int close = c == '{' ? source.IndexOf('}', i) : -1;
                if (close > i)
                {
                    string inside = source.Substring(i + 1, close - i - 1);
                    string[] parts = inside.Split(':');
                    if (int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)
                        && index >= 0 && index < args.Length)
                    {
                        float value = args[index];
                        if (parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int decimals))
                            builder.Append(value.ToString("F" + Mathf.Clamp(decimals, 0, 9), CultureInfo.InvariantCulture));
                        else
                            builder.Append(value.ToString(CultureInfo.InvariantCulture));
                        i = close + 1;
                        continue;
                    }
                }
                builder.Append(c);
                i++;
            }
            return builder.ToString();
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
