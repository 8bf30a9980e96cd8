using System;

namespace SelroFen.Gameplay
{
    /// <summary>
    /// A plain value record, so every field is zero or null until it is set.
    /// </summary>
    [Serializable]
    public struct DomainCombatantInfo
    {
        public string CharacterId;
        public int TrainerLevel;
        public int Species;
        public int Level;
        public int Attack;
        public int Defense;
        public int Speed;
    }
}
