/*
 * Keeps a server-backed login alive by posting a heartbeat right after login, then every 90
 * seconds with ±10% jitter, plus once whenever the app regains focus. It listens to
 * AuthState.SessionChanged and restarts or stops its loop whenever the session changes, and local
 * sessions are never heartbeated. A 401 or 403 reply ends the game connection and clears the
 * session, while other failures are only logged and retried on the next tick. The
 * _requestInProgress flag keeps the loop and the focus handler from sending two heartbeats at
 * once.
 */
using System.Collections;
using SelroFen.Networking;
using UnityEngine;

namespace SelroFen.Auth
{
    public sealed class AuthHeartbeat : MonoBehaviour
    {
        private const float HeartbeatIntervalSeconds = 90f;
        private const float IntervalJitterRatio = 0.10f;

        [SerializeField] private ClientBootstrap clientBootstrap;

        private readonly AuthApiClient _apiClient = new AuthApiClient();
        private Coroutine _heartbeatLoop;
        private bool _requestInProgress;

        private void Awake()
        {
            // Batch mode gets no heartbeat. Disabling the component in Awake also keeps OnEnable
            // from subscribing or starting the loop.
            if (Application.isBatchMode)
            {
                enabled = false;
                return;
            }

            if (clientBootstrap == null)
            {
                clientBootstrap = FindAnyObjectByType<ClientBootstrap>();
            }
        }

        private void OnEnable()
        {
            AuthState.SessionChanged += OnSessionChanged;
            RefreshLoop();
        }

        private void OnDisable()
        {
            AuthState.SessionChanged -= OnSessionChanged;
            StopLoop();
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            if (hasFocus && AuthState.IsLoggedIn &&
                AuthState.CurrentSession?.IsLocal != true && !_requestInProgress)
            {
                StartCoroutine(SendHeartbeat());
            }
        }

        public void SetClientBootstrap(ClientBootstrap value)
        {
            clientBootstrap = value;
        }

        private void OnSessionChanged()
        {
            RefreshLoop();
        }

        private void RefreshLoop()
        {
            StopLoop();
            // Only a logged-in, non-local session on an active, enabled component gets a loop.
            // Otherwise the StopLoop call above leaves it stopped.
            if (AuthState.IsLoggedIn &&
                AuthState.CurrentSession?.IsLocal != true &&
                isActiveAndEnabled)
            {
                _heartbeatLoop = StartCoroutine(HeartbeatLoop());
            }
        }

        private void StopLoop()
        {
            if (_heartbeatLoop != null)
            {
                // Stopping the coroutine also ends any SendHeartbeat nested in it before it could
                // reset the flag, so the flag is cleared here.
                StopCoroutine(_heartbeatLoop);
                _requestInProgress = false;
            }
            _heartbeatLoop = null;
        }

        private IEnumerator HeartbeatLoop()
        {
            yield return SendHeartbeat();

            while (AuthState.IsLoggedIn)
            {
                // Random.Range on floats includes both ends, so each wait falls between 81 and 99
                // seconds of real time, unaffected by Time.timeScale.
                var jitter = Random.Range(-IntervalJitterRatio, IntervalJitterRatio);
                yield return new WaitForSecondsRealtime(
                    HeartbeatIntervalSeconds * (1f + jitter));
                if (!AuthState.IsLoggedIn)
                {
                    break;
                }

                yield return SendHeartbeat();
            }

            _heartbeatLoop = null;
        }

        private IEnumerator SendHeartbeat()
        {
            if (AuthState.CurrentSession?.IsLocal == true)
            {
                yield break;
            }

            var token = AuthState.CurrentSession?.Token ?? string.Empty;
            if (_requestInProgress || string.IsNullOrWhiteSpace(token))
            {
                yield break;
            }

            // Guards against the loop and the focus handler sending at the same time; it is
            // reset when the loop is stopped.
            _requestInProgress = true;
            AuthApiResult result = null;
            yield return _apiClient.Heartbeat(token, value => result = value);
            _requestInProgress = false;

            // A null result means the callback never ran. Both that case and success need no
            // action.
            if (result == null || result.Success)
            {
                yield break;
            }

            // The game is left first. ClearSession then raises SessionChanged, whose RefreshLoop
            // stops this loop.
            if (result.StatusCode == 401 || result.StatusCode == 403)
            {
                Debug.LogWarning("Authentication heartbeat rejected. Closing the local session.");
                if (LocalGameSession.Instance != null)
                {
                    LocalGameSession.Instance.Leave();
                }
                else
                {
                    clientBootstrap?.StopClient();
                }
                AuthState.ClearSession();
                yield break;
            }

            // Network errors (status 0) and all other non-2xx statuses land here. The session is
            // kept, and the next tick retries.
            Debug.LogWarning(
                "Authentication heartbeat failed temporarily " +
                $"(HTTP {result.StatusCode}, {result.ErrorCode}). The client will retry.");
        }
    }
}
