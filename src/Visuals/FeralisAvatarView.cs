/*
 * Builds and drives the 3D model for a Feralis definition id and picks its walk, run or idle
 * state. SetDefinition creates or reuses the visual child and configures a FeralisModel3DAnimator,
 * plus its voice and motion audio in play mode. Each LateUpdate takes movement from one of three
 * sources, in this order: explicit input, a locomotion override, or else the object's own
 * horizontal displacement since the last frame. Combat, activity and eating calls are forwarded to
 * the animator and do nothing until a definition has been set. The encounter scale multiplies the
 * visual's scale.
 */
using System.Collections.Generic;
using UnityEngine;
using FishNet;
using FishNet.Object;
using SelroFen.Feralis;

namespace SelroFen.Visuals
{
    /// <summary>
    /// Renders a Feralis from its data-driven definition.
    /// </summary>
    [DisallowMultipleComponent]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, "SelroFen.Visuals", "Assembly-CSharp", "MonbudAvatarView")]
    public sealed class FeralisAvatarView : MonoBehaviour, SelroFen.Optimization.IClientVisualUpdateTarget
    {
        private const float MovingThreshold = 0.01f;
        /// <summary>
        /// Root height used when no 3D model is shown; a configured 3D model sits at 0.
        /// </summary>
        private const float DefaultAvatarRootHeight = 0.55f;
        /// <summary>
        /// Seconds after the last observed move during which the frame's own displacement is still
        /// passed on instead of zero.
        /// </summary>
        private const float RemoteMovementGraceSeconds = 0.14f;
        [Header("Authoring")]
        [Tooltip("Keeps the authored avatar root position and visual scale/offset when definitions change.")]
        [SerializeField] private bool preserveAuthoredVisualTransform;
        private float _encounterScale = 1f;

        public void SetEncounterScale(float scale)
        {
            // Non-finite scales become 1 and others are clamped to 1–5, so 7 gives 5. If no visual
            // exists yet, ConfigurePresentation applies the scale later.
            _encounterScale = float.IsFinite(scale) ? Mathf.Clamp(scale, 1f, 5f) : 1f;
            if (_visualObject != null) _visualObject.transform.localScale = Vector3.one * _encounterScale;
        }

        public int DefinitionId { get; private set; }
        public IReadOnlyList<Renderer> ModelRenderers => _modelAnimator?.Renderers ?? System.Array.Empty<Renderer>();
        public bool IsUsing3DModel => _modelAnimator?.IsConfigured ?? false;
        /// <summary>
        /// False when there is no animator, because the null state never equals Eating.
        /// </summary>
        public bool IsEating => _modelAnimator?.State == FeralisVisualState.Eating;
        /// <summary>
        /// Looks up the definition on every read and scales its height by the encounter scale.
        /// </summary>
        public float CombatHeight => FeralisCombatGeometry.Height(_catalog?.LoadById(DefinitionId), _encounterScale);
        private Transform _avatarRoot;
        private GameObject _visualObject;
        private FeralisModel3DAnimator _modelAnimator;
        private IFeralisDefinitionProvider _catalog;
        private Vector3 _lastPosition;
        private Vector3 _explicitMovement;
        private float _lastRemoteMovementTime;
        private bool _useExplicitMovement;
        private bool _useLocomotionOverride;
        private bool _locomotionOverrideMoving;
        private bool _locomotionOverrideRunning;
        private bool _hasLocomotionDirection;
        private Vector3 _locomotionDirection;
        private bool _visualUpdatesSuspended;

        private void Awake()
        {
            // Uses an authored root child under either name if one exists; otherwise
            // EnsureAvatarRoot creates one on the first SetDefinition.
            _avatarRoot = transform.Find("ActiveMonbudRoot") ?? transform.Find("TamerAvatarRoot");
            if (!preserveAuthoredVisualTransform) ApplyAvatarRootHeight();
            _catalog = FeralisCatalog.LoadDefault();
            // Seeds the last position so the first frame does not read the spawn offset as
            // movement.
            _lastPosition = transform.position;
        }

        /// <summary>
        /// The object is registered as a client visual update target only while it is enabled.
        /// </summary>
        private void OnEnable() => SelroFen.Optimization.ClientVisualUpdateRegistry.Register(this);
        private void OnDisable() => SelroFen.Optimization.ClientVisualUpdateRegistry.Unregister(this);

        private void LateUpdate()
        {
            // While updates are suspended, movement is not tracked; _lastPosition is refreshed on
            // resume.
            if (_visualUpdatesSuspended) return;
            if (_modelAnimator == null) return;
            // Explicit input wins over both other sources and leaves _lastPosition untouched;
            // ClearMovementInput resets it.
            if (_useExplicitMovement)
            {
                ApplyMovementVisual(_explicitMovement);
                return;
            }
            // Only horizontal displacement since the last frame counts; vertical change is
            // ignored.
            var movement = Vector3.ProjectOnPlane(transform.position - _lastPosition, Vector3.up);
            _lastPosition = transform.position;
            if (_useLocomotionOverride)
            {
                // The override flags set the state. A direction given through SetLocomotionMotion
                // is used for facing; otherwise the observed displacement is.
                ApplyMovementVisual(_hasLocomotionDirection ? _locomotionDirection : movement, _locomotionOverrideMoving, _locomotionOverrideRunning);
                return;
            }
            // A move above 0.01 units in one frame (0.0001 squared) stamps the time of the last
            // observed move.
            if (movement.sqrMagnitude > .0001f) _lastRemoteMovementTime = Time.time;
            var remoteAvatarMoved = Time.time - _lastRemoteMovementTime <= RemoteMovementGraceSeconds;
            ApplyMovementVisual(remoteAvatarMoved ? movement : Vector3.zero);
        }

        /// <summary>
        /// Stays in force until ClearMovementInput or a locomotion call, and is applied at once
        /// instead of waiting for LateUpdate.
        /// </summary>
        public void SetMovementInput(Vector3 movement)
        {
            _useLocomotionOverride = false;
            _useExplicitMovement = true;
            _explicitMovement = Vector3.ProjectOnPlane(movement, Vector3.up);
            ApplyMovementVisual(_explicitMovement);
        }

        /// <summary>
        /// Returns to inferring movement from position. Resetting _lastPosition stops the distance
        /// moved meanwhile from being read as one frame's step.
        /// </summary>
        public void ClearMovementInput()
        {
            _useLocomotionOverride = false;
            _useExplicitMovement = false;
            _explicitMovement = Vector3.zero;
            _lastPosition = transform.position;
        }
        
        /// <summary>
        /// Without a direction, LateUpdate faces along the observed displacement.
        /// </summary>
        public void SetLocomotionState(bool moving, bool running = false) => SetLocomotion(moving, running, false, Vector3.zero);
        public void SetLocomotionMotion(Vector3 direction, bool moving, bool running) => SetLocomotion(moving, running, true, direction);

        private void SetLocomotion(bool moving, bool running, bool hasDirection, Vector3 direction)
        {
            _useExplicitMovement = false;
            _useLocomotionOverride = true;
            _locomotionOverrideMoving = moving;
            _locomotionOverrideRunning = running;
            _hasLocomotionDirection = hasDirection;
            _locomotionDirection = direction;
            // Resets _lastPosition for the same reason as ClearMovementInput, and the new state is
            // applied at once.
            _lastPosition = transform.position;
            ApplyMovementVisual(hasDirection ? direction : Vector3.zero, moving, running);
        }

        /// <summary>
        /// Uses the combat calculator's base attack duration.
        /// </summary>
        public void PlayAttack() => PlayAttack(FeralisCombatCalculator.BaseAttackDurationSeconds);

        public void PlayAttack(float durationSeconds)
        {
            _modelAnimator?.PlayAttack(durationSeconds);
        }

        public void PlayAttack(float durationSeconds, Transform target, Vector3 fallbackPoint)
        {
            // A companion target is replaced by its presentation transform, so height and aim come
            // from the model that is shown.
            if (target != null && target.TryGetComponent(out FeralisCompanionView companion)) target = companion.PresentationTransform;
            var defender = target != null ? target.GetComponent<FeralisAvatarView>() : null;
            // Without an avatar on the target, the height is estimated from the fallback point's
            // height above the target, or above this object if there is no target. For example,
            // 1.4 above gives 1.4 / 0.7 = 2.0, and the result is at least 0.2.
            var targetHeight = defender != null ? defender.CombatHeight : Mathf.Max(.2f, (fallbackPoint.y - (target != null ? target.position.y : transform.position.y)) / .7f);
            _modelAnimator?.PlayAttack(durationSeconds, target, fallbackPoint, targetHeight);
        }

        /// <summary>
        /// Particles play even without a 3D model; the hit animation needs one.
        /// </summary>
        public void PlayHit() { PlayHitParticles(); if (IsUsing3DModel) _modelAnimator?.PlayHit(); }
        public void PlayHitParticles() => SelroFen.Visuals.FeralisHitVfx.Play(this);
        public void PlayDeath() => _modelAnimator?.PlayDeath();
        public bool SupportsActivity(FeralisActivityType activity) => _modelAnimator?.SupportsActivity(activity) ?? false;
        public bool PlayActivity(FeralisActivityType activity, float durationSeconds = 0, bool loop = false)
            => _modelAnimator?.PlayActivity(activity, durationSeconds, loop) ?? false;
        public void CancelActivity() => _modelAnimator?.CancelActivity();
        public void EndEating() => _modelAnimator?.EndEating();
        public bool SetEatingProgress(float progress, Vector3 facing) => _modelAnimator?.SetEatingProgress(progress, facing) ?? false;
        public float FeedingContactHeight => _modelAnimator?.FeedingContactHeight ?? 0f;

        /// <summary>
        /// Shows the model, sets Idle and drops any explicit input or override, so movement is
        /// inferred from position again.
        /// </summary>
        public void PlayRespawn()
        {
            _modelAnimator?.SetVisible(true);
            _modelAnimator?.SetState(FeralisVisualState.Idle, true);
            ClearMovementInput();
        }

        public bool TryGetVisualBounds(out Bounds bounds)
        {
            if (_modelAnimator != null) return _modelAnimator.TryGetVisualBounds(out bounds);
            bounds = default;
            return false;
        }

        public void SetLifecyclePresentation(float alpha, float scaleMultiplier)
        {
            if (_visualObject == null) return;
            // The multiplier is floored at 0.001 and combined with the encounter scale: 0.5 with
            // scale 2 gives 1. Alpha only switches visibility at 0.001 and does not fade the
            // model.
            var scale = Mathf.Max(.001f, scaleMultiplier);
            _visualObject.transform.localScale = Vector3.one * (scale * _encounterScale);
            _modelAnimator?.SetVisible(alpha > .001f);
        }

        public void RestoreLifecyclePresentation()
        {
            if (_visualObject != null) _visualObject.transform.localScale = Vector3.one * _encounterScale;
            _modelAnimator?.SetVisible(true);
        }

        public void SetVisualUpdatesSuspended(bool suspended)
        {
            // Repeated calls with the same value are ignored.
            if (_visualUpdatesSuspended == suspended) return;
            _visualUpdatesSuspended = suspended;
            _modelAnimator?.SetVisualUpdatesSuspended(suspended);
            // On resume, _lastPosition is refreshed so travel during the suspension is not read as
            // one frame's movement.
            if (!suspended) _lastPosition = transform.position;
        }

        public void SetDefinition(int definitionId) => SetDefinition(definitionId, null);

        public void SetDefinition(int definitionId, GameObject authoredModel)
        {
            // Batch mode stores the id only and builds no visuals.
            if (Application.isBatchMode) { DefinitionId = definitionId; return; }
            // Ids of zero or less are ignored, and so is the current id once a visual exists, in
            // which case authoredModel is not applied either.
            if (definitionId <= 0 || DefinitionId == definitionId && _visualObject != null)
                return;

            var definition = _catalog?.LoadById(definitionId);
            if (definition == null)
            {
                // A missing definition leaves the previous id and visual in place.
                Debug.LogError($"Cannot display Feralis definition {definitionId}: it is missing from the catalog.", this);
                return;
            }

            EnsureAvatarRoot();
            DefinitionId = definitionId;
            if (_visualObject == null)
            {
                // Reuses an authored visual child before creating a new one.
                var existingVisual = _avatarRoot?.Find("ActiveMonbudVisual");
                _visualObject = existingVisual != null ? existingVisual.gameObject : new GameObject("ActiveMonbudVisual");
                _visualObject.transform.SetParent(_avatarRoot, false);
            }

            // Reuses an existing animator, so a new definition reconfigures it instead of adding
            // another component.
            _modelAnimator = _visualObject.TryGetComponent(out FeralisModel3DAnimator existingAnimator) ? existingAnimator : _visualObject.AddComponent<FeralisModel3DAnimator>();
            var configured3D = _modelAnimator.Configure(definition, authoredModel);
            // Voice and motion audio are added only in play mode and only when the 3D model was
            // configured.
            if (configured3D && Application.isPlaying)
            {
                var voice = _visualObject.TryGetComponent(out FeralisVoice existingVoice) ? existingVoice : _visualObject.AddComponent<FeralisVoice>();
                voice.Configure(definition.audioProfile, _modelAnimator);
                _modelAnimator.BindVoice(voice);

                var motionAudio = _visualObject.TryGetComponent(out SelroFen.Audio.FeralisMotionAudio existingMotionAudio)
                    ? existingMotionAudio : _visualObject.AddComponent<SelroFen.Audio.FeralisMotionAudio>();
                motionAudio.Configure(definition, _modelAnimator);
                _modelAnimator.BindMotionAudio(motionAudio);
            }
            ConfigurePresentation(configured3D);

            // The root drops to 0 for a 3D model and stays at 0.55 otherwise.
            if (!preserveAuthoredVisualTransform) ApplyAvatarRootHeight(configured3D);
            // Reapplies explicit or override movement to the newly configured animator; inferred
            // movement resumes on the next LateUpdate.
            if (_useExplicitMovement)
                ApplyMovementVisual(_explicitMovement);
            else if (_useLocomotionOverride)
                ApplyMovementVisual(_hasLocomotionDirection ? _locomotionDirection : Vector3.zero, _locomotionOverrideMoving, _locomotionOverrideRunning);
        }

        private void ApplyMovementVisual(Vector3 movement, bool? movingOverride = null, bool running = false)
        {
            // The character animator is the visual source of truth.
            // Unmapped capsule/placeholder animations must not create a second visual.
            if (!IsUsing3DModel) return;
            // When movingOverride is given it decides the moving state even for zero movement,
            // which then only skips the facing update. Running matters only when moving: override
            // true with running false gives Walk.
            var inputMoving = movement.sqrMagnitude > .0001f;
            var moving = movingOverride ?? inputMoving;
            if (inputMoving) UpdateFacing(movement);
            _modelAnimator?.SetLocomotion(moving ? running ? FeralisVisualState.Run : FeralisVisualState.Walk : FeralisVisualState.Idle);
        }

        private void UpdateFacing(Vector3 movement)
        {
            if (movement.sqrMagnitude <= .0001f) return;
            _modelAnimator?.SetFacing(movement, false);
        }

        private void ApplyAvatarRootHeight(bool using3DModel = false)
        {
            // Without a root there is nothing to place.
            if (_avatarRoot == null) return;
            var localPosition = _avatarRoot.localPosition;
            localPosition.y = using3DModel ? 0f : DefaultAvatarRootHeight;
            _avatarRoot.localPosition = localPosition;
        }

        private void EnsureAvatarRoot()
        {
            // Creates a root only when neither authored name was found.
            if (_avatarRoot != null) return;
            var root = new GameObject("ActiveMonbudRoot");
            root.transform.SetParent(transform, false);
            _avatarRoot = root.transform;
            if (!preserveAuthoredVisualTransform) ApplyAvatarRootHeight();
        }

        private void ConfigurePresentation(bool configured3D)
        {
            // When preserveAuthoredVisualTransform is set, or there is no 3D model, the authored
            // offset, rotation and scale are kept.
            if (configured3D && !preserveAuthoredVisualTransform)
            {
                _visualObject.transform.localPosition = Vector3.zero;
                _visualObject.transform.localRotation = Quaternion.identity;
                _visualObject.transform.localScale = Vector3.one * _encounterScale;
            }
        }
    }
}
