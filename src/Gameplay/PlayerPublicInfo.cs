/*
 * Holds the shown details of one player: names and ids, area and channel, title, levels, health
 * and whether it is duelling.
 */
using System;

namespace SelroFen.Gameplay
{
    [Serializable]
    public struct PlayerPublicInfo
    {
        public string Username;
        public string CharacterId;
        public string Area;
        public string AchievementTitle;
        public int Channel;
        public int Level;
        public int DefinitionId;
        public int FeralisLevel;
        public int Health;
        public int MaximumHealth;
        public bool Duelling;
    }
}
