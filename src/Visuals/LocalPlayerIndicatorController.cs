/*
 * Shows ownership markers under the local player and its Feralis companion. CreateFor attaches at
 * most one controller, only to the local player instance, and spawns two markers as its children.
 * LateUpdate, ordered late through execution order 300, toggles the companion marker with the
 * companion's 3D model and measures each character's visual bounds. The player is measured once,
 * and the companion again whenever its definition changes. It then passes position, size and
 * facing to each marker. Disabling hides both markers and destroying removes them.
 */
using UnityEngine;
namespace SelroFen.Visuals {
    [DisallowMultipleComponent, DefaultExecutionOrder(300)]
    public sealed class LocalPlayerIndicatorController : MonoBehaviour {
        PlayerShardController _owner; TamerAvatarView _tamer; FeralisCompanionView _companion;
        OwnedCharacterIndicatorView _playerMarker; OwnedCharacterIndicatorView _companionMarker; Camera _camera;
        /// <summary>
        /// Sizes used until visual bounds have been measured.
        /// </summary>
        float _playerRadius = .8f, _playerHeight = TamerCatalog.VisualHeight, _companionRadius = 1f, _companionHeight = 1.5f;
        bool _playerMeasured; int _measuredDefinition;
        public static LocalPlayerIndicatorController CreateFor(PlayerShardController player) {
            if (Application.isBatchMode || player == null || player != PlayerShardController.LocalInstance) return null;
            var existing = player.GetComponent<LocalPlayerIndicatorController>(); if (existing != null) return existing;
            var result = player.gameObject.AddComponent<LocalPlayerIndicatorController>();
            result._owner = player; result._tamer = player.GetComponent<TamerAvatarView>(); result._companion = player.GetComponent<FeralisCompanionView>();
            result._playerMarker = OwnedCharacterIndicatorView.Create(player.transform); result._companionMarker = OwnedCharacterIndicatorView.Create(player.transform);
            if (result._playerMarker != null) result._playerMarker.name = "Local Player Indicator";
            // The companion marker starts hidden until LateUpdate sees a companion with a snapshot
            // and a 3D model.
            if (result._companionMarker != null) { result._companionMarker.name = "Local Feralis Indicator"; result._companionMarker.gameObject.SetActive(false); }
            return result;
        }
        void LateUpdate() {
            // Turning itself off also hides both markers through OnDisable.
            if (_owner == null || _owner != PlayerShardController.LocalInstance || Application.isBatchMode) { enabled = false; return; }
            var companionVisible = _companion != null && _companion.HasSnapshot && _companion.Avatar.IsUsing3DModel;
            if (_playerMarker != null && !_playerMarker.gameObject.activeSelf) _playerMarker.gameObject.SetActive(true);
            if (_companionMarker != null && _companionMarker.gameObject.activeSelf != companionVisible) _companionMarker.gameObject.SetActive(companionVisible);
            if (_camera == null) _camera = Camera.main;
            if (!_playerMeasured && _tamer != null && _tamer.TryGetVisualBounds(out var playerBounds)) { Measure(playerBounds, _owner.transform.position, out _playerRadius, out _playerHeight); _playerMeasured = true; }
            // A companion whose definition id equals the last measured one (0 at first) keeps the
            // previous size.
            if (companionVisible && _measuredDefinition != _companion.Avatar.DefinitionId && _companion.TryGetVisualBounds(out var companionBounds)) { Measure(companionBounds, _companion.PresentationTransform.position, out _companionRadius, out _companionHeight); _measuredDefinition = _companion.Avatar.DefinitionId; }
            if (_playerMarker != null) _playerMarker.Present(_owner.transform.position, _playerRadius, _playerHeight, _owner.transform.forward, _camera, Time.time);
            // The 0.7 s time offset puts the companion's float and spin out of phase with the
            // player's.
            if (companionVisible && _companionMarker != null) _companionMarker.Present(_companion.PresentationTransform.position, _companionRadius, _companionHeight, _companion.FacingDirection, _camera, Time.time + .7f);
        }
        /// <summary>
        /// Example: extents x 0.6 and z 0.9 give radius 0.9 + 0.25 = 1.15. Height runs from the
        /// feet to the top of the bounds and is clamped to 0.5..6.
        /// </summary>
        static void Measure(Bounds bounds, Vector3 feet, out float radius, out float height) { radius = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z) + .25f, .8f, 2.4f); height = Mathf.Clamp(bounds.max.y - feet.y, .5f, 6f); }
        void OnDisable() { if (_playerMarker != null) _playerMarker.gameObject.SetActive(false); if (_companionMarker != null) _companionMarker.gameObject.SetActive(false); }
        void OnDestroy() { if (_playerMarker != null) Destroy(_playerMarker.gameObject); if (_companionMarker != null) Destroy(_companionMarker.gameObject); }
    }
}
