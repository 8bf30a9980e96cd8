/*
 * Animates a treasure chest: the lid eases between open and closed, a closed chest sways slowly,
 * and on enable the model scales in with a burst of particles. Open, Close and SetOpen only set a
 * target and restart the transition timer; AdvancePresentation, called from Update or directly
 * with a time step, moves the lid, the appearance, the sway and the particle effects forward. The
 * rest pose of the visual root is captured once, before the first move, and restored on disable or
 * on an immediate state change. When the game is not playing, particles are stepped by hand so the
 * effects show while editing.
 */
using SelroFen.Audio;
using UnityEngine;

namespace SelroFen.Visuals
{
    [DisallowMultipleComponent]
    public sealed class TreasureChestView : MonoBehaviour
    {
        [SerializeField] private Transform visualRoot;
        [SerializeField] private Transform lidPivot;
        [SerializeField] private Vector3 closedLocalEuler;
        [SerializeField] private Vector3 openLocalEuler;
        [SerializeField] private bool startsOpen;
        [SerializeField, Min(0.01f)] private float transitionSeconds = 0.65f;
        [Header("Closed Idle")]
        [SerializeField] private bool idleEnabled = true;
        [SerializeField, Range(0f, 5f)] private float swayDegrees = 1.2f;
        [SerializeField, Range(0.1f, 2f)] private float swayCyclesPerSecond = 0.45f;
        [SerializeField, Min(0f)] private float groundClearanceRadius = 0.46f;

        [Header("Loot Effects (Client Only)")]
        [SerializeField] private ParticleSystem idleSparkles;
        [SerializeField] private ParticleSystem openingBurst;
        [SerializeField, Range(0f, 1f)] private float burstOpenAmount = 0.2f;
        [Header("Appearance (Client Only)")]
        [SerializeField] private Transform appearanceModel;
        [SerializeField] private ParticleSystem appearanceBurst;
        public const float AppearanceDuration = 1f;

        private bool _appearing;
        private float _appearanceElapsed;
        private Vector3 _appearanceRestScale;
        private Vector3 _appearanceRestPosition;

        /// <summary>
        /// Current lid position, from 0 for closed to 1 for open; _transitionFrom holds where the
        /// running transition started.
        /// </summary>
        private float _openAmount;
        private float _transitionFrom;
        private float _elapsed;
        /// <summary>
        /// Blend from 0 to 1 that scales the closed idle sway, so the sway fades in and out instead
        /// of snapping.
        /// </summary>
        private float _idleWeight;
        private bool _targetOpen;
        private Vector3 _restPosition;
        private Quaternion _restRotation;
        private bool _initialized;
        private bool _idleEffectsRunning;
        /// <summary>
        /// Set by an animated open and cleared once the lid passes burstOpenAmount, so each open
        /// plays the opening burst at most once.
        /// </summary>
        private bool _burstPending;

        public bool IsOpen => _targetOpen;
        public float OpenAmount => _openAmount;
        public bool IsAppearing => _appearing;

        /// <summary>
        /// Snaps the chest shut with no sound, then runs the appearance over AppearanceDuration.
        /// SetOpen runs before the burst is played because its StopEffects call clears
        /// appearanceBurst.
        /// </summary>
        public void PlayAppearance()
        {
            if (Application.isBatchMode || _appearing || appearanceModel == null
                || appearanceBurst == null)
            {
                return;
            }
            SetOpen(false, true);
            _appearanceRestScale = appearanceModel.localScale;
            _appearanceRestPosition = appearanceModel.localPosition;
            _appearanceElapsed = 0f;
            _appearing = true;
            ApplyAppearancePose(0f);
            appearanceBurst.Play(true);
            FeralisAudioService.At("World_ChestSpawnWhoosh", transform.position, 0.55f);
        }

        /// <summary>
        /// Expansion starts at progress 0.08 and is complete at 0.80. Example: progress 0.44 gives
        /// (0.44 - 0.08) / 0.72 = 0.5, smoothstep keeps 0.5, so the scale is 0.5075 of rest and the
        /// model sits 0.06 above its rest position.
        /// </summary>
        private void ApplyAppearancePose(float progress)
        {
            if (appearanceModel == null)
            {
                return;
            }
            float expand = Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp01((progress - 0.08f) / 0.72f));
            appearanceModel.localScale = _appearanceRestScale * Mathf.Lerp(0.015f, 1.0f, expand);
            appearanceModel.localPosition =
                _appearanceRestPosition + Vector3.up * (0.12f * (1f - expand));
        }

