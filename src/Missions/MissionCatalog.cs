/*
 * Holds two serialized lists of mission assets: every mission the game knows about, and separately
 * the ones to start with. Both are exposed as read-only views over those lists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelroFen.Missions
{
    [CreateAssetMenu(fileName = "MissionCatalog", menuName = "MonBuds/Missions/Mission Catalog")]
    public sealed class MissionCatalog : ScriptableObject
    {
        [SerializeField] private List<MissionDefinition> missions = new();
        [SerializeField] private List<MissionDefinition> startingMissions = new();
        public IReadOnlyList<MissionDefinition> Missions => missions;
        public IReadOnlyList<MissionDefinition> StartingMissions => startingMissions;
    }
}
