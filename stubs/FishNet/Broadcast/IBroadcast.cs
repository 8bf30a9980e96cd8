// Stand-in for FishNet: IBroadcast, the mark of a broadcast message type.
namespace FishNet.Broadcast
{
    public interface IBroadcast
    {
    }
}
