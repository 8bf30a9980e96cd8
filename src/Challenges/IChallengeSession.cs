namespace SelroFen.Challenges
{
    /// <summary>
    /// One running NPC challenge game, held by the server for one player.
    /// </summary>
    public interface IChallengeSession
    {
        string Token { get; }
        ChallengeStatus Status { get; }
        void Tick(double now);
        bool Submit(ChallengeAction action, int choice, int revision, string token, double now);
        ChallengeSnapshot Snapshot(double now);
    }
}
