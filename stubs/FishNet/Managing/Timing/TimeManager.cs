// Stand-in for FishNet: TimeManager, the network tick.
using System;
using UnityEngine;

namespace FishNet.Managing.Timing
{
    /// <summary>
    /// Ticks at 30 a second of unscaled time while the server or a client is started, advanced by
    /// the NetworkManager's Update (several ticks in one long frame, at most a few).
    /// </summary>
    public sealed class TimeManager : MonoBehaviour
    {
        private const ushort TicksPerSecond = 30;
        private const int MaximumTicksPerFrame = 5;

        [NonSerialized] private NetworkManager _networkManager;
        [NonSerialized] private double _elapsed;

        /// <summary>Raised once for each tick.</summary>
        public event Action OnTick;

        /// <summary>Ticks run so far.</summary>
        public uint Tick { get; private set; }

        /// <summary>Seconds one tick covers.</summary>
        public double TickDelta => 1d / TicksPerSecond;

        /// <summary>Round trip to the server in milliseconds: nothing travels, so 0.</summary>
        public long RoundTripTime => 0;

        internal void Initialize(NetworkManager networkManager)
        {
            _networkManager = networkManager;
        }

        internal void Advance(float deltaTime)
        {
            if (_networkManager == null || (!_networkManager.IsServerStarted && !AnyClientStarted()))
            {
                _elapsed = 0d;
                return;
            }

            _elapsed += Math.Max(0f, deltaTime);
            int ticks = 0;
            while (_elapsed >= TickDelta && ticks < MaximumTicksPerFrame)
            {
                _elapsed -= TickDelta;
                ticks++;
                Tick++;
                NetworkManager.Raise(OnTick);
            }
            if (ticks == MaximumTicksPerFrame)
                _elapsed = 0d;
        }

        private bool AnyClientStarted()
        {
            foreach (Client.ClientManager client in _networkManager.Clients)
            {
                if (client != null && client.StartedSelf)
                    return true;
            }
            return false;
        }
    }
}
