namespace SelroFen.Gameplay
{
    /// <summary>
    /// Defeated is 0, so it is also what an unset activity reads as.
    /// </summary>
    public enum CompanionActivity
    {
        Defeated,
        Combat,
        Recall,
        Eat,
        Follow,
        Idle
    }
}
