/*
 * Wraps a Snout server's JSON-over-HTTP interface. Each public method builds a path, and
 * optionally a dictionary body, and hands them to the private Request method. Request sends one
 * request, turns any failure into SnoutApiException, and deserializes the reply into the requested
 * result type. An instance holds a normalized server address and a session token, and calls marked
 * as needing auth fail with status 401 before sending when Token is empty, so callers must set
 * Token first. All instances share one serializer, guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace Snout
{
    /// <summary>
    /// Status is the HTTP status when the server answered. It is 0 for failures with no status: a
    /// bad address, an oversized file, a network error or an unreadable reply. It is 401 when
    /// Request finds no token.
    /// </summary>
    sealed class SnoutApiException : Exception
    {
        int _status;
        public int Status { get => _status; private set => _status = value; }
        public SnoutApiException(string message, int status) : base(message) { Status = status; }
        /// <summary>
        /// This is true both for a server-side 401 and for the local empty-token check in Request.
        /// </summary>
        public bool IsAuthFailure { get { return Status == 401; } }
    }

    // Talks to a Snout server. One call = one HTTP request = one JSON
    // exchange. Nothing here knows anything about the UI: every method
    // returns plain data, or throws SnoutApiException with a message that is
    // safe to show to a person, which the UI can do directly without
    // deciding how to word it.
    sealed class SnoutApi
    {
        public const string DefaultServer = "https://203.0.113.10:8788";

        /// <summary>
        /// One serializer serves every instance. Its limit of 4,000,000 characters of JSON applies
        /// to both directions, so a larger reply fails to deserialize and surfaces as the "could
        /// not read" error.
        /// </summary>
        static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 4000000 };
        /// <summary>
        /// Every Serialize and Deserialize call locks on this object, because the shared serializer
        /// may be used by callers on different threads at once.
        /// </summary>
        static readonly object SerializerSync = new object();

        string _server;
        string _token;

        static SnoutApi()
        {
            // This runs once, before the type is first used. It changes process-wide
            // ServicePointManager settings, restricting TLS to 1.2 and allowing 12 connections per
            // host for all HTTP code in the process, not just this class.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 12;
        }

        public SnoutApi(string server)
        {
            _server = Normalize(server);
        }

        public string Server
        {
            get { return _server; }
            set { _server = Normalize(value); }
        }

        public string Token { get => _token; set => _token = value; }

        public static string Normalize(string server)
        {
            string value = (server ?? string.Empty).Trim();
            if (value.Length == 0) value = DefaultServer;
            if (value.IndexOf("://", StringComparison.Ordinal) < 0) value = "http://" + value;
            value = value.TrimEnd('/');

            Uri parsed;
            if (!Uri.TryCreate(value, UriKind.Absolute, out parsed)) throw new SnoutApiException("That server address is not valid.", 0);
            return value;
        }

        public static bool IsLoopback(string server)
        {
            try
            {
                Uri uri = new Uri(Normalize(server));
                // Any failure, including an invalid address rejected by Normalize, yields false
                // instead of throwing; empty input is judged as DefaultServer.
                return uri.IsLoopback || uri.Host == "localhost" || uri.Host == "127.0.0.1";
            }
            catch { return false; }
        }

        public static int PortOf(string server, int fallback)
        {
            try { Uri uri = new Uri(Normalize(server)); return uri.Port > 0 ? uri.Port : fallback; }
            catch { return fallback; }
        }

        public PingResult Ping()
        {
            return Request<PingResult>("GET", "/api/ping", null, false);
        }

        public AuthResult Login(string username, string password)
        {
            return Request<AuthResult>("POST", "/api/login", new Dictionary<string, object>
            {
                { "Username", username },
                { "Password", password },
            }, false);
        }

        public AuthResult Register(string username, string displayName, string password)
        {
            return Request<AuthResult>("POST", "/api/register", new Dictionary<string, object>
            {
                { "Username", username },
                { "DisplayName", displayName },
                { "Password", password },
            }, false);
        }

        public UserDto Me()
        {
            return Request<UserDto>("GET", "/api/me", null, true);
        }

        public List<ChatDto> Chats()
        {
            ChatListResult result = Request<ChatListResult>("GET", "/api/chats", null, true);
            // A reply with no Chats list becomes an empty list, so callers can iterate without a
            // null check; Messages, Sync, SearchUsers and Calls do the same for their lists.
            return result.Chats ?? new List<ChatDto>();
        }

        public MessageListResult Messages(string chatId, long before, int limit)
        {
            // chatId is escaped so characters such as '&' or spaces cannot split the query; limit
            // and before are plain numbers and need no escaping.
            string path = "/api/messages?chatId=" + Uri.EscapeDataString(chatId) + "&limit=" + limit + "&before=" + before;
            MessageListResult result = Request<MessageListResult>("GET", path, null, true);
            if (result.Messages == null) result.Messages = new List<MessageDto>();
            return result;
        }

        public MessageDto Send(string chatId, string text)
        {
            return Request<MessageDto>("POST", "/api/messages", new Dictionary<string, object>
            {
                { "ChatId", chatId },
                { "Text", text },
            }, true);
        }

        public MessageDto Send(string chatId, OutgoingMessage message)
        {
            // Empty strings stand in for missing text, media or reply, so all four fields are
            // always sent; only the Id of the replied-to message goes over the wire.
            return Request<MessageDto>("POST", "/api/messages", new Dictionary<string, object>
            {
                { "ChatId", chatId },
                { "Text", message.Text ?? "" },
                { "MediaId", message.MediaId ?? "" },
                { "ReplyToId", message.Reply != null ? message.Reply.Id : "" },
            }, true);
        }

        public List<MediaDto> MediaLibrary(string kind)
        { return Request<MediaLibrary>("GET", "/api/media-library?kind=" + Uri.EscapeDataString(kind), null, true).Items; }
        public MediaDto Media(string id)
        { return Request<MediaDto>("GET", "/api/media?id=" + Uri.EscapeDataString(id), null, true); }
        public MessageDto ChangeMessage(string action, string id, string text)
        { return Request<MessageDto>("POST", "/api/message", new Dictionary<string, object>{{"Action",action},{"Id",id},{"Text",text??""}}, true); }
        public MessageListResult SearchMessages(string chatId, string query, long before)
        { return Request<MessageListResult>("GET", "/api/search?chatId="+Uri.EscapeDataString(chatId)+"&q="+Uri.EscapeDataString(query)+"&before="+before, null, true); }
        public MediaDto UploadMedia(string filename, string kind)
        {
            // The size on disk is checked before reading so a large file is never loaded; the
            // second check covers a file that grew between the two calls. The limit is 1048576
            // bytes, and its base64 form of about 1.4 million characters fits the serializer
            // limit.
            if (new System.IO.FileInfo(filename).Length > 1048576) throw new SnoutApiException("Choose media smaller than 1 MB.",0);
            byte[] data = System.IO.File.ReadAllBytes(filename);
            if (data.Length > 1048576) throw new SnoutApiException("Choose media smaller than 1 MB.",0);
            // Name drops the folder and extension, so "C:\pics\cat.png" is sent as "cat".
            return Request<MediaDto>("POST","/api/media",new Dictionary<string,object>{{"Data",Convert.ToBase64String(data)},{"Kind",kind},{"Name",System.IO.Path.GetFileNameWithoutExtension(filename)}},true);
        }

        public SyncResult Sync(long since)
        {
            SyncResult result = Request<SyncResult>("GET", "/api/sync?since=" + since, null, true);
            if (result.Messages == null) result.Messages = new List<MessageDto>();
            return result;
        }

        public void MarkRead(string chatId)
        {
            Request<SimpleResult>("POST", "/api/read", new Dictionary<string, object> { { "ChatId", chatId } }, true);
        }

        public List<UserDto> SearchUsers(string query)
        {
            UserListResult result = Request<UserListResult>("GET", "/api/users?q=" + Uri.EscapeDataString(query ?? string.Empty), null, true);
            return result.Users ?? new List<UserDto>();
        }

        public ChatDto OpenChat(string peerId)
        {
            return Request<ChatDto>("POST", "/api/chats", new Dictionary<string, object> { { "PeerId", peerId } }, true);
        }

        public UserDto UpdateProfile(string displayName)
        {
            return Request<UserDto>("POST", "/api/profile", new Dictionary<string, object> { { "DisplayName", displayName } }, true);
        }

        public void ChangePassword(string current, string next)
        {
            Request<SimpleResult>("POST", "/api/password", new Dictionary<string, object> { { "Current", current }, { "Next", next } }, true);
        }

        /// <summary>
        /// Every error is swallowed here, including the empty-token check and network failures, so
        /// Logout never throws.
        /// </summary>
        public void Logout() { try { Request<SimpleResult>("POST", "/api/logout", null, true); } catch { } }

        public List<CallDto> Calls() { return Request<CallsResult>("GET","/api/calls",null,true).Calls ?? new List<CallDto>(); }
        public CallDto Call(string id,long after) { return Request<CallDto>("GET","/api/call?id="+Uri.EscapeDataString(id)+"&after="+after,null,true); }
        /// <summary>
        /// The optional arguments are sent even when they are null or false, so the server receives
        /// all five fields on every action.
        /// </summary>
        public CallDto CallAction(string action,string id,string peerId = null,bool video = false,string signal = null) { return Request<CallDto>("POST","/api/call",new Dictionary<string,object>{{"Action",action},{"Id",id},{"PeerId",peerId},{"Video",video},{"Signal",signal}},true); }

        /// <summary>
        /// Sends one request to the server address plus path. It returns the deserialized body for
        /// a 2xx status and default(T) for an empty 2xx body. Every failure is thrown as
        /// SnoutApiException: status 0 for connection, timeout and parse problems, or the HTTP
        /// status with the server's message when it sent one.
        /// </summary>
        T Request<T>(string method, string path, object body, bool auth)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_server + path);
            // Only when the address equals DefaultServer, ignoring case, does this request replace
            // normal certificate validation; every other address uses the default checks.
            if (string.Equals(_server, DefaultServer, StringComparison.OrdinalIgnoreCase))
                request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                {
                    if (certificate == null) return false;
                    using (SHA256 sha = SHA256.Create())
                        return BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", "") == "9E60054E41D0690527CA6DA59A2A29958278E69507FB354DD94D3ED88A1F0128";
                };
            request.Method = method;
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;
            // KeepAlive off makes every call open a new connection, and a null Proxy bypasses any
            // system proxy settings.
            request.KeepAlive = false;
            request.Proxy = null;
            request.UserAgent = "Snout/1.3.1";

            if (auth)
            {
                // This check runs before anything is sent and reports status 401, so IsAuthFailure
                // treats a missing token the same as a token the server rejected.
                if (string.IsNullOrEmpty(Token)) throw new SnoutApiException("You are signed out.", 401);
                request.Headers["X-Snout-Token"] = Token;
            }

            byte[] payload = null;
            if (body != null)
            {
                string json;
                lock (SerializerSync) json = Serializer.Serialize(body);
                payload = Encoding.UTF8.GetBytes(json);
                // ContentLength is the UTF-8 byte count rather than the string length; they differ
                // whenever the JSON contains non-ASCII text.
                request.ContentLength = payload.Length;
            }

            HttpWebResponse response = null;
            try
            {
                // The body is written here, before GetResponse, so a connection that fails while
                // sending it is reported like one that fails while waiting for the answer.
                if (payload != null) using (var stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException error)
            {
                // An HTTP error status arrives as a WebException that carries a Response. That
                // response is kept and read below like a success, so the server's error text can
                // be shown.
                response = error.Response as HttpWebResponse;
                if (response == null)
                {
                    // With no response at all, only a timeout gets its own message. Every other
                    // cause, such as a name lookup failure, a refused connection or a rejected
                    // certificate, gets the connection message with status 0.
                    string note = error.Status == WebExceptionStatus.Timeout
                        ? "The server took too long to answer."
                        : "Could not connect securely to the Snout server.";
                    throw new SnoutApiException(note, 0);
                }
            }

            using (response)
            {
                try
                {
                    using (var stream = response.GetResponseStream())
                    using (var reader = new System.IO.StreamReader(stream ?? new System.IO.MemoryStream(), Encoding.UTF8))
                    {
                        string text = reader.ReadToEnd();
                        int status = (int)response.StatusCode;
                        if (status < 200 || status >= 300)
                        {
                            string note = "The server returned an error (" + status + ").";
                            if (!string.IsNullOrEmpty(text))
                            {
                                try
                                {
                                    Dictionary<string, object> failure;
                                    // The error body is read as a JSON object. A non-null "Error"
                                    // field replaces the generic note, so a 409 reply of
                                    // {"Error":"Name taken"} throws "Name taken" with Status 409.
                                    // Any parse failure keeps "The server returned an error
                                    // (409)."
                                    lock (SerializerSync) failure = Serializer.Deserialize<Dictionary<string, object>>(text);
                                    if (failure != null && failure.ContainsKey("Error") && failure["Error"] != null)
                                        note = Convert.ToString(failure["Error"]);
                                }
                                catch { }
                            }
                            throw new SnoutApiException(note, status);
                        }

                        // An empty 2xx body returns default(T), which is null for the class result
                        // types used by the public methods.
                        if (string.IsNullOrEmpty(text)) return default(T);
                        lock (SerializerSync) return Serializer.Deserialize<T>(text);
                    }
                }
                catch (SnoutApiException)
                {
                    // The status-bearing exceptions thrown above are rethrown unchanged, so the
                    // general handler below does not replace them.
                    throw;
                }
                catch (Exception)
                {
                    // Everything else, such as stream read errors, invalid JSON or JSON that does
                    // not fit T, becomes a status 0 error with one fixed message.
                    throw new SnoutApiException("The server sent a response Snout could not read.", 0);
                }
            }
        }
    }
}
