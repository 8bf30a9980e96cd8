using System;
using System.Linq;

namespace SelroFen.Challenges
{
    public sealed partial class MemoryChallengeSession
    {
        /// <summary>
        /// Deals pairs of the given species: each chosen species is placed twice on a shuffled
        /// board, so 6 pairs give a 12-cell board.
        /// </summary>
        public MemoryChallengeSession(int[] species, int pairs, int turns, int seconds, float mismatchSeconds,
            double now, System.Random random)
        {
            int[] chosen = (int[])species.Clone();
            Shuffle(chosen, random);
            _board = chosen.Take(pairs).Concat(chosen.Take(pairs)).ToArray();
            Shuffle(_board, random);
            _matched = new bool[_board.Length];
            _maxTurns = turns;
            _expires = now + seconds;
            _revealDuration = mismatchSeconds;
            Token = Guid.NewGuid().ToString("N");
        }
    }
}
