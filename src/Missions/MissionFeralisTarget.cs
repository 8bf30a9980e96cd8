/*
 * Turns the server-side defeat of a scene object into mission progress and experience for the
 * player credited with it.
 */
using FishNet;
using FishNet.Connection;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace SelroFen.Missions
{
    [MovedFrom(true, "SelroFen.Missions", "Assembly-CSharp", "MissionMonbudTarget")]
    public sealed class MissionFeralisTarget : MonoBehaviour
    {
        [SerializeField] private string monbudId = string.Empty;
        [SerializeField, Min(0)] private long experienceReward = 10;
        public string MonbudId => monbudId;

        public void ServerReportDefeated(NetworkConnection creditedPlayer)
        {
            // Nothing happens on clients, when no ID is set, or when no player is credited.
            // Otherwise one defeat is reported under monbudId and, if experienceReward is
            // positive, that experience is awarded under the source "monbud:" plus the ID. A
            // missing service instance is skipped.
            if (!InstanceFinder.IsServerStarted || string.IsNullOrWhiteSpace(monbudId) || creditedPlayer == null)
                return;

            MissionService.Instance?.ReportDefeat(creditedPlayer, monbudId, 1);
            if (experienceReward > 0)
                Progression.PlayerProgressionService.Instance?.AddExperience(
                    creditedPlayer, experienceReward, "monbud:" + monbudId);
        }

        public void ServerReportDefeated(PlayerShardController creditedPlayer)
        {
            // This overload credits the controller's owning connection through the overload above.
            if (creditedPlayer != null) ServerReportDefeated(creditedPlayer.Owner);
        }
    }
}
