/*
 * One Feralis as the client sees it: identity, level and experience needed for the next level,
 * health clamped to its maximum, base stats without timed boosts, personality, the four individual
 * values and its appearance.
 */
using System;
using SelroFen.Feralis;

namespace SelroFen.Progression
{
    [Serializable]
    public struct MonbudRosterMemberSnapshot
    {
        public string InstanceId;
        public int DefinitionId;
        public string Nickname;
        public int Level;
        public long CurrentExperience;
        public long RequiredExperience;
        public int CurrentHealth;
        public int MaximumHealth;
        public int Attack;
        public int Defense;
        public int Speed;
        public FeralisPersonalityType Personality;
        public int HealthIv;
        public int AttackIv;
        public int DefenseIv;
        public int SpeedIv;
        public FeralisAppearanceData Appearance;
    }
}
