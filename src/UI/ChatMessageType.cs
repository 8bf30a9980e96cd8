/*
 * Byte-backed chat categories. Shout is zero, so a default-initialized value reads as Shout.
 */
namespace SelroFen.UI
{
    public enum ChatMessageType : byte
    {
        Shout,
        System,
        BattleVictory,
        BattleDamageReceived,
        BattleDamageDealt,
        BattleReward,
        Chest,
        Friend,
        Party
    }
}
