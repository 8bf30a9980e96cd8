/*
 * Plays client-side appearance and death presentations for an enemy. It spawns an optional
 * particle prefab and runs a coroutine that fades and scales the FeralisAvatarView on the same
 * object. Each Play call first cancels any running transition and effect, so phases never overlap.
 * The Alive phase resets the avatar, and a death presentation leaves the avatar faded until that
 * reset. Batch-mode runs skip all of this.
 */
using SelroFen.Visuals;
using UnityEngine;
using UnityEngine.Serialization;

namespace SelroFen.Enemies
{
    /// <summary>
    /// Client-only appearance and death entertainment.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EnemyLifecycleVisual : MonoBehaviour
    {
        [Header("Editable Client-Only VFX")]
        [SerializeField] private GameObject appearanceEffectPrefab;
        [SerializeField] private GameObject deathEffectPrefab;
        [SerializeField] private Transform effectAnchor;
        [SerializeField] private Vector3 effectWorldOffset = new Vector3(0f, 0.75f, 0f);

        [Header("Feralis Reveal")]
        [FormerlySerializedAs("animateMonbudSprite")]
        [SerializeField] private bool animateMonbudModel = true;
        [SerializeField, Range(0.05f, 1f)] private float appearanceStartScale = 0.55f;
        [SerializeField, Range(1f, 2f)] private float deathEndScale = 1.2f;

        private Coroutine _transitionRoutine;
        private GameObject _activeEffect;
        private FeralisAvatarView _avatar;

        public void Play(EnemyLifecyclePhase phase, float durationSeconds)
        {
            // Never create optional transient client objects in server/headless batch runs.
            if (Application.isBatchMode) return;
            // Clearing the previous coroutine and effect first stops a late appearance from
            // overwriting a death fade.
            StopTransition();
            ResolveAvatar();
            switch (phase)
            {
                case EnemyLifecyclePhase.Appearing:
                    SpawnEffect(appearanceEffectPrefab, durationSeconds, false);
                    _transitionRoutine = StartCoroutine(AnimateAppearance(durationSeconds));
                    break;
                case EnemyLifecyclePhase.Alive:
                    // Alive spawns no effect and only returns the avatar to its normal
                    // presentation.
                    RestoreAvatar();
                    break;
                case EnemyLifecyclePhase.Dying:
                    SpawnEffect(deathEffectPrefab, durationSeconds, true);
                    _transitionRoutine = StartCoroutine(AnimateDeath(durationSeconds));
                    break;
            }
        }

        private System.Collections.IEnumerator AnimateAppearance(float durationSeconds)
        {
            // The 0.1 second floor keeps a zero or negative duration from ending before the first
            // frame. Time.deltaTime is scaled time, so the animation pauses when timeScale is
            // zero.
            var duration = Mathf.Max(.1f, durationSeconds);
            var elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                var t = Mathf.Clamp01(elapsed / duration);
                // Smoothstep easing: t 0.25 gives 0.156, and t 0.5 gives 0.5 alpha with scale
                // 0.775 at the default start scale of 0.55.
                var eased = t * t * (3f - 2f * t);
                ApplyAvatar(eased, Mathf.Lerp(appearanceStartScale, 1f, eased));
                yield return null;
            }
            RestoreAvatar();
            _transitionRoutine = null;
        }

        private System.Collections.IEnumerator AnimateDeath(float durationSeconds)
        {
            var duration = Mathf.Max(.1f, durationSeconds);
            var elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                var t = Mathf.Clamp01(elapsed / duration);
                // Alpha falls slowly at first and then faster: at t 0.5, alpha is 0.75 and scale
                // is 1.1 with the default end scale of 1.2.
                var alpha = 1f - t * t;
                ApplyAvatar(alpha, Mathf.Lerp(1f, deathEndScale, t));
                yield return null;
            }
            // The avatar is left fully faded and enlarged; only an Alive phase or a new appearance
            // brings it back.
            ApplyAvatar(0f, deathEndScale);
            _transitionRoutine = null;
        }

        private void ResolveAvatar()
        {
            // The lookup is cached after the first successful find.
            _avatar ??= GetComponent<FeralisAvatarView>();
        }

        private void ApplyAvatar(float alpha, float scaleMultiplier)
        {
            // Nothing animates when model animation is turned off or no avatar is present.
            if (!animateMonbudModel || _avatar == null) return;
            _avatar.SetLifecyclePresentation(alpha, scaleMultiplier);
        }

        private void RestoreAvatar()
        {
            ResolveAvatar();
            _avatar?.RestoreLifecyclePresentation();
        }

        private void SpawnEffect(GameObject prefab, float durationSeconds, bool disintegrating)
        {
            if (_activeEffect != null) Destroy(_activeEffect);
            if (prefab == null) return;

            var anchor = effectAnchor != null ? effectAnchor : transform;
            // The effect is parented to the anchor so it follows the enemy, but it starts at the
            // anchor's world position plus a world-space offset with no rotation.
            _activeEffect = Instantiate(prefab, anchor.position + effectWorldOffset,
                Quaternion.identity, anchor);
            _activeEffect.name = prefab.name + " (Client)";
            // Passing true includes particle systems on inactive children and plays their child
            // systems as well.
            foreach (var particleSystem in _activeEffect.GetComponentsInChildren<ParticleSystem>(true))
                particleSystem.Play(true);
            // The effect is removed 0.1 seconds after the transition ends, using the same 0.1
            // second floor as the coroutines.
            Destroy(_activeEffect, Mathf.Max(.1f, durationSeconds) + .1f);
        }

        private void StopTransition()
        {
            if (_transitionRoutine != null) StopCoroutine(_transitionRoutine);
            _transitionRoutine = null;
            if (_activeEffect != null) Destroy(_activeEffect);
            _activeEffect = null;
        }

        /// <summary>
        /// Disabling the component drops the running transition and any live effect.
        /// </summary>
        private void OnDisable() => StopTransition();
    }
}
