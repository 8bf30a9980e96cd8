/*
 * Carries one serializable picture of a domain: its phase and a role, the defender and opponent
 * with their health, the queue and queue position, win and reward counts, timers, and the state of
 * an NPC when HasNpc is set.
 */
using System;
using UnityEngine;

namespace SelroFen.Gameplay
{
    [Serializable]
    public struct DomainSnapshot
    {
        public DomainCombatantInfo DefenderInfo;
        public DomainCombatantInfo OpponentInfo;
        public string Id;
        public string Area;
        public string Defender;
        public string Opponent;
        public string Notice;
        public string RunId;
        /// <summary>
        /// As with the string fields, a default instance leaves Queue null rather than empty.
        /// </summary>
        public string[] Queue;
        public int Channel;
        public int Wins;
        public int RewardStep;
        public int NpcLevel;
        public int NpcSpecies;
        public int NpcRound;
        public int NpcAttackSequence;
        public int QueuePosition;
        public int DefenderHealth;
        public int DefenderMax;
        public int OpponentHealth;
        public int OpponentMax;
        public float HeldSeconds;
        public float PhaseSeconds;
        public float SkillCooldown;
        public float NpcAttackDuration;
        public Vector3 NpcPosition;
        public Vector3 NpcFacing;
        public bool NpcMoving;
        public bool HasNpc;
        public bool NpcUsedSkill;
        public DomainPhase Phase;
        public DomainRole Role;
    }
}
