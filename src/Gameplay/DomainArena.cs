/*
 * Holds one arena's layout and, while enabled, registers itself in the static Active table under
 * its rules id so boundary checks can find it. Each channel gets its own DomainRun, made on first
 * request by ForChannel. On the server, Update ticks every run, every 0.1 s enforces the boundary
 * on players the arena is reserved against, and every 0.2 s sends each authenticated player in the
 * area the snapshot of their channel's run. On clients, the local player's latest snapshot drives
 * a locally spawned opponent animal and trainer, rebuilt for each new round or run.
 */
using System.Collections.Generic;
using FishNet;
using UnityEngine;
using SelroFen.Skills;
using SelroFen.Visuals;

namespace SelroFen.Gameplay
{
    public sealed class DomainArena : MonoBehaviour
    {
        public DomainDefinition rules;
        public Transform entrance;
        public Transform exit;
        public Transform defender;
        public Transform challenger;
        public Transform animalA;
        public Transform animalB;
        [Header("Combat floor (local coordinates)")]
        public Vector3 combatCenter = Vector3.zero;
        public Vector2 combatHalfSize = new Vector2(8f, 8f);
        [Tooltip("Opening-side camera angle, added to the player's orbit.")]
        public float cameraYawOffset = 200f;

        /// <summary>
        /// Keyed by rules id; an arena enabled later with the same id replaces the entry.
        /// </summary>
        public static readonly Dictionary<string, DomainArena> Active = new Dictionary<string, DomainArena>();
        private float _sendAt;

        private float _boundaryAt;
        private readonly Dictionary<int, DomainRun> _runs = new Dictionary<int, DomainRun>();
        /// <summary>
        /// Client-only visual state: the spawned views plus the round, run, attack sequence and
        /// health last seen, used to spot changes between snapshots.
        /// </summary>
        private FeralisAvatarView _animal; private SelroFen.Visuals.TamerAvatarView _trainer; private int _visualRound, _attack, _npcHealth; private string _visualRun;
        public Vector3 CombatCenter => transform.TransformPoint(combatCenter);

        /// <summary>
        /// Clamps only x and z around combatCenter in local space, with half sizes no smaller than
        /// 1, and keeps the height. With half size (8, 8), a local offset of (10, 2, -3) becomes
        /// (8, 2, -3).
        /// </summary>
        public Vector3 ClampCombatPoint(Vector3 point)
        {
            Vector3 local = transform.InverseTransformPoint(point) - combatCenter;
            local.x = Mathf.Clamp(local.x, -Mathf.Max(1f, combatHalfSize.x), Mathf.Max(1f, combatHalfSize.x));
            local.z = Mathf.Clamp(local.z, -Mathf.Max(1f, combatHalfSize.y), Mathf.Max(1f, combatHalfSize.y));
            return transform.TransformPoint(local + combatCenter);
        }
        public FeralisAvatarView ClientAnimal => _animal;
        private void Awake()
        {
            if (!Application.isBatchMode)
                return;

            // Dedicated servers never draw the arena's effects or renderers.
            foreach (ParticleSystem particle in GetComponentsInChildren<ParticleSystem>(true))
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
        }

        private void OnEnable() { if (rules != null) Active[rules.id] = this; }

        private void OnDisable()
        {
            foreach (DomainRun run in _runs.Values) run.Dispose();
            _runs.Clear();
            // The entry is removed only if it still points to this arena, so disabling a replaced
            // arena leaves the newer one registered.
            if (rules != null && Active.TryGetValue(rules.id, out DomainArena active) && active == this) Active.Remove(rules.id);
            ClearVisuals();
        }

        public DomainRun ForChannel(int channel)
        {
            if (!_runs.TryGetValue(channel, out DomainRun run)) _runs.Add(channel, run = new DomainRun(this, channel));
            return run;
        }

        public bool TryGetRun(int channel, out DomainRun run) => _runs.TryGetValue(channel, out run);

        private void Update()
        {
            if (!Application.isPlaying || rules == null || !rules.IsValid) return;
            if (InstanceFinder.IsServerStarted)
            {
                foreach (DomainRun run in _runs.Values) run.Tick();
                // Authoritative containment of players who are not part of the run.
                if (Time.unscaledTime >= _boundaryAt)
                {
                    // Both server timers run on unscaled time, so time scale changes do not alter
                    // boundary or send rates.
                    _boundaryAt = Time.unscaledTime + 0.1f;
                    foreach (PlayerShardController player in PlayerShardController.ServerPlayers)
                        if (DomainArenaBoundary.ReservedFor(this, player, true)) player.EnforceDomainBoundary(this);
                }
                if (Time.unscaledTime >= _sendAt)
                {
                    _sendAt = Time.unscaledTime + 0.2f;
                    foreach (PlayerShardController player in PlayerShardController.ServerPlayers)
                        if (player != null && player.Owner != null && player.Owner.IsActive && player.Owner.IsAuthenticated &&
                            player.Shard.Area == rules.area)
                            player.SendDomain(ForChannel(player.Shard.Channel).Snapshot(player));
                }
            }
            if (!Application.isBatchMode) UpdateVisuals();
        }

