/*
 * Serializable chat record with sender and recipient codes and names, the message text, and a
 * Party flag.
 */
using System;

namespace SelroFen.Social
{
    [Serializable]
    public struct SocialChat
    {
        public int Sender;
        public int Recipient;
        public string SenderName;
        public string RecipientName;
        public string Message;
        public bool Party;
    }
}
