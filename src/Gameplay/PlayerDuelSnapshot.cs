/*
 * Holds one serializable view of a player duel: the invitation, the opponent, both sides' health
 * and maximums, the timers, the phase and the result.
 */
using System;

namespace SelroFen.Gameplay
{
    [Serializable]
    public struct PlayerDuelSnapshot
    {
        public string InvitationId;
        public string OpponentName;
        public int OpponentObjectId;
        public int Health;
        public int MaximumHealth;
        public int OpponentHealth;
        public int OpponentMaximumHealth;
        public float RemainingSeconds;
        public float SkillCooldown;
        public PlayerDuelPhase Phase;
        public PlayerDuelResult Result;
    }
}
