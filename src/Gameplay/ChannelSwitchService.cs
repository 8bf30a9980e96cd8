/*
 * Gives UI code one place to ask for a channel switch on behalf of the local player. Instance is
 * whichever service last ran Awake, and players register and unregister themselves. Requests are
 * dropped in local games or when no player is registered.
 */
using SelroFen.Networking;
using UnityEngine;

namespace SelroFen.Gameplay
{
    public sealed class ChannelSwitchService : MonoBehaviour
    {
        public static ChannelSwitchService Instance { get; private set; }
        public PlayerShardController LocalPlayer { get; private set; }

        void Awake()
        {
            Instance = this;
        }

        public void RegisterLocalPlayer(PlayerShardController player)
        {
            LocalPlayer = player;
        }

        public void UnregisterLocalPlayer(PlayerShardController player)
        {
            // Clears only when the caller is the registered player, so a late unregister from an
            // old player keeps a newer one registered.
            if (LocalPlayer == player)
            {
                LocalPlayer = null;
            }
        }

        public void RequestChannel(int channel)
        {
            if (LocalGameSession.Instance?.IsLocalGame == true) return;

            if (LocalPlayer == null)
            {
                Debug.LogWarning("No local player found for channel switch.");
                return;
            }

            LocalPlayer.RequestChannelSwitchServerRpc(channel);
        }
    }
}
