/*
 * Serializable value type that carries a request number, a save status, an appearance from
 * SelroFen.Visuals, gem and revision counts, and an array of owned strings.
 */
using System;
using SelroFen.Visuals;

namespace SelroFen.Progression
{
    [Serializable]
    public struct TamerResponse
    {
        public int request;
        public TamerSaveStatus status;
        public TamerAppearance appearance;
        public long gems;
        public long revision;
        public string[] owned;
    }
}
