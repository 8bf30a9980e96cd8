// Stand-in for TMP Effects: TMPWriter (a timed typewriter over the label's text), TMPAnimator and their databases, drawing nothing.
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace TMPEffects.Databases.CommandDatabase
{
    public class TMPCommandDatabase : ScriptableObject { }
}

namespace TMPEffects.Databases.AnimationDatabase
{
    public class TMPAnimationDatabase : ScriptableObject { }
}

namespace TMPEffects.Components
{
    using TMPEffects.Databases.AnimationDatabase;
    using TMPEffects.Databases.CommandDatabase;

    // Writes the label's characters one after another: each takes the base delay, plus the extra
    // delay of whitespace, punctuation and line breaks; IsWriting holds until the last one.
    public class TMPWriter : MonoBehaviour
    {
        public enum DelayType
        {
            Raw = 0,
            Percentage = 1
        }

        public class Delays
        {
            private float _delay = 0.075f;
            private float _whitespace;
            private DelayType _whitespaceType = DelayType.Raw;
            private float _punctuation;
            private DelayType _punctuationType = DelayType.Raw;
            private float _linebreak;
            private DelayType _linebreakType = DelayType.Raw;

            public void SetDelay(float delay) { _delay = Mathf.Max(0f, delay); }
            public void SetWhitespaceDelay(float delay, DelayType type) { _whitespace = delay; _whitespaceType = type; }
            public void SetPunctuationDelay(float delay, DelayType type) { _punctuation = delay; _punctuationType = type; }
            public void SetLinebreakDelay(float delay, DelayType type) { _linebreak = delay; _linebreakType = type; }

            // A percentage extra is that share of the base delay; a raw extra is in seconds.
            internal float For(char c)
            {
                if (c == '\n') return _delay + Extra(_linebreak, _linebreakType);
                if (char.IsWhiteSpace(c)) return _delay + Extra(_whitespace, _whitespaceType);
                if (char.IsPunctuation(c)) return _delay + Extra(_punctuation, _punctuationType);
                return _delay;
            }

            private float Extra(float value, DelayType type)
            {
                return Mathf.Max(0f, type == DelayType.Percentage ? value * _delay : value);
            }
        }

        private static readonly Regex Tags = new Regex("<[^>]*>");

        private readonly Delays _delays = new Delays();
        private TMPCommandDatabase _database;
        [System.NonSerialized] private string _written = string.Empty;
        [System.NonSerialized] private int _next;
        [System.NonSerialized] private float _wait;
        [System.NonSerialized] private bool _writing;

        public bool WriteOnStart = true;
        public bool WriteOnNewText = true;
        public bool UseScaledTime = true;

        public Delays DefaultDelays { get { return _delays; } }
        public TMPCommandDatabase Database { get { return _database; } }
        public bool IsWriting { get { return _writing; } }

        public void SetDatabase(TMPCommandDatabase database) { _database = database; }

        // Back to the first character of the label's current text.
        public void ResetWriter()
        {
            TMP_Text label = GetComponent<TMP_Text>();
            _written = label != null ? Tags.Replace(label.text ?? string.Empty, string.Empty) : string.Empty;
            _next = 0;
            _wait = 0f;
            _writing = false;
        }

        public void StartWriter()
        {
            if (_next >= _written.Length) return;
            _writing = true;
        }

        public void StopWriter()
        {
            _writing = false;
        }

        // Shows the rest at once.
        public void SkipWriter(bool skipShowAnimation = true)
        {
            _next = _written.Length;
            _writing = false;
        }

        private void Update()
        {
            if (!_writing) return;
            _wait -= UseScaledTime ? Time.deltaTime : Time.unscaledDeltaTime;
            while (_writing && _wait <= 0f)
            {
                if (_next >= _written.Length) { _writing = false; break; }
                _wait += _delays.For(_written[_next]);
                _next++;
            }
        }
    }

    public class TMPAnimator : MonoBehaviour
    {
        private TMPAnimationDatabase _database;

        public bool AnimateOnStart = true;

        public TMPAnimationDatabase Database { get { return _database; } }

        public void SetDatabase(TMPAnimationDatabase database) { _database = database; }
    }
}
