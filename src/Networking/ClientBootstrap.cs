/*
 * Configures and starts the FishNet client connection in interactive (non-batch) runs. Awake takes
 * the port from the world config when the serialized port is zero and passes host and port to the
 * transport in client-only mode. StartClient passes them again, so values changed through SetHost
 * and SetPort take effect, and it refuses to connect until AuthState reports a login. While the
 * component is enabled it logs client connection state changes and cancels any loading screen once
 * the connection starts stopping.
 */
using SelroFen.Config;
using SelroFen.Auth;
using SelroFen.UI;
using FishNet;
using FishNet.Transporting;
using UnityEngine;

namespace SelroFen.Networking
{
    public sealed class ClientBootstrap : MonoBehaviour
    {
        [SerializeField] private string host = "127.0.0.1";
        [SerializeField] private ushort port = 7777;
        [SerializeField] private WorldConfigLoader configLoader;

        public string Host => host;
        public ushort Port => port;

        private void Awake()
        {
            // In batch mode the component disables itself and returns before reading any config,
            // so it never configures the transport here.
            if (Application.isBatchMode)
            {
                enabled = false;
                return;
            }

            if (configLoader == null)
            {
                configLoader = GetComponent<WorldConfigLoader>();
            }

            WorldConfig config = configLoader.Load();
            // A port of zero counts as not set in the inspector, so the world config supplies it.
            // Any nonzero serialized port wins over the config.
            if (port == 0)
            {
                port = config.port;
            }

            // configureServer: false sets only the client address and port and leaves the server
            // bind address untouched.
            FishNetTransportConfigurator.Configure(host, port, configureServer: false);
        }

        private void OnEnable()
        {
            if (InstanceFinder.ClientManager != null)
            {
                InstanceFinder.ClientManager.OnClientConnectionState += OnClientConnectionState;
            }
        }

        private void OnDisable()
        {
            if (InstanceFinder.ClientManager != null)
            {
                InstanceFinder.ClientManager.OnClientConnectionState -= OnClientConnectionState;
            }
        }

        public void SetHost(string value)
        {
            host = value;
        }

        /// <summary>
        /// Takes text, for example from a UI field. Input that is not a valid ushort, such as
        /// "70000" or "abc", is ignored and the previous port stays.
        /// </summary>
        public void SetPort(string value)
        {
            if (ushort.TryParse(value, out ushort parsedPort))
            {
                port = parsedPort;
            }
        }

        public void StartClient()
        {
            // A connection requires a completed login; otherwise the call only logs a warning.
            if (!AuthState.IsLoggedIn)
            {
                Debug.LogWarning("FishNet client connection rejected because authentication has not completed.");
                return;
            }

            // The transport is configured again so host or port changes made after Awake reach it
            // before connecting.
            FishNetTransportConfigurator.Configure(host, port, configureServer: false);
            Debug.Log($"Connecting client to {host}:{port}.");
            InstanceFinder.ClientManager.StartConnection();
        }

        public void StopClient()
        {
            if (InstanceFinder.ClientManager != null)
            {
                InstanceFinder.ClientManager.StopConnection();
            }
        }

        private static void OnClientConnectionState(ClientConnectionStateArgs args)
        {
            Debug.Log($"FishNet client state: {args.ConnectionState}.");
            if (args.ConnectionState == LocalConnectionState.Stopping)
            {
                LoadingScreenController.Instance?.CancelLoading();
            }
        }
    }
}
