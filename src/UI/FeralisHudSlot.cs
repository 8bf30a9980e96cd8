/*
 * Slot component that holds a button, portrait image, lock icon and health slider, and derives
 * their visibility and interactivity from two values: the locked flag and whether a portrait
 * sprite is set. The public setters store new values and call Refresh, which recomputes everything
 * and may hide the whole slot. References come either from Configure, called by the HUD
 * controller, or from a child lookup in Awake for the button and slider.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace SelroFen.UI
{
    /// <summary>
    /// Data contract for a HUD roster slot.
    ///
    /// The component intentionally does not query a database or inventory.
    /// Another controller owns Feralis selection and persistence, then calls
    /// SetFeralis, ClearFeralis, or SetHealth when the displayed data changes.
    ///
    /// Expected hierarchy:
    /// GameplayHud/Monbud/MonbudX
    ///   Button              (Button, Image)
    ///     MonbudIcon        (Image)           Feralis portrait; parent masked
    ///     Icon              (Image)           Lock shown while locked
    ///   HpSlider            (Slider)          Read-only display
    /// </summary>
    [MovedFrom(true, "SelroFen.UI", "Assembly-CSharp", "MonbudHudSlot")]
    public sealed class FeralisHudSlot : MonoBehaviour
    {
        [Header("Slot UI")]
        [SerializeField] private Button slotButton;
        [SerializeField] private Image portraitImage;
        [SerializeField] private GameObject lockIcon;
        [SerializeField] private GameObject hpRoot;
        [SerializeField] private Slider hpSlider;

        [Header("Preview / Initial State")]
        [SerializeField] private bool locked = true;
        [SerializeField, Range(0f, 1f)] private float normalizedHp = 1f;

        public event System.Action Clicked;
        public bool IsLocked => locked;
        /// <summary>
        /// A slot counts as filled only while its portrait image holds a sprite; clearing the
        /// sprite is what empties it.
        /// </summary>
        public bool HasMonbud => portraitImage != null && portraitImage.sprite != null;

        private void Awake()
        {
            ResolveReferences();
            Refresh();
        }

        public void SetLocked(bool isLocked)
        {
            // The object is activated before Refresh, since Refresh may have hidden it earlier and
            // ends by deciding its final visibility.
            gameObject.SetActive(true);
            locked = isLocked;
            Refresh();
        }

        public void SetFeralis(Sprite portrait, bool isLocked, float health = 1f)
        {
            gameObject.SetActive(true);
            locked = isLocked;
            normalizedHp = Mathf.Clamp01(health);

            if (portraitImage != null)
                portraitImage.sprite = portrait;

            Refresh();
        }

        public void ClearFeralis(bool keepLocked = false)
        {
            gameObject.SetActive(true);
            locked = keepLocked;
            if (portraitImage != null) portraitImage.sprite = null;
            Refresh();
        }

        /// <summary>
        /// Updates only the stored value and the slider, without Refresh, so a health change never
        /// alters locking or visibility.
        /// </summary>
        public void SetHealth(float health)
        {
            normalizedHp = Mathf.Clamp01(health);
            // SetValueWithoutNotify keeps the display update from firing the slider's
            // onValueChanged listeners.
            if (hpSlider != null)
                hpSlider.SetValueWithoutNotify(normalizedHp);
        }

        /// <summary>
        /// Portrait, health bar and button all require unlocked and filled; the lock icon follows
        /// the locked flag alone.
        /// </summary>
        private void Refresh()
        {
            bool hasMonbud = HasMonbud;
            if (portraitImage != null)
            {
                portraitImage.gameObject.SetActive(!locked && hasMonbud);
                portraitImage.enabled = hasMonbud;
                portraitImage.color = Color.white;
                portraitImage.preserveAspect = true;
                portraitImage.maskable = true;
            }
            if (lockIcon != null) lockIcon.SetActive(locked);
            if (hpRoot != null) hpRoot.SetActive(!locked && hasMonbud);
            if (slotButton != null) slotButton.interactable = !locked && hasMonbud;
            if (hpSlider != null)
            {
                hpSlider.interactable = false;
                hpSlider.SetValueWithoutNotify(normalizedHp);
            }
            // Hides an unlocked empty slot, e.g. ClearFeralis(false) leaves it hidden while
            // ClearFeralis(true) keeps it visible with the lock shown.
            gameObject.SetActive(locked || hasMonbud);
        }

        /// <summary>
        /// Button and slider must be non-null because both are dereferenced here; the HUD
        /// controller passes only complete sets.
        /// </summary>
        public void Configure(Button button, Image portrait, GameObject lockObject, Slider slider, bool initiallyLocked)
        {
            slotButton = button;
            portraitImage = portrait;
            lockIcon = lockObject;
            hpSlider = slider;
            hpRoot = slider.gameObject;
            locked = initiallyLocked;
            // Drops earlier subscribers so rebinding on a scene load leaves only the new
            // controller's click handler.
            Clicked = null;

            // Removing before adding keeps NotifyClicked registered once when Configure runs more
            // than once on the same button.
            slotButton.onClick.RemoveListener(NotifyClicked);
            slotButton.onClick.AddListener(NotifyClicked);
            Refresh();
        }

        private void NotifyClicked()
        {
            Clicked?.Invoke();
        }

        /// <summary>
        /// Fills only references that are still empty, searching inactive children too; the
        /// portrait and lock icon are not resolved here.
        /// </summary>
        private void ResolveReferences()
        {
            if (slotButton == null) slotButton = GetComponentInChildren<Button>(true);
            if (hpSlider == null) hpSlider = GetComponentInChildren<Slider>(true);
            if (hpRoot == null) hpRoot = hpSlider != null ? hpSlider.gameObject : null;
        }
    }
}
