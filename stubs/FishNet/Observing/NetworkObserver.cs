// Stand-in for FishNet: NetworkObserver, the component that holds an object's observer conditions.
using System.Collections.Generic;
using UnityEngine;

namespace FishNet.Observing
{
    /// <summary>
    /// The conditions a connection must all meet to observe this object. An object without a
    /// NetworkObserver is observed by every authenticated connection.
    /// </summary>
    public sealed class NetworkObserver : MonoBehaviour
    {
        [SerializeField] private List<ObserverCondition> _observerConditions = new List<ObserverCondition>();

        public List<ObserverCondition> ObserverConditions => _observerConditions ??= new List<ObserverCondition>();
    }
}
