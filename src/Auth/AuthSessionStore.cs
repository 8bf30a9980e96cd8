/*
 * Holds the process-wide auth state: an immutable AuthSession, and the static AuthState that
 * stores the current one and raises SessionChanged whenever it is set or cleared. Listeners such
 * as the heartbeat react to that event rather than polling.
 */
using System;
using UnityEngine;

namespace SelroFen.Auth
{
    [Serializable]
    public sealed class AuthSession
    {
        public string AccountId { get; }
        public string Username { get; }
        public string Token { get; }
        public string ExpiresAt { get; }
        /// <summary>
        /// A local session counts as logged in without a token.
        /// </summary>
        public bool IsLocal { get; }

        public AuthSession(
            string accountId,
            string username,
            string token,
            string expiresAt,
            bool isLocal = false)
        {
            AccountId = accountId;
            Username = username;
            Token = token;
            ExpiresAt = expiresAt;
            IsLocal = isLocal;
        }
    }

    public static class AuthState
    {
        public static AuthSession CurrentSession { get; private set; }
        public static event Action SessionChanged;

        /// <summary>
        /// For example, a server session with a blank token is not logged in, while a local one
        /// with no token is.
        /// </summary>
        public static bool IsLoggedIn =>
            CurrentSession != null &&
            (CurrentSession.IsLocal || !string.IsNullOrWhiteSpace(CurrentSession.Token));

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetSession()
        {
            CurrentSession = null;
            SessionChanged = null;
        }

        public static void SetSession(AuthSession session)
        {
            CurrentSession = session ?? throw new ArgumentNullException(nameof(session));
            // Raised on every call, even when the same session is set again.
            SessionChanged?.Invoke();
        }

        public static void ClearSession()
        {
            // Clearing when there is no session raises no event.
            if (CurrentSession == null)
            {
                return;
            }

            CurrentSession = null;
            SessionChanged?.Invoke();
        }
    }
}
