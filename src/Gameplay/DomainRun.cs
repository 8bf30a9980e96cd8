/*
 * Runs one king-of-the-hill arena on one channel: a holder keeps the arena while queued players,
 * or generated NPC opponents when the queue is empty, challenge them round after round. Tick is
 * called repeatedly and drives the phases Vacant, Rest, Countdown, Fighting and Result. It also
 * promotes from the queue, ends rounds or tenures when someone leaves or strays, and grants
 * rewards paced by both wins and time held. TickFighter moves one fighter and resolves its
 * attacks; Tick itself calls it only for an NPC opponent. Snapshot packs the state for one viewer.
 * A is the holder's fighter and B the challenger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelroFen.Feralis;
using SelroFen.Progression;
using SelroFen.Skills;
using FishNet.Connection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace SelroFen.Gameplay
{
    public sealed class DomainRun
    {
        /// <summary>
        /// A null Player marks an NPC moved by its Agent; Position and Radius then come from the
        /// agent's transform and the catalog radius at scale 1 instead of the player's server
        /// combat values.
        /// </summary>
        public sealed class Fighter { public PlayerShardController Player; public FeralisDefinition Definition; public FeralisStats Stats; public int Health; public int Level; public int AttackSequence; public string CharacterId; public int TrainerLevel; public float NextAttack, ImpactAt, Duration, Power, SkillReady, NextPath; public bool Pending, SkillRequested, UsedSkill; public NavMeshAgent Agent; public Vector3 Position => Player != null ? Player.ServerCombatPosition : Agent != null ? Agent.transform.position : Vector3.zero; public float Radius => Player != null ? Player.ServerCombatRadius : FeralisCombatGeometry.Radius(Definition, 1f); }
        public PlayerShardController Holder { get; private set; }
        public Fighter A { get; private set; }
        public Fighter B { get; private set; }
        public readonly DomainArena Arena; public readonly int Channel;
        /// <summary>
        /// First-in, first-out waiting list: index 0 is promoted first, and Tick prunes absent or
        /// unready entries.
        /// </summary>
        public readonly List<PlayerShardController> Queue = new();
        public DomainPhase Phase { get; private set; }
        public string RunId { get; private set; }
        public int Wins { get; private set; }
        public int RewardStep { get; private set; }
        /// <summary>
        /// Measured in unscaled time from Take, so timeScale changes do not alter reward pacing or
        /// NPC level; it is 0 while nobody holds the arena.
        /// </summary>
        public float HeldSeconds => Holder != null ? Mathf.Max(0, Time.unscaledTime - _heldAt) : 0;
        private float _heldAt;
        private float _phaseUntil;
        private float _nextRewardTry;
        private int _baseLevel;
        private int _round;
        private string _npcName;
        /// <summary>
        /// Set by Dispose so that Join refuses players and EndTenure stops refilling the arena.
        /// </summary>
        private bool _disposing;
        /// <summary>
        /// Written when a knockout enters Result and read when Result expires.
        /// </summary>
        private bool _holderWonRound;

        public DomainRun(DomainArena arena, int channel) { Arena = arena; Channel = channel; }
        private DomainDefinition Rules => Arena.rules;
        /// <summary>
        /// A player counts as present only with an active, authenticated connection in this arena's
        /// area and channel.
        /// </summary>
        bool Present(PlayerShardController p) => p != null && p.IsServerInitialized && p.Owner != null && p.Owner.IsActive && p.Owner.IsAuthenticated && p.Shard.Area == Rules.area && p.Shard.Channel == Channel;
        public bool Contains(PlayerShardController p) => p != null && (Holder == p || B?.Player == p);
        public bool Join(PlayerShardController p)
        {
            // Joining needs a free queue slot (at most 19 waiting) and a position within 12 units
            // of the entrance, since 144 is 12 squared.
            if (_disposing || !Rules.IsValid || !Present(p) || !p.DomainReady || Contains(p) || Queue.Contains(p) || Queue.Count >= 19 || (p.transform.position - Arena.entrance.position).sqrMagnitude > 144f) return false;
            if (Holder == null) Take(p); else Queue.Add(p); return true;
        }
        void Take(PlayerShardController p)
        {
            // Every tenure gets a fresh GUID as RunId, which is passed as the reward claim key, so
            // reward steps from different tenures are kept apart.
            Holder = p; RunId = Guid.NewGuid().ToString("N"); _heldAt = Time.unscaledTime; Wins = 0; RewardStep = 0; _round = 0; _nextRewardTry = 0;
            A = p.PrepareDomain(this, Arena.defender.position, Arena.animalA.position);
            // For example, a minimum level of 10 and a holder fighter at level 15 give a base
            // level of 15.
            _baseLevel = Mathf.Max(Rules.minimumLevel, A.Level);
            Phase = DomainPhase.Rest; _phaseUntil = Time.unscaledTime + Rules.intermissionSeconds;
        }
        /// <summary>
        /// When the holder leaves, a player challenger still above 0 health inherits the arena.
        /// When the challenger leaves, the round counts as a holder win.
        /// </summary>
        public void Leave(PlayerShardController p) { Queue.Remove(p); if (Holder == p) EndTenure(B != null && B.Health > 0 ? B.Player : null); else if (B?.Player == p) EndRound(true); }

        public void Tick()
        {
            Queue.RemoveAll(p => !Present(p) || !p.DomainReady);
            if (Holder == null) { Promote(); return; }
            // The holder failing presence or identity checks, or being more than 22 units from the
            // arena centre, ends the tenure. A player challenger succeeds them, while an NPC
            // yields null, which falls back to the queue.
            if (!Present(Holder) || !Holder.DomainIdentityValid || Vector3.Distance(Holder.transform.position, Arena.transform.position) > 22) { EndTenure(B?.Player); return; }
            if (B?.Player != null && (!Present(B.Player) || !B.Player.DomainIdentityValid || Vector3.Distance(B.Player.transform.position, Arena.transform.position) > 22)) { EndRound(true); return; }
            if (Phase == DomainPhase.Rest && Time.unscaledTime >= _phaseUntil) StartRound();
            // Returns at once because EndRound may replace the holder or reset the phase.
            if (Phase == DomainPhase.Result && Time.unscaledTime >= _phaseUntil) { EndRound(_holderWonRound); return; }
            if (Phase == DomainPhase.Countdown && Time.unscaledTime >= _phaseUntil) { Phase = DomainPhase.Fighting; _phaseUntil = Time.unscaledTime + Rules.roundSeconds; }
            if (Phase == DomainPhase.Fighting)
            {
                // A round that runs out of time ends the tenure with no successor, so a timeout
                // counts against the holder.
                if (Time.unscaledTime >= _phaseUntil) { EndTenure(null); return; }
                if (B != null && B.Player == null && B.Agent != null) TickFighter(B, B.Agent);
            }
            // Reward step n (0-based) needs n+1 wins and (n+1) times rewardSeconds held. With
            // rewardSeconds 60 and 2 wins, step 0 is granted at 60 s and step 1 at 120 s, and step
            // 2 waits for a third win. Attempts are spaced 5 s apart.
            if (Holder != null && RewardStep < Wins && HeldSeconds >= (RewardStep + 1d) * Rules.rewardSeconds && Time.unscaledTime >= _nextRewardTry)
            {
                _nextRewardTry = Time.unscaledTime + 5f;
                var status = PlayerProgressionService.Instance.GrantDomainReward(Holder.Owner, Rules, RunId, RewardStep);
                // AlreadyClaimed also advances the step, so one already recorded for this RunId is
                // not retried forever. Any other status keeps the step and shows a retry notice.
                if (status == RewardStatus.Claimed || status == RewardStatus.AlreadyClaimed)
                {
                    var reward = Rules.Reward(RewardStep); var m = Rules.Multiplier(RewardStep);
                    // For example, 5 gems with multiplier 3 shows x15. A single item shows its
                    // quantity times the multiplier, and anything else shows the multiplier alone.
                    var amount = reward.gems > 0 ? reward.gems * m : reward.items.Length == 1 ? reward.items[0].quantity * m : m;
                    Holder.SendDomainNotice($"Premio recibido: {reward.spanishName} (x{amount}).", $"Reward received: {reward.englishName} (x{amount}).");
                    RewardStep++;
                }
                else Holder.SendDomainNotice("No se pudo guardar el premio. Reintentando.", "Could not save the reward. Retrying.");
            }
        }
        void Promote()
        {
            Phase = DomainPhase.Vacant;
            // Pops entries until one is still valid; entries skipped on the way are discarded. The
            // arena stays Vacant if none qualifies.
            while (Queue.Count > 0) { var p = Queue[0]; Queue.RemoveAt(0); if (Present(p) && p.DomainReady) { Take(p); return; } }
        }
        void StartRound()
        {
            // The holder's fighter is prepared again at the defender spots at every round start.
            A = Holder.PrepareDomain(this, Arena.defender.position, Arena.animalA.position);
            // The first valid queued player becomes the challenger; invalid entries ahead of it
            // are dropped.
            while (Queue.Count > 0 && B == null) { var p = Queue[0]; Queue.RemoveAt(0); if (Present(p) && p.DomainReady) B = p.PrepareDomain(this, Arena.challenger.position, Arena.animalB.position); }
            _round++;
            if (B == null)
            {
                // Base level 10, held 150 s, 2 levels per minute and 3 wins give 10 + 2·2 + 3 =
                // 17, capped at the maximum level.
                var level = Math.Min(ExperienceCurve.MaximumLevel, _baseLevel + (int)(HeldSeconds / 60) * Rules.levelsPerMinute + Wins);
                // Species rotate by round: round 1 uses index 0, and after the last index the
                // sequence wraps. Trainer names rotate the same way.
                var def = FeralisCatalog.LoadDefault().LoadById(Rules.species[(_round - 1) % Rules.species.Length]);
                if (def == null) { EndTenure(null); return; }
                var stats = FeralisStatCalculator.Calculate(def, level);
                // Adds 8% per full 5 minutes held, so at 720 s held the factor is 1.16. Scale
                // rounds up and caps at 100,000,000, and speed is left unscaled.
                var pressure = 1d + Math.Min(1000, Math.Floor(HeldSeconds / 300)) * 0.08;
                int Scale(int value) => (int)Math.Min(100_000_000, Math.Ceiling(value * pressure));
                var obj = new GameObject("DomainNpcAgent"); SceneManager.MoveGameObjectToScene(obj, Arena.gameObject.scene);
                obj.transform.position = Arena.animalB.position;
                var agent = obj.AddComponent<NavMeshAgent>(); agent.radius = .35f; agent.height = 1.5f; agent.speed = 5; agent.acceleration = 30; agent.angularSpeed = 720; agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
                // An agent that did not land on the NavMesh is destroyed and the tenure ends.
                if (!agent.isOnNavMesh) { UnityEngine.Object.Destroy(obj); EndTenure(null); return; }
                B = new Fighter { Definition = def, Level = level, Agent = agent, Stats = new FeralisStats(Scale(stats.MaximumHealth), Scale(stats.Attack), Scale(stats.Defense), stats.Speed) };
                B.Health = B.Stats.MaximumHealth; _npcName = Rules.trainerNames[(_round - 1) % Rules.trainerNames.Length];
            }
            Phase = DomainPhase.Countdown; _phaseUntil = Time.unscaledTime + DomainDefinition.PreparationSeconds;
        }

        public void TickFighter(Fighter actor, NavMeshAgent agent)
        {
            if (actor == null || agent == null || !agent.isOnNavMesh) return;
            var target = actor == A ? B : A;
            // Outside Fighting, or with no opponent, the fighter stands still and only turns
            // toward the target.
            if (Phase != DomainPhase.Fighting || target == null)
            {
                agent.isStopped = true;
                actor.Player?.DomainMotion(target != null ? target.Position - actor.Position : Vector3.zero, false);
                return;
            }
            var delta = target.Position - actor.Position;
            var bodyContact = FeralisCombatGeometry.ContactDistance(actor.Radius, target.Radius);
            var attackRange = bodyContact + 0.4f;
            // A pending attack resolves at ImpactAt and lands only if the target is still within
            // range with a clear approach; otherwise it misses. Without a knockout, the same call
            // goes on to movement or the next attack.
            if (actor.Pending)
            {
                agent.isStopped = true;
                // Combat timers use Time.time while phase timers use Time.unscaledTime; the two
                // clocks are not interchangeable.
                if (Time.time < actor.ImpactAt) return;
                actor.Pending = false;
                if (delta.sqrMagnitude <= attackRange * attackRange && FeralisCombatGeometry.HasClearApproach(agent, target.Position))
                {
                    var effect = FeralisElementChart.GetDamageMultiplier(actor.Definition.elementType, target.Definition.elementType);
                    // Damage is (Attack − Defense/2) × Power × element multiplier, at least 1. For
                    // example, Attack 100, Defense 60, Power 1.5 and multiplier 2 give 210.
                    int damage = (int)Math.Min(100_000_000, Math.Max(1, (actor.Stats.Attack - target.Stats.Defense * .5d) * actor.Power * effect));
                    target.Health = Math.Max(0, target.Health - damage);
                    target.Player?.DomainHit(target.Health);
                    // A knockout clears both pending attacks so that no queued strike lands during
                    // Result, and it stores the outcome for when Result expires.
                    if (target.Health == 0)
                    {
                        A.Pending = false;
                        B.Pending = false;
                        _holderWonRound = actor == A;
                        Phase = DomainPhase.Result;
                        _phaseUntil = Time.unscaledTime + DomainDefinition.ResultSeconds;
                        target.Player?.DomainKnockout();
                        actor.Player?.DomainVictory();
                        return;
                    }
                }
            }
            if (delta.sqrMagnitude > attackRange * attackRange || !FeralisCombatGeometry.HasClearApproach(agent, target.Position))
            {
                agent.isStopped = false; agent.speed = 5f;
                // The goal is bodyContact short of the target along the horizontal line from the
                // actor, clamped into the arena.
                var desired = Arena.ClampCombatPoint(target.Position - Vector3.ProjectOnPlane(delta, Vector3.up).normalized * bodyContact);
                // Repaths at most every 0.2 s. The destination is updated only when a NavMesh
                // point lies within 1 unit.
                if (Time.time >= actor.NextPath)
                {
                    actor.NextPath = Time.time + 0.2f;
                    if (NavMesh.SamplePosition(desired, out var hit, 1, NavMesh.AllAreas)) agent.SetDestination(hit.position);
                }
                // Reports movement when speed exceeds 0.08, since 0.0064 is 0.08 squared.
                actor.Player?.DomainMotion(delta, agent.velocity.sqrMagnitude > 0.0064f);
            }
            else
            {
                agent.isStopped = true; agent.ResetPath();
                actor.Player?.DomainMotion(delta, false);
                if (Time.time < actor.NextAttack) return;
                // Players use their requested flag, and NPCs use a skill on every third attack
                // (sequence 2, 5, 8 and so on). Both need the cooldown to have passed, and a null
                // FindSkill result falls back to a normal attack.
                var skill = (actor.Player != null ? actor.SkillRequested : actor.AttackSequence % 3 == 2) && Time.time >= actor.SkillReady
                    ? FeralisSkillCatalog.FindSkill(actor.Definition.id, actor.Level, actor.Definition.evolutionStage)
                    : null;
                // Cleared on every attack, even when the cooldown blocked it, so a request does
                // not carry over.
                actor.SkillRequested = false;
                actor.Power = skill != null ? FeralisCombatCalculator.CalculateSkillPowerMultiplier(skill.power) : 1f;
                actor.UsedSkill = skill != null;
                if (skill != null) actor.SkillReady = Time.time + FeralisCombatCalculator.CalculateSkillCooldown(skill.cooldownSeconds);
                actor.Duration = FeralisCombatCalculator.CalculateAttackDuration(actor.Stats.Speed);
                // Attacks start at most once an attack cycle, apart from the attack's own duration.
                actor.NextAttack = Time.time + FeralisCombatCalculator.AttackCycleSeconds;
                // Pending plus ImpactAt hands the hit to the Pending branch of a later call.
                actor.ImpactAt = Time.time + actor.Duration;
                actor.Pending = true; actor.AttackSequence++;
                actor.Player?.DomainAttack(target.Player, target.Position, actor.Duration, skill != null);
            }
        }
        void ClearOpponent()
        {
            // B is cleared before cleanup. An NPC's agent object is destroyed, while a player
            // challenger is released at the exit.
            var opponent = B; B = null;
            if (opponent?.Agent != null && opponent.Player == null) UnityEngine.Object.Destroy(opponent.Agent.gameObject);
            if (opponent?.Player != null) opponent.Player.ReleaseDomain(Arena.exit.position);
        }

        void EndRound(bool holderWon)
        {
            // On a holder loss, a player challenger takes over the tenure, while an NPC win passes
            // null and the arena goes to the queue.
            if (!holderWon) { EndTenure(B?.Player); return; }
            Wins++; A.Pending = false; ClearOpponent(); Holder.SendDomainNotice("Victoria. Preparate para el siguiente retador.", "Victory. Prepare for the next challenger."); Phase = DomainPhase.Rest; _phaseUntil = Time.unscaledTime + Rules.intermissionSeconds;
        }
        void EndTenure(PlayerShardController successor)
        {
            // Resets everything tenure-scoped, including RunId. The successor is taken only if
            // still present and ready, otherwise the queue is promoted, and neither happens while
            // disposing.
            var previous = Holder; Holder = null; ClearOpponent(); A = null;
            if (previous != null) { previous.SendDomainNotice("Tu dominio termino. Conservas los premios recibidos.", "Your hold ended. You keep the rewards earned."); previous.ReleaseDomain(Arena.exit.position); }
            Phase = DomainPhase.Vacant; Wins = 0; RewardStep = 0; RunId = null; _baseLevel = Rules.minimumLevel; _phaseUntil = 0;
            if (!_disposing && Present(successor) && successor.DomainReady) Take(successor); else if (!_disposing) Promote();
        }
        public void Dispose()
        {
            // The flag is set before EndTenure so that the teardown leaves the arena vacant.
            _disposing = true;
            Queue.Clear();
            EndTenure(null);
        }

        static DomainCombatantInfo Describe(Fighter fighter)
        {
            return fighter == null ? default : new DomainCombatantInfo
            {
                CharacterId = fighter.CharacterId,
                TrainerLevel = fighter.TrainerLevel,
                Species = fighter.Definition.id,
                Level = fighter.Level,
                Attack = fighter.Stats.Attack,
                Defense = fighter.Stats.Defense,
                Speed = fighter.Stats.Speed
            };
        }

        public DomainSnapshot Snapshot(PlayerShardController viewer)
        {
            // Queue position is 0 for viewers not in the queue, because IndexOf returns −1.
            // Without an opponent, NpcLevel previews the level StartRound would use.
            var snapshot = new DomainSnapshot
            {
                DefenderInfo = Describe(A),
                OpponentInfo = Describe(B),
                Id = Rules.id,
                Area = Rules.area,
                Channel = Channel,
                RunId = RunId,
                Phase = Phase,
                Defender = Holder != null ? Holder.DomainName : "",
                Opponent = B?.Player != null ? B.Player.DomainName : B != null ? _npcName : "",
                Queue = Queue.Select(p => p.DomainName).ToArray(),
                QueuePosition = Queue.IndexOf(viewer) + 1,
                Wins = Wins,
                HeldSeconds = HeldSeconds,
                RewardStep = RewardStep,
                Role = viewer == Holder ? DomainRole.Defender : viewer == B?.Player ? DomainRole.Challenger : Queue.Contains(viewer) ? DomainRole.Queued : DomainRole.Visitor,
                PhaseSeconds = Mathf.Max(0, _phaseUntil - Time.unscaledTime),
                DefenderHealth = A?.Health ?? 0,
                DefenderMax = A?.Stats.MaximumHealth ?? 0,
                OpponentHealth = B?.Health ?? 0,
                OpponentMax = B?.Stats.MaximumHealth ?? 0,
                NpcLevel = B?.Level ?? Math.Min(ExperienceCurve.MaximumLevel, _baseLevel + (int)(HeldSeconds / 60) * Rules.levelsPerMinute + Wins),
                HasNpc = B != null && B.Player == null,
                NpcSpecies = B?.Definition.id ?? 0,
                NpcRound = _round,
                NpcPosition = B?.Position ?? Arena.animalB.position,
                NpcFacing = A != null && B != null ? A.Position - B.Position : Vector3.forward,
                NpcMoving = B?.Agent != null && B.Agent.velocity.sqrMagnitude > 0.01f,
                NpcAttackSequence = B?.AttackSequence ?? 0,
                NpcAttackDuration = B?.Duration ?? 0,
                NpcUsedSkill = B?.UsedSkill ?? false
            };
            // Only the holder and challenger see their own skill cooldown; everyone else, or a
            // missing fighter, gets 0.
            float? skillReady = viewer == Holder ? A?.SkillReady : viewer == B?.Player ? B?.SkillReady : 0f;
            snapshot.SkillCooldown = Mathf.Max(0, skillReady.GetValueOrDefault() - Time.time);
            return snapshot;
        }
    }
}
