/*
 * Folds display text to plain ASCII and applies that folding to TextMeshPro labels at render time.
 * UiDisplayText.Normalize does the conversion, and LocalizationService also runs every returned
 * string through it. UiTextPresentation installs itself as a label's text preprocessor, after any
 * preprocessor already there, so the stored text keeps its original characters while the rendered
 * text is folded.
 */
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.Localization
{
    public static class UiDisplayText
    {
        /// <summary>
        /// Null, empty and all-ASCII strings come back as the same instance, with no allocation.
        /// Otherwise each character is converted in turn. Example: "¿Canción — 3×?" becomes
        /// "Cancion - 3x?".
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var firstNonAscii = 0;
            while (firstNonAscii < value.Length && value[firstNonAscii] < 128)
            {
                firstNonAscii++;
            }

            if (firstNonAscii == value.Length)
            {
                return value;
            }

            var result = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                var character = value[i];
                // A '<' followed by a letter or '/' starts a rich-text tag, which is copied up to
                // the next '>' unchanged. A '<' with no closing '>', or one before a digit or a
                // space as in "a < 3", is handled as an ordinary character.
                if (character == '<' && i + 1 < value.Length && (char.IsLetter(value[i + 1]) || value[i + 1] == '/'))
                {
                    var closing = value.IndexOf('>', i + 1);
                    if (closing >= 0)
                    {
                        result.Append(value, i, closing - i + 1);
                        i = closing;
                        continue;
                    }
                }

                if (character < 128)
                {
                    result.Append(character);
                    continue;
                }

                // A valid surrogate pair becomes a single '?' and the index skips its low half; a
                // lone surrogate also becomes '?'.
                if (char.IsHighSurrogate(character) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                {
                    result.Append('?');
                    i++;
                    continue;
                }

                if (char.IsSurrogate(character))
                {
                    result.Append('?');
                    continue;
                }

                switch (character)
                {
                    case '¡':
                    case '¿':
                    case '\u200B': // zero-width space
                    case '\uFEFF':
                        continue;
                    case '\u00A0': // no-break space
                    case '\u202F':
                        result.Append(' ');
                        continue;
                    case '–':
                    case '—':
                    case '−':
                        result.Append('-');
                        continue;
                    case '·':
                    case '•':
                        result.Append('-');
                        continue;
                    case '…':
                        result.Append("...");
                        continue;
                    case '‘':
                    case '’':
                        result.Append('\'');
                        continue;
                    case '“':
                    case '”':
                        result.Append('"');
                        continue;
                    case '×':
                        result.Append('x');
                        continue;
                    case '›':
                    case '▶':
                        result.Append('>');
                        continue;
                    case '‹':
                    case '◀':
                        result.Append('<');
                        continue;
                    case '→':
                        result.Append("->");
                        continue;
                    case '←':
                        result.Append("<-");
                        continue;
                    case '★':
                    case '☆':
                        result.Append('*');
                        continue;
                    case '✓':
                        result.Append("OK");
                        continue;
                }

                // Decomposition splits an accented letter into its base plus combining marks, e.g.
                // 'ñ' into 'n' and a tilde, and the marks are dropped. Characters with no ASCII
                // base, such as 'ß' or '€', become '?'.
                var decomposed = character.ToString().Normalize(NormalizationForm.FormD);
                foreach (var component in decomposed)
                {
                    var category = CharUnicodeInfo.GetUnicodeCategory(component);
                    if (category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.SpacingCombiningMark)
                    {
                        continue;
                    }

                    result.Append(component < 128 ? component : '?');
                }
            }

            return result.ToString();
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(TMP_Text))]
    public sealed class UiTextPresentation : MonoBehaviour, ITextPreprocessor
    {
        private TMP_Text _label;
        private ITextPreprocessor _previous;
        private string _source;
        private string _display;

        /// <summary>
        /// True only for the text component an input field edits, so typed text is shown as
        /// entered; the field's placeholder still gets folded.
        /// </summary>
        public static bool IsEditableText(TMP_Text label)
        {
            var input = label.GetComponentInParent<TMP_InputField>(true);
            return input != null && input.textComponent == label;
        }

        private void OnEnable()
        {
            if (Application.isBatchMode)
            {
                return;
            }

            _label = GetComponent<TMP_Text>();
            if (IsEditableText(_label))
            {
                return;
            }

            // Any existing preprocessor is kept and run first, and the cache is cleared;
            // SetAllDirty makes TextMeshPro render the current text again through this
            // preprocessor.
            _previous = _label.textPreprocessor;
            _source = _display = null;
            _label.textPreprocessor = this;
            _label.SetAllDirty();
        }

        private void OnDisable()
        {
            // Restores the previous preprocessor only while this one is still installed, so a
            // preprocessor set later is not overwritten.
            if (_label != null && ReferenceEquals(_label.textPreprocessor, this))
            {
                _label.textPreprocessor = _previous;
                _label.SetAllDirty();
            }

            _previous = null;
        }

        /// <summary>
        /// Single-entry cache: while the incoming text equals the last source string, the stored
        /// folded result is returned without normalizing again.
        /// </summary>
        public string PreprocessText(string text)
        {
            var source = _previous != null ? _previous.PreprocessText(text) : text;
            if (source == _source)
            {
                return _display;
            }

            _source = source;
            return _display = UiDisplayText.Normalize(source);
        }
    }
}
