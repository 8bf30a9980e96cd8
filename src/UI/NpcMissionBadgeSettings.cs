/*
 * Holds the sprites, tint colours and animation values that an NPC's world label uses for its
 * mission badge. The label first asks IsDestination whether this NPC is the target of a pending
 * talk objective. It then passes that flag to GetNpcSprite and GetNpcColor, which either use the
 * destination mark or fall back to the per-state GetSprite and GetColor. LoadDefault shares one
 * cached copy loaded from Resources, and ResetCache clears that cache at startup.
 */
using SelroFen.Missions;
using UnityEngine;

namespace SelroFen.UI
{
    /// <summary>
    /// Project-owned icons for the NPC quest states. The world label selects the
    /// available, in-progress, destination or completed mark from these assets.
    /// </summary>
    [CreateAssetMenu(menuName = "Feralis/UI/NPC Mission Badges")]
    public sealed class NpcMissionBadgeSettings : ScriptableObject
    {
        [Header("Imagenes de mision")]
        [InspectorName("Disponible - aceptar")]
        [Tooltip("Mision nueva que ofrece el NPC.")]
        public Sprite available;
        [InspectorName("En curso - objetivo pendiente")]
        public Sprite inProgress;
        [InspectorName("Destino - ir o hablar aqui")]
        public Sprite destination;
        [InspectorName("Completa - recoger recompensa")]
        public Sprite readyToTurnIn;

        [Header("Otros NPC")]
        public Sprite dialogue;
        public Sprite challenge;

        public Color availableColor = new(1f, 0.8f, 0.12f);
        public Color progressColor = new(0.3f, 0.8f, 1f);
        public Color completeColor = new(0.35f, 1f, 0.4f);
        public Color destinationColor = new(0.25f, 0.9f, 1f);
        /// <summary>
        /// Badge scale, kept between 0.1 and 1 by the inspector range.
        /// </summary>
        [Range(0.1f, 1f)] public float relativeSize = 0.44f;

        [Header("Animacion de destinos")]
        public bool animateAttention = true;
        [Range(0.4f, 4f)] public float attentionPeriod = 1.6f;
        [Range(0f, 0.4f)] public float attentionIconGrowth = 0.18f;
        public Sprite attentionRing;
        [Range(0f, 1f)] public float attentionRingOpacity = 0.8f;

        /// <summary>
        /// A destination always wins over the mission state. When no destination sprite is
        /// assigned, the in-progress sprite is shown instead.
        /// </summary>
        public Sprite GetNpcSprite(MissionState state, bool isDestination)
        {
            if (!isDestination) return GetSprite(state);
            return destination ?? inProgress;
        }

        public Color GetNpcColor(MissionState state, bool isDestination)
        {
            if (!isDestination) return GetColor(state);
            return destinationColor;
        }

        /// <summary>
        /// Returns true only for an Available or Active mission whose snapshot exists and is
        /// neither completed nor reward-claimed. For example, state Active with TargetId "Smith"
        /// and npcId "smith" gives true, because the ids are compared ordinally and ignoring case.
        /// </summary>
        public static bool IsDestination(
            MissionState state, MissionSnapshot? snapshot, string npcId)
        {
            if (state != MissionState.Available && state != MissionState.Active) return false;
            if (snapshot == null || snapshot.Value.Completed || snapshot.Value.RewardClaimed) return false;
            // Only a talk-to-NPC objective whose target is this NPC makes it the destination.
            return snapshot.Value.ObjectiveType == MissionObjectiveType.TalkToNpc
                && string.Equals(
                    snapshot.Value.TargetId, npcId, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any state other than the three listed is tinted white.
        /// </summary>
        public Color GetColor(MissionState state) => state switch
        {
            MissionState.Completed => completeColor,
            MissionState.Active => progressColor,
            MissionState.Available => availableColor,
            _ => Color.white
        };

        /// <summary>
        /// Shared across all callers; it stays null until a load succeeds.
        /// </summary>
        private static NpcMissionBadgeSettings _default;

        public static NpcMissionBadgeSettings LoadDefault()
        {
            // A headless build renders no world labels, so the icons are not loaded there.
            if (Application.isBatchMode) return null;
            // Requires the asset at UI/NpcMissionBadgeSettings under a Resources folder. If the
            // load fails the field stays null, so the next call tries again.
            if (_default == null) _default = Resources.Load<NpcMissionBadgeSettings>("UI/NpcMissionBadgeSettings");
            return _default;
        }

        /// <summary>
        /// States other than Available, Active or Completed show the dialogue sprite.
        /// </summary>
        public Sprite GetSprite(MissionState state) => state switch
        {
            MissionState.Available => available,
            MissionState.Active => inProgress,
            MissionState.Completed => readyToTurnIn,
            _ => dialogue
        };

        /// <summary>
        /// Clears the cached asset so it is reloaded when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetCache() => _default = null;
    }
}
