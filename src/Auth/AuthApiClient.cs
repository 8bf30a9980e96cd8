/*
 * Wraps the account server's auth endpoints as Unity coroutines. Login posts credentials plus a
 * device id as JSON, while Me, Logout and Heartbeat send the bearer token with an empty body. Each
 * call builds a UnityWebRequest through one of two factory helpers, yields until it finishes,
 * turns it into an AuthApiResult and passes that to the callback. ParseCommonResult decides
 * success from the transport result and HTTP status and reads the server's error body, and Login
 * and Me then read their own response bodies on top of it. Callers must run the returned
 * enumerator, for example with StartCoroutine, or nothing is sent.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace SelroFen.Auth
{
    public sealed class AuthApiClient
    {
        /// <summary>
        /// Applied to every request as UnityWebRequest.timeout, which is measured in seconds.
        /// </summary>
        private const int RequestTimeoutSeconds = 10;

        public static string BaseUrl => AccountEndpoint.BaseUrl;

        public IEnumerator Login(string username, string password, Action<AuthApiResult> completed)
        {
            var request = new LoginRequest
            {
                username = username,
                password = password,
                deviceId = DeviceIdProvider.GetDeviceId()
            };

            // The using declaration disposes the request when the coroutine ends, after completed
            // has been called.
            using var web = CreateJsonRequest(
                BaseUrl + "/api/v1/auth/login",
                UnityWebRequest.kHttpVerbPOST,
                JsonUtility.ToJson(request));

            yield return web.SendWebRequest();
            completed(ParseLoginResult(web));
        }

        public IEnumerator Me(string token, Action<AuthApiResult> completed)
        {
            using var web = CreateAuthorizedRequest(
                BaseUrl + "/api/v1/auth/me",
                UnityWebRequest.kHttpVerbGET,
                token);

            yield return web.SendWebRequest();

            var result = ParseCommonResult(web);
            if (result.Success)
            {
                try
                {
                    // The me response carries no token, so the session reuses the token the caller
                    // passed in.
                    var response = JsonUtility.FromJson<AuthMeResponse>(web.downloadHandler.text);
                    result.Session = new AuthSession(
                        response.accountId,
                        response.username,
                        token,
                        response.expiresAt);
                }
                catch (Exception exception)
                {
                    // A 2xx reply whose body cannot be parsed becomes a failure with
                    // INVALID_RESPONSE, keeping the original status code.
                    result.Success = false;
                    result.ErrorCode = "INVALID_RESPONSE";
                    result.ErrorMessage = exception.Message;
                }
            }

            completed(result);
        }

        public IEnumerator Logout(string token, Action<AuthApiResult> completed = null)
        {
            using var web = CreateAuthorizedRequest(
                BaseUrl + "/api/v1/auth/logout",
                UnityWebRequest.kHttpVerbPOST,
                token);

            yield return web.SendWebRequest();
            completed?.Invoke(ParseCommonResult(web));
        }

        public IEnumerator Heartbeat(string token, Action<AuthApiResult> completed = null)
        {
            using var web = CreateAuthorizedRequest(
                BaseUrl + "/api/v1/auth/heartbeat",
                UnityWebRequest.kHttpVerbPOST,
                token);

            yield return web.SendWebRequest();
            completed?.Invoke(ParseCommonResult(web));
        }

        private static UnityWebRequest CreateJsonRequest(
            string url,
            string method,
            string json)
        {
            // Sends the JSON as UTF-8 bytes and buffers the reply so the parsers can read
            // downloadHandler.text.
            var request = new UnityWebRequest(url, method)
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json)),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = RequestTimeoutSeconds
            };

            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Accept", "application/json");
            return request;
        }

        private static UnityWebRequest CreateAuthorizedRequest(
            string url,
            string method,
            string token)
        {
            // There is no upload handler, so these requests go out with an empty body even for
            // POST.
            var request = new UnityWebRequest(url, method)
            {
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = RequestTimeoutSeconds
            };

            request.SetRequestHeader("Accept", "application/json");
            // The token is appended as is, so an empty token still produces the header and the
            // server's reply decides the outcome.
            request.SetRequestHeader("Authorization", "Bearer " + token);
            return request;
        }

        private static AuthApiResult ParseLoginResult(UnityWebRequest request)
        {
            var result = ParseCommonResult(request);
            if (!result.Success)
            {
                return result;
            }

            try
            {
                var session = JsonUtility.FromJson<LoginResponse>(request.downloadHandler.text);
                // A 2xx reply without a nonblank token is rejected here, so a successful Login
                // result always carries a session with a token.
                if (session == null || string.IsNullOrWhiteSpace(session.token))
                {
                    result.Success = false;
                    result.ErrorCode = "INVALID_RESPONSE";
                    result.ErrorMessage = "The authentication response did not contain a token.";
                    return result;
                }

                result.Session = new AuthSession(
                    session.accountId,
                    session.username,
                    session.token,
                    session.expiresAt);
            }
            catch (Exception exception)
            {
                result.Success = false;
                result.ErrorCode = "INVALID_RESPONSE";
                result.ErrorMessage = exception.Message;
            }

            return result;
        }

        private static AuthApiResult ParseCommonResult(UnityWebRequest request)
        {
            var httpStatusCode = request.responseCode;
            // A connection error or a status of 0 (no HTTP response received) counts as a network
            // error, so callers can tell an unreachable server from a rejection.
            var networkError =
                request.result == UnityWebRequest.Result.ConnectionError ||
                httpStatusCode == 0;
            // Only 2xx counts as success: for example, 204 succeeds, while 401 or 500 fails with
            // IsNetworkError false.
            var success = !networkError && httpStatusCode >= 200 && httpStatusCode < 300;
            var result = new AuthApiResult
            {
                Success = success,
                IsNetworkError = networkError,
                StatusCode = httpStatusCode
            };

            if (success)
            {
                return result;
            }

            var body = request.downloadHandler?.text ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(body))
            {
                try
                {
                    // Error bodies are read as JSON with code and message. A body that fails to
                    // parse is ignored, and the fallback below supplies the message.
                    var error = JsonUtility.FromJson<AuthErrorResponse>(body);
                    result.ErrorCode = error?.code ?? string.Empty;
                    result.ErrorMessage = error?.message ?? string.Empty;
                }
                catch
                {
                }
            }

            // For example, a 502 with an HTML page leaves ErrorMessage empty, so it takes
            // request.error, or the fixed text if that is null.
            if (string.IsNullOrWhiteSpace(result.ErrorMessage))
            {
                result.ErrorMessage = request.error ?? "Authentication request failed.";
            }

            return result;
        }
    }
}
