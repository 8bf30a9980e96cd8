/*
 * Flags enum with power-of-two values, so relations combine bitwise; for example, Friend combined
 * with PartyInvite gives 9.
 */
using System;

namespace SelroFen.Social
{
    [Flags]
    public enum SocialRelation : byte
    {
        Friend = 1,
        Incoming = 2,
        Outgoing = 4,
        PartyInvite = 8
    }
}
