/*
 * Drives a creature's client-side 3D model. Configure either builds the model from the
 * definition's prefab or adopts a child model. It also finds the Animator, a joint named Head and
 * the renderers. Every later request first asks FeralisVisualStateMachine whether the new state
 * may replace the current one. An accepted request becomes a pending state hash, speed and
 * normalized time. ApplyPendingPlayback pushes these to the Animator, or holds them while visual
 * updates are suspended. LateUpdate expires timed actions, turns the model toward its facing and
 * tilts the head toward an attack point, and Update restores the head so that tilt never compounds
 * across frames.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SelroFen.Optimization;

namespace SelroFen.Visuals
{
    /// <summary>
    /// The execution order of 100 makes this component's Update and LateUpdate run after components
    /// at the default order.
    /// </summary>
    [DisallowMultipleComponent, DefaultExecutionOrder(100)]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, "SelroFen.Visuals", "Assembly-CSharp", "MonbudModel3DAnimator")]
    public sealed class FeralisModel3DAnimator : MonoBehaviour, IClientVisualUpdateTarget
    {
        // Return window used for activities played without an explicit duration.
        private const float DefaultActivityDurationSeconds = 2f;

        private GameObject _modelInstance;
        private Animator _animator;
        /// <summary>
        /// The controller the two caches were built for. RefreshAnimationCache rebuilds them
        /// whenever the Animator's controller differs from this one.
        /// </summary>
        private RuntimeAnimatorController _cachedController;
        private FeralisDefinition _definition;
        /// <summary>
        /// _pendingPlayback, _playbackHash and _sampledProgress form one queued Animator request.
        /// ApplyPendingPlayback consumes it.
        /// </summary>
        private bool _pendingPlayback;
        private int _playbackHash;
        private float _sampledProgress;
        private bool _visualUpdatesSuspended;
        private float _requestedAnimationDuration;
        /// <summary>
        /// Keys are clip names from the controller, plus attack state names registered by
        /// PlayAttack. Lookups ignore case, while state hash keys are exact.
        /// </summary>
        private readonly Dictionary<string, float> _clipLengths = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _stateHashes = new(StringComparer.Ordinal);
        private Renderer[] _renderers = Array.Empty<Renderer>();
        private FeralisVisualStateMachine _states = new();
        private float _playbackSpeed = 1f;
        /// <summary>
        /// _targetFacing is the goal that LateUpdate slerps toward. It means nothing until
        /// SetFacing sets _hasFacing.
        /// </summary>
        private Quaternion _targetFacing;
        private bool _hasFacing;
        private const float FacingSharpness = 12f;
        private FeralisVoice _voice;
        private SelroFen.Audio.FeralisMotionAudio _motionAudio;
        private Transform _attackTarget;
        private Transform _head;
        private Vector3 _attackPoint;
        private float _targetHeight;
        private float _attackStarted;
        private float _attackDuration;
        private float _headAimLimit;
        private bool _hasAttackAim;
        private bool _headAdjusted;
        /// <summary>
        /// Stored just before the head tilt is applied. RestoreHeadAim writes it back only while
        /// _headAdjusted is set.
        /// </summary>
        private Quaternion _headBeforeAim;
        /// <summary>
        /// Passed to the attack profile's Select and incremented on every attack. Configure resets
        /// it to zero.
        /// </summary>
        private int _attackSequence;
        private FeralisVisualState _state => _states.State;
        public void BindVoice(FeralisVoice voice) => _voice = voice;
        public void BindMotionAudio(SelroFen.Audio.FeralisMotionAudio audio) => _motionAudio = audio;
        private void Update() => RestoreHeadAim();

        private void RestoreHeadAim()
        {
            if (_headAdjusted && _head != null) _head.localRotation = _headBeforeAim;
            _headAdjusted = false;
        }

        private void LateUpdate()
        {
            // Tick returns true when a timed attack, hit or activity expires, so the locomotion
            // animation is played again.
            if (_states.Tick(Time.time)) PlayAnimation(ToAnimationType(_state));
            // Aim data lives only as long as the Attack state, so a later attack never inherits a
            // stale target.
            if (_state != FeralisVisualState.Attack) { _hasAttackAim = false; _attackTarget = null; }
            if (_hasAttackAim && !_visualUpdatesSuspended)
            {
                // A live target is tracked each frame at 70% of its height, so a height of 2 aims
                // 1.4 units above its position.
                if (_attackTarget != null) _attackPoint = _attackTarget.position + Vector3.up * (_targetHeight * .7f);
                SetFacing(_attackPoint - transform.position);
            }
            if (!_hasFacing || _modelInstance == null || _visualUpdatesSuspended) return;
            // The blend factor 1 - exp(-12 * dt) does not depend on frame rate. At 60 fps it
            // closes about 18% of the remaining angle each frame.
            _modelInstance.transform.rotation = Quaternion.Slerp(
                _modelInstance.transform.rotation, _targetFacing, 1f - Mathf.Exp(-FacingSharpness * Time.deltaTime));
            // During an attack the head pitches toward the impact point, peaking mid-swing.
            if (_hasAttackAim && _head != null && _headAimLimit > 0f)
            {
                var aim = _attackPoint - _head.position;
                var horizontal = Vector3.ProjectOnPlane(aim, Vector3.up);
                // A target almost straight above or below has no stable horizontal direction, so
                // the tilt is skipped.
                if (horizontal.sqrMagnitude > .01f)
                {
                    var vertical = Mathf.Atan2(aim.y, horizontal.magnitude) * Mathf.Rad2Deg;
                    // Pulse is 0 at the swing's start, 1 halfway and 0 at the end. For a 0.5 s
                    // attack, 0.25 s in gives sin(pi/2) = 1.
                    var pulse = Mathf.Sin(Mathf.PI * Mathf.Clamp01((Time.time - _attackStarted) / _attackDuration));
                    _headBeforeAim = _head.localRotation;
                    // The axis is horizontal and perpendicular to the aim. The negated, clamped
                    // elevation raises the head for a target above, and pulse scales the tilt.
                    _head.rotation = Quaternion.AngleAxis(
                        -Mathf.Clamp(vertical, -_headAimLimit, _headAimLimit) * pulse,
                        Vector3.Cross(Vector3.up, horizontal.normalized)) * _head.rotation;
                    _headAdjusted = true;
                }
            }
        }
        public FeralisVisualState State => _state;
        public bool IsConfigured => _modelInstance != null;
        public float FeedingContactHeight => _definition == null ? 0 : _definition.FeedingContactOffset.y;
        public IReadOnlyList<Renderer> Renderers => _renderers;
        /// <summary>
        /// The component is registered only while enabled, and OnDisable removes it.
        /// </summary>
        private void OnEnable() => ClientVisualUpdateRegistry.Register(this);
        private void OnDisable()
        {
            // Restoring here avoids leaving the head tilted, because Update no longer runs once
            // the component is disabled.
            RestoreHeadAim();
            _voice?.Silence();
            ClientVisualUpdateRegistry.Unregister(this);
        }
        public bool Configure(FeralisDefinition definition) => Configure(definition, null);
        public bool Configure(FeralisDefinition definition, GameObject authoredModel)
        {
            RestoreHeadAim();
            // Aim, head and attack sequence are cleared before any early return, so a failed
            // configure leaves no stale targets.
            _head = _attackTarget = null; _hasAttackAim = false; _attackSequence = 0;
            _voice?.Silence();
            _definition = definition; _hasFacing = false; _states.Reset(FeralisVisualState.Idle); _pendingPlayback = false;
            // Reuse the authored model only when it is already a child of this holder;
            // it is never reparented.
            if (_modelInstance != null && _modelInstance != authoredModel) { _modelInstance.SetActive(false); Destroy(_modelInstance); }
            _modelInstance = null; _animator = null; _cachedController = null;
            _clipLengths.Clear(); _stateHashes.Clear();
            _renderers = Array.Empty<Renderer>();
            // The holder is left empty, with every cache cleared and false returned, when there is
            // no prefab or in batch mode.
            if (definition.worldModelPrefab == null || Application.isBatchMode) return false;
            if (authoredModel != null && authoredModel.transform.parent == transform)
            {
                _modelInstance = authoredModel;
            }
            else
            {
                // Only a fresh instance gets the definition's local offset, rotation and scale. An
                // adopted model keeps its own.
                _modelInstance = Instantiate(definition.worldModelPrefab, transform);
                _modelInstance.name = definition.worldModelPrefab.name + " (Client Model)";
                var visual = _modelInstance.transform;
                visual.localPosition = definition.modelLocalPosition;
                visual.localRotation = Quaternion.Euler(definition.modelLocalEulerAngles);
                visual.localScale = definition.modelLocalScale;
            }
            _animator = _modelInstance.GetComponentInChildren<Animator>(true);
            if (_animator != null)
            {
                _animator.applyRootMotion = false;
                // Root motion is off so the holder alone places the model. The culling mode skips
                // writing bone transforms while the model is not visible.
                _animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                // Takes the first transform named exactly "Head", inactive ones included. Without
                // it, head aiming is skipped.
                foreach (var joint in _animator.GetComponentsInChildren<Transform>(true))
                    if (joint.name == "Head") { _head = joint; break; }
            }
            _renderers = _modelInstance.GetComponentsInChildren<Renderer>(true);
            // Restart forces the Idle animation to play, even though the state machine was already
            // reset to Idle.
            SetState(FeralisVisualState.Idle, true);
            return true;
        }
        public void SetState(FeralisVisualState state, bool restart = false)
        {
            if (!restart && _state == state) return;
            _states.Reset(state);
            PlayAnimation(ToAnimationType(state));
        }
        public void SetLocomotion(FeralisVisualState state)
        {
            // Only plays when the locomotion change actually becomes the displayed state, not
            // while an action holds it.
            if (_states.SetLocomotion(state)) PlayAnimation(ToAnimationType(_state));
        }

        public void PlayAttack(float durationSeconds) => PlayAttack(durationSeconds, null, Vector3.zero, 0f);
        /// <summary>Attack playback retimed to the requested duration, with optional head aiming toward the target.</summary>
        public void PlayAttack(float durationSeconds, Transform target, Vector3 impactPoint, float targetHeight)
        {
            // A rejected attack leaves the aim fields and the sequence counter untouched.
            if (!_states.TryEnter(FeralisVisualState.Attack)) return;
            var duration = Mathf.Max(0.05f, durationSeconds);
            _attackTarget = target; _attackPoint = impactPoint; _targetHeight = targetHeight;
            // The one-argument overload passes a height of 0, which disables aiming.
            _hasAttackAim = targetHeight > 0f; _attackStarted = Time.time; _attackDuration = duration;
            // For example, combatBodyHeight 1.5 at world scale 2 gives 3, so a target 1.5 tall
            // passes a ratio of 0.5 to Select.
            var bodyHeight = Mathf.Max(0.2f,
                (_definition == null ? 1f : _definition.combatBodyHeight) * transform.lossyScale.y);
            var motion = _definition?.attackProfile?.Select(
                targetHeight > 0 ? targetHeight / bodyHeight : 1f, _attackSequence++);
            _headAimLimit = motion == null ? 0f : motion.headAimDegrees;
            // ResolvePlaybackSpeed consumes this for the next attack or hit playback only.
            _requestedAnimationDuration = duration;
            if (motion != null && motion.clip != null && !string.IsNullOrWhiteSpace(motion.stateName) &&
                ResolveStateHash(motion.stateName) != 0)
            {
                // Registering the clip length under the state name lets the clip be retimed to the
                // duration. A 1.2 s clip asked to last 0.6 s plays at speed 2.
                _clipLengths[motion.stateName] = motion.clip.length;
                PlayAnimationState(motion.stateName, duration, FeralisAnimationType.Attack);
            }
            else PlayAnimation(FeralisAnimationType.Attack);
            _voice?.Attack();
            _motionAudio?.Attack(duration, motion == null ? null : motion.stateName);
            ScheduleReturn(duration);
        }
        public void PlayHit()
        {
            // Hit audio plays even when a higher-priority state rejects the hit animation.
            _motionAudio?.Hit();
            if (!_states.TryEnter(FeralisVisualState.Hit)) return;
            var duration = _definition == null ? .35f : Mathf.Max(.05f, _definition.hitAnimationDurationSeconds);
            _requestedAnimationDuration = duration;
            PlayAnimation(FeralisAnimationType.Hit);
            _voice?.Hurt();
            ScheduleReturn(duration);
        }
        public void PlayDeath()
        {
            // The defeat voice sounds only on first entry, while the death animation is restarted
            // every time.
            if (_state != FeralisVisualState.Death) _voice?.Defeat();
            SetState(FeralisVisualState.Death, true);
        }
        public bool SupportsActivity(FeralisActivityType activity)
        {
            return _definition?.modelAnimationStates?.SupportsActivity(activity) == true;
        }
        /// <summary>Plays an authored non-meal emote. Returns false without a model or clip.</summary>
        public bool PlayActivity(FeralisActivityType activity, float durationSeconds = 0, bool loop = false)
        {
            if (_animator == null || _definition?.modelAnimationStates == null) return false;
            var stateName = _definition.modelAnimationStates.GetActivityStateName(activity);
            if (string.IsNullOrWhiteSpace(stateName)) return false;
            var trimmedState = stateName.Trim();
            if (ResolveStateHash(trimmedState) == 0) return false;
            if (!_states.TryEnter(FeralisVisualState.Activity)) return false;
            // Passing no animation type makes the activity play at the baseline speed instead of
            // being retimed. The return value is the requested duration, or 2 s when none is
            // given.
            var length = PlayAnimationState(stateName, durationSeconds);
            if (activity == FeralisActivityType.Call) _voice?.Call();
            _motionAudio?.Activity(activity);
            // A looping activity never expires on its own. It lasts until CancelActivity or a
            // higher-priority state.
            if (!loop) ScheduleReturn(durationSeconds > 0 ? durationSeconds : length);
            return true;
        }

        public void CancelActivity()
        {
            if (_states.EndActivity()) PlayAnimation(ToAnimationType(_state));
        }
        public void EndEating()
        {
            // An unrelated activity must not be stopped by stale meal cleanup.
            if (_states.EndActivity(true)) PlayAnimation(ToAnimationType(_state));
        }

        /// <summary>
        /// Maps a server-canonical, replicated 0..1 meal timer to the same clip as a
        /// repeating timeline. Sampling while the Animator is paused makes every
        /// client show identical pixels without consulting wall-clock time.
        /// </summary>
        public bool SetEatingProgress(float normalizedProgress, Vector3 direction)
        {
            if (_animator == null || _definition?.modelAnimationStates == null ||
                float.IsNaN(normalizedProgress) || float.IsInfinity(normalizedProgress)) return false;
            var stateName = _definition.modelAnimationStates.eat;
            if (string.IsNullOrWhiteSpace(stateName)) return false;
            var trimmedState = stateName.Trim();
            var hash = ResolveStateHash(trimmedState);
            if (hash == 0 || !_states.TryEnter(FeralisVisualState.Eating)) return false;
            // Zero speed freezes the Animator on the sampled frame, so the pose follows only the
            // replicated timer.
            _playbackSpeed = 0f;
            _playbackHash = hash;
            // Capped just under 1 so the sample stays within one cycle of the clip. Negative
            // progress shows the first frame.
            _sampledProgress = Mathf.Clamp(normalizedProgress, 0f, .99999f);
            _pendingPlayback = true;
            // The creature snaps to face the meal instead of turning over several frames.
            SetFacing(direction, true);
            ApplyPendingPlayback();
            return true;
        }
        public void SetFacing(Vector3 worldDirection, bool immediate = false)
        {
            if (_modelInstance == null) return;
            var planarDirection = Vector3.ProjectOnPlane(worldDirection, Vector3.up);
            // A vertical or zero direction is ignored, and the previous facing is kept.
            if (planarDirection.sqrMagnitude <= .000001f) return;
            var visualRotation = Quaternion.LookRotation(planarDirection.normalized, Vector3.up);
            // Applying the model's authored rotation after the look rotation keeps the prefab's
            // orientation offset.
            var modelCorrection = Quaternion.Euler(_definition == null ? Vector3.zero : _definition.modelLocalEulerAngles);
            _targetFacing = visualRotation * modelCorrection;
            // The first facing is applied instantly, so a new model does not sweep round from its
            // spawn rotation.
            if (!_hasFacing || immediate) _modelInstance.transform.rotation = _targetFacing;
            _hasFacing = true;
        }

        /// <summary>World-space envelope of every visible model renderer, excluding particle and trail renderers.</summary>
        public bool TryGetVisualBounds(out Bounds bounds)
        {
            var found = false; bounds = default;
            for (var i = 0; i < _renderers.Length; i++)
            {
                var renderer = _renderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                    renderer is ParticleSystemRenderer || renderer is TrailRenderer) continue;
                if (!found) { bounds = renderer.bounds; found = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            // With no qualifying renderer it returns false, and bounds stays default.
            return found;
        }

        public void SetVisible(bool visible)
        {
            _motionAudio?.SetVisible(visible);
            _voice?.SetVisible(visible);
            // Only renderer visibility changes. The Animator keeps running.
            for (var i = 0; i < _renderers.Length; i++) if (_renderers[i] != null) _renderers[i].enabled = visible;
        }

        public void SetVisualUpdatesSuspended(bool suspended)
        {
            _motionAudio?.Suspend(suspended);
            _visualUpdatesSuspended = suspended;
            // Suspension freezes the Animator, and resuming restores the last requested playback
            // speed.
            if (_animator != null) _animator.speed = suspended ? 0f : _playbackSpeed;
            // Any request queued during suspension is played as soon as updates resume.
            if (!suspended) ApplyPendingPlayback();
        }
        private void PlayAnimation(FeralisAnimationType type)
        {
            if (_animator == null || _definition == null) return;
            var stateName = _definition.modelAnimationStates == null
                ? string.Empty : _definition.modelAnimationStates.GetStateName(type);
            if (string.IsNullOrWhiteSpace(stateName)) return;
            PlayAnimationState(stateName, 0f, type);
        }
        /// <summary>Plays one named Animator state and returns the requested duration, or the default activity window.</summary>
        private float PlayAnimationState(
            string stateName, float requestedDuration, FeralisAnimationType? animationType = null)
        {
            // Returns 0.05 without playing when there is no Animator, no definition or no matching
            // state.
            if (_animator == null || _definition == null) return .05f;
            var trimmedState = stateName.Trim();
            int hash = ResolveStateHash(trimmedState);
            if (hash == 0) return .05f;
            // Attack and hit animations may be retimed, and other requests use the definition's
            // multiplier, floored at 0.01.
            _playbackSpeed = animationType.HasValue
                ? ResolvePlaybackSpeed(animationType.Value, trimmedState)
                : Mathf.Max(.01f, _definition.modelAnimationSpeedMultiplier);
            _playbackHash = hash;
            _sampledProgress = 0;
            _pendingPlayback = true;
            ApplyPendingPlayback();
            return requestedDuration > 0 ? requestedDuration : DefaultActivityDurationSeconds;
        }

        private void ApplyPendingPlayback()
        {
            if (!_pendingPlayback || _visualUpdatesSuspended || _animator == null) return;
            _pendingPlayback = false;
            _animator.speed = _playbackSpeed;
            var transition = Mathf.Max(0f, _definition == null ? 0f : _definition.modelAnimationTransitionSeconds);
            // Eating jumps straight to the sampled time, while other states crossfade for a fixed
            // number of seconds from their start.
            if (_state == FeralisVisualState.Eating || transition <= 0f)
                _animator.Play(_playbackHash, 0, _sampledProgress);
            else _animator.CrossFadeInFixedTime(_playbackHash, transition, 0, 0f);
            // Evaluating with zero delta poses the frozen Animator at the sampled time in this
            // same frame.
            if (_state == FeralisVisualState.Eating) _animator.Update(0f);
        }

        private int ResolveStateHash(string trimmedState)
        {
            if (_animator == null || _definition == null) return 0;
            // Refreshing first drops hashes cached for a previous controller.
            RefreshAnimationCache();
            if (!_stateHashes.TryGetValue(trimmedState, out var hash))
            {
                hash = Animator.StringToHash(trimmedState);
                if (!_animator.HasState(0, hash))
                {
                    // Accept both the plain state name and the Base Layer-qualified path.
                    hash = Animator.StringToHash("Base Layer." + trimmedState);
                    if (!_animator.HasState(0, hash))
                    {
                        Debug.LogWarning(
                            $"The 3D model for Feralis {_definition.id} has no Animator state '{trimmedState}' on layer 0.",
                            _modelInstance);
                        hash = 0;
                    }
                }
                // Misses are cached as 0 too, so the warning is logged only once per state and
                // controller.
                _stateHashes[trimmedState] = hash;
            }
            return hash;
        }

        private float ResolvePlaybackSpeed(FeralisAnimationType type, string stateName)
        {
            var baseline = _definition == null
                ? 1f : Mathf.Max(.01f, _definition.modelAnimationSpeedMultiplier);
            // Only attack and hit clips on a controller are retimed to a requested duration.
            if (_animator?.runtimeAnimatorController == null ||
                _requestedAnimationDuration <= 0 ||
                (type != FeralisAnimationType.Attack && type != FeralisAnimationType.Hit))
            {
                // Clearing the request on every path means a duration only ever retimes the single
                // playback that follows it.
                _requestedAnimationDuration = 0;
                return baseline;
            }

            if (_clipLengths.TryGetValue(stateName, out var measuredLength))
            {
                // The speed is clip length divided by requested duration, so a 0.8 s clip asked to
                // last 0.4 s plays at speed 2.
                var speed = Mathf.Max(.01f, measuredLength / _requestedAnimationDuration);
                _requestedAnimationDuration = 0;
                return speed;
            }
            _requestedAnimationDuration = 0;
            return baseline;
        }

        /// <summary>Rebuilds the clip length and state hash caches when the runtime controller changes.</summary>
        private void RefreshAnimationCache()
        {
            var controller = _animator != null ? _animator.runtimeAnimatorController : null;
            if (controller == _cachedController) return;
            _cachedController = controller;
            _clipLengths.Clear(); _stateHashes.Clear();
            if (controller == null) return;
            foreach (var clip in controller.animationClips)
                if (clip != null) _clipLengths.TryAdd(clip.name, clip.length);
        }
        private void ScheduleReturn(float seconds) => _states.SetDuration(Time.time, seconds);
        /// <summary>
        /// Activity and Eating fall to Idle here, because they play named states through
        /// PlayActivity and SetEatingProgress instead.
        /// </summary>
        private static FeralisAnimationType ToAnimationType(FeralisVisualState state) => state switch
        {
            FeralisVisualState.Walk => FeralisAnimationType.Walk,
            FeralisVisualState.Run => FeralisAnimationType.Run,
            FeralisVisualState.Attack => FeralisAnimationType.Attack,
            FeralisVisualState.Hit => FeralisAnimationType.Hit,
            FeralisVisualState.Death => FeralisAnimationType.Dead,
            _ => FeralisAnimationType.Idle
        };
    }
}
