/*
 * FishNet broadcast struct that carries a chat type, the message text and a conversation number.
 */
using System;
using FishNet.Broadcast;

namespace SelroFen.UI
{
    [Serializable]
    public struct ChatDelivery : IBroadcast
    {
        public ChatMessageType Type;
        public string Message;
        public int Conversation;
    }
}
