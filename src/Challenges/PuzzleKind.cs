namespace SelroFen.Challenges
{
    /// <summary>
    /// Values follow declaration order from 0, so Echo is also the default value.
    /// </summary>
    public enum PuzzleKind
    {
        Echo,
        Intruder,
        Census,
        Treasure,
        Beacons
    }
}
