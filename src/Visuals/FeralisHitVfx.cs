/*
 * Shows a short hit burst at a creature avatar, but only when the avatar is active, reports visual
 * bounds, sits within 90 units of the main camera and has an enabled renderer that Unity reports
 * as visible. Play loads the prefab from Resources once per session and keeps every instance under
 * one shared root. It reuses an inactive instance before creating a new one, up to the cap.
 * Present places and restarts a burst, and Update counts it down and deactivates it, which hands
 * it back to the pool. Unloading any scene destroys the root and empties the pool.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SelroFen.Visuals
{
    /// <summary>
    /// A pooled burst for receiving a hit. The bundled particle prefab is only
    /// instantiated when a hit presentation finds one of its avatar's renderers
    /// visible on camera. Bursts are borrowed from a bounded pool and their
    /// particle layers are reset on reuse.
    /// </summary>
    public sealed class FeralisHitVfx : MonoBehaviour
    {
        public const string ResourcePath = "Feralis/HitBloodEffect";
        public const int MaximumBursts = 24;
        /// <summary>
        /// Entries can turn into destroyed Unity objects once the root is destroyed, so Play prunes
        /// them as it scans.
        /// </summary>
        private static readonly List<FeralisHitVfx> Pool = new List<FeralisHitVfx>();
        private static GameObject _root;
        private static GameObject _prefab;
        /// <summary>
        /// Set after the first load attempt, even a failed one, so a missing prefab is not looked
        /// up again on every hit.
        /// </summary>
        private static bool _loaded;

        [SerializeField, Range(0.3f, 1.5F)] private float lifetime = 0.85f;
        [SerializeField] private ParticleSystem[] layers;
        private float _remaining;

        /// <summary>
        /// Static fields keep their values across play sessions when the domain is not reloaded, so
        /// this clears the root, the pool and the cached prefab at the start of each session.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetSession()
        {
            // Play subscribes again when it next creates a root.
            SceneManager.sceneUnloaded -= ClearPool;
            ClearPool(default);
            _prefab = null;
            _loaded = false;
        }

        private static void ClearPool(Scene scene)
        {
            if (_root != null) Destroy(_root);
            Pool.Clear();
            _root = null;
        }

        /// <summary>Draws a burst only when a model renderer is visible and the main camera is within 90 units.</summary>
        public static void Play(FeralisAvatarView avatar)
        {
            if (!Application.isPlaying || Application.isBatchMode || avatar == null ||
                !avatar.isActiveAndEnabled || !avatar.TryGetVisualBounds(out var bounds)) return;
            var camera = Camera.main;
            // Squared distances are compared, so the limit is 8100, which is 90 squared.
            if (camera == null || (camera.transform.position - bounds.center).sqrMagnitude > 90f * 90f) return;
            var visible = false;
            foreach (var renderer in avatar.ModelRenderers)
                if (renderer != null && renderer.enabled && renderer.isVisible) { visible = true; break; }
            if (!visible) return;

            if (!_loaded) { _prefab = Resources.Load<GameObject>(ResourcePath); _loaded = true; }
            if (_prefab == null) return;

            // A null root means first use or a root destroyed on scene unload, so any stale pool
            // entries are dropped with it.
            if (_root == null)
            {
                Pool.Clear();
                _root = new GameObject("Feralis hit effects (pooled)");
                // Removing before adding keeps exactly one subscription, however often the root is
                // recreated.
                SceneManager.sceneUnloaded -= ClearPool;
                SceneManager.sceneUnloaded += ClearPool;
            }

            FeralisHitVfx effect = null;
            // Scanning backwards lets RemoveAt run without skipping the entry that shifts into the
            // freed slot.
            for (var i = Pool.Count - 1; i >= 0; i--)
                if (Pool[i] == null) Pool.RemoveAt(i);
                else if (!Pool[i].gameObject.activeSelf) { effect = Pool[i]; break; }
            if (effect == null)
            {
                // When all 24 bursts are active, this hit shows nothing.
                if (Pool.Count >= MaximumBursts) return;
                effect = Instantiate(_prefab, _root.transform).GetComponent<FeralisHitVfx>();
                Pool.Add(effect);
            }
            effect.Present(bounds, camera.transform.position);
        }

        public void Present(Bounds bounds, Vector3 cameraPosition)
        {
            Clear();
            var towardCamera = (cameraPosition - bounds.center).normalized;
            // Scaling the unit direction by the extents on each axis moves the burst onto the
            // camera-facing side of the box. For example, extents (1,2,1) and direction (0,0,1)
            // give center + (0,0,0.95).
            transform.position = bounds.center + Vector3.Scale(towardCamera, bounds.extents) * 0.95f;
            transform.rotation = Quaternion.LookRotation(towardCamera.sqrMagnitude > .01f ? towardCamera : Vector3.forward);
            // A height of 2 gives a scale of 1.1. A height of 0.5 gives 0.275, which is clamped up
            // to 0.45, and a height of 4 gives 2.2, clamped down to 1.8.
            transform.localScale = Vector3.one * Mathf.Clamp(bounds.size.y * .55f, .45f, 1.8f);
            gameObject.SetActive(true);
            _remaining = lifetime;
            if (layers != null) foreach (var layer in layers) if (layer != null) layer.Play(true);
        }

        private void Update()
        {
            // Unscaled time still ends the burst on schedule while the time scale is zero or
            // slowed.
            _remaining -= Time.unscaledDeltaTime;
            if (_remaining <= 0f) { Clear(); gameObject.SetActive(false); }
        }

        /// <summary>
        /// Disabling the root or the burst also clears its particles, so a reused burst never
        /// starts with leftovers.
        /// </summary>
        private void OnDisable() { Clear(); }

        public void Clear()
        {
            if (layers == null) return;
            foreach (var layer in layers) if (layer != null) layer.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}
