// Stand-in for FishNet: the transport enums and connection-state event arguments.
namespace FishNet.Transporting
{
    /// <summary>How a message travels. Everything is delivered in order in this one-process stand-in.</summary>
    public enum Channel : byte
    {
        Reliable = 0,
        Unreliable = 1,
    }

    /// <summary>State of the local server or a local client.</summary>
    public enum LocalConnectionState : byte
    {
        Stopped = 0,
        Starting = 1,
        Started = 2,
        Stopping = 3,
    }

    /// <summary>State of a remote client as the server sees it.</summary>
    public enum RemoteConnectionState : byte
    {
        Stopped = 0,
        Started = 2,
    }

    /// <summary>Which kind of address a server binds to.</summary>
    public enum IPAddressType : byte
    {
        IPv4 = 0,
        IPv6 = 1,
    }

    public readonly struct ServerConnectionStateArgs
    {
        public readonly LocalConnectionState ConnectionState;

        public ServerConnectionStateArgs(LocalConnectionState connectionState)
        {
            ConnectionState = connectionState;
        }
    }

    public readonly struct ClientConnectionStateArgs
    {
        public readonly LocalConnectionState ConnectionState;

        public ClientConnectionStateArgs(LocalConnectionState connectionState)
        {
            ConnectionState = connectionState;
        }
    }

    public readonly struct RemoteConnectionStateArgs
    {
        public readonly RemoteConnectionState ConnectionState;
        public readonly int ConnectionId;

        public RemoteConnectionStateArgs(RemoteConnectionState connectionState, int connectionId)
        {
            ConnectionState = connectionState;
            ConnectionId = connectionId;
        }
    }
}
