namespace SelroFen.Gameplay
{
    public enum DomainRole : byte
    {
        None,
        Visitor,
        Queued,
        Challenger,
        Defender
    }
}
