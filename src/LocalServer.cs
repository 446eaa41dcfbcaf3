/*
 * Runs a small HTTP/1.1 JSON server on a TCP port and keeps accounts, direct chats, messages,
 * media and session tokens in one store.json file in the data directory, while voice and video
 * calls live only in memory. TryStart loads the store, opens the listener and starts a background
 * accept thread. Each accepted connection goes to a pool thread that reads one request, hands it
 * to Dispatch and writes one answer before closing. Dispatch holds a single lock around Route, so
 * every handler reads and changes the shared store and call list one request at a time, and each
 * handler that changes the store rewrites the whole file through SaveStore. A store-wide Seq
 * counter numbers every new or changed message, and clients use it both to page back through a
 * chat and to fetch only what changed since their last sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Snout
{
    // The Snout backend, running on this computer: a listening socket
    // and a JSON file of accounts, chats and messages.
    internal static class LocalServer
    {
        /// <summary>
        /// The serializer and every list in the store are shared across pool threads; all store
        /// access after startup goes through Dispatch's lock on Sync, which serializes requests one
        /// at a time. MaxJsonLength is lifted off its default of about 2 M characters: a store
        /// holding media passes that soon, and one media answer holds up to 1.4 M characters.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Dispatch holds this for the whole of Route and also while the successful answer is
        /// serialized, so no handler ever sees a half-changed store. Error answers are built after
        /// the lock is released.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Calls live in memory only and end with the process. The records keep every signal;
        /// CallView cuts each down to what one asker sees. _callSeq numbers the signals.
        /// </summary>
        private static readonly List<CallDto> Calls = new List<CallDto>();
        /// <summary>
        /// One counter shared by all calls, so signal numbers rise across every call rather than
        /// restarting per call. It starts at 0 with each process.
        /// </summary>
        private static long _callSeq;

        /// <summary>
        /// Set only after Start succeeds; Stop clears it.
        /// </summary>
        private static TcpListener _listener;
        private static Thread _thread;
        /// <summary>
        /// Volatile because the accept thread reads it in its loop while TryStart and Stop write it
        /// from other threads.
        /// </summary>
        private static volatile bool _running;
        /// <summary>
        /// Loaded by TryStart before the socket opens; all handlers read and change this one
        /// object.
        /// </summary>
        private static ServerStore _store;
        /// <summary>
        /// Kept so that SaveStore, which takes no arguments, knows where to write store.json.
        /// </summary>
        private static string _dataDirectory;

        public static bool IsRunning { get { return _running; } }

        public static int Port { get; private set; }

        /// <summary>
        /// Whole milliseconds since the Unix epoch in UTC; the cast drops the fraction. These
        /// values stamp CreatedAt and message At.
        /// </summary>
        public static long NowMs()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        // Claims the port and starts answering requests.
        public static bool TryStart(int port, string dataDirectory, bool listenAll, out string error)
        {
            // Answers true for an already running server on the same port, false with a message
            // for a different port, and otherwise true only if the store loaded and the socket
            // opened.
            error = null;

            // Already running on the same port: nothing to do. Restarting
            // over a live server would strand every open conversation.
            if (_running && Port == port)
            {
                return true;
            }

            if (_running)
            {
                error = "The local Snout server is already running on port " + Port + ".";
                return false;
            }

            try
            {
                // Does nothing when the directory already exists.
                Directory.CreateDirectory(dataDirectory);
                _dataDirectory = dataDirectory;
                // The store is in memory before the listener opens, so the first request can never
                // find it missing.
                _store = LoadStore(dataDirectory);

                // IPAddress.Any accepts connections on every network interface, so other computers
                // can reach the server; Loopback accepts them only from this computer.
                TcpListener listener = new TcpListener(
                    listenAll ? IPAddress.Any : IPAddress.Loopback,
                    port);
                // Throws when the port is already taken; the catch below turns that into a false
                // result with the exception's message.
                listener.Start();

                _listener = listener;
                Port = port;
                // Set before the thread starts, or AcceptLoop would see false and leave at once.
                _running = true;

                _thread = new Thread(AcceptLoop);
                // A background thread does not keep the process alive once the window closes.
                _thread.IsBackground = true;
                _thread.Name = "Snout local server";
                _thread.Start();

                Log.Write("Local Snout server listening on port " + port +
                    (listenAll ? " (all interfaces)." : " (loopback)."));
                return true;
            }
            catch (Exception ex)
            {
                // Leaves IsRunning false so a later TryStart can try again, on this port or
                // another.
                _running = false;
                error = ex.Message;
                Log.Write("Local Snout server could not start on port " + port, ex);
                return false;
            }
        }

        /// <summary>
        /// Clears _running first, so AcceptLoop, woken by the exception that stopping the listener
        /// raises in AcceptTcpClient, returns instead of waiting again. Requests already on pool
        /// threads still finish, and the store and the call list stay in memory.
        /// </summary>
        public static void Stop()
        {
            _running = false;
            try
            {
                if (_listener != null)
                {
                    _listener.Stop();
                    _listener = null;
                }
            }
            catch
            {
            }
        }

        // ------------------------------------------------------------
        // Storage
        // ------------------------------------------------------------

        private static ServerStore LoadStore(string directory)
        {
            // The whole store is one JSON file in the data directory.
            string path = Path.Combine(directory, "store.json");
            ServerStore store = null;

            try
            {
                if (File.Exists(path))
                {
                    string text = File.ReadAllText(path);
                    // A file holding only null also gives a null store and falls through to a
                    // fresh one below.
                    store = Json.Deserialize<ServerStore>(text);
                }
            }
            catch (Exception ex)
            {
                // A file that cannot be read or parsed is copied aside as store.json.broken,
                // replacing any earlier copy, so the fresh store's first save does not destroy the
                // only remaining copy.
                Log.Write("Could not read the local server store; starting a fresh one.", ex);
                try
                {
                    File.Copy(path, path + ".broken", true);
                }
                catch
                {
                }
            }

            if (store == null)
            {
                store = new ServerStore();
            }

            // Fills in any list or map absent from the file, so every handler can walk them
            // without checking for null.
            if (store.Users == null) store.Users = new List<ServerUser>();
            if (store.Chats == null) store.Chats = new List<ServerChat>();
            if (store.Messages == null) store.Messages = new List<ServerMessage>();
            if (store.Tokens == null) store.Tokens = new Dictionary<string, string>();
            if (store.Read == null) store.Read = new Dictionary<string, long>();
            if (store.Media == null) store.Media = new List<ServerMedia>();

            // A server with nobody on it is a dead end: there is no one
            // to write to and no one to ask. Seed one account this
            // server is known by, so there is always someone there.
            bool hasWelcome = false;
            foreach (ServerUser user in store.Users)
            {
                if (user.Username == "snout")
                {
                    hasWelcome = true;
                    break;
                }
            }

            if (!hasWelcome)
            {
                // The welcome account's password is a fresh GUID that is hashed and then
                // discarded.
                byte[] salt = NewSalt();
                store.Users.Add(new ServerUser
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Username = "snout",
                    DisplayName = "Snout Team",
                    Salt = Convert.ToBase64String(salt),
                    Hash = HashPassword(Guid.NewGuid().ToString("N"), salt),
                    Color = Palette[0],
                    CreatedAt = NowMs()
                });
                // SaveStore writes the static _store rather than a parameter, so it must be set
                // before the save; TryStart assigns the same object again afterwards.
                _store = store;
                SaveStore();
            }

            return store;
        }

        /// <summary>
        /// Rewrites the whole store on each call. A failure is only logged: the change stays in
        /// memory and the handler still answers as if it had been saved.
        /// </summary>
        private static void SaveStore()
        {
            try
            {
                string path = Path.Combine(_dataDirectory, "store.json");
                string temp = path + ".tmp";
                // The full store is written to a temporary file first, so a failure while writing
                // leaves store.json as it was.
                File.WriteAllText(temp, Json.Serialize(_store));
                if (File.Exists(path))
                {
                    // File.Move refuses to replace an existing file, hence the delete first;
                    // between the two steps only store.json.tmp holds the data.
                    File.Delete(path);
                }
                File.Move(temp, path);
            }
            catch (Exception ex)
            {
                Log.Write("Could not save the local server store.", ex);
            }
        }

        // ------------------------------------------------------------
        // The socket
        // ------------------------------------------------------------

        private static void AcceptLoop()
        {
            // Runs on its own thread until Stop clears _running.
            while (_running)
            {
                TcpClient client = null;
                try
                {
                    // Blocks until a client connects, and throws once the listener is stopped.
                    client = _listener.AcceptTcpClient();
                }
                catch
                {
                    if (!_running)
                    {
                        return;
                    }
                    // Any other accept failure skips that one connection and keeps listening.
                    continue;
                }

                // The pool thread owns the client from here on and disposes of it when done.
                ThreadPool.QueueUserWorkItem(HandleClient, client);
            }
        }

        private static void HandleClient(object state)
        {
            TcpClient client = (TcpClient)state;
            try
            {
                // Turns off Nagle's delay, so the small answer goes out as soon as it is written.
                client.NoDelay = true;
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    // A client that stops sending or reading for 15 seconds frees the pool thread:
                    // a read timeout makes ReadRequest return false, and a write timeout lands in
                    // the catch below.
                    stream.ReadTimeout = 15000;
                    stream.WriteTimeout = 15000;

                    string method;
                    string path;
                    Dictionary<string, string> headers;
                    string body;

                    // A request that is cut off, too large or malformed closes the connection with
                    // no answer.
                    if (!ReadRequest(stream, out method, out path, out headers, out body))
                    {
                        return;
                    }

                    // One request and one answer per connection; the answer carries Connection:
                    // close.
                    byte[] response = Dispatch(method, path, headers, body);
                    stream.Write(response, 0, response.Length);
                    stream.Flush();
                }
            }
            catch (Exception ex)
            {
                Log.Write("Local server connection failed.", ex);
            }
        }

        // Reads a single HTTP/1.1 request: request line, headers and a
        // body of Content-Length bytes.
        private static bool ReadRequest(NetworkStream stream, out string method, out string path,
            out Dictionary<string, string> headers, out string body)
        {
            method = null;
            path = null;
            headers = new Dictionary<string, string>();
            body = string.Empty;

            // Reads in chunks of up to 8192 bytes; a single read may bring header and body bytes
            // together.
            byte[] buffer = new byte[8192];
            // Collects everything read so far: the header, and after it whatever body bytes came
            // along.
            MemoryStream head = new MemoryStream();
            int headerEnd = -1;

            while (headerEnd < 0)
            {
                int read;
                try
                {
                    read = stream.Read(buffer, 0, buffer.Length);
                }
                catch
                {
                    return false;
                }
                // The client closed the connection before the blank line that ends the header.
                if (read <= 0)
                {
                    return false;
                }
                head.Write(buffer, 0, read);
                // GetBuffer returns the stream's whole backing array, which can be longer than the
                // data, so the real length is passed. The search starts again from the beginning
                // after each read.
                headerEnd = FindHeaderEnd(head.GetBuffer(), (int)head.Length);

                // Headers that never end are a client bug or a probe;
                // no valid Snout request comes close to this size.
                if (head.Length > 256 * 1024)
                {
                    return false;
                }
            }

            // headerEnd points at the blank line's first CR, so the text stops just before it.
            string headerText = Encoding.UTF8.GetString(head.GetBuffer(), 0, headerEnd);
            string[] lines = headerText.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0)
            {
                return false;
            }

            // For "GET /api/chats?x=1 HTTP/1.1" this gives GET, the path with its query, and the
            // version, which is not checked.
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2)
            {
                return false;
            }

            // Upper-cased, so Route's comparisons against "GET" and "POST" match whatever case the
            // client used.
            method = requestLine[0].ToUpperInvariant();
            path = requestLine[1];

            for (int i = 1; i < lines.Length; i++)
            {
                // Lines with no colon, or one in first position, are skipped. Names are
                // lower-cased, and a repeated header keeps its last value.
                int colon = lines[i].IndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }
                string name = lines[i].Substring(0, colon).Trim().ToLowerInvariant();
                string value = lines[i].Substring(colon + 1).Trim();
                headers[name] = value;
            }

            int contentLength = 0;
            string lengthText;
            if (headers.TryGetValue("content-length", out lengthText))
            {
                // A missing or unparsable length leaves 0. A negative one keeps the body loop from
                // running and makes available below zero, so the body stays empty.
                int.TryParse(lengthText, out contentLength);
            }

            // The largest Snout request is a media upload: 1 MB before Base64,
            // about 1.4 MB after it; a body announced beyond 2 MB is not a Snout request.
            if (contentLength > 2 * 1024 * 1024)
            {
                return false;
            }

            // Skips the four bytes of the blank line.
            int bodyStart = headerEnd + 4;
            // Reads until the announced number of body bytes has arrived.
            while (head.Length - bodyStart < contentLength)
            {
                int read;
                try
                {
                    read = stream.Read(buffer, 0, buffer.Length);
                }
                catch
                {
                    return false;
                }
                if (read <= 0)
                {
                    // A connection closed early keeps the partial body rather than rejecting the
                    // request.
                    break;
                }
                head.Write(buffer, 0, read);
            }

            // Bytes past Content-Length are ignored. With the blank line at 100, the body starts
            // at 104; if 150 bytes are buffered and 30 were announced, the body is bytes 104 to
            // 133.
            int available = Math.Min(contentLength, (int)head.Length - bodyStart);
            if (available > 0)
            {
                body = Encoding.UTF8.GetString(head.GetBuffer(), bodyStart, available);
            }

            return true;
        }

        /// <summary>
        /// Returns the index of the first CR of the first CR LF CR LF sequence among the first
        /// length bytes, or -1 when there is none yet.
        /// </summary>
        private static int FindHeaderEnd(byte[] buffer, int length)
        {
            for (int i = 0; i + 3 < length; i++)
            {
                if (buffer[i] == 13 && buffer[i + 1] == 10 && buffer[i + 2] == 13 && buffer[i + 3] == 10)
                {
                    return i;
                }
            }
            return -1;
        }

        // ------------------------------------------------------------
        // Routing
        // ------------------------------------------------------------

        private static byte[] Dispatch(string method, string fullPath, Dictionary<string, string> headers, string body)
        {
            // Splits at the first question mark; everything after it is the query string.
            string path = fullPath;
            string query = string.Empty;
            int mark = fullPath.IndexOf('?');
            if (mark >= 0)
            {
                path = fullPath.Substring(0, mark);
                query = fullPath.Substring(mark + 1);
            }

            // Parsed outside the lock, since it touches no shared state.
            Dictionary<string, string> args = ParseQuery(query);

            try
            {
                lock (Sync)
                {
                    // Route and the serializing of its result both run under the lock; a handler's
                    // result is always answered with status 200.
                    return JsonResponse(200, Route(method, path, args, headers, body));
                }
            }
            catch (HttpError http)
            {
                // A handler's expected refusal: its status and message go back as {"Error":
                // message}.
                return JsonResponse(http.Status, new Dictionary<string, object> { { "Error", http.Message } });
            }
            catch (Exception ex)
            {
                // Anything else is logged with the method and path, while the client only gets a
                // generic 500 text.
                Log.Write("Local server request failed: " + method + " " + path, ex);
                return JsonResponse(500, new Dictionary<string, object> { { "Error", "The Snout server hit an internal error." } });
            }
        }

        private static object Route(string method, string path, Dictionary<string, string> query,
            Dictionary<string, string> headers, string body)
        {
            // Answered before the body is parsed and before any token is checked, so any client
            // can test whether a Snout server is listening.
            if (method == "GET" && path == "/api/ping")
            {
                return new PingResult { Ok = true, Name = "Snout", Version = "1.0.0" };
            }

            Dictionary<string, object> input = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(body))
            {
                try
                {
                    // A body of "null" yields an empty input map; any parse failure becomes a 400.
                    input = Json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
                }
                catch
                {
                    throw new HttpError(400, "That request was not valid JSON.");
                }
            }

            // Register and login, with ping above, are the only routes that need no session token.
            if (method == "POST" && path == "/api/register")
            {
                return Register(input);
            }

            if (method == "POST" && path == "/api/login")
            {
                return Login(input);
            }

            // Every route below needs a valid token. Because this check comes first, an unknown
            // path without a token is answered 401, not 404.
            ServerUser me = Authenticate(headers);

            if (method == "GET" && path == "/api/me")
            {
                return PublicUser(me);
            }

            if (method == "POST" && path == "/api/logout")
            {
                // Removes only the token this request presented; the user's other sessions stay
                // valid.
                string token = TokenOf(headers);
                _store.Tokens.Remove(token);
                SaveStore();
                return new SimpleResult { Ok = true };
            }

            if (method == "GET" && path == "/api/users")
            {
                string search = string.Empty;
                if (query.ContainsKey("q"))
                {
                    // The search text is trimmed and lower-cased, and then matched as a plain
                    // substring against lower-cased names.
                    search = query["q"].Trim().ToLowerInvariant();
                }
                List<UserDto> found = new List<UserDto>();
                foreach (ServerUser user in _store.Users)
                {
                    // The asker and the welcome account never appear in the list.
                    if (user.Id == me.Id || user.Username == "snout")
                    {
                        continue;
                    }
                    // A user is kept when the search is empty or occurs in either the username or
                    // the display name.
                    if (search.Length > 0
                        && user.Username.ToLowerInvariant().IndexOf(search, StringComparison.Ordinal) < 0
                        && user.DisplayName.ToLowerInvariant().IndexOf(search, StringComparison.Ordinal) < 0)
                    {
                        continue;
                    }
                    found.Add(PublicUser(user));
                }
                // Sorted by display name, ignoring case.
                found.Sort(delegate(UserDto a, UserDto b)
                {
                    return string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
                });
                return new UserListResult { Users = found };
            }

            if (method == "POST" && path == "/api/chats")
            {
                return OpenChat(me, Required(input, "PeerId"));
            }

            if (method == "GET" && path == "/api/chats")
            {
                return ChatsFor(me);
            }

            if (method == "GET" && path == "/api/messages")
            {
                string chatId = query.ContainsKey("chatId") ? query["chatId"] : string.Empty;
                if (chatId.Length == 0)
                {
                    throw new HttpError(400, "A chat is required.");
                }
                long before = 0;
                if (query.ContainsKey("before"))
                {
                    // A before value that does not parse leaves 0, which means the newest page.
                    long.TryParse(query["before"], out before);
                }
                int limit = 60;
                if (query.ContainsKey("limit"))
                {
                    // A limit that does not parse becomes 0. With the clamp below, a limit of 500
                    // gives 200, and 0 or "abc" gives 1.
                    int.TryParse(query["limit"], out limit);
                }
                return MessagesFor(me, chatId, before, Math.Max(1, Math.Min(200, limit)), null);
            }

            if (method == "GET" && path == "/api/search")
            {
                // An empty or missing chatId makes MessagesFor find no chat and answer 404, so a
                // search always covers exactly one chat.
                string chatId = query.ContainsKey("chatId") ? query["chatId"] : string.Empty;
                // Trimmed, so a query of spaces alone is refused.
                string search = query.ContainsKey("q") ? query["q"].Trim() : string.Empty;
                if (search.Length == 0)
                {
                    throw new HttpError(400, "Type a word or phrase to search for.");
                }
                long before = 0;
                if (query.ContainsKey("before"))
                {
                    long.TryParse(query["before"], out before);
                }
                // Pages of 60, the default page of /api/messages.
                return MessagesFor(me, chatId, before, 60, search);
            }

            if (method == "POST" && path == "/api/messages")
            {
                return SendMessage(me, input);
            }

            if (method == "POST" && path == "/api/message")
            {
                return ChangeMessage(me, input);
            }

            if (method == "POST" && path == "/api/media")
            {
                // The item records no uploader, so the library below lists every user's uploads
                // together.
                return UploadMedia(input);
            }

            if (method == "GET" && path == "/api/media-library")
            {
                // A missing kind is an empty string; since uploads accept only sticker and gif, it
                // lists nothing.
                string kind = query.ContainsKey("kind") ? query["kind"] : string.Empty;
                List<MediaDto> items = new List<MediaDto>();
                // Newest first, and without Data: the picker fetches each tile by itself.
                for (int i = _store.Media.Count - 1; i >= 0; i--)
                {
                    ServerMedia media = _store.Media[i];
                    if (media.Kind == kind)
                    {
                        items.Add(new MediaDto { Id = media.Id, Kind = media.Kind, Name = media.Name });
                    }
                }
                return new MediaLibrary { Items = items };
            }

            if (method == "GET" && path == "/api/media")
            {
                // Any signed-in user can fetch any item by its id.
                ServerMedia media = FindMedia(query.ContainsKey("id") ? query["id"] : string.Empty);
                if (media == null)
                {
                    throw new HttpError(404, "That media is not on this server.");
                }
                return new MediaDto { Id = media.Id, Kind = media.Kind, Name = media.Name, Data = media.Data };
            }

            if (method == "POST" && path == "/api/call")
            {
                return CallAction(me, input);
            }

            if (method == "GET" && path == "/api/call")
            {
                // A cursor of 0 returns every signal the other person has sent so far.
                long after = 0;
                if (query.ContainsKey("after"))
                {
                    long.TryParse(query["after"], out after);
                }
                // FindCall answers 404 unless the asker is the call's caller or callee.
                return CallView(me, FindCall(me, query.ContainsKey("id") ? query["id"] : string.Empty), after);
            }

            if (method == "GET" && path == "/api/calls")
            {
                List<CallDto> calls = new List<CallDto>();
                // Lists only calls that are still live and involve the asker, each without
                // signals.
                foreach (CallDto call in Calls)
                {
                    if ((call.CallerId == me.Id || call.CalleeId == me.Id)
                        && (call.Status == "ringing" || call.Status == "accepted"))
                    {
                        calls.Add(CallView(me, call, long.MaxValue));
                    }
                }
                return new CallsResult { Calls = calls };
            }

            if (method == "GET" && path == "/api/sync")
            {
                // A since of 0 asks for every message of the user's chats, capped at 400 per
                // answer.
                long since = 0;
                if (query.ContainsKey("since"))
                {
                    long.TryParse(query["since"], out since);
                }
                return SyncFor(me, since);
            }

            if (method == "POST" && path == "/api/read")
            {
                string chatId = Required(input, "ChatId");
                return MarkRead(me, chatId);
            }

            if (method == "POST" && path == "/api/profile")
            {
                return UpdateProfile(me, input);
            }

            if (method == "POST" && path == "/api/password")
            {
                return ChangePassword(me, input);
            }

            // Reached only after authentication, so it answers signed-in clients only.
            throw new HttpError(404, "Unknown Snout API method.");
        }

        // ------------------------------------------------------------
        // Accounts
        // ------------------------------------------------------------

        private static AuthResult Register(Dictionary<string, object> input)
        {
            // Usernames are stored trimmed and lower-cased; Login normalizes the same way before
            // looking one up.
            string username = Required(input, "Username").Trim().ToLowerInvariant();
            string displayName = Required(input, "DisplayName").Trim();
            string password = Required(input, "Password");

            if (username.Length < 3 || username.Length > 24)
            {
                throw new HttpError(400, "A username must be 3 to 24 characters long.");
            }
            foreach (char c in username)
            {
                // char.IsLetterOrDigit alone also admits non-ASCII letters and digits; the c < 128
                // test keeps only ASCII ones, with underscore as the one other character.
                if (!(char.IsLetterOrDigit(c) && c < 128) && c != '_')
                {
                    throw new HttpError(400, "A username may only use letters, digits and underscore.");
                }
            }
            if (displayName.Length == 0 || displayName.Length > 40)
            {
                throw new HttpError(400, "A display name must be 1 to 40 characters long.");
            }
            // The password is neither trimmed nor limited in length; only its minimum length is
            // checked.
            if (password.Length < 6)
            {
                throw new HttpError(400, "A password must be at least 6 characters long.");
            }

            // Compared after lower-casing, so "Alice" collides with "alice", and "snout" is always
            // taken by the welcome account.
            foreach (ServerUser existing in _store.Users)
            {
                if (existing.Username == username)
                {
                    throw new HttpError(409, "That username is already taken on this server.");
                }
            }

            byte[] salt = NewSalt();
            ServerUser user = new ServerUser
            {
                Id = Guid.NewGuid().ToString("N"),
                Username = username,
                DisplayName = displayName,
                Salt = Convert.ToBase64String(salt),
                Hash = HashPassword(password, salt),
                Color = ColorFor(username),
                CreatedAt = NowMs()
            };
            _store.Users.Add(user);

            // Everyone begins with the welcome conversation so the
            // window is never an empty, pointless list.
            ServerUser welcome = FindByUsername("snout");
            if (welcome != null)
            {
                ServerChat chat = new ServerChat
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Kind = "direct",
                    Members = new List<string> { welcome.Id, user.Id },
                    CreatedAt = NowMs()
                };
                _store.Chats.Add(chat);
                // Takes the next store-wide Seq. The new user has no read mark, which counts as 0,
                // so this message shows as one unread.
                _store.Messages.Add(new ServerMessage
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Seq = ++_store.Seq,
                    ChatId = chat.Id,
                    SenderId = welcome.Id,
                    SenderName = welcome.DisplayName,
                    Text = "Welcome to Snout. This is your own server: your conversations live here, not on Telegram.\n\n" +
                        "Add someone with the + button, share this server address with them, and start talking.",
                    At = NowMs()
                });
            }

            // A random token mapped to the user id; it stays valid until /api/logout removes it.
            string token = NewToken();
            _store.Tokens[token] = user.Id;
            // A single save covers the user, the welcome chat, its message and the token.
            SaveStore();

            return new AuthResult { Token = token, User = PublicUser(user) };
        }

        private static AuthResult Login(Dictionary<string, object> input)
        {
            string username = Required(input, "Username").Trim().ToLowerInvariant();
            string password = Required(input, "Password");

            // Found by exact match on the normalized username.
            ServerUser user = FindByUsername(username);
            if (user == null || !PasswordMatches(password, user))
            {
                // The same answer whether the name or the password was
                // wrong, so the endpoint cannot be used to list accounts.
                throw new HttpError(401, "That username and password do not match.");
            }

            // Each login adds another token; earlier sessions of the same user stay valid.
            string token = NewToken();
            _store.Tokens[token] = user.Id;
            SaveStore();

            return new AuthResult { Token = token, User = PublicUser(user) };
        }

        // ------------------------------------------------------------
        // Conversations
        // ------------------------------------------------------------

        private static ChatDto OpenChat(ServerUser me, string peerId)
        {
            // Compared before the lookup, so chatting with oneself is refused even though the id
            // exists.
            if (peerId == me.Id)
            {
                throw new HttpError(400, "You cannot start a chat with yourself.");
            }

            ServerUser peer = FindUser(peerId);
            if (peer == null)
            {
                throw new HttpError(404, "That person is not on this server.");
            }

            // Opening the same conversation twice must not mint a
            // second, empty chat with the same person.
            foreach (ServerChat existing in _store.Chats)
            {
                // Only a two-member direct chat holding both ids counts, whichever member opened
                // it.
                if (existing.Kind == "direct" && existing.Members.Count == 2
                    && existing.Members.Contains(me.Id) && existing.Members.Contains(peer.Id))
                {
                    // An existing chat is returned without saving anything.
                    return ChatView(me, existing);
                }
            }

            ServerChat chat = new ServerChat
            {
                Id = Guid.NewGuid().ToString("N"),
                Kind = "direct",
                Members = new List<string> { me.Id, peer.Id },
                CreatedAt = NowMs()
            };
            _store.Chats.Add(chat);
            SaveStore();
            return ChatView(me, chat);
        }

        /// <summary>
        /// Builds one summary per chat the user belongs to, then sorts them.
        /// </summary>
        private static ChatListResult ChatsFor(ServerUser me)
        {
            List<ChatDto> chats = new List<ChatDto>();
            foreach (ServerChat chat in _store.Chats)
            {
                if (!chat.Members.Contains(me.Id))
                {
                    continue;
                }
                chats.Add(ChatView(me, chat));
            }

            // Most recent activity first; equal times fall back to the peer's name, ignoring case.
            chats.Sort(delegate(ChatDto a, ChatDto b)
            {
                if (a.LastAt != b.LastAt)
                {
                    return b.LastAt.CompareTo(a.LastAt);
                }
                return string.Compare(a.PeerName, b.PeerName, StringComparison.OrdinalIgnoreCase);
            });

            return new ChatListResult { Chats = chats };
        }

        private static ChatDto ChatView(ServerUser me, ServerChat chat)
        {
            // The peer is the first other member who still exists; if none does, the Snout
            // defaults below fill in.
            ServerUser peer = null;
            foreach (string memberId in chat.Members)
            {
                if (memberId != me.Id)
                {
                    peer = FindUser(memberId);
                    if (peer != null)
                    {
                        break;
                    }
                }
            }

            ServerMessage last = null;
            int unread = 0;
            long marked = ReadMark(me.Id, chat.Id);
            // Walks every stored message for each chat, so listing chats costs the number of chats
            // times the number of messages.
            foreach (ServerMessage message in _store.Messages)
            {
                if (message.ChatId != chat.Id)
                {
                    continue;
                }
                if (last == null || message.Seq > last.Seq)
                {
                    last = message;
                }
                // Only other people's messages above the read mark count. With a mark of 10 and
                // peer messages of Seq 9, 11 and 12, Unread is 2.
                if (message.Seq > marked && message.SenderId != me.Id)
                {
                    unread++;
                }
            }

            // A sticker or GIF sent without text is previewed by its kind, as ChatPanel's reply
            // bar does, and a deleted message as deleted.
            string lastText = last != null ? last.Text : string.Empty;
            if (last != null && last.Deleted) lastText = "Message deleted";
            else if (last != null && lastText.Length == 0 && last.MediaId != null) lastText = FindMedia(last.MediaId).Kind;

            return new ChatDto
            {
                Id = chat.Id,
                Kind = chat.Kind,
                PeerId = peer != null ? peer.Id : string.Empty,
                PeerName = peer != null ? peer.DisplayName : "Snout",
                PeerUsername = peer != null ? peer.Username : "snout",
                PeerColor = peer != null ? peer.Color : Palette[0],
                LastText = lastText,
                LastAt = last != null ? last.At : chat.CreatedAt,
                LastSenderId = last != null ? last.SenderId : string.Empty,
                Unread = unread
            };
        }

        /// <summary>
        /// Pages backwards: before is an exclusive Seq bound, and 0 means the newest. Only the
        /// newest limit messages below it are kept, in ascending order. For 130 matches and a limit
        /// of 60, the newest 60 come back with HasMore set. A search, when given, keeps only
        /// messages not deleted whose text holds it, ignoring case.
        /// </summary>
        private static MessageListResult MessagesFor(ServerUser me, string chatId, long before, int limit, string search)
        {
            // A chat the user is not in is answered exactly like a missing one.
            ServerChat chat = FindChat(chatId);
            if (chat == null || !chat.Members.Contains(me.Id))
            {
                throw new HttpError(404, "That chat does not exist.");
            }

            List<ServerMessage> found = new List<ServerMessage>();
            foreach (ServerMessage message in _store.Messages)
            {
                if (message.ChatId != chatId)
                {
                    continue;
                }
                // Exclusive bound: passing a page's lowest Seq as before fetches the page just
                // older than it.
                if (before > 0 && message.Seq >= before)
                {
                    continue;
                }
                // A deleted message is never a search hit, even though its Seq still counts for
                // paging.
                if (search != null
                    && (message.Deleted || message.Text.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0))
                {
                    continue;
                }
                found.Add(message);
            }
            // Sorted by Seq instead of relying on storage order.
            found.Sort(delegate(ServerMessage a, ServerMessage b) { return a.Seq.CompareTo(b.Seq); });

            bool hasMore = found.Count > limit;
            if (hasMore)
            {
                // Drops the oldest surplus, so the page is the newest limit messages below the
                // bound.
                found.RemoveRange(0, found.Count - limit);
            }

            List<MessageDto> messages = new List<MessageDto>();
            foreach (ServerMessage message in found)
            {
                messages.Add(PublicMessage(message));
            }
            return new MessageListResult { Messages = messages, HasMore = hasMore };
        }

        private static MessageDto SendMessage(ServerUser me, Dictionary<string, object> input)
        {
            // A required chat id; SendMessage then checks that the chat exists and that the sender
            // belongs to it.
            string chatId = Required(input, "ChatId");
            // The client sends an empty MediaId and ReplyToId when there is none.
            string mediaId = Optional(input, "MediaId");
            string replyToId = Optional(input, "ReplyToId");
            // Text may be empty only when a MediaId was given.
            string text = MessageText(input, mediaId.Length > 0);

            ServerChat chat = FindChat(chatId);
            if (chat == null || !chat.Members.Contains(me.Id))
            {
                throw new HttpError(404, "That chat does not exist.");
            }
            // The media must already be uploaded through /api/media.
            if (mediaId.Length > 0 && FindMedia(mediaId) == null)
            {
                throw new HttpError(404, "That media is not on this server.");
            }
            // A reply answers a message of the same chat only.
            if (replyToId.Length > 0)
            {
                // A deleted message can still be replied to; only its existence and chat are
                // checked.
                ServerMessage answered = FindMessage(replyToId);
                if (answered == null || answered.ChatId != chatId)
                {
                    throw new HttpError(404, "The message you replied to does not exist.");
                }
            }

            ServerMessage message = new ServerMessage
            {
                Id = Guid.NewGuid().ToString("N"),
                Seq = ++_store.Seq,
                ChatId = chatId,
                SenderId = me.Id,
                SenderName = me.DisplayName,
                Text = text,
                At = NowMs(),
                MediaId = mediaId.Length > 0 ? mediaId : null,
                ReplyToId = replyToId.Length > 0 ? replyToId : null
            };
            _store.Messages.Add(message);

            // Writing in a conversation is reading it: it would be
            // absurd to show a user their own message as unread.
            _store.Read[me.Id + "/" + chatId] = _store.Seq;

            SaveStore();
            return PublicMessage(message);
        }

        /// <summary>
        /// Trimmed before the checks, so whitespace alone is rejected and the 4000 limit counts the
        /// trimmed text. Only a message with media may have no text.
        /// </summary>
        private static string MessageText(Dictionary<string, object> input, bool hasMedia)
        {
            // An absent Text field gives an empty string through Optional, so it is treated like
            // empty text.
            string text = Optional(input, "Text").Trim();
            if (text.Length == 0 && !hasMedia)
            {
                throw new HttpError(400, "A message cannot be empty.");
            }
            if (text.Length > 4000)
            {
                throw new HttpError(400, "That message is too long (4000 characters maximum).");
            }
            return text;
        }

        /// <summary>
        /// Edits or deletes one of my messages. Either takes a fresh UpdatedSeq from the store's
        /// counter, so the next sync of every member carries the changed message.
        /// </summary>
        private static MessageDto ChangeMessage(ServerUser me, Dictionary<string, object> input)
        {
            string action = Required(input, "Action");
            // A missing message leaves chat null and falls into the same 404 as a chat the user is
            // not in.
            ServerMessage message = FindMessage(Required(input, "Id"));
            ServerChat chat = message != null ? FindChat(message.ChatId) : null;
            if (chat == null || !chat.Members.Contains(me.Id))
            {
                throw new HttpError(404, "That message does not exist.");
            }
            // Membership is checked first, so a stranger learns nothing beyond 404 about the
            // message.
            if (message.SenderId != me.Id)
            {
                throw new HttpError(403, "You can only change your own messages.");
            }

            if (action == "edit")
            {
                // Editing keeps any media, and a message with media may be edited down to no text.
                message.Text = MessageText(input, !string.IsNullOrEmpty(message.MediaId));
                message.Edited = true;
            }
            else if (action == "delete")
            {
                // Deleting empties the text and drops the media link, but the message stays in
                // place as a marker; the media item itself remains in the library.
                message.Text = string.Empty;
                message.MediaId = null;
                message.Deleted = true;
            }
            else
            {
                throw new HttpError(400, "Unknown message action.");
            }

            // Seq stays unchanged, so the message keeps its place in the chat; only UpdatedSeq
            // moves, and SyncFor picks it up from it.
            message.UpdatedSeq = ++_store.Seq;
            SaveStore();
            return PublicMessage(message);
        }

        private static MediaDto UploadMedia(Dictionary<string, object> input)
        {
            // Data is required, so an upload with no content is refused before the kind is
            // checked.
            string data = Required(input, "Data");
            string kind = Required(input, "Kind");
            if (kind != "sticker" && kind != "gif")
            {
                throw new HttpError(400, "Media must be a sticker or a GIF.");
            }
            byte[] bytes;
            try
            {
                // Decoded only to check the encoding and measure the size.
                bytes = Convert.FromBase64String(data);
            }
            catch (FormatException)
            {
                throw new HttpError(400, "That media could not be read.");
            }
            // The same 1 MB, before Base64, that the client checks.
            if (bytes.Length > 1048576)
            {
                throw new HttpError(400, "Choose media smaller than 1 MB.");
            }

            ServerMedia media = new ServerMedia
            {
                Id = Guid.NewGuid().ToString("N"),
                Kind = kind,
                Name = Optional(input, "Name"),
                Data = data
            };
            _store.Media.Add(media);
            SaveStore();
            // The answer omits Data; the client already holds it.
            return new MediaDto { Id = media.Id, Kind = media.Kind, Name = media.Name };
        }

        /// <summary>
        /// Returns messages from the user's chats that are newer than since, or were edited or
        /// deleted after it, at most 400, oldest change first (a message's change is its Seq, or
        /// its UpdatedSeq once edited or deleted). Seq in the result is the server's current
        /// counter, or, when the list was capped at 400, the last change returned, so the next
        /// sync brings the rest.
        /// </summary>
        private static SyncResult SyncFor(ServerUser me, long since)
        {
            List<MessageDto> updates = new List<MessageDto>();
            foreach (ServerMessage message in _store.Messages)
            {
                // Skips a message only when neither its creation nor its last change is newer than
                // since. With since at 50, a message of Seq 40 edited at 55 is included.
                if (message.Seq <= since && message.UpdatedSeq <= since)
                {
                    continue;
                }
                ServerChat chat = FindChat(message.ChatId);
                if (chat == null || !chat.Members.Contains(me.Id))
                {
                    continue;
                }
                updates.Add(PublicMessage(message));
            }
            // Sorted by each message's latest change. Every Seq and UpdatedSeq comes from the same
            // ++_store.Seq, so no two changes share a number.
            updates.Sort(delegate(MessageDto a, MessageDto b) { return Math.Max(a.Seq, a.UpdatedSeq).CompareTo(Math.Max(b.Seq, b.UpdatedSeq)); });
            if (updates.Count > 400)
            {
                // Keeps the 400 oldest changes. With 450 pending, the answer ends at the 400th,
                // and the next sync, asking strictly past it, brings the other 50 without repeats.
                updates.RemoveRange(400, updates.Count - 400);
                return new SyncResult { Seq = Math.Max(updates[399].Seq, updates[399].UpdatedSeq), Messages = updates };
            }
            // The current counter may lie past every returned change, because it also counts
            // changes in chats the user is not part of.
            return new SyncResult { Seq = _store.Seq, Messages = updates };
        }

        private static SimpleResult MarkRead(ServerUser me, string chatId)
        {
            ServerChat chat = FindChat(chatId);
            if (chat == null || !chat.Members.Contains(me.Id))
            {
                throw new HttpError(404, "That chat does not exist.");
            }

            // The newest Seq in the chat, or 0 for a chat with no messages. Edits only move
            // UpdatedSeq, so an edited message does not turn unread again.
            long latest = 0;
            foreach (ServerMessage message in _store.Messages)
            {
                if (message.ChatId == chatId && message.Seq > latest)
                {
                    latest = message.Seq;
                }
            }
            _store.Read[me.Id + "/" + chatId] = latest;
            SaveStore();
            return new SimpleResult { Ok = true };
        }

        private static UserDto UpdateProfile(ServerUser me, Dictionary<string, object> input)
        {
            // Checked by the same 1 to 40 rule as at registration.
            string displayName = Required(input, "DisplayName").Trim();
            if (displayName.Length == 0 || displayName.Length > 40)
            {
                throw new HttpError(400, "A display name must be 1 to 40 characters long.");
            }

            me.DisplayName = displayName;
            // Messages already sent take the new name as well.
            foreach (ServerMessage message in _store.Messages)
            {
                if (message.SenderId == me.Id)
                {
                    message.SenderName = displayName;
                }
            }
            SaveStore();
            return PublicUser(me);
        }

        private static SimpleResult ChangePassword(ServerUser me, Dictionary<string, object> input)
        {
            string current = Required(input, "Current");
            string next = Required(input, "Next");

            // The current password must match before anything changes; a wrong one gets a 403.
            if (!PasswordMatches(current, me))
            {
                throw new HttpError(403, "Your current password is not correct.");
            }
            if (next.Length < 6)
            {
                throw new HttpError(400, "A password must be at least 6 characters long.");
            }

            // Each change gets a fresh salt, so even the same password stores a different hash.
            byte[] salt = NewSalt();
            me.Salt = Convert.ToBase64String(salt);
            me.Hash = HashPassword(next, salt);
            SaveStore();
            return new SimpleResult { Ok = true };
        }

        // ------------------------------------------------------------
        // Calls
        // ------------------------------------------------------------

        /// <summary>
        /// A call goes from "ringing" to "accepted" or "declined", and ends as "ended", or as
        /// "missed" when its caller hangs up before an answer. Only its two people act on it.
        /// </summary>
        private static CallDto CallAction(ServerUser me, Dictionary<string, object> input)
        {
            string action = Required(input, "Action");
            // Starting a call only checks that the peer exists; the callee finds the call through
            // /api/calls.
            if (action == "start")
            {
                string peerId = Required(input, "PeerId");
                if (peerId == me.Id)
                {
                    throw new HttpError(400, "You cannot call yourself.");
                }
                if (FindUser(peerId) == null)
                {
                    throw new HttpError(404, "That person is not on this server.");
                }
                object video;
                // A missing Video field leaves null, which Convert.ToBoolean turns into false,
                // giving an audio call.
                input.TryGetValue("Video", out video);
                CallDto started = new CallDto
                {
                    Id = Guid.NewGuid().ToString("N"),
                    CallerId = me.Id,
                    CalleeId = peerId,
                    Video = Convert.ToBoolean(video),
                    Status = "ringing",
                    Signals = new List<CallSignal>()
                };
                // Kept in memory only; nothing here calls SaveStore.
                Calls.Add(started);
                return CallView(me, started, long.MaxValue);
            }

            // Every action other than start needs a call the asker takes part in, or FindCall
            // answers 404.
            CallDto call = FindCall(me, Required(input, "Id"));
            if (action == "accept" || action == "reject")
            {
                if (call.CalleeId != me.Id)
                {
                    throw new HttpError(403, "Only the person called can answer.");
                }
                // CallForm falls back to "end" on this 409.
                if (call.Status != "ringing")
                {
                    throw new HttpError(409, "That call is no longer ringing.");
                }
                call.Status = action == "accept" ? "accepted" : "declined";
            }
            else if (action == "end")
            {
                // Ending a call that is already over changes nothing.
                if (call.Status == "ringing" || call.Status == "accepted")
                {
                    // Only an unanswered call hung up by its caller counts as missed. A ringing
                    // call ended by the callee, or an accepted call ended by either side, becomes
                    // ended.
                    call.Status = call.Status == "ringing" && call.CallerId == me.Id ? "missed" : "ended";
                }
            }
            else if (action == "signal")
            {
                // The signal is stored as the text it arrives as; the server does not read it.
                string signal = Required(input, "Signal");
                if (call.Status != "ringing" && call.Status != "accepted")
                {
                    throw new HttpError(409, "That call has ended.");
                }
                // The call's Seq always equals the number of its newest signal.
                call.Seq = ++_callSeq;
                // Signals stay on the call for as long as it is in memory, and the sender is
                // recorded so CallView can hide a person's own signals from them.
                call.Signals.Add(new CallSignal { Seq = call.Seq, SenderId = me.Id, Signal = signal });
            }
            else
            {
                throw new HttpError(400, "Unknown call action.");
            }
            // POST answers carry no signals, so only GET /api/call moves a client's signal cursor
            // forward.
            return CallView(me, call, long.MaxValue);
        }

        private static CallDto FindCall(ServerUser me, string callId)
        {
            foreach (CallDto call in Calls)
            {
                // Only the caller and the callee can find the call; anyone else gets the same 404
                // as for an unknown id.
                if (call.Id == callId && (call.CallerId == me.Id || call.CalleeId == me.Id))
                {
                    return call;
                }
            }
            throw new HttpError(404, "That call does not exist.");
        }

        /// <summary>
        /// The call as one of its people sees it: the peer is the other person, and Signals holds
        /// the other person's signals past after (long.MaxValue gives none). Seq stays the newest
        /// signal of the call, which CallForm keeps as its cursor.
        /// </summary>
        private static CallDto CallView(ServerUser me, CallDto call, long after)
        {
            // The peer is always the other party, whichever side is asking.
            string peerId = call.CallerId == me.Id ? call.CalleeId : call.CallerId;
            ServerUser peer = FindUser(peerId);
            List<CallSignal> signals = new List<CallSignal>();
            foreach (CallSignal signal in call.Signals)
            {
                // With after at 5 and signals numbered 4 from the peer, 6 from me and 7 from the
                // peer, only 7 is returned.
                if (signal.SenderId != me.Id && signal.Seq > after)
                {
                    signals.Add(signal);
                }
            }
            return new CallDto
            {
                Id = call.Id,
                CallerId = call.CallerId,
                CalleeId = call.CalleeId,
                PeerId = peerId,
                PeerName = peer != null ? peer.DisplayName : "Snout",
                Video = call.Video,
                Status = call.Status,
                Seq = call.Seq,
                Signals = signals,
                IceServers = new object[0]
            };
        }

        // ------------------------------------------------------------
        // Sessions and small helpers
        // ------------------------------------------------------------

        private static ServerUser Authenticate(Dictionary<string, string> headers)
        {
            // An empty or unknown token gets a 401.
            string token = TokenOf(headers);
            string userId;
            if (string.IsNullOrEmpty(token) || !_store.Tokens.TryGetValue(token, out userId))
            {
                throw new HttpError(401, "Your session has expired. Sign in again.");
            }
            ServerUser user = FindUser(userId);
            // A token whose user no longer exists gets the same 401.
            if (user == null)
            {
                throw new HttpError(401, "Your session has expired. Sign in again.");
            }
            return user;
        }

        private static string TokenOf(Dictionary<string, string> headers)
        {
            string token;
            // ReadRequest lower-cases header names, so this matches X-Snout-Token in any case.
            if (headers.TryGetValue("x-snout-token", out token))
            {
                return token.Trim();
            }
            return string.Empty;
        }

        private static long ReadMark(string userId, string chatId)
        {
            long mark;
            // Keyed as "userId/chatId". A missing mark counts as 0, so every message from others
            // is unread.
            if (_store.Read.TryGetValue(userId + "/" + chatId, out mark))
            {
                return mark;
            }
            return 0;
        }

        /// <summary>
        /// Linear scans like this and the finders below return null when nothing matches; callers
        /// turn that into their own 404.
        /// </summary>
        private static ServerChat FindChat(string chatId)
        {
            foreach (ServerChat chat in _store.Chats)
            {
                if (chat.Id == chatId)
                {
                    return chat;
                }
            }
            return null;
        }

        private static ServerMessage FindMessage(string id)
        {
            foreach (ServerMessage message in _store.Messages)
            {
                if (message.Id == id)
                {
                    return message;
                }
            }
            return null;
        }

        private static ServerMedia FindMedia(string id)
        {
            foreach (ServerMedia media in _store.Media)
            {
                if (media.Id == id)
                {
                    return media;
                }
            }
            return null;
        }

        private static ServerUser FindUser(string id)
        {
            foreach (ServerUser user in _store.Users)
            {
                if (user.Id == id)
                {
                    return user;
                }
            }
            return null;
        }

        private static ServerUser FindByUsername(string username)
        {
            foreach (ServerUser user in _store.Users)
            {
                // Exact, case-sensitive match; callers lower-case the name first.
                if (user.Username == username)
                {
                    return user;
                }
            }
            return null;
        }

        private static UserDto PublicUser(ServerUser user)
        {
            // Leaves out Salt, Hash and CreatedAt, so the password data never leaves the server.
            return new UserDto
            {
                Id = user.Id,
                Username = user.Username,
                DisplayName = user.DisplayName,
                Color = user.Color
            };
        }

        /// <summary>
        /// The media kind comes from the library item, and the reply's text and name from the
        /// message answered as it stands now.
        /// </summary>
        private static MessageDto PublicMessage(ServerMessage message)
        {
            // A missing media item leaves MediaKind null while MediaId is still sent.
            ServerMedia media = message.MediaId != null ? FindMedia(message.MediaId) : null;
            // A reply to a message deleted since then shows that message's now empty text.
            ServerMessage answered = message.ReplyToId != null ? FindMessage(message.ReplyToId) : null;
            return new MessageDto
            {
                Id = message.Id,
                Seq = message.Seq,
                ChatId = message.ChatId,
                SenderId = message.SenderId,
                SenderName = message.SenderName,
                Text = message.Text,
                MediaId = message.MediaId,
                MediaKind = media != null ? media.Kind : null,
                ReplyToId = message.ReplyToId,
                ReplyText = answered != null ? answered.Text : null,
                ReplyName = answered != null ? answered.SenderName : null,
                UpdatedSeq = message.UpdatedSeq,
                Edited = message.Edited,
                Deleted = message.Deleted,
                At = message.At
            };
        }

        private static string Required(Dictionary<string, object> input, string key)
        {
            object value;
            // Absent or null fields are refused with a 400 that names the key.
            if (!input.TryGetValue(key, out value) || value == null)
            {
                throw new HttpError(400, "The field " + key + " is required.");
            }
            // Non-string JSON values are converted too, so a number 5 is read as "5".
            string text = Convert.ToString(value);
            // An empty string counts as missing; whitespace alone still passes here.
            if (string.IsNullOrEmpty(text))
            {
                throw new HttpError(400, "The field " + key + " is required.");
            }
            return text;
        }

        /// <summary>
        /// A field that may be left out: absent or null gives an empty string.
        /// </summary>
        private static string Optional(Dictionary<string, object> input, string key)
        {
            object value;
            input.TryGetValue(key, out value);
            // Convert.ToString of a null object gives an empty string, which is what lets callers
            // test Length.
            return Convert.ToString(value);
        }

        private static Dictionary<string, string> ParseQuery(string text)
        {
            Dictionary<string, string> query = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(text))
            {
                return query;
            }

            // Pairs with no value give an empty string; a repeated name keeps its last value.
            string[] parts = text.Split('&');
            for (int i = 0; i < parts.Length; i++)
            {
                string pair = parts[i];
                if (pair.Length == 0)
                {
                    continue;
                }
                int equals = pair.IndexOf('=');
                string name = equals >= 0 ? pair.Substring(0, equals) : pair;
                string value = equals >= 0 ? pair.Substring(equals + 1) : string.Empty;
                // Plus signs become spaces before unescaping, so "q=ann+lee" gives "ann lee" while
                // "%2B" still yields a real plus.
                query[Uri.UnescapeDataString(name.Replace("+", " "))] =
                    Uri.UnescapeDataString(value.Replace("+", " "));
            }
            return query;
        }

        private static byte[] JsonResponse(int status, object payload)
        {
            // A null payload is answered as an empty JSON object.
            string json = payload == null ? "{}" : Json.Serialize(payload);
            byte[] body = Encoding.UTF8.GetBytes(json);

            string reason;
            switch (status)
            {
                case 200: reason = "OK"; break;
                case 201: reason = "Created"; break;
                case 400: reason = "Bad Request"; break;
                case 401: reason = "Unauthorized"; break;
                case 403: reason = "Forbidden"; break;
                case 404: reason = "Not Found"; break;
                case 409: reason = "Conflict"; break;
                // Only the listed statuses have their own reason phrase; every other status is
                // labelled Internal Server Error.
                default: reason = "Internal Server Error"; break;
            }

            // Content-Length counts the UTF-8 bytes, not characters. The wildcard
            // Access-Control-Allow-Origin lets browser pages from any origin read the answers.
            string head = "HTTP/1.1 " + status + " " + reason + "\r\n" +
                "Content-Type: application/json; charset=utf-8\r\n" +
                "Content-Length: " + body.Length + "\r\n" +
                "Connection: close\r\n" +
                "Cache-Control: no-store\r\n" +
                "Access-Control-Allow-Origin: *\r\n" +
                "\r\n";

            // The header holds only ASCII characters, so ASCII encoding is exact.
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            byte[] response = new byte[headBytes.Length + body.Length];
            Buffer.BlockCopy(headBytes, 0, response, 0, headBytes.Length);
            Buffer.BlockCopy(body, 0, response, headBytes.Length, body.Length);
            return response;
        }

        private static byte[] NewSalt()
        {
            // 16 random bytes from the cryptographic generator, one salt per password.
            byte[] salt = new byte[16];
            using (System.Security.Cryptography.RNGCryptoServiceProvider random = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                random.GetBytes(salt);
            }
            return salt;
        }

        private static string NewToken()
        {
            byte[] bytes = new byte[32];
            using (System.Security.Cryptography.RNGCryptoServiceProvider random = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                random.GetBytes(bytes);
            }
            string text = Convert.ToBase64String(bytes);
            // URL-safe Base64 with no padding: 32 bytes give 44 characters ending in one "=",
            // trimmed to 43.
            return text.Replace("+", "-").Replace("/", "_").TrimEnd('=');
        }

        private static string HashPassword(string password, byte[] salt)
        {
            // PBKDF2 with 60,000 iterations and a 32-byte result, stored as 44 Base64 characters;
            // the same cost applies to every login and password change.
            using (System.Security.Cryptography.Rfc2898DeriveBytes derive = new System.Security.Cryptography.Rfc2898DeriveBytes(password, salt, 60000))
            {
                return Convert.ToBase64String(derive.GetBytes(32));
            }
        }

        private static bool PasswordMatches(string password, ServerUser user)
        {
            byte[] salt;
            try
            {
                // A stored salt that is not valid Base64 fails the match rather than throwing.
                salt = Convert.FromBase64String(user.Salt);
            }
            catch
            {
                return false;
            }
            string computed = HashPassword(password, salt);
            // A missing stored hash compares as empty and can never match.
            string stored = user.Hash ?? string.Empty;

            // Compares the two hashes without letting the running time
            // depend on where they differ.
            if (computed.Length != stored.Length)
            {
                // Both sides are Base64 of 32 bytes, so the lengths differ only when the stored
                // hash is not one this code produced.
                return false;
            }
            int difference = 0;
            for (int i = 0; i < computed.Length; i++)
            {
                // Accumulates every differing bit and checks only at the end, so the loop always
                // runs the full length.
                difference |= computed[i] ^ stored[i];
            }
            return difference == 0;
        }

        /// <summary>
        /// Palette[0] also colours the welcome account and any chat whose peer no longer exists.
        /// </summary>
        private static readonly string[] Palette = new string[]
        {
            "#65AADD", "#7BC862", "#E5CA77", "#E17076", "#A695E7",
            "#FACC15", "#34D399", "#60A5FA", "#F472B6", "#F97316"
        };

        internal static string ColorFor(string seed)
        {
            int hash = 0;
            foreach (char c in seed)
            {
                // In the default unchecked context hash * 31 may wrap past int.MaxValue; the mask
                // clears the sign bit, keeping the modulo below non-negative. For "ab": 97, then
                // 97 * 31 + 98 = 3105, and 3105 % 10 = 5, giving "#FACC15".
                hash = (hash * 31 + c) & 0x7fffffff;
            }
            return Palette[hash % Palette.Length];
        }
    }
}
