/*
 * Names the input profiles: gameplay, text entry, NPC interaction, area transfer and one profile
 * for each panel.
 */
namespace SelroFen.Inputs
{
    public enum GameInputProfile
    {
        Gameplay,
        SocialPanel,
        AchievementsPanel,
        DuelPanel,
        GlossaryPanel,
        HelpPanel,
        AreaTransfer,
        ChallengePanel,
        TamerPanel,
        RewardsPanel,
        TextEntry,
        NpcInteraction,
        TeamPanel,
        MapPanel,
        MissionPanel,
        SettingsPanel
    }
}
