// Stand-in for the account (sign-in) service: login, me, logout and heartbeat over HTTP on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SelroFen.AccountServer
{
    /// <summary>
    /// Accounts come from a JSON file; tokens are issued at login, checked by me and heartbeat and
    /// revoked at logout, all in memory.
    /// </summary>
    public sealed class AccountService : IDisposable
    {
        private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(1);

        private sealed class Account
        {
            public string accountId;
            public string username;
            public string password;
        }

        private sealed class AccountFile
        {
            public List<Account> accounts = new List<Account>();
        }

        private sealed class Session
        {
            public Account Account;
            public DateTime ExpiresAt;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Account> _accounts;
        private readonly ConcurrentDictionary<string, Session> _sessions = new ConcurrentDictionary<string, Session>();

        public string BaseUrl { get; }

        public AccountService(int port, string accountsPath = null)
        {
            accountsPath ??= Path.Combine(AppContext.BaseDirectory, "accounts.json");
            _accounts = JsonConvert.DeserializeObject<AccountFile>(File.ReadAllText(accountsPath)).accounts;
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Listen);
        }

        public void Dispose()
        {
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { Handle(context); }
                catch (Exception exception) { Reply(context, 500, Error("INTERNAL_ERROR", exception.Message)); }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string route = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath.TrimEnd('/');
            switch (route)
            {
                case "POST /api/v1/auth/login": Login(context); break;
                case "GET /api/v1/auth/me": WithSession(context, (token, session) => Reply(context, 200, Me(session))); break;
                case "POST /api/v1/auth/heartbeat":
                    WithSession(context, (token, session) =>
                    {
                        session.ExpiresAt = DateTime.UtcNow + SessionLifetime;
                        Reply(context, 200, Me(session));
                    });
                    break;
                case "POST /api/v1/auth/logout":
                    WithSession(context, (token, session) =>
                    {
                        _sessions.TryRemove(token, out _);
                        Reply(context, 204, null);
                    });
                    break;
                default: Reply(context, 404, Error("NOT_FOUND", "No such endpoint.")); break;
            }
        }

        private void Login(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            Account request;
            try { request = JsonConvert.DeserializeObject<Account>(body); }
            catch (JsonException) { request = null; }
            if (request == null || string.IsNullOrWhiteSpace(request.username) || string.IsNullOrEmpty(request.password))
            {
                Reply(context, 400, Error("VALIDATION_ERROR", "Username and password are required."));
                return;
            }

            var account = _accounts.FirstOrDefault(a =>
                string.Equals(a.username, request.username.Trim(), StringComparison.OrdinalIgnoreCase) && a.password == request.password);
            if (account == null)
            {
                Reply(context, 401, Error("INVALID_CREDENTIALS", "Wrong username or password."));
                return;
            }

            string token = Convert.ToHexString(Guid.NewGuid().ToByteArray()) + Convert.ToHexString(Guid.NewGuid().ToByteArray());
            var session = new Session { Account = account, ExpiresAt = DateTime.UtcNow + SessionLifetime };
            _sessions[token] = session;
            Reply(context, 200, new
            {
                accountId = account.accountId,
                username = account.username,
                token,
                expiresAt = session.ExpiresAt.ToString("o")
            });
        }

        private void WithSession(HttpListenerContext context, Action<string, Session> action)
        {
            string header = context.Request.Headers["Authorization"] ?? string.Empty;
            string token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7).Trim() : string.Empty;
            if (!_sessions.TryGetValue(token, out var session) || session.ExpiresAt <= DateTime.UtcNow)
            {
                _sessions.TryRemove(token, out _);
                Reply(context, 401, Error("INVALID_TOKEN", "The session is not valid."));
                return;
            }
            action(token, session);
        }

        private static object Me(Session session) => new
        {
            accountId = session.Account.accountId,
            username = session.Account.username,
            expiresAt = session.ExpiresAt.ToString("o")
        };

        private static object Error(string code, string message) => new
        {
            code,
            message,
            timestamp = DateTime.UtcNow.ToString("o")
        };

        private static void Reply(HttpListenerContext context, int status, object body)
        {
            context.Response.StatusCode = status;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }
    }
}
