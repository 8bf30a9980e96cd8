/*
 * When a collider whose PlayerShardController the local client owns enters this trigger, asks the
 * server to move that player to the target area. A negative target channel keeps the player's
 * current channel.
 */
using UnityEngine;

namespace SelroFen.Gameplay
{
    [RequireComponent(typeof(Collider))]
    public sealed class AreaTransferTrigger : MonoBehaviour
    {
        [SerializeField] string targetArea = "forest";
        [SerializeField] int targetChannel = -1;
        void Reset() => GetComponent<Collider>().isTrigger = true;
        void OnTriggerEnter(Collider other)
        {
            if (!other.TryGetComponent(out PlayerShardController player) || !player.IsOwner) return;
            int channel = targetChannel >= 0 ? targetChannel : player.Shard.Channel;
            player.RequestAreaTransferServerRpc(targetArea, channel);
        }
    }
}
