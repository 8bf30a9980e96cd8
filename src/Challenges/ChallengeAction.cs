namespace SelroFen.Challenges
{
    /// <summary>
    /// Byte-backed, with values running 0 to 5 in declaration order, so reordering changes the
    /// number behind each name.
    /// </summary>
    public enum ChallengeAction : byte
    {
        Browse,
        Begin,
        Flip,
        Choose,
        Collect,
        Cancel
    }
}
