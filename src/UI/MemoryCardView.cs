/*
 * Draws one memory-game card: id 0 is face down with its back and number, a positive id shows the
 * portrait, and a matched card gets a gold border. Render either redraws at once or runs a flip
 * that swaps the visuals at its midpoint. Update adds a hover grow whenever no flip is running.
 */
using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.UI; using TMPro;
namespace SelroFen.UI
{
    public sealed class MemoryCardView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Button button; public Image portrait, back, border; public TMP_Text number; public RectTransform visual;
        /// <summary>
        /// An _id of -1 means nothing has been drawn yet, so the first Render after enabling never
        /// animates.
        /// </summary>
        int _id = -1; bool _matched, _hover; Coroutine _flip;
        public void Render(int id, Sprite sprite, bool matched, bool interactable, bool animate)
        {
            button.interactable = interactable;
            // Interactability is set on every call, but the visuals change only when the id or
            // match state changes.
            if (id == _id && matched == _matched) return;
            bool reveal = _id >= 0 && animate; _id = id; _matched = matched;
            if (_flip != null) StopCoroutine(_flip);
            if (reveal && isActiveAndEnabled) { _flip = StartCoroutine(Flip(sprite)); return; }
            Apply(sprite); visual.localScale = Vector3.one;
        }
        System.Collections.IEnumerator Flip(Sprite sprite)
        {
            float t = 0f;
            // Squashes the width to 3% over 0.11 s, swaps the face, then widens it back over 0.15
            // s. Unscaled time keeps the flip running when timeScale is 0.
            while (t < 0.11f) { visual.localScale = new Vector3(Mathf.Lerp(1f, 0.03f, t / 0.11f), 1, 1); yield return null; t += Time.unscaledDeltaTime; }
            Apply(sprite);
            t = 0f;
            while (t < 0.15f) { visual.localScale = new Vector3(Mathf.Lerp(0.03f, 1f, t / 0.15f), 1, 1); yield return null; t += Time.unscaledDeltaTime; }
            visual.localScale = Vector3.one; _flip = null;
        }
        void Apply(Sprite sprite)
        {
            portrait.sprite = sprite; portrait.enabled = _id > 0 && sprite != null;
            back.enabled = _id == 0; number.enabled = _id == 0;
            border.color = _matched ? new Color(1f, .78f, .3f) : (_id > 0 ? new Color(.35f, 1f, 1f) : new Color(.15f, .5f, .8f));
        }
        void Update()
        {
            // Eases toward a 1.04 scale while hovered and interactable. This is skipped during a
            // flip so it doesn't fight the squash.
            if (_flip == null) visual.localScale = Vector3.Lerp(visual.localScale, Vector3.one * (_hover && button.interactable ? 1.04f : 1f), Time.unscaledDeltaTime * 14f);
        }
        public void OnPointerEnter(PointerEventData e) { _hover = true; }
        public void OnPointerExit(PointerEventData e) => _hover = false;
        /// <summary>
        /// Resets the card so that once re-enabled it redraws without animation.
        /// </summary>
        void OnDisable() { StopAllCoroutines(); _flip = null; _hover = false; _id = -1; visual.localScale = Vector3.one; }
    }
}
