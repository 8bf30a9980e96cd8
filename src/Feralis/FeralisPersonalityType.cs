namespace SelroFen.Feralis
{
    /// <summary>
    /// Byte-backed and carried in roster snapshots, so reordering changes the personality a sent
    /// value names.
    /// </summary>
    public enum FeralisPersonalityType : byte
    {
        General,
        Warrior,
        Protector,
        Berserker,
        Gladiator,
        Paladin,
        Assasin,
        Explorer
    }
}
