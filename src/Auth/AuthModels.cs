/*
 * Data shapes for the auth endpoints: public lowercase fields that JsonUtility maps by name to the
 * request and response JSON, plus the AuthApiResult that AuthApiClient fills in for callers.
 */
using System;
using UnityEngine;

namespace SelroFen.Auth
{
    [Serializable]
    public sealed class LoginRequest
    {
        public string username = string.Empty;
        public string password = string.Empty;
        public string deviceId = string.Empty;
    }

    [Serializable]
    public sealed class LoginResponse
    {
        public string accountId = string.Empty;
        public string username = string.Empty;
        public string token = string.Empty;
        public string expiresAt = string.Empty;
    }

    [Serializable]
    public sealed class AuthMeResponse
    {
        public string accountId = string.Empty;
        public string username = string.Empty;
        public string expiresAt = string.Empty;
    }

    [Serializable]
    public sealed class AuthErrorResponse
    {
        public string code = string.Empty;
        public string message = string.Empty;
        public string timestamp = string.Empty;
    }

    /// <summary>
    /// Session is set only when a Login or Me call succeeds, and ErrorCode and ErrorMessage start
    /// empty rather than null.
    /// </summary>
    public sealed class AuthApiResult
    {
        public bool Success { get; set; }
        public bool IsNetworkError { get; set; }
        public long StatusCode { get; set; }
        public string ErrorCode { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
        public AuthSession Session { get; set; }
    }
}
