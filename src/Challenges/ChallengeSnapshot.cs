using System;

namespace SelroFen.Challenges
{
    /// <summary>
    /// Status defaults to Unavailable (0), and Visible, Matched and PuzzleChoices stay null in a
    /// default snapshot, so readers must check them.
    /// </summary>
    [Serializable]
    public struct ChallengeSnapshot
    {
        public int Request;
        public int Revision;
        public int Turns;
        public int MaxTurns;
        public int Found;
        public int Pairs;
        public string Token;
        public ChallengeStatus Status;
        public float SecondsLeft;
        public int[] Visible;
        public bool[] Matched;
        public int OpponentScore;
        public int[] PuzzleChoices;
        public int PuzzleTarget;
        public int PuzzleProgress;
        public int PuzzleFeedback;
        public float PuzzlePhaseSeconds;
    }
}
