/*
 * Serializable row for one social entry: code, level, name, area, online and leader flags,
 * relation bits, and seconds left.
 */
using System;

namespace SelroFen.Social
{
    [Serializable]
    public struct SocialRow
    {
        public int Code;
        public int Level;
        public string Name;
        public string Area;
        public bool Online;
        public bool Leader;
        public SocialRelation Relation;
        public int SecondsLeft;
    }
}
