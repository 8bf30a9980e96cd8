namespace SelroFen.Challenges
{
    /// <summary>
    /// Byte-backed, so a default status reads as Unavailable. The service answers AlreadyClaimed
    /// once the challenge receipt is in the inventory.
    /// </summary>
    public enum ChallengeStatus : byte
    {
        Unavailable,
        Ready,
        Playing,
        Revealing,
        Won,
        Lost,
        Claimed,
        AlreadyClaimed,
        Invalid,
        SaveFailed
    }
}
