// Stand-in for FishNet: InstanceFinder, which finds the NetworkManager and its managers.
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;

namespace FishNet
{
    /// <summary>Finds the first NetworkManager (looking in the loaded scenes when none has woken yet).</summary>
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => NetworkManager.Find();

        public static ServerManager ServerManager
        {
            get
            {
                NetworkManager networkManager = NetworkManager;
                return networkManager != null ? networkManager.ServerManager : null;
            }
        }

        /// <summary>The local client's manager (its answers are the acting client's).</summary>
        public static ClientManager ClientManager
        {
            get
            {
                NetworkManager networkManager = NetworkManager;
                return networkManager != null ? networkManager.ClientManager : null;
            }
        }

        public static SceneManager SceneManager
        {
            get
            {
                NetworkManager networkManager = NetworkManager;
                return networkManager != null ? networkManager.SceneManager : null;
            }
        }

        public static TimeManager TimeManager
        {
            get
            {
                NetworkManager networkManager = NetworkManager;
                return networkManager != null ? networkManager.TimeManager : null;
            }
        }

        public static TransportManager TransportManager
        {
            get
            {
                NetworkManager networkManager = NetworkManager;
                return networkManager != null ? networkManager.TransportManager : null;
            }
        }

        public static bool IsServerStarted
        {
            get
            {
                NetworkManager networkManager = NetworkManager;
                return networkManager != null && networkManager.IsServerStarted;
            }
        }

        /// <summary>True while the acting client (the local client unless a caller acts as another) is connected.</summary>
        public static bool IsClientStarted
        {
            get
            {
                NetworkManager networkManager = NetworkManager;
                return networkManager != null && networkManager.IsClientStarted;
            }
        }
    }
}
