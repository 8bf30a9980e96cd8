namespace SelroFen.Enemies
{
    /// <summary>
    /// The only member is AfterDamage, which is also the default value 0.
    /// </summary>
    public enum EnemyHealthBarVisibility
    {
        AfterDamage
    }
}
