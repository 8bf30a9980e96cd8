/*
 * Shows a food item offered to a companion. Apply builds whole and bitten copies of the item's
 * prefabs under one child root. LateUpdate then tosses that root in an arc from origin to position
 * over 0.55 s, and lifts it toward the companion's feeding contact height while the companion is
 * eating. Apply can be called every update: the root is rebuilt only when the item id changes, and
 * Clear tears it down when the food is hidden, disabled or destroyed.
 */
using SelroFen.Items;
using UnityEngine;

namespace SelroFen.Visuals
{
    public sealed class CompanionFoodView : MonoBehaviour
    {
        private GameObject _root;
        private GameObject _whole;
        private GameObject _bitten;
        private WorldItemCatalog _catalog;
        private string _itemId;
        private Vector3 _position;
        private Vector3 _origin;
        private float _startedAt;
        private float _foodHeight;
        private float _heldHeight;
        private FeralisCompanionView _companion;
        private const float TossSeconds = .55f;

        public void Apply(bool visible, string itemId, Vector3 position, Vector3 origin, bool bitten)
        {
            // Batch mode builds no visuals.
            if (Application.isBatchMode) return;
            if (!visible) { Clear(); return; }
            // The root is rebuilt only on first show or for a new item id; later calls just move
            // the target and swap whole and bitten.
            if (_root == null || _itemId != itemId)
            {
                Clear();
                if (_catalog == null) _catalog = Resources.Load<WorldItemCatalog>("Items/WorldItemCatalog");
                if (_catalog == null || !_catalog.TryGet(itemId, out var definition) || definition.FoodBehavior == null) return;
                IFeralisFood food = definition.FoodBehavior;
                if (!food.WholePrefab || !food.BittenPrefab) return;
                _root = new GameObject("OfferedFeralisFood");
                _root.transform.SetParent(transform, false);
                _whole = Instantiate(food.WholePrefab, _root.transform);
                _bitten = Instantiate(food.BittenPrefab, _root.transform);
                _foodHeight = 0;
                // Measured before the root is placed: a renderer top 0.3 above the root gives a
                // _foodHeight of 0.3.
                foreach (var renderer in _whole.GetComponentsInChildren<Renderer>()) _foodHeight = Mathf.Max(_foodHeight, renderer.bounds.max.y - _root.transform.position.y);
                _itemId = itemId;
                if (!bitten) SelroFen.Audio.FeralisAudioService.At("World_MeatDrop", position, .65f);
                // Bitten food gets a start time one toss earlier, so t is 1 at once and it appears
                // at rest, with no arc and no drop sound.
                _startedAt = Time.time - (bitten ? TossSeconds : 0);
            }
            _position = position; _origin = origin;
            _whole.SetActive(!bitten); _bitten.SetActive(bitten);
            // Poses the root at once so it is not drawn for a frame at the parent origin.
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (_root == null) return;
            if (_companion == null) _companion = GetComponent<FeralisCompanionView>();
            // Lifts the food so its top meets the contact height: contact 0.8 with food 0.3 gives
            // 0.5, and the result is never below 0.
            var targetHeight = _companion != null && _companion.IsEating ? Mathf.Max(0, _companion.Avatar.FeedingContactHeight - _foodHeight) : 0;
            _heldHeight = Mathf.MoveTowards(_heldHeight, targetHeight, Time.deltaTime * 3);
            var t = Mathf.Clamp01((Time.time - _startedAt) / TossSeconds);
            // At t = 0.5 the arc adds 0.45 plus the constant 0.025 above the midpoint, and the
            // roll peaks at 18 degrees.
            _root.transform.position = Vector3.Lerp(_origin, _position, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * .45f + .025f + _heldHeight);
            _root.transform.rotation = Quaternion.Euler(0, 25, Mathf.Sin(t * Mathf.PI) * 18);
        }

        public void Clear()
        {
            // Deactivated first so it vanishes this frame; play mode uses Destroy and edit mode
            // uses DestroyImmediate.
            if (_root != null) { _root.SetActive(false); if (Application.isPlaying) Destroy(_root); else DestroyImmediate(_root); }
            _root = _whole = _bitten = null;
            _itemId = null;
            // Resetting the held height makes the next food start from the ground.
            _heldHeight = 0;
        }

        private void OnDisable() => Clear();
        private void OnDestroy() => Clear();
    }
}