        /// <summary>
        /// Restores the rest scale and position only while an appearance is running, since the
        /// stored rest values are only captured when one starts.
        /// </summary>
        private void CancelAppearance()
        {
            if (_appearing && appearanceModel != null)
            {
                appearanceModel.localScale = _appearanceRestScale;
                appearanceModel.localPosition = _appearanceRestPosition;
            }
            _appearing = false;
            if (appearanceBurst != null)
            {
                appearanceBurst.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        /// <summary>
        /// A chest that starts open skips the appearance.
        /// </summary>
        private void OnEnable()
        {
            if (Application.isBatchMode) return;
            ResetPresentation();
            if (Application.isPlaying && !startsOpen) PlayAppearance();
        }

        private void Update()
        {
            if (Application.isBatchMode) return;
            AdvancePresentation(Time.deltaTime, Time.time);
        }

        private void OnDisable()
        {
            StopEffects();
            RestoreIdlePose();
        }

        public void Open() => SetOpen(true, false);

        public void Close() => SetOpen(false, false);

        /// <summary>
        /// An immediate call is not skipped when the state is unchanged, so it can always force the
        /// pose; an animated call with the same target returns without replaying sound or effects.
        /// </summary>
        public void SetOpen(bool open, bool immediate = false)
        {
            if (Application.isBatchMode && Application.isPlaying) return;
            EnsureInitialized();
            if (!immediate && open == _targetOpen) return;
            StopEffects();
            _burstPending = open && !immediate;
            _targetOpen = open;
            if (!immediate)
            {
                FeralisAudioService.At(open ? "World_ChestLidOpen" : "World_ChestLidClose",
                    transform.position, 1f);
            }
            // Starting from the current amount lets a reversal partway through continue smoothly
            // instead of jumping to the end.
            _transitionFrom = _openAmount;
            _elapsed = 0f;
            if (immediate)
            {
                _openAmount = open ? 1f : 0f;
                _transitionFrom = _openAmount;
                _idleWeight = 0f;
                RestoreIdlePose();
                ApplyLidPose();
            }
        }

        public void ResetPresentation()
        {
            EnsureInitialized();
            SetOpen(startsOpen, true);
        }

        public void AdvancePresentation(float deltaTime, float time)
        {
            if (Application.isBatchMode && Application.isPlaying) return;
            EnsureInitialized();
            // Negative time steps are treated as zero, so the lid never moves backward in time.
            _elapsed += Mathf.Max(0f, deltaTime);
            float progress = Mathf.Clamp01(_elapsed / Mathf.Max(0.01f, transitionSeconds));
            // Smoothstep easing: progress 0.25 gives 0.156, 0.5 gives 0.5, and 1 gives 1.
            float eased = progress * progress * (3f - 2f * progress);
            _openAmount = Mathf.Lerp(_transitionFrom, _targetOpen ? 1f : 0f, eased);
            ApplyLidPose();
            AdvanceEffects(Mathf.Max(0f, deltaTime));
            if (_appearing)
            {
                _appearanceElapsed += Mathf.Max(0f, deltaTime);
                ApplyAppearancePose(_appearanceElapsed / AppearanceDuration);
                // The small tolerance ends the appearance even when float sums fall just short of
                // the duration.
                if (_appearanceElapsed >= AppearanceDuration - 0.00001f)
                {
                    CancelAppearance();
                }
            }

            // Sway targets full weight only on a fully closed chest with no appearance running;
            // the weight moves 6 per second, so it fades in or out in about 0.17 seconds.
            float targetIdle = idleEnabled && !_appearing && !_targetOpen
                && _openAmount <= 0.001f ? 1f : 0f;
            _idleWeight = Mathf.MoveTowards(
                _idleWeight, targetIdle, Mathf.Max(0f, deltaTime) * 6f);
            if (visualRoot == null) return;
            float angle = Mathf.Sin(time * Mathf.PI * 2f * swayCyclesPerSecond)
                * swayDegrees * _idleWeight;
            visualRoot.localRotation = _restRotation * Quaternion.Euler(0f, 0f, angle);
            // Lifts the chest as it tilts so a corner does not sink into the ground. Example: a
            // 1.2 degree tilt has sine 0.0209, times 0.46 gives a lift of about 0.0096.
            visualRoot.localPosition = _restPosition + Vector3.up
                * (Mathf.Abs(Mathf.Sin(angle * Mathf.Deg2Rad)) * groundClearanceRadius);
        }

        /// <summary>
        /// The rest pose is read once; later moves of the visual root are never stored, so sway
        /// does not build on itself.
        /// </summary>
        private void EnsureInitialized()
        {
            if (_initialized) return;
            _initialized = true;
            if (visualRoot != null)
            {
                _restPosition = visualRoot.localPosition;
                _restRotation = visualRoot.localRotation;
            }
        }

        /// <summary>
        /// Also cancels a running appearance, so any call through SetOpen ends it.
        /// </summary>
        public void StopEffects()
        {
            CancelAppearance();
            _burstPending = false;
            _idleEffectsRunning = false;
            if (idleSparkles != null) idleSparkles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (openingBurst != null) openingBurst.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private void AdvanceEffects(float deltaTime)
        {
            if (Application.isBatchMode) return;
            // Idle sparkles use the same closed condition as the sway, minus the idleEnabled
            // setting, and are only started or stopped when that condition changes.
            bool shouldIdle = !_appearing && !_targetOpen && _openAmount <= 0.001f;
            if (shouldIdle != _idleEffectsRunning)
            {
                _idleEffectsRunning = shouldIdle;
                if (idleSparkles != null)
                {
                    if (shouldIdle) idleSparkles.Play(true);
                    else idleSparkles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
            // Example: with burstOpenAmount 0.2 the burst and sparkle sound fire once the lid is a
            // fifth of the way open.
            if (_burstPending && _targetOpen && _openAmount >= burstOpenAmount)
            {
                _burstPending = false;
                FeralisAudioService.At("World_MagicSparkle", transform.position, 0.5f);
                if (openingBurst != null) openingBurst.Play(true);
            }
            // Outside play mode the particle systems do not advance by themselves, so each one is
            // stepped by the same time step as the lid.
            if (!Application.isPlaying && deltaTime > 0f)
            {
                if (_appearing && appearanceBurst != null)
                {
                    appearanceBurst.Simulate(
                        deltaTime, true, restart: false, fixedTimeStep: false);
                }
                if (idleSparkles != null && _idleEffectsRunning)
                {
                    idleSparkles.Simulate(
                        deltaTime, true, restart: false, fixedTimeStep: false);
                }
                if (openingBurst != null && openingBurst.IsAlive(true))
                {
                    openingBurst.Simulate(
                        deltaTime, true, restart: false, fixedTimeStep: false);
                    FinishPreviewParticles(openingBurst.transform);
                }
            }
        }

        /// <summary>
        /// Walks the burst hierarchy and stops emission on non-looping systems whose run has ended
        /// with no particles left, so IsAlive can turn false and stepping ends.
        /// </summary>
        private static void FinishPreviewParticles(Transform node)
        {
            ParticleSystem particle = node.GetComponent<ParticleSystem>();
            if (particle != null && !particle.main.loop
                && particle.particleCount == 0
                && particle.time >= particle.main.duration)
            {
                particle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
            for (int i = 0; i < node.childCount; i++) FinishPreviewParticles(node.GetChild(i));
        }

        /// <summary>
        /// Slerp between the two Euler poses keeps the lid on the shortest rotation path at any
        /// open amount.
        /// </summary>
        private void ApplyLidPose()
        {
            if (lidPivot != null)
                lidPivot.localRotation = Quaternion.Slerp(
                    Quaternion.Euler(closedLocalEuler),
                    Quaternion.Euler(openLocalEuler),
                    _openAmount);
        }

        /// <summary>
        /// Does nothing before initialization, since the rest values would still be their defaults.
        /// </summary>
        private void RestoreIdlePose()
        {
            if (!_initialized || visualRoot == null) return;
            visualRoot.localPosition = _restPosition;
            visualRoot.localRotation = _restRotation;
        }
    }
}
