namespace SelroFen.Enemies
{
    /// <summary>
    /// Byte-backed, with Appearing at 0, so an unset phase reads as Appearing.
    /// </summary>
    public enum EnemyLifecyclePhase : byte
    {
        Appearing,
        Alive,
        Dying
    }
}
