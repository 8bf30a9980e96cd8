/*
 * Gates FishNet client connections behind a server-side authentication handshake and also runs the
 * client side of it. On the server, BeginServerAuthentication marks a client as pending and starts
 * a timeout. The client's GameAuthRequest then goes one of two ways: batch-mode servers check the
 * token with the auth backend in ValidateToken, and non-batch hosts with a local world send a
 * nonce that the client answers with a signed LocalIdentityProof. On success the server sends a
 * positive GameAuthResponse and raises ServerAuthenticated; on any failure Reject clears the
 * client's state and disconnects it. The pending, validating, attempt and challenge collections
 * are keyed by ClientId and shared by all of these paths.
 */
using System.Collections;
using System.Collections.Generic;
using SelroFen.Networking;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using UnityEngine;

namespace SelroFen.Auth
{
    /// <summary>
    /// A negative order runs this component's Awake and Update ahead of scripts at the default
    /// order 0, so the broadcast handlers can be registered before ordinary components act in the
    /// same frame.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    public sealed class GameSessionAuthBridge : MonoBehaviour
    {
        /// <summary>
        /// Measured in real time from BeginServerAuthentication; a client still pending after 15
        /// seconds is rejected.
        /// </summary>
        private const float AuthenticationTimeoutSeconds = 15f;
        /// <summary>
        /// Each authentication attempt takes a fresh value, so timeout or validation coroutines
        /// left over from an earlier attempt on a reused ClientId see a mismatch and do nothing.
        /// </summary>
        private long _nextAttempt;
        private readonly AuthApiClient _apiClient = new AuthApiClient();
        /// <summary>
        /// Clients that have begun authentication but are not yet accepted or rejected; every
        /// server handler requires membership here.
        /// </summary>
        private readonly HashSet<int> _pendingClients = new HashSet<int>();
        /// <summary>
        /// Stops a second GameAuthRequest from the same client from starting a duplicate
        /// validation.
        /// </summary>
        private readonly HashSet<int> _validatingClients = new HashSet<int>();
        private readonly Dictionary<int, long> _attempts = new Dictionary<int, long>();
        /// <summary>
        /// The nonce issued to each client on the local path; it is removed when used, so each
        /// nonce can be answered once.
        /// </summary>
        private readonly Dictionary<int, string> _localChallenges = new Dictionary<int, string>();
        private ClientManager _clientManager;
        private ServerManager _serverManager;

        public static GameSessionAuthBridge Instance { get; private set; }
        /// <summary>
        /// Raised on the server with the connection and its resolved session after either the
        /// backend path or the local path succeeds.
        /// </summary>
        public static event System.Action<NetworkConnection, AuthSession> ServerAuthenticated;

        /// <summary>
        /// Creates a persistent bridge after the first scene loads, unless one already exists;
        /// AddComponent runs Awake, which sets Instance as well.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (Instance != null)
                return;

            var go = new GameObject("GameSessionAuthBridge");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<GameSessionAuthBridge>();
        }

        private void Awake()
        {
            // Only the first bridge survives; later copies destroy themselves.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
        }

        private void Start()
        {
            RegisterNetworking();
        }

        /// <summary>
        /// Runs every frame because the FishNet managers may appear or be replaced after Start;
        /// RegisterNetworking does work only when a manager reference changes.
        /// </summary>
        private void Update()
        {
            RegisterNetworking();
        }

