/*
 * Renders one inventory grid slot from a snapshot entry and its item definition, and forwards
 * hover and left clicks to callbacks supplied by whoever binds it. Bind and BindEmpty overwrite
 * every visible part, so one pooled slot can be rebound to any item or cleared. ItemId doubles as
 * the occupied flag that gates hover and click. The focus highlight belongs to the slot alone and
 * is reset when the slot is rebound to a different item, on pointer exit and on disable.
 */
using SelroFen.Items;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SelroFen.UI {
    public sealed class InventorySlotView : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler {
        public Image gradeFrame;
        public Image icon;
        public TMP_Text count;
        public GameObject focusState;
        public GameObject selectedState;

        public string ItemId { get; private set; }
        private System.Action<string> _onClick;
        private System.Action<string> _onHover;

        public void Bind(InventoryEntrySnapshot entry,
            WorldItemDefinition definition, Sprite frame, bool selected,
            System.Action<string> onClick, System.Action<string> onHover = null) {
            // Focus is cleared only when the slot moves to a different item, so rebinding the same
            // item (for example after a quantity change) keeps the highlight under a resting
            // pointer.
            if (ItemId != entry.ItemId && focusState != null)
                focusState.SetActive(false);
            ItemId = entry.ItemId;
            _onClick = onClick;
            _onHover = onHover;
            if (gradeFrame != null) {
                gradeFrame.sprite = frame;
                // A null frame sprite hides the image instead of drawing an empty rectangle.
                gradeFrame.enabled = frame != null;
            }
            if (icon != null) {
                icon.sprite = definition != null ? definition.icon : null;
                // The icon is hidden when there is no definition or the definition has no icon
                // sprite.
                icon.enabled = icon.sprite != null;
                icon.preserveAspect = true;
            }
            if (count != null) count.text = ItemQuantityFormatter.Compact(entry.Quantity);
            if (selectedState != null) selectedState.SetActive(selected);
            gameObject.name = "Item_" + entry.ItemId;
        }

        public void BindEmpty() {
            ItemId = null;
            // Dropping both callbacks means a cleared slot keeps no references to the previous
            // owner's handlers.
            _onClick = _onHover = null;
            if (gradeFrame != null) gradeFrame.enabled = false;
            if (icon != null) icon.enabled = false;
            if (count != null) count.text = string.Empty;
            if (focusState != null) focusState.SetActive(false);
            if (selectedState != null) selectedState.SetActive(false);
            gameObject.name = "EmptySlot";
        }

        public void OnPointerEnter(PointerEventData eventData) {
            if (string.IsNullOrEmpty(ItemId)) return;
            if (focusState != null) focusState.SetActive(true);
            _onHover?.Invoke(ItemId);
        }

        public void OnPointerExit(PointerEventData eventData) {
            if (focusState != null) focusState.SetActive(false);
        }

        public void OnPointerClick(PointerEventData eventData) {
            if (eventData.button == PointerEventData.InputButton.Left
                && !string.IsNullOrEmpty(ItemId)) _onClick?.Invoke(ItemId);
        }

        /// <summary>
        /// Clearing focus here keeps a highlight that was on when the slot was hidden from
        /// reappearing when it is shown again.
        /// </summary>
        private void OnDisable() {
            if (focusState != null) focusState.SetActive(false);
        }
    }
}
