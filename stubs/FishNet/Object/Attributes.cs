// Stand-in for FishNet: the RPC and Server attributes (RPCs are plain method calls in this process).
using System;

namespace FishNet.Object
{
    /// <summary>Marks a method clients call on the server. Its body runs at once when called.</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
        public bool RunLocally = false;
    }

    /// <summary>Marks a method the server calls on one client. Its body runs at once when called.</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class TargetRpcAttribute : Attribute
    {
    }

    /// <summary>Marks a method the server calls on every observer. Its body runs at once when called.</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class ObserversRpcAttribute : Attribute
    {
        public bool BufferLast = false;
        public bool ExcludeOwner = false;
        public bool RunLocally = false;
    }

    /// <summary>Marks a method meant to run on the server only.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor, Inherited = true, AllowMultiple = false)]
    public sealed class ServerAttribute : Attribute
    {
    }
}
