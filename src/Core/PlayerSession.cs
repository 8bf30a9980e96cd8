/*
 * Per-connection record of a logged-in player: the network connection, account identity, current
 * shard and controller. ShardManager.AddSession keeps CurrentShard up to date.
 */
using FishNet.Connection;
using UnityEngine;

namespace SelroFen.Core
{
    public sealed class PlayerSession
    {
        public NetworkConnection Connection { get; }
        public string AccountId { get; }
        public string Username { get; }
        public ShardId CurrentShard { get; set; }
        public PlayerShardController Controller { get; set; }
        public float ConnectedAt { get; }
        public bool WorldPositionReady { get; set; }

        public PlayerSession(
            NetworkConnection connection,
            ShardId initialShard,
            string accountId,
            string username)
        {
            Connection = connection;
            CurrentShard = initialShard;
            AccountId = accountId;
            Username = username;
            // Uses the same realtime clock that ShardManager uses for idle timing.
            ConnectedAt = Time.realtimeSinceStartup;
        }
    }
}
