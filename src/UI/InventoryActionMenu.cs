/*
 * Builds a small popup in code over the inventory panel for one item stack, with a name, details,
 * a quantity field and Use, Discard and Close buttons. Show needs Build to have run first. Show
 * records the item and the current inventory revision. Submit sends a use or discard request to
 * the local PlayerShardController and marks the menu pending. It stays pending until Receive
 * answers for that revision or Update gives up after 8 seconds. A change to a new inventory
 * revision closes the menu unless a request is pending.
 */
using System.Globalization;
using SelroFen.Items;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.UI
{
    public sealed class InventoryActionMenu : MonoBehaviour
    {
        GameObject _root; TMP_Text _name, _detail, _message, _discardLabel;
        TMP_InputField _quantity; Button _use, _discard;
        /// <summary>
        /// _revision is the InventoryState.Revision read at Show. It goes out with each request and
        /// must match in Receive, so replies meant for an older view are ignored.
        /// </summary>
        string _itemId; long _revision, _available; bool _confirm, _pending, _pendingUse;
        float _pendingAt; WorldItemDefinition _definition;

        public void Build(InventoryPanelController owner, TMP_FontAsset font)
        {
            _root = new GameObject("ItemActions", typeof(RectTransform), typeof(Image));
            _root.transform.SetParent(owner.panel.transform, false);
            var rootRect = (RectTransform)_root.transform;
            rootRect.pivot = rootRect.anchorMin = rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            rootRect.sizeDelta = new Vector2(320f, 274f);
            var image = _root.GetComponent<Image>();
            var frame = owner.panel.GetComponent<Image>();
            // Copies the owning panel's frame sprite and colour so the popup matches it. If the
            // panel has no Image, the popup gets no sprite and a dark tint.
            image.sprite = frame != null ? frame.sprite : null;
            image.type = Image.Type.Sliced;
            image.color = frame != null ? frame.color : new Color(.08f, .09f, .1f, .98f);

            var surface = new GameObject("Surface", typeof(RectTransform), typeof(Image));
            surface.transform.SetParent(_root.transform, false);
            Place((RectTransform)surface.transform, 16, 16, 288, 242);
            surface.GetComponent<Image>().color = new Color(.025f, .055f, .085f, 1);
            surface.GetComponent<Image>().raycastTarget = false;

            _name = Text("Name", font, 20, 20, 248, 36, 20);
            _detail = Text("Detail", font, 20, 60, 278, 52, 16f);
            _detail.enableAutoSizing = true; _detail.fontSizeMin = 11f; _detail.fontSizeMax = 16f;
            _message = Text("Message", font, 20, 203, 278, 48, 14);
            _quantity = Input(font);
            _use = Button("Use", "Usar", font, 20, 158, 90, () => Submit(true));
            _discard = Button("Discard", "Descartar", font, 118, 158, 180, Discard);
            _discardLabel = _discard.GetComponentInChildren<TMP_Text>();
            Button("Close", "X", font, 274, 20, 28, Close);
            // Build ends with the menu closed, so it stays hidden until Show.
            Close();
        }

        public void Show(string itemId, WorldItemDefinition definition, long available)
        {
            _itemId = itemId; _definition = definition; _available = available;
            // Clearing _pending here also drops any late reply to the previous item's request,
            // since Receive requires it.
            _revision = InventoryState.Revision; _confirm = _pending = false;
            _root.SetActive(true); _root.transform.SetAsLastSibling();
            _name.text = definition != null ? definition.LocalizedDisplayName : Localization.LocalizationService.Get("item.unknown");
            // The rarity key comes from the enum name in lower case; a rarity named Rare looks up
            // "rarity.rare". Quest items show a fixed label instead.
            _detail.text = Localization.LocalizationService.Get("inventory.quantity", ItemQuantityFormatter.Exact(available)) + "\n" +
                (definition != null
                    ? definition.category == ItemCategory.Quest
                        ? Localization.LocalizationService.Get("inventory.quest_item")
                        : Localization.LocalizationService.Get($"rarity.{definition.rarity.ToString().ToLowerInvariant()}")
                    : string.Empty);
            // A non-empty use summary replaces the whole detail text, so the rarity or quest line
            // is not shown.
            if (definition != null && !string.IsNullOrEmpty(definition.UseSummary))
                _detail.text = Localization.LocalizationService.Select("Cantidad: ", "Quantity: ") +
                    ItemQuantityFormatter.Exact(available) + "\n" + definition.UseSummary;
            _message.text = definition != null ? definition.LocalizedDescription : string.Empty;
            _quantity.SetTextWithoutNotify("1");
            SetButtons();
        }

        public void Close() { if (_root != null) _root.SetActive(false); _pending = _confirm = false; }

        public void OnInventoryChanged()
        {
            if (_root == null || !_root.activeSelf || _pending) return;
            // Changes at the same revision keep the menu open. A new revision closes it because
            // _available and _revision no longer match the stack.
            if (_revision != InventoryState.Revision) Close();
        }

        public void Receive(long revision, bool success, string message)
        {
            // Replies are matched on pending state and revision, so duplicates, or replies that
            // arrive after Close or a new Show, do nothing.
            if (!_pending || revision != _revision) return; _pending = false;
            if (success)
            {
                // The sound follows the pending action: using food plays a feed cue, other uses
                // play a consume cue, and discards play a drop cue.
                Audio.FeralisAudioService.Play(
                    _pendingUse
                        ? _definition != null && _definition.FoodBehavior != null
                            ? "Game_FeedOffer"
                            : "Game_ItemConsume"
                        : "Game_ItemDrop");
                Close();
            }
            else { Audio.FeralisAudioService.Play("UI_Error"); _message.text = message; _confirm = false; SetButtons(); }
        }

        void Update()
        {
            if (_root == null || !_root.activeSelf) return;
            // Shrinks the menu to fit a small parent; it never scales above its built size.
            var parent = (RectTransform)_root.transform.parent;
            // Scale is the smallest of 1, the width ratio and the height ratio after a 16-unit
            // margin. A 240×300 parent gives min(1, 224/320 = 0.7, 284/274 ≈ 1.04) = 0.7. Max(1,
            // …) keeps the scale above zero for a zero-size parent.
            float fit = Mathf.Min(1f, Mathf.Max(1f, parent.rect.width - 16f) / 320f,
                Mathf.Max(1f, parent.rect.height - 16f) / 274f);
            _root.transform.localScale = new Vector3(fit, fit, 1f);
            // A request with no reply after 8 unscaled seconds is treated as failed with a retry
            // message, which unlocks the buttons again.
            if (_pending && Time.unscaledTime - _pendingAt > 8f)
                Receive(_revision, false, Localization.LocalizationService.Get("inventory.retry"));
        }

        void Discard()
        {
            if (_pending) return;
            // The first click checks the quantity and turns the label into a confirm prompt. Only
            // a second click while still confirming submits. Editing the quantity clears the
            // confirmation, through the listener added in Input.
            if (!_confirm)
            {
                if (!TryQuantity(out long quantity)) return;
                _confirm = true; _message.text = Localization.LocalizationService.Get("inventory.confirm_discard", ItemQuantityFormatter.Exact(quantity));
                _discardLabel.text = Localization.LocalizationService.Get("inventory.discard_confirm"); return;
            }
            Submit(false);
        }

        bool TryQuantity(out long quantity)
        {
            // NumberStyles.None accepts digits only, so signs, spaces and separators fail. With 5
            // available, "0", "6" and "-1" are rejected and "5" passes.
            if (!long.TryParse(_quantity.text, NumberStyles.None, CultureInfo.InvariantCulture, out quantity) ||
                quantity <= 0 || quantity > _available)
            { _message.text = Localization.LocalizationService.Get("inventory.invalid_quantity"); return false; }
            return true;
        }

        void Submit(bool use)
        {
            if (_pending || PlayerShardController.LocalInstance == null) return;
            // Using a travel map opens the full-screen world atlas instead of sending an
            // inventory action; it is ignored while gameplay input is blocked.
            if (use && _definition?.itemType is WorldTravelItemType)
            {
                if (Inputs.GameInputContext.BlocksGameplay) return;
                Close();
                MinimapController.Instance?.SetFullMapVisible(true);
                WorldAtlasView.Instance?.Open();
                return;
            }
            // Use always sends a quantity of 1; only discard reads the field.
            long quantity = 1;
            if (!use && !TryQuantity(out quantity)) return;
            // SetButtons disables both actions before the request goes out, so a second click
            // cannot send a duplicate while it is pending.
            _pending = true; _pendingUse = use; _pendingAt = Time.unscaledTime; SetButtons();
            PlayerShardController.LocalInstance.RequestInventoryAction(_itemId, quantity, _revision, use);
        }

        void SetButtons()
        {
            _use.GetComponentInChildren<TMP_Text>().text = _definition != null && _definition.FoodBehavior != null
                ? Localization.LocalizationService.Select("Alimentar", "Feed")
                : Localization.LocalizationService.Select("Usar", "Use");
            // Both actions follow the definition's flags, and an item with a null definition gets
            // neither.
            _use.interactable = !_pending && _definition != null && _definition.HasUsableEffect;
            _discard.interactable = !_pending && _definition != null && _definition.CanDiscard;
            _quantity.interactable = _discard.interactable;
            _discardLabel.text = Localization.LocalizationService.Get(_confirm ? "inventory.discard_confirm" : "inventory.discard");
        }

        TMP_Text Text(string name, TMP_FontAsset font, float x, float y, float width, float height, float size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(_root.transform, false); Place((RectTransform)go.transform, x, y, width, height);
            // The quantity field's text gets no UiTextPresentation component, unlike the other
            // labels built here.
            var text = go.GetComponent<TextMeshProUGUI>(); if (name != "QuantityValue") go.AddComponent<Localization.UiTextPresentation>(); text.font = font; text.fontSize = size;
            text.color = Color.white; text.raycastTarget = false; text.richText = false;
            text.enableAutoSizing = true; text.fontSizeMin = 12f; text.fontSizeMax = size; text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }

        Button Button(string name, string label, TMP_FontAsset font, float x, float y, float width, System.Action click)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(_root.transform, false); Place((RectTransform)go.transform, x, y, width, 32);
            go.GetComponent<Image>().color = new Color(.18f, .22f, .25f, 1);
            var text = Text(name + "Label", font, 0, 0, width, 32, 16);
            text.transform.SetParent(go.transform, false); Place((RectTransform)text.transform, 0, 0, width, 32);
            text.text = label; text.alignment = TextAlignmentOptions.Center;
            var button = go.GetComponent<Button>(); button.onClick.AddListener(() => click());
            return button;
        }

        TMP_InputField Input(TMP_FontAsset font)
        {
            var go = new GameObject("Quantity", typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
            go.transform.SetParent(_root.transform, false); Place((RectTransform)go.transform, 20, 118, 278, 30);
            go.GetComponent<Image>().color = new Color(.08f, .1f, .12f, 1);
            var value = Text("QuantityValue", font, 8, 0, 262, 30, 16);
            value.transform.SetParent(go.transform, false); Place((RectTransform)value.transform, 8, 0, 262, 30);
            var input = go.GetComponent<TMP_InputField>(); input.textViewport = (RectTransform)go.transform; input.textComponent = value;
            // 19 characters fits every non-negative long, since 9,223,372,036,854,775,807 has 19
            // digits. Larger 19-digit values still fail TryParse.
            input.contentType = TMP_InputField.ContentType.IntegerNumber; input.characterLimit = 19;
            input.onValueChanged.AddListener(_ => { _confirm = false; if (_discardLabel != null) _discardLabel.text = Localization.LocalizationService.Get("inventory.discard"); });
            return input;
        }

        static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            // Anchor and pivot sit at the top-left and y counts downward. So Place(r, 20, 118, …)
            // puts the top-left corner 20 right of and 118 below the parent's top-left.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1); rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(width, height);
        }
    }
}
