// Stand-in for FishNet: ObserverCondition, a rule asked whether a connection observes an object.
using System;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Observing
{
    public enum ObserverConditionType : byte
    {
        /// <summary>Asked when observers are rebuilt.</summary>
        Normal = 0,
        /// <summary>Meant to be asked again over time (distance and the like).</summary>
        Timed = 1,
    }

    /// <summary>
    /// Asked by ServerManager.Objects.RebuildObservers (at spawn, when a connection is
    /// authenticated, and when the game rebuilds) for each condition on the object's
    /// NetworkObserver. NetworkObject is the object being asked about.
    /// </summary>
    public abstract class ObserverCondition : ScriptableObject
    {
        [NonSerialized] private NetworkObject _networkObject;

        public NetworkObject NetworkObject => _networkObject;

        /// <summary>Whether the connection observes NetworkObject; notProcessed true leaves the current answer as it is.</summary>
        public abstract bool ConditionMet(NetworkConnection connection, bool currentlyAdded, out bool notProcessed);

        public abstract ObserverConditionType GetConditionType();

        internal void SetNetworkObject(NetworkObject networkObject)
        {
            _networkObject = networkObject;
        }
    }
}
