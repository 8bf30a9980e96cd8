/*
 * Reveals dialogue text in a TMP_Text one character at a time, using the TMPEffects writer for
 * pacing and its animator for a fade-and-grow entrance. EnsureWriter finds or adds both components
 * on the same object, enables them and gives them default databases when none are set. Play stops
 * any running reveal, wraps the new text in the entrance tags, applies the delays from the
 * inspector fields and restarts the writer. If the object is inactive, Play writes the whole text
 * at once instead. CompleteImmediately skips to the end, and StopAndClear empties the label.
 */
using System.Globalization;
using TMPEffects.Components;
using TMPro;
using UnityEngine;

namespace SelroFen.UI
{
    /// <summary>
    /// Drives the stock TMP Effects character reveal. TMPWriter owns typewriter
    /// pacing and TMPAnimator owns the per-character entrance animation.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(TMP_Text))]
    public sealed class TmpDialogueRevealEffect : MonoBehaviour
    {
        [Header("Timing")]
        [SerializeField, Min(1f)] private float charactersPerSecond = 42f;
        [SerializeField, Min(0f)] private float punctuationPause = 0.12f;
        [SerializeField, Min(0f)] private float lineBreakPause = 0.16f;

        [Header("Character Entrance")]
        [SerializeField] private bool animateCharacters = true;
        [SerializeField, Range(0.03f, 0.25f)] private float fadeDuration = 0.08f;
        [SerializeField, Range(0.03f, 0.25f)] private float growDuration = 0.10f;

        private TMP_Text _text;
        private TMPWriter _writer;
        private TMPAnimator _animator;

        /// <summary>
        /// Stays false until a Play call on an active object has created the writer.
        /// </summary>
        public bool IsRevealing => _writer != null && _writer.IsWriting;

        private void Awake()
        {
            _text = GetComponent<TMP_Text>();
        }

        /// <summary>
        /// Ends a reveal that is still running when the object is disabled, so it does not carry on
        /// from a half-written state.
        /// </summary>
        private void OnDisable()
        {
            if (_writer != null && _writer.IsWriting)
                _writer.StopWriter();
        }

        public void Play(string content)
        {
            if (_text == null) _text = GetComponent<TMP_Text>();
            if (_text == null) return;

            // An inactive or disabled object cannot run the writer, so the full text is shown with
            // every character visible.
            if (!EnsureWriter())
            {
                _text.text = content ?? string.Empty;
                _text.maxVisibleCharacters = int.MaxValue;
                return;
            }

            // The old reveal is stopped before the text is replaced, so it does not continue over
            // the new content.
            if (_writer.IsWriting)
                _writer.StopWriter();

            _text.text = BuildAnimatedText(content ?? string.Empty);
            // Clears any earlier visible-character limit; the writer controls what is revealed.
            _text.maxVisibleCharacters = int.MaxValue;
            ConfigureWriter();
            // Rebuilds the text mesh from the new tagged content before the writer is reset and
            // started on it.
            _text.ForceMeshUpdate(false, false);
            _writer.ResetWriter();
            _writer.StartWriter();
        }

        public void CompleteImmediately()
        {
            if (_writer != null && _writer.IsWriting)
                _writer.SkipWriter(true);
        }

        public void StopAndClear()
        {
            if (_writer != null && _writer.IsWriting)
                _writer.StopWriter();

            if (_text == null) _text = GetComponent<TMP_Text>();
            if (_text == null) return;
            _text.text = string.Empty;
            _text.maxVisibleCharacters = int.MaxValue;
        }

        private bool EnsureWriter()
        {
            if (_text == null) _text = GetComponent<TMP_Text>();
            // Returns false without creating components while this behaviour or its object is
            // inactive.
            if (_text == null || !isActiveAndEnabled || !gameObject.activeInHierarchy) return false;

            if (_writer == null)
                _writer = TryGetComponent(out TMPWriter existingWriter) ? existingWriter : gameObject.AddComponent<TMPWriter>();
            if (_animator == null)
                _animator = TryGetComponent(out TMPAnimator existingAnimator) ? existingAnimator : gameObject.AddComponent<TMPAnimator>();
            if (!_writer.enabled) _writer.enabled = true;
            if (!_animator.enabled) _animator.enabled = true;

            // Loads a default database only when none is assigned. If the resource is missing, the
            // database stays unset.
            if (_writer.Database == null)
            {
                var database = Resources.Load<TMPEffects.Databases.CommandDatabase.TMPCommandDatabase>(
                    "Databases/DefaultCommandDatabase");
                if (database != null) _writer.SetDatabase(database);
            }
            if (_animator.Database == null)
            {
                var database = Resources.Load<TMPEffects.Databases.AnimationDatabase.TMPAnimationDatabase>(
                    "Databases/DefaultAnimationDatabase");
                if (database != null) _animator.SetDatabase(database);
            }

            _animator.AnimateOnStart = true;
            ConfigureWriter();
            return true;
        }

        private string BuildAnimatedText(string content)
        {
            // Plain text is returned unchanged when the entrance is turned off. Empty content is
            // also returned unchanged, since Play never passes null.
            if (!animateCharacters || string.IsNullOrEmpty(content)) return content;

            // The invariant culture keeps a dot as the decimal separator, which the tag parameters
            // need. For example, 0.08 and 0.1 give "<+fade duration=0.08><+grow
            // duration=0.1>Hello</+></+>".
            string fade = fadeDuration.ToString("0.###", CultureInfo.InvariantCulture);
            string grow = growDuration.ToString("0.###", CultureInfo.InvariantCulture);
            return $"<+fade duration={fade}><+grow duration={grow}>{content}</+></+>";
        }

        private void ConfigureWriter()
        {
            if (_writer == null) return;

            // Both auto-start flags are off, so only Play starts a reveal.
            _writer.WriteOnStart = false;
            _writer.WriteOnNewText = false;
            // The writer runs on unscaled time, so text keeps revealing while Time.timeScale is 0.
            _writer.UseScaledTime = false;
            // The base delay is one over the speed. At 42 characters per second this is about
            // 0.0238 s per character, and Max keeps it at 1 s or less.
            _writer.DefaultDelays.SetDelay(1f / Mathf.Max(1f, charactersPerSecond));
            // Whitespace gets no extra pause. Punctuation and line breaks add the inspector
            // pauses, given as DelayType.Percentage values.
            _writer.DefaultDelays.SetWhitespaceDelay(0f, TMPWriter.DelayType.Percentage);
            _writer.DefaultDelays.SetPunctuationDelay(
                punctuationPause, TMPWriter.DelayType.Percentage);
            _writer.DefaultDelays.SetLinebreakDelay(
                lineBreakPause, TMPWriter.DelayType.Percentage);
        }
    }
}