        private void OnDestroy()
        {
            if (_clientManager != null)
            {
                _clientManager.OnClientConnectionState -= OnClientConnectionState;
                _clientManager.UnregisterBroadcast<GameAuthResponse>(OnClientAuthResponse);
                _clientManager.UnregisterBroadcast<LocalIdentityChallenge>(OnLocalChallenge);
            }

            if (_serverManager != null)
            {
                _serverManager.UnregisterBroadcast<GameAuthRequest>(OnServerAuthRequest);
                _serverManager.UnregisterBroadcast<LocalIdentityProof>(OnLocalProof);
            }

            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Add returns false for a client that is already pending, so a repeated call does not
        /// start a second timeout.
        /// </summary>
        public void BeginServerAuthentication(NetworkConnection connection)
        {
            if (connection == null || !_pendingClients.Add(connection.ClientId))
                return;

            Debug.Log($"Game auth: waiting for token from client {connection.ClientId}.");
            // The attempt number is stored per client and captured by the timeout. For example,
            // the third call ever gets attempt 3, and a later restart for the same client
            // overwrites it with a higher number.
            long attempt = ++_nextAttempt;
            _attempts[connection.ClientId] = attempt;
            StartCoroutine(AuthenticationTimeout(connection, attempt));
        }

        /// <summary>
        /// Drops all state for the client without rejecting or disconnecting it.
        /// </summary>
        public void ForgetConnection(NetworkConnection connection)
        {
            if (connection == null)
                return;

            _pendingClients.Remove(connection.ClientId);
            _validatingClients.Remove(connection.ClientId);
            _attempts.Remove(connection.ClientId);
            _localChallenges.Remove(connection.ClientId);
        }

        private void RegisterNetworking()
        {
            ClientManager client = InstanceFinder.ClientManager;
            if (client != null && client != _clientManager)
            {
                // Handlers are taken off the old manager before switching, so they are not left
                // subscribed to both.
                if (_clientManager != null)
                {
                    _clientManager.OnClientConnectionState -= OnClientConnectionState;
                    _clientManager.UnregisterBroadcast<GameAuthResponse>(OnClientAuthResponse);
                    _clientManager.UnregisterBroadcast<LocalIdentityChallenge>(OnLocalChallenge);
                }

                _clientManager = client;
                _clientManager.OnClientConnectionState += OnClientConnectionState;
                _clientManager.RegisterBroadcast<GameAuthResponse>(OnClientAuthResponse);
                _clientManager.RegisterBroadcast<LocalIdentityChallenge>(OnLocalChallenge);
            }

            ServerManager server = InstanceFinder.ServerManager;
            if (server != null && server != _serverManager)
            {
                _serverManager?.UnregisterBroadcast<GameAuthRequest>(OnServerAuthRequest);
                _serverManager?.UnregisterBroadcast<LocalIdentityProof>(OnLocalProof);
                _serverManager = server;
                // The false argument lets these messages arrive from connections that are not yet
                // authenticated, which these messages always are.
                _serverManager.RegisterBroadcast<GameAuthRequest>(OnServerAuthRequest, false);
                _serverManager.RegisterBroadcast<LocalIdentityProof>(OnLocalProof, false);
            }
        }

        private void OnClientConnectionState(FishNet.Transporting.ClientConnectionStateArgs args)
        {
            Debug.Log($"Game auth: local FishNet state changed to {args.ConnectionState}.");
            // Reacts only once the local client connection has fully started.
            if (args.ConnectionState != FishNet.Transporting.LocalConnectionState.Started || _clientManager == null)
                return;

            // A local session sends the fixed marker token instead of a real one; the player's
            // identity is proven later in the nonce challenge.
            if (AuthState.CurrentSession?.IsLocal == true)
            {
                _clientManager.Broadcast(new GameAuthRequest { Token = "local-v1" });
                return;
            }

            // Without a token the client stops its own connection rather than send a request the
            // server would reject.
            string token = AuthState.CurrentSession?.Token ?? string.Empty;
            if (string.IsNullOrWhiteSpace(token))
            {
                Debug.LogError("Game authentication cannot start without an auth session token.");
                _clientManager.StopConnection();
                return;
            }

            _clientManager.Broadcast(new GameAuthRequest { Token = token });
            Debug.Log("Game auth: session token sent to the game server.");
        }

        private void OnServerAuthRequest(NetworkConnection connection, GameAuthRequest request, FishNet.Transporting.Channel channel)
        {
            Debug.Log($"Game auth: token received from client {connection?.ClientId}.");
            // Rejects requests from clients that are not pending, such as ones never begun,
            // already finished or timed out, and requests with a blank token.
            if (connection == null || !_pendingClients.Contains(connection.ClientId) || string.IsNullOrWhiteSpace(request.Token))
            {
                Reject(connection, "Sesion de juego invalida.");
                return;
            }

            // A repeat request that arrives while the first is still being handled is ignored
            // silently.
            if (!_validatingClients.Add(connection.ClientId))
                return;

            // A non-batch host accepts only the local marker, and only while its local world is
            // active. It answers with a fresh nonce, while batch servers validate the token
            // remotely.
            if (!Application.isBatchMode)
            {
                if (request.Token != "local-v1" || ServerBootstrap.Instance?.LocalWorldActive != true)
                {
                    Reject(connection, "Actualiza el juego para unirte a esta partida.");
                    return;
                }
                string challenge = LocalPlayerIdentity.NewNonce();
                _localChallenges[connection.ClientId] = challenge;
                _serverManager?.Broadcast(connection, new LocalIdentityChallenge { Nonce = challenge }, false);
                return;
            }

            // The attempt number current at this moment is passed on, so ValidateToken can tell
            // whether the client was restarted while it waited.
            StartCoroutine(ValidateToken(connection, request.Token, _attempts[connection.ClientId]));
        }

        private void OnLocalChallenge(LocalIdentityChallenge challenge, FishNet.Transporting.Channel channel)
        {
            if (AuthState.CurrentSession?.IsLocal != true || _clientManager == null)
                return;
            // Signs the server's nonce with the persistent key and the session username. Any
            // exception, such as Prove rejecting an invalid name, logs only the exception type and
            // drops the connection.
            try { _clientManager.Broadcast(LocalPlayerIdentity.Current.Prove(challenge.Nonce, AuthState.CurrentSession.Username)); }
            catch (System.Exception error) { Debug.LogWarning("Local identity could not connect: " + error.GetType().Name); _clientManager.StopConnection(); }
        }

        private void OnLocalProof(NetworkConnection connection, LocalIdentityProof proof, FishNet.Transporting.Channel channel)
        {
            if (Application.isBatchMode || connection == null || !connection.IsActive)
                return;
            // Removing the challenge consumes the nonce, so a replayed proof finds no challenge
            // and is rejected.
            if (!_pendingClients.Contains(connection.ClientId) ||
                !_localChallenges.Remove(connection.ClientId, out string challenge) ||
                !LocalPlayerIdentity.Verify(proof, challenge, out string id))
            {
                Reject(connection, "No se pudo validar al jugador de esta partida.");
                return;
            }
            ForgetConnection(connection);

            // If the proving key is the world owner's identity, the player is mapped to the
            // owner's account id; any other key uses its key-derived id as the account id.
            LocalWorldInfo world = LocalGameSession.Instance?.World;
            string accountID = world != null && world.ownerIdentityId == id
                ? world.ownerAccountId
                : id;
            _serverManager?.Broadcast(connection, new GameAuthResponse { Success = true, Message = string.Empty }, false);
            ServerAuthenticated?.Invoke(connection, new AuthSession(accountID, proof.Name, "", "", true));
        }

        private IEnumerator ValidateToken(NetworkConnection connection, string token, long attempt)
        {
            Debug.Log($"Game auth: validating client {connection.ClientId} with the auth backend.");
            AuthApiResult result = null;
            // The result stays null if the callback never assigns it, and the check below then
            // rejects the client.
            yield return _apiClient.Me(token, response => result = response);

            // Continues only if the client is still connected, its attempt number is unchanged,
            // and this coroutine wins the Remove from pending. If the timeout removed the entry
            // first, Remove returns false and this coroutine stops.
            if (connection == null || !connection.IsActive || !_attempts.TryGetValue(connection.ClientId, out long currentAttempt)
                || currentAttempt != attempt || !_pendingClients.Remove(connection.ClientId))
            {
                yield break;
            }

            _validatingClients.Remove(connection.ClientId);
            _attempts.Remove(connection.ClientId);
            _localChallenges.Remove(connection.ClientId);
            // Success requires a successful result that carries a session with a non-blank account
            // id.
            if (result?.Success != true || result.Session == null || string.IsNullOrWhiteSpace(result.Session.AccountId))
            {
                Reject(connection, "No se pudo validar la sesion de juego.");
                yield break;
            }

            _serverManager?.Broadcast(connection, new GameAuthResponse { Success = true, Message = string.Empty }, false);
            Debug.Log($"Game auth: account '{result.Session.Username}' ({result.Session.AccountId}) validated for client {connection.ClientId}.");
            ServerAuthenticated?.Invoke(connection, result.Session);
        }

        private IEnumerator AuthenticationTimeout(NetworkConnection connection, long attempt)
        {
            yield return new WaitForSecondsRealtime(AuthenticationTimeoutSeconds);
            // Races ValidateToken on the same Remove from pending, so only one of the two acts on
            // a given attempt.
            if (connection != null && connection.IsActive && _attempts.TryGetValue(connection.ClientId, out long currentAttempt) &&
                currentAttempt == attempt && _pendingClients.Remove(connection.ClientId))
            {
                Reject(connection, "La autenticacion del juego expiro.");
            }
        }

        private void Reject(NetworkConnection connection, string message)
        {
            // Null or inactive connections are ignored entirely.
            if (connection == null || !connection.IsActive)
                return;

            _pendingClients.Remove(connection.ClientId);
            _validatingClients.Remove(connection.ClientId);
            _attempts.Remove(connection.ClientId);
            _localChallenges.Remove(connection.ClientId);
            // The failure reason is sent before the immediate disconnect so the client can log it.
            _serverManager?.Broadcast(connection, new GameAuthResponse { Success = false, Message = message }, false);
            Debug.LogWarning($"Game auth rejected client {connection.ClientId}: {message}");
            connection.Disconnect(immediately: true);
        }

        private void OnClientAuthResponse(GameAuthResponse response, FishNet.Transporting.Channel channel)
        {
            if (response.Success)
            {
                Debug.Log("Game server authenticated the current account.");
                return;
            }

            // A failure is logged and the client ends its own connection.
            Debug.LogError(response.Message);
            _clientManager?.StopConnection();
        }
    }
}
