namespace SelroFen.Enemies
{
    /// <summary>
    /// Passive is 0, so an unset temperament reads as Passive.
    /// </summary>
    public enum EnemyTemperament
    {
        Passive,
        Aggressive
    }
}