        private void UpdateVisuals()
        {
            PlayerShardController player = PlayerShardController.LocalInstance;
            DomainSnapshot state = player == null ? default : player.ClientDomain;
            // Visuals are dropped when the local player is elsewhere, the snapshot is for another
            // arena or channel, there is no opponent, or no snapshot arrived in the last 3 s.
            if (player == null || player.Shard.Area != rules.area || player.Shard.Channel != state.Channel ||
                state.Id != rules.id || !state.HasNpc || Time.unscaledTime - player.DomainReceivedAt >= 3f)
            { ClearVisuals(); return; }
            if (_animal == null || _visualRound != state.NpcRound || _visualRun != state.RunId)
            {
                // Attack sequence and health are copied on rebuild so an attack or hit from before
                // the rebuild is not replayed.
                ClearVisuals(); _visualRound = state.NpcRound; _visualRun = state.RunId; _attack = state.NpcAttackSequence; _npcHealth = state.OpponentHealth;
                var animalObject = new GameObject("DomainFeralis_Client"); animalObject.transform.SetParent(transform); animalObject.transform.position = state.NpcPosition;
                _animal = animalObject.AddComponent<FeralisAvatarView>(); _animal.SetDefinition(state.NpcSpecies);
                var trainerObject = new GameObject("DomainTrainer_Client"); trainerObject.transform.SetParent(transform); trainerObject.transform.position = challenger.position; trainerObject.transform.LookAt(defender.position);
                _trainer = trainerObject.AddComponent<SelroFen.Visuals.TamerAvatarView>();
                SelroFen.Visuals.TamerCatalog catalog = Resources.Load<SelroFen.Visuals.TamerCatalog>("Tamers/TamerCatalog");
                if (catalog != null && catalog.characters.Length > 0)
                {
                    // Round 1 takes the first trainer, and later rounds wrap around the catalog.
                    SelroFen.Visuals.TamerDefinition definition = catalog.characters[(state.NpcRound - 1) % catalog.characters.Length];
                    if (definition.outfits.Length > 0)
                        _trainer.ApplyAppearance(new SelroFen.Visuals.TamerAppearance
                            { configured = true, characterId = definition.id, outfitId = definition.outfits[0].id });
                }
            }
            // 1 - exp(-16·dt) gives frame-rate independent smoothing: at 60 fps about 23% of the
            // remaining gap closes each frame.
            _animal.transform.position = Vector3.Lerp(_animal.transform.position, state.NpcPosition, 1f - Mathf.Exp(-16f * Time.deltaTime));
            _animal.SetLocomotionMotion(state.NpcFacing, state.NpcMoving, state.NpcMoving);
            // The attack plays once per change of the sequence number, however many attacks
            // happened between snapshots.
            if (state.NpcAttackSequence != _attack)
            {
                _attack = state.NpcAttackSequence; _animal.PlayAttack(state.NpcAttackDuration, null, state.NpcPosition + state.NpcFacing); _trainer.PlayCommand(state.NpcPosition + state.NpcFacing);
                if (state.NpcUsedSkill)
                {
                    FeralisDefinition species = FeralisCatalog.LoadDefault().LoadById(state.NpcSpecies);
                    if (species != null)
                        FeralisSkillVisualPlayer.Play(state.NpcSpecies, state.NpcLevel, species.evolutionStage,
                            _animal.transform, null, state.NpcPosition + state.NpcFacing + Vector3.up * .5f,
                            state.NpcAttackDuration, false);
                }
            }
            // Only a drop in health plays an effect, and a drop to 0 plays the death instead of
            // the hit.
            if (state.OpponentHealth < _npcHealth) { if (state.OpponentHealth == 0) { _animal.PlayHitParticles(); _animal.PlayDeath(); } else _animal.PlayHit(); }
            _npcHealth = state.OpponentHealth;
        }
        private void ClearVisuals()
        {
            if (_animal != null) Destroy(_animal.gameObject);
            if (_trainer != null) Destroy(_trainer.gameObject);
            _animal = null; _trainer = null;
        }
    }
}
