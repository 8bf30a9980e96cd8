/*
 * Shows login status and field validation for LoginController. Initialize must run first: it
 * captures the input fields and their original ColorBlocks, then clears the state. Show stores a
 * localization key and works out which fields are blank. Refresh then maps that state onto the
 * error banner, hint texts, field tints and submit label. Edited relaxes the state once the user
 * types. When the banner appears, a short coroutine fades and scales it in.
 */
using System.Collections;
using SelroFen.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.Auth
{
    public sealed class LoginFeedback : MonoBehaviour
    {
        [SerializeField] private GameObject errorBanner;
        [SerializeField] private TMP_Text errorMessage;
        [SerializeField] private TMP_Text usernameError;
        [SerializeField] private TMP_Text passwordError;
        [SerializeField] private TMP_Text submitLabel;
        [SerializeField] private GameObject idleHeading;
        [SerializeField] private CanvasGroup tooltipCanvas;
        [SerializeField] private Color invalidColor = new Color(1f, 0.4f, 0.42f, 1f);

        private TMP_InputField _username;
        private TMP_InputField _password;
        /// <summary>
        /// The current status key; an empty string means idle, with no message shown.
        /// </summary>
        private string _key = string.Empty;
        /// <summary>
        /// The untinted colors captured in Initialize. SetField starts from these, so the invalid
        /// tint goes away once a field is valid.
        /// </summary>
        private ColorBlock _usernameColors;
        private ColorBlock _passwordColors;
        private bool _usernameMissing;
        private bool _passwordMissing;
        private Coroutine _reveal;

        public void Initialize(TMP_InputField username, TMP_InputField password)
        {
            _username = username;
            _password = password;
            if (username != null) _usernameColors = username.colors;
            if (password != null) _passwordColors = password.colors;
            Show(string.Empty);
        }

        public void Show(string key)
        {
            _key = key;
            // The missing flags are set only for login.missing_credentials, from the field text at
            // that moment. Any other key clears both flags.
            _usernameMissing = key == "login.missing_credentials" && string.IsNullOrWhiteSpace(_username?.text);
            _passwordMissing = key == "login.missing_credentials" && string.IsNullOrWhiteSpace(_password?.text);
            Refresh();
        }

        public void Edited(bool username)
        {
            // Typing while a request runs leaves the "connecting" label in place.
            if (_key == "login.connecting") return;
            // Under missing credentials, each flag clears only when its own field gets non-blank
            // text. Under any other key, the first edit returns to idle.
            if (_key == "login.missing_credentials")
            {
                if (username && !string.IsNullOrWhiteSpace(_username?.text)) _usernameMissing = false;
                if (!username && !string.IsNullOrWhiteSpace(_password?.text)) _passwordMissing = false;
            }
            else _key = string.Empty;
            Refresh();
        }

        public void Refresh()
        {
            var credentialError = _key == "login.invalid_credentials";
            // Only these keys open the banner. Keys such as login.missing_credentials,
            // login.connecting and login.authenticated keep the idle heading.
            var systemError = credentialError ||
                              _key == "login.auth_unavailable" || _key == "login.already_connected" ||
                              _key == "login.failed" || _key == "login.game_unavailable" ||
                              _key == "login.rate_limited";
            SetLocalizedLabel(errorMessage, systemError ? _key : string.Empty);
            SetTooltipVisible(systemError);
            if (idleHeading != null) idleHeading.SetActive(!systemError);
            SetHint(usernameError, _usernameMissing, "login.username_required");
            SetHint(passwordError, _passwordMissing, "login.password_required");
            // Invalid credentials tint both fields, while a missing value tints only its own
            // field.
            SetField(_username, _usernameColors, credentialError || _usernameMissing);
            SetField(_password, _passwordColors, credentialError || _passwordMissing);
            SetLocalizedLabel(submitLabel, _key == "login.connecting" ? "login.connecting" : "login.submit");
        }

        private void SetTooltipVisible(bool visible)
        {
            // Returns early when the banner is already in the requested state, so repeated Refresh
            // calls do not restart the animation.
            if (errorBanner == null || errorBanner.activeSelf == visible) return;
            StopReveal();
            errorBanner.SetActive(visible);
            // Unity cannot start a coroutine on an inactive or disabled behaviour, so in that case
            // the banner just appears at full alpha.
            if (visible && tooltipCanvas != null && isActiveAndEnabled) _reveal = StartCoroutine(RevealTooltip());
        }

        private IEnumerator RevealTooltip()
        {
            const float duration = 0.18f;
            var elapsed = 0f;
            while (elapsed < duration)
            {
                var t = Mathf.Clamp01(elapsed / duration);
                // This is a cubic ease-out. At t = 0.5, eased is 0.875 and the scale is about
                // 0.995.
                var eased = 1f - Mathf.Pow(1f - t, 3f);
                tooltipCanvas.alpha = eased;
                errorBanner.transform.localScale = Vector3.one * Mathf.Lerp(0.96f, 1f, eased);
                // Uses unscaled time so the animation still runs when Time.timeScale is 0.
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }
            // The loop can end with eased just below 1, so this snaps the banner to its final
            // alpha and scale.
            ResetTooltip();
            _reveal = null;
        }

        /// <summary>
        /// If the object is disabled mid-animation, the banner is restored to full alpha and scale
        /// instead of being left half faded.
        /// </summary>
        private void OnDisable() => StopReveal();

        private void StopReveal()
        {
            if (_reveal != null) StopCoroutine(_reveal);
            _reveal = null;
            ResetTooltip();
        }

        private void ResetTooltip()
        {
            if (tooltipCanvas != null) tooltipCanvas.alpha = 1f;
            if (errorBanner != null) errorBanner.transform.localScale = Vector3.one;
        }

        private static void SetHint(TMP_Text text, bool visible, string key)
        {
            if (text == null) return;
            SetLocalizedLabel(text, visible ? key : string.Empty);
            text.gameObject.SetActive(visible);
        }

        private static void SetLocalizedLabel(TMP_Text text, string key)
        {
            if (text == null) return;
            // Keeps any LocalizedText on the same object in step with the key, then sets the text
            // directly. An empty key gives empty text without a lookup.
            text.GetComponent<LocalizedText>()?.SetKey(key);
            text.text = string.IsNullOrEmpty(key) ? string.Empty : LocalizationService.Get(key);
        }

        private void SetField(TMP_InputField input, ColorBlock original, bool invalid)
        {
            if (input == null) return;
            // ColorBlock is a struct, so this is a copy and the stored original stays untinted.
            var colors = original;
            if (invalid)
            {
                colors.normalColor = invalidColor;
                colors.highlightedColor = invalidColor;
                colors.selectedColor = invalidColor;
                colors.pressedColor = invalidColor;
            }
            input.colors = colors;
        }
    }
}
