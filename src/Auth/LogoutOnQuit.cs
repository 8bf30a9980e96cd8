/*
 * Logs the player out before the application closes, and also offers manual Logout and QuitGame.
 * While enabled, it hooks Application.wantsToQuit. If someone is logged in, the first quit request
 * is cancelled and LogoutRoutine starts. When the routine finishes, it sets _allowQuit and calls
 * Application.Quit again, so the second request passes. _logoutInProgress keeps the routine from
 * running twice at once.
 */
using System.Collections;
using SelroFen.Networking;
using UnityEngine;

namespace SelroFen.Auth
{
    public sealed class LogoutOnQuit : MonoBehaviour
    {
        [SerializeField] private ClientBootstrap clientBootstrap;

        private readonly AuthApiClient _apiClient = new();
        private bool _logoutInProgress;
        private bool _allowQuit;

        private void Awake()
        {
            if (clientBootstrap == null)
            {
                clientBootstrap = FindAnyObjectByType<ClientBootstrap>();
            }
        }

        private void OnEnable()
        {
            Application.wantsToQuit += WantsToQuit;
        }

        private void OnDisable()
        {
            Application.wantsToQuit -= WantsToQuit;
        }

        public void Logout()
        {
            if (_logoutInProgress)
            {
                return;
            }

            StartCoroutine(LogoutRoutine(quitWhenComplete: false));
        }

        public void QuitGame()
        {
            if (_logoutInProgress)
            {
                return;
            }

            StartCoroutine(LogoutRoutine(quitWhenComplete: true));
        }

        private bool WantsToQuit()
        {
            if (_allowQuit || !AuthState.IsLoggedIn)
            {
                return true;
            }

            if (!_logoutInProgress)
            {
                StartCoroutine(LogoutRoutine(quitWhenComplete: true));
            }

            // Returning false cancels this quit request; the routine asks to quit again once it is
            // done.
            return false;
        }

        private IEnumerator LogoutRoutine(bool quitWhenComplete)
        {
            _logoutInProgress = true;
            // The token is read before the game is left and before the session is cleared.
            var token = AuthState.CurrentSession?.Token ?? string.Empty;
            if (LocalGameSession.Instance != null)
            {
                LocalGameSession.Instance.Leave();
                // Checks once per frame until the local game reports Idle.
                while (LocalGameSession.Instance.State != LocalGameState.Idle)
                {
                    yield return null;
                }
            }
            else
            {
                clientBootstrap?.StopClient();
            }

            // The server call is skipped for a local session or an empty token. A null session
            // with a token still makes the call.
            if (AuthState.CurrentSession?.IsLocal != true && !string.IsNullOrWhiteSpace(token))
            {
                // The result is discarded, and the session is cleared whether the server call
                // succeeds or fails.
                yield return _apiClient.Logout(token, null);
            }

            AuthState.ClearSession();
            _logoutInProgress = false;

            if (quitWhenComplete)
            {
                // Set before Quit so that WantsToQuit lets this second request through.
                _allowQuit = true;
                Application.Quit();
            }
        }
    }
}
