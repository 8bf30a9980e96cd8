/*
 * FishNet broadcast struct that carries only the message text of a chat request.
 */
using System;
using FishNet.Broadcast;

namespace SelroFen.UI
{
    [Serializable]
    public struct ChatRequest : IBroadcast
    {
        public string Message;
    }
}
