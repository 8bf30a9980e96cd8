/*
 * Turns server pose snapshots for a companion into on-screen motion, facing, eating, attack, death
 * and respawn presentation. ApplySnapshot records each pose, with meal and defeat state, into a
 * CompanionMotionBuffer. LateUpdate later samples that buffer a little behind the current time to
 * place a child presentation root and drive the avatar's locomotion. Every avatar call goes
 * through EnsureAvatar, which creates the root and the FeralisAvatarView on it on first use, so
 * any public member can be called first.
 */
using SelroFen.Gameplay;
using UnityEngine;

namespace SelroFen.Visuals
{
    /// <summary>
    /// Remote presentation of the one companion each player selected.
    ///
    /// The networked transform is the single source of motion truth. This view
    /// deliberately does not run another NavMesh or prediction loop: it buffers
    /// timestamped pose snapshots and renders them a short interval behind so
    /// out-of-order packets and variable relevance latency do not stutter.
    /// </summary>
    [DisallowMultipleComponent]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, "SelroFen.Visuals", "Assembly-CSharp", "MonbudCompanionView")]
    public sealed class FeralisCompanionView : MonoBehaviour
    {
        /// <summary>
        /// Rendering lag behind the newest snapshot, in seconds; ApplySnapshot recomputes it from
        /// each snapshot interval.
        /// </summary>
        private float _interpolationDelay = 0.15f;
        private Transform _presentationRoot;
        private FeralisAvatarView _avatar;
        private readonly CompanionMotionBuffer _motion = new CompanionMotionBuffer();
        /// <summary>
        /// Last nonzero horizontal heading. It starts forward and is kept while the companion
        /// stands still, so idle and eating poses face where it last moved.
        /// </summary>
        private Vector3 _lastDirection = Vector3.forward;
        private bool _hasSnapshot;
        private bool _defeated;
        private bool _mealActive;
        /// <summary>
        /// _mealElapsed is the server's elapsed meal time when the snapshot arrived, and
        /// _mealReceivedAt is the local Time.time of that arrival; together they let progress
        /// advance between snapshots.
        /// </summary>
        private float _mealElapsed;
        private float _mealDuration;
        private float _mealReceivedAt;

        public Transform PresentationTransform => EnsurePresentationRoot();
        public FeralisAvatarView Avatar => EnsureAvatar();
        public bool HasSnapshot => _hasSnapshot;
        public bool IsEating => _mealActive && !_defeated && _avatar?.IsEating == true;
        public Vector3 FacingDirection => _lastDirection;

        private void LateUpdate()
        {
            // Nothing is drawn from the buffer until a first snapshot arrives, and after
            // PlayRespawn nothing is drawn until the next one does.
            if (!_hasSnapshot || _presentationRoot == null) return;

            // Render the pose from a short safety interval prior to the newest
            // fixed-rate snapshot. The actor's networked transform still owns
            // authority; this is only presentation interpolation between its
            // server-sent poses.
            var sample = _motion.Evaluate(Time.time, _interpolationDelay);
            // The root's rotation stays identity; facing reaches the avatar as a direction
            // instead. A defeated companion is always given a not-moving locomotion state.
            _presentationRoot.SetPositionAndRotation(sample.Position, Quaternion.identity);
            EnsureAvatar().SetLocomotionMotion(sample.Direction, sample.Moving && !_defeated, sample.Running);
            if (_mealActive && !_defeated) UpdateEatingPresentation();
        }

        private void UpdateEatingPresentation()
        {
            if (_mealDuration <= 0f) return;
            // Extrapolates server progress by the local time since the snapshot. For example, 2 s
            // elapsed of an 8 s meal, received 1 s ago, gives (2 + 1) / 8 = 0.375, and the clamp
            // holds it at 1 once the meal overruns.
            float progress = Mathf.Clamp01(
                (_mealElapsed + Mathf.Max(0f, Time.time - _mealReceivedAt)) / _mealDuration);
            EnsureAvatar().SetEatingProgress(progress, _lastDirection);
        }

        public void SetDefinition(int definitionId)
        {
            if (Application.isBatchMode) return;
            var avatar = EnsureAvatar();
            // Switching to a different positive definition ends any meal first; a zero or negative
            // id, or the same id, leaves eating untouched.
            if (definitionId > 0 && avatar.DefinitionId != definitionId) StopEating();
            avatar.SetDefinition(definitionId);
        }

        public void SetIndividual(int definitionId, Feralis.FeralisAppearanceData appearance)
        {
            if (Application.isBatchMode) return;
            SetDefinition(definitionId);
            var avatar = EnsureAvatar();
            var shiny = avatar.GetComponent<FeralisShinyView>();
            // A shiny view is added only for a shiny appearance, but one that already exists is
            // still given every later appearance, shiny or not.
            if (appearance.isShiny && shiny == null)
                shiny = avatar.gameObject.AddComponent<FeralisShinyView>();
            if (shiny != null) shiny.Apply(avatar, appearance);
        }

        /// <summary>
        /// Records a new fixed-rate server snapshot.
        /// </summary>
        public void ApplySnapshot(
            Vector3 position, Vector3 movementDirection,
            FeralisCompanionOrder order, bool moving,
            float snapshotInterval = 0.1f,
            float mealElapsed = 0f, float mealDuration = 0f)
        {
            if (Application.isBatchMode) return;
            var root = EnsurePresentationRoot();
            // The delay is one and a half snapshot intervals with a 0.05 s floor, so 0.1 s gives
            // 0.15 s and 0.02 s gives 0.05 s.
            _interpolationDelay = Mathf.Max(0.05f, snapshotInterval * 1.5f);
            Vector3 planar = Vector3.ProjectOnPlane(movementDirection, Vector3.up);
            // Vertical motion and near-zero directions leave the stored facing unchanged.
            if (planar.sqrMagnitude > 0.001f) _lastDirection = planar.normalized;

            var avatar = EnsureAvatar();
            // A meal is shown only while the order is Eat, the companion is not moving, and the
            // duration is positive. Every snapshot overwrites the meal timing, so a snapshot
            // without a meal ends it.
            _mealActive = order == FeralisCompanionOrder.Eat && !moving && mealDuration > 0f;
            _mealElapsed = mealElapsed;
            _mealDuration = mealDuration;
            _mealReceivedAt = Time.time;
            if (!_mealActive) avatar.EndEating();
            // Only a change in defeat state triggers death or respawn, so repeated Defeated
            // snapshots do not replay the death animation.
            bool defeated = order == FeralisCompanionOrder.Defeated;
            if (defeated != _defeated)
            {
                // Cancel buffered travel from before the state boundary so the
                // local fallback death pose cannot slide with stale motion.
                _motion.Clear();
                _defeated = defeated;
                if (defeated) avatar.PlayDeath();
                else avatar.PlayRespawn();
            }

            // The sample is pushed after any clear, so it is the first entry of a fresh buffer.
            // Run and Attack orders both render as running.
            var pushed = _motion.Push(new CompanionMotionBuffer.Sample
            {
                Time = Time.time,
                Position = position,
                Direction = _lastDirection,
                Moving = moving,
                Running = order == FeralisCompanionOrder.Run ||
                          order == FeralisCompanionOrder.Attack
            });
            // The root jumps straight to the new position only when Push returns true; otherwise
            // LateUpdate's interpolation alone moves it.
            if (pushed)
                root.SetPositionAndRotation(position, Quaternion.identity);
            _hasSnapshot = true;
            if (_mealActive && !_defeated) UpdateEatingPresentation();
        }

        public void PlayAttack(float durationSeconds)
        {
            StopEating();
            EnsureAvatar().PlayAttack(durationSeconds);
        }

        public void PlayAttack(float durationSeconds, Transform target, Vector3 fallbackPoint)
        {
            StopEating();
            EnsureAvatar().PlayAttack(durationSeconds, target, fallbackPoint);
        }

        public void PlayHit()
        {
            StopEating();
            EnsureAvatar().PlayHit();
        }

        public bool SupportsActivity(FeralisActivityType activity)
        {
            return EnsureAvatar().SupportsActivity(activity);
        }

        public bool PlayActivity(
            FeralisActivityType activity, float durationSeconds = 0f, bool loop = false)
        {
            return EnsureAvatar().PlayActivity(activity, durationSeconds, loop);
        }

        public void CancelActivity()
        {
            StopEating();
            EnsureAvatar().CancelActivity();
        }

        private void StopEating()
        {
            _mealActive = false;
            // Meal timing is reset along with the flag, so a later UpdateEatingPresentation cannot
            // reuse stale progress.
            _mealElapsed = _mealDuration = 0f;
            EnsureAvatar().EndEating();
        }

        public void PlayDeath()
        {
            if (Application.isBatchMode) return;
            StopEating();
            // Marks the companion defeated locally without clearing the buffer. A following
            // Defeated snapshot then sees no state change and does not replay death.
            _defeated = true;
            EnsureAvatar().PlayDeath();
        }

        public void PlayRespawn()
        {
            if (Application.isBatchMode) return;
            StopEating();
            // Do not continue pre-death travel beneath the respawned body.
            _motion.Clear();
            // Clearing _hasSnapshot stops LateUpdate from moving the root until the first
            // post-respawn pose arrives.
            _hasSnapshot = false;
            _defeated = false;
            EnsureAvatar().PlayRespawn();
        }

        /// <summary>Renderer bounds in world space, independent of root scale.</summary>
        public bool TryGetVisualBounds(out Bounds bounds)
        {
            return EnsureAvatar().TryGetVisualBounds(out bounds);
        }

        /// <summary>
        /// Upper-body impact point. The presentation root is the grounded actor
        /// origin, so this adds the rendered height.
        /// </summary>
        public Vector3 CombatImpactPoint
        {
            get
            {
                // Places the hit point at 70 percent of the avatar's combat height above the
                // grounded root, for example 1.4 units up for a height of 2.
                return PresentationTransform.position +
                       Vector3.up * (EnsureAvatar().CombatHeight * 0.7f);
            }
        }

        private Transform EnsurePresentationRoot()
        {
            // An existing direct child with the expected name is reused before a new one is
            // created, so a prefab-supplied root is not duplicated.
            if (_presentationRoot != null) return _presentationRoot;
            var existing = transform.Find("ActiveMonbudCompanion");
            if (existing != null) _presentationRoot = existing;
            else
            {
                var root = new GameObject("ActiveMonbudCompanion");
                _presentationRoot = root.transform;
                // The root is parented without keeping its world position and then given the
                // owner's position, so it starts at the owner's origin.
                _presentationRoot.SetParent(transform, false);
                _presentationRoot.position = transform.position;
            }
            return _presentationRoot;
        }

        private FeralisAvatarView EnsureAvatar()
        {
            if (_avatar != null) return _avatar;
            var root = EnsurePresentationRoot();
            _avatar = root.GetComponent<FeralisAvatarView>();
            if (_avatar == null) _avatar = root.gameObject.AddComponent<FeralisAvatarView>();
            return _avatar;
        }
    }
}
