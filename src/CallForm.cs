/*
 * Runs one voice or video call in a window: it polls the server for call state and signaling
 * messages, lets the callee accept, and then hosts a WebView2 page that handles the media. Poll
 * runs on a 900 ms timer. It hands incoming signals straight to the page, or queues them until the
 * page reports media-ready. Outgoing signals from the page go to the server through a one-slot
 * semaphore. Finish shows a final message and removes the WebView but leaves the window open.
 * Closing the form also tells the server to reject or end the call. The _closed and _ended flags
 * are rechecked after awaits so late results do not act on a finished call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

namespace Snout {
    internal sealed class CallForm : Form {
        private readonly SnoutApi _api;
        private readonly string _myId;
        private readonly Label _status;
        private readonly Button _accept;
        private readonly Panel _landing;
        private readonly Timer _timer;
        /// <summary>
        /// Lets only one SendSignal request be in flight at a time, so posts of signals to the
        /// server never overlap.
        /// </summary>
        private readonly SemaphoreSlim _signalGate = new SemaphoreSlim(1, 1);
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Signals that arrived before the page sent media-ready. They are posted in arrival order
        /// and cleared once it does.
        /// </summary>
        private readonly List<string> _pending = new List<string>();
        private CallDto _call;
        private WebView2 _web;
        /// <summary>
        /// Sequence value from the last successful poll. It is sent with the next poll and only
        /// advanced after that poll's signals have been posted or queued.
        /// </summary>
        private long _cursor;
        /// <summary>
        /// Poll is async void and the timer keeps ticking while a request awaits, so this flag
        /// drops ticks that would start a second overlapping request.
        /// </summary>
        private bool _polling;
        private bool _initializing;
        private bool _ready;
        private bool _closed;
        /// <summary>
        /// Set by Finish, so media setup that is still awaiting stops once the call has ended.
        /// </summary>
        private bool _ended;
        /// <summary>
        /// Consecutive failed polls. A success resets it to zero, and the third failure in a row
        /// ends the call.
        /// </summary>
        private int _failures;

        public CallForm(SnoutApi api, string myId, CallDto call) {
            _api = api;
            _myId = myId;
            _call = call;
            Text = call.Video ? "Snout video call" : "Snout voice call";
            BackColor = Ui.Canvas; ForeColor = Ui.Text; Font = Ui.Body;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(Ui.Scale(760), Ui.Scale(560));
            MinimumSize = new Size(Ui.Scale(460), Ui.Scale(400));
            _landing = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Canvas };
            var title = new Label { Text = call.PeerName, Font = Ui.Title, TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Top, Height = Ui.Scale(100) };
            _status = new Label { Text = call.CallerId == myId ? "Calling…" : "Incoming " + (call.Video ? "video" : "voice") + " call", TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Top, Height = Ui.Scale(60), ForeColor = Ui.SubText };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Ui.Scale(90), FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(Ui.Scale(20)) };
            // The callee of a still-ringing call sees Decline, everyone else End call. Both just
            // close the form, and EndRemote then picks reject or end.
            var ending = MakeButton(call.CalleeId == myId && call.Status == "ringing" ? "Decline" : "End call", Ui.Danger);
            ending.Click += delegate { Close(); };
            _accept = MakeButton("Accept", Ui.Accent);
            _accept.Visible = call.CalleeId == myId && call.Status == "ringing";
            _accept.Click += AcceptCall;
            actions.Controls.Add(ending); actions.Controls.Add(_accept);
            _landing.Controls.Add(_status); _landing.Controls.Add(title); _landing.Controls.Add(actions);
            Controls.Add(_landing);
            _timer = new Timer { Interval = 900 }; _timer.Tick += Poll;
            // Polls once right away on Shown instead of waiting for the first 900 ms tick.
            Shown += delegate { _timer.Start(); Poll(this, EventArgs.Empty); };
        }

        private static Button MakeButton(string text, Color color) {
            return new Button {
                Text = text, BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand, Size = new Size(Ui.Scale(120), Ui.Scale(44)),
                FlatAppearance = { BorderSize = 0 }
            };
        }
        /// <summary>
        /// Disables Accept before the request so a second click cannot send another accept. Media
        /// starts only if the window is still open when the server answers.
        /// </summary>
        private async void AcceptCall(object sender, EventArgs e) {
            try {
                _accept.Enabled = false;
                _call = await Task.Run(() => _api.CallAction("accept", _call.Id));
                if (!_closed) BeginMedia();
            } catch (Exception ex) { if (!_closed) Finish(ex.Message); }
        }
        private async void Poll(object sender, EventArgs e) {
            if (_polling || _closed) return;
            _polling = true;
            try {
                CallDto update = await Task.Run(() => _api.Call(_call.Id, _cursor));
                if (_closed) return;
                _call = update; _failures = 0;
                // Any status other than ringing or accepted is final: "declined" shows Call
                // declined, "missed" shows No answer, and any other value shows Call ended.
                if (update.Status != "ringing" && update.Status != "accepted") {
                    Finish(update.Status == "declined" ? "Call declined" : update.Status == "missed" ? "No answer" : "Call ended");
                    return;
                }
                // Runs on every accepted poll. The _initializing guard in BeginMedia turns each
                // repeat into a no-op.
                if (update.Status == "accepted") BeginMedia();
                if (update.Signals != null) foreach (var s in update.Signals) { if (_ready) PostSignal(s.Signal); else _pending.Add(s.Signal); }
                // If anything above throws, the cursor stays put and the next poll asks from the
                // same point again.
                _cursor = update.Seq;
            } catch (Exception ex) {
                // A failure here only updates the local view through Finish. The server is not
                // told to end the call from this path.
                if (!_closed && ++_failures >= 3) Finish("Connection lost: " + ex.Message);
            } finally { _polling = false; }
        }

        /// <summary>
        /// Starts the media page once. It creates a WebView2 with its own data folder, locks it to
        /// the local call page, and wires web messages back to this form. On failure it shows the
        /// reason and ends the call on the server.
        /// </summary>
        private async void BeginMedia() {
            if (_initializing || _closed || _ended) return;
            _initializing = true;
            _accept.Visible = false;
            _status.Text = "Opening microphone" + (_call.Video ? " and camera…" : "…");
            try {
                MediaRuntime.Prepare();
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(SettingsStore.DataDirectory, "call-webview"));
                // Checked after each await because closing or Finish disposes the WebView, and
                // continuing would add or configure a control after the call has ended.
                if (_closed || _ended) return;
                _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Ui.Canvas };
                Controls.Add(_web); _web.BringToFront();
                await _web.EnsureCoreWebView2Async(environment);
                if (_closed || _ended) return;
                var core = _web.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                // Serves the asset folder under a virtual https host. The Deny access kind keeps
                // other origins from loading those files.
                core.SetVirtualHostNameToFolderMapping("snout.call", MediaRuntime.AssetDirectory, CoreWebView2HostResourceAccessKind.Deny);
                // Cancels every navigation except the call page itself, and the next handler
                // swallows requests for new windows.
                core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = e.Uri != "https://snout.call/call.html"; };
                core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) {
                    // The microphone is allowed on every call and the camera only on video calls.
                    // Everything else is denied, as is any request not from the virtual host.
                    // SavesInProfile is false so no decision is remembered.
                    bool allowed = e.PermissionKind == CoreWebView2PermissionKind.Microphone || (_call.Video && e.PermissionKind == CoreWebView2PermissionKind.Camera);
                    e.State = e.Uri.StartsWith("https://snout.call/", StringComparison.Ordinal) && allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                    e.SavesInProfile = false;
                };
                core.WebMessageReceived += OnWebMessage;
                core.Navigate("https://snout.call/call.html");
            } catch (Exception ex) {
                if (!_closed && !_ended) {
                    Finish((ex is WebView2RuntimeNotFoundException ? "Install Microsoft Edge WebView2 Runtime to make calls." : "Could not start call media.") + "\n" + ex.Message);
                    EndRemote();
                }
            }
        }

        /// <summary>
        /// Handles the page's message protocol. ready is answered with init, whose initiator flag
        /// is true when this user placed the call. media-ready flushes queued signals, signal is
        /// forwarded to the server, hangup closes, and error ends the call. Unknown types are
        /// ignored, and a message missing "type" throws and fails the call.
        /// </summary>
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            if (_closed || e.Source != "https://snout.call/call.html") return;
            try {
                var message = _json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                string type = message["type"] as string;
                if (type == "ready") Post(new { type = "init", initiator = _call.CallerId == _myId, video = _call.Video, peerName = _call.PeerName, iceServers = _call.IceServers });
                else if (type == "media-ready") { _ready = true; foreach (string s in _pending) PostSignal(s); _pending.Clear(); }
                else if (type == "signal") SendSignal(_json.Serialize(message["signal"]));
                else if (type == "hangup") Close();
                else if (type == "error") { Finish("Media error: " + Convert.ToString(message["message"])); EndRemote(); }
            } catch (Exception ex) { Finish("Call failed: " + ex.Message); EndRemote(); }
        }

        private async void SendSignal(string signal) {
            // Waits for the semaphore before the closed check, so a signal queued behind others is
            // skipped once the window has closed.
            await _signalGate.WaitAsync();
            try {
                if (_closed) return;
                await Task.Run(() => _api.CallAction("signal", _call.Id, null, false, signal));
            } catch (Exception ex) { if (!_closed) { Finish("Signaling failed: " + ex.Message); EndRemote(); } }
            finally { _signalGate.Release(); }
        }

        private void PostSignal(string signal) {
            // The stored signal text is parsed back into an object, so the page receives
            // structured JSON rather than a quoted string.
            Post(new { type = "signal", signal = _json.DeserializeObject(signal) });
        }
        private void Post(object message) {
            // Messages are dropped silently when the WebView is not created yet or has been
            // disposed.
            if (_web != null && _web.CoreWebView2 != null) _web.CoreWebView2.PostWebMessageAsJson(_json.Serialize(message));
        }
        /// <summary>
        /// Stops polling and shows the message without closing the window. It does not notify the
        /// server, so callers that must do so follow it with EndRemote.
        /// </summary>
        private void Finish(string message) {
            _timer.Stop(); _ready = false; _ended = true;
            if (_web != null) { _web.Dispose(); _web = null; }
            _landing.BringToFront(); _accept.Visible = false; _status.Text = message;
        }
        private void EndRemote() {
            // A callee whose call is still ringing rejects it, and any other case ends it.
            string action = _call.CalleeId == _myId && _call.Status == "ringing" ? "reject" : "end";
            // Fired without awaiting, so closing the window is never blocked by the network.
            // Failures are only logged.
            Task.Run(delegate {
                try { _api.CallAction(action, _call.Id); }
                catch (SnoutApiException ex) {
                    // A 409 reply to reject is answered by trying end instead.
                    if (action == "reject" && ex.Status == 409) {
                        try { _api.CallAction("end", _call.Id); } catch (Exception nested) { Log.Write("Could not end remote call.", nested); }
                    } else Log.Write("Could not end remote call.", ex);
                }
                catch (Exception ex) { Log.Write("Could not end remote call.", ex); }
            });
        }
        protected override void OnFormClosing(FormClosingEventArgs e) {
            // _closed is set first so pending async continuations see it and stop before touching
            // disposed controls.
            _closed = true; _timer.Stop();
            if (_web != null) { _web.Dispose(); _web = null; }
            EndRemote();
            base.OnFormClosing(e);
        }
        protected override void Dispose(bool disposing) { if (disposing) _timer.Dispose(); base.Dispose(disposing); }
    }
}
