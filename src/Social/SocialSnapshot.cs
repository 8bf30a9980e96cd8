/*
 * Serializable social state for one request: own and leader codes, a status, friend, request and
 * member row arrays, and a single Found row held by value.
 */
using System;

namespace SelroFen.Social
{
    [Serializable]
    public struct SocialSnapshot
    {
        public int Request;
        public int SelfCode;
        public int LeaderCode;
        public SocialStatus Status;
        public SocialRow[] Friends;
        public SocialRow[] Requests;
        public SocialRow[] Members;
        public SocialRow Found;
    }
}
