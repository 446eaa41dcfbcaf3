/*
 * Fetches stickers and GIFs from the server API as base64 text, decodes them into GDI+ images and
 * shows them. MediaImageCache downloads on the thread pool and hands each result back to its owner
 * control's UI thread. It keeps a small set of decoded images, animates them, and invalidates the
 * owner so it repaints. MediaPicker is a dialog that lists a kind's library, loads tiles one at a
 * time and returns the chosen or uploaded item. MediaRuntime serves the WebView2 assemblies from
 * embedded resources and extracts native files into a data folder; call Initialize before any
 * WebView2 type is used, and Prepare before a WebView2 environment is created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Snout
{
    /// <summary>
    /// Callers poll Get while painting and get null until an image is ready, then get a repaint.
    /// The worker thread never touches the collections; every change to them happens inside
    /// BeginInvoke on the owner's thread.
    /// </summary>
    internal sealed class MediaImageCache : IDisposable
    {
        private readonly Control _owner;
        private bool _disposed;
        private readonly Dictionary<string, Entry> _images = new Dictionary<string, Entry>();
        /// <summary>
        /// Holds ids with a download in flight. Add returns false for a duplicate, so each id is
        /// requested at most once at a time.
        /// </summary>
        private readonly HashSet<string> _loading = new HashSet<string>();
        /// <summary>
        /// Holds ids whose download or decode failed. Get returns null for them without retrying
        /// until RetryFailures clears this set.
        /// </summary>
        private readonly HashSet<string> _failed = new HashSet<string>();

        public MediaImageCache(Control owner) { _owner = owner; }

        public bool Failed(string id) { return _failed.Contains(id); }
        public void RetryFailures() { _failed.Clear(); }

        public SnoutApi Api { get; set; }

        public Image Get(string id)
        {
            Entry cached;
            // UpdateFrames moves an animated image to its current frame, so the caller draws the
            // right frame.
            if (_images.TryGetValue(id, out cached)) { ImageAnimator.UpdateFrames(cached.Image); return cached.Image; }
            // Starts no work when there is no API, after disposal, for a known failure, or while
            // the same id is already loading.
            if (Api == null || _disposed || _failed.Contains(id) || !_loading.Add(id)) return null;
            ThreadPool.QueueUserWorkItem(delegate
            {
                byte[] bytes = null;
                // A failed request or bad base64 leaves bytes null, which the UI-thread step
                // records as a failure.
                try { bytes = Convert.FromBase64String(Api.Media(id).Data); }
                catch (Exception exc) { Log.Write("Media download failed.", exc); }
                try { _owner.BeginInvoke(new Action(delegate
                {
                    // Runs on the UI thread, so this check cannot race with Dispose.
                    if (_disposed) return;
                    _loading.Remove(id);
                    if (bytes == null) { _failed.Add(id); _owner.Invalidate(); return; }
                    // On success the stream stays open, because an Image built with FromStream
                    // needs its stream for its whole life; the Entry owns it.
                    var stream = new MemoryStream(bytes);
                    try
                    {
                        var animated = Image.FromStream(stream);
                        // When 8 entries are cached, the first key in enumeration order is
                        // disposed and removed before the new one is added, so the count stays at
                        // 8 after the ninth load.
                        if (_images.Count >= 8) { string oldest = null; foreach (var key in _images.Keys) { oldest = key; break; } _images[oldest].Dispose(); _images.Remove(oldest); }
                        var entry = new Entry { Stream = stream, Image = animated };
                        // ImageAnimator raises frame changes on its own thread, so the handler
                        // marshals Invalidate to the owner and checks _disposed both before and
                        // after marshalling.
                        entry.Animate = delegate { try { if (!_disposed) _owner.BeginInvoke(new Action(delegate { if (!_disposed) _owner.Invalidate(); })); } catch (InvalidOperationException) { } };
                        _images[id] = entry;
                        // The image must be registered here for the UpdateFrames call in Get to
                        // advance its frames.
                        ImageAnimator.Animate(animated, entry.Animate);
                        _owner.Invalidate();
                    }
                    catch (Exception exc) { stream.Dispose(); _failed.Add(id); Log.Write("Invalid media image.", exc); }
                })); }
                catch (InvalidOperationException) { }
            });
            return null;
        }

        /// <summary>
        /// Downloads still in flight see _disposed when they reach the UI thread and drop their
        /// result.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            foreach (var entry in _images.Values) entry.Dispose();
            _images.Clear();
        }

        private sealed class Entry : IDisposable
        {
            public MemoryStream Stream;
            public Image Image;
            public EventHandler Animate;
            public void Dispose()
            {
                // Animation is stopped before the image is disposed, so the animator does not keep
                // using a freed image.
                if (Animate != null) ImageAnimator.StopAnimate(Image, Animate);
                Image.Dispose();
                Stream.Dispose();
            }
        }
    }

    internal sealed class MediaPicker : Form
    {
        private readonly SnoutApi _api;
        private readonly FlowLayoutPanel _grid;
        private readonly Label _hint;
        private readonly Button _upload;
        private readonly List<Stream> _streams = new List<Stream>();
        private readonly List<Image> _images = new List<Image>();
        private string _kind = "sticker";
        /// <summary>
        /// Raised on every load and on Dispose. Async continuations compare it with the value they
        /// captured and stop if it is stale, so switching tabs mid-load never mixes in tiles from
        /// the earlier list.
        /// </summary>
        private int _generation;

        public MediaDto Selected { get; private set; }

        public MediaPicker(SnoutApi api)
        {
            _api = api;
            Text = "Snout stickers and GIFs"; BackColor = Ui.Panel; ForeColor = Ui.Text; Font = Ui.Body;
            StartPosition = FormStartPosition.CenterParent; Size = new Size(Ui.Scale(560), Ui.Scale(560)); MinimumSize = Size;
            var tabs = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Ui.Scale(54) };
            foreach (var value in new[] { "sticker", "gif" })
            {
                var tab = new Button { Text = value == "gif" ? "GIFs" : "Stickers", FlatStyle = FlatStyle.Flat, ForeColor = Ui.Text, BackColor = Ui.Card, Size = new Size(Ui.Scale(130), Ui.Scale(42)), Cursor = Cursors.Hand };
                tab.Click += delegate { _kind = value; LoadItems(); }; tabs.Controls.Add(tab);
            }
            _upload = new Button { Text = "Upload PNG sticker", Dock = DockStyle.Bottom, Height = Ui.Scale(46), FlatStyle = FlatStyle.Flat, BackColor = Ui.Accent, ForeColor = Ui.Text };
            _upload.Click += Upload;
            _hint = new Label { Text = "Your server's shared media library", Dock = DockStyle.Bottom, Height = Ui.Scale(46), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Ui.SubText };
            _grid = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(Ui.Scale(10)) };
            Controls.Add(_grid); Controls.Add(_hint); Controls.Add(_upload); Controls.Add(tabs);
            // The first load waits for Shown, so the window is visible while the library request
            // runs.
            Shown += delegate { LoadItems(); };
        }
        private async void LoadItems()
        {
            int generation = ++_generation;
            _upload.Text = _kind == "gif" ? "Upload GIF" : "Upload PNG sticker";
            ClearImages();
            _hint.Text = "Loading…";
            try
            {
                // The request runs off the UI thread. The await resumes on the UI thread, so the
                // controls below are touched safely.
                var items = await Task.Run(() => _api.MediaLibrary(_kind));
                if (IsDisposed || generation != _generation) return;
                _hint.Text = items.Count == 0 ? "Upload your first " + _kind + " (up to 1 MB)." : "Select media to send. Showing the latest 24.";
                int shown = 0;
                foreach (var item in items)
                {
                    // With 30 items, shown reaches 25 on the 25th item and the loop breaks, so
                    // tiles 1 to 24 are added.
                    if (++shown > 24) break;
                    var selected = item;
                    var tile = new PictureBox { Size = new Size(Ui.Scale(112), Ui.Scale(112)), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Ui.Card, Cursor = Cursors.Hand, Margin = new Padding(Ui.Scale(6)), AccessibleName = item.Name };
                    tile.Click += delegate { Selected = selected; DialogResult = DialogResult.OK; Close(); };
                    _grid.Controls.Add(tile);
                    // Tiles load one after another. An exception from one tile goes to the catch
                    // below, stops the remaining tiles and puts the message in the hint.
                    await LoadTile(tile, item.Id, generation);
                    if (IsDisposed || generation != _generation) return;
                }
            }
            catch (Exception exc) { if (!IsDisposed && generation == _generation) _hint.Text = exc.Message; }
        }
        private async Task LoadTile(PictureBox tile, string id, int generation)
        {
            var full = await Task.Run(() => _api.Media(id));
            if (IsDisposed || generation != _generation) return;
            // The stream is kept in _streams for as long as the image lives. If decoding fails it
            // is disposed and the error is rethrown to LoadItems.
            var stream = new MemoryStream(Convert.FromBase64String(full.Data));
            try { var image = Image.FromStream(stream); _streams.Add(stream); _images.Add(image); tile.Image = image; }
            catch { stream.Dispose(); throw; }
        }
        private async void Upload(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = _kind == "gif" ? "GIF animation|*.gif" : "PNG sticker|*.png";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The kind is captured so a tab click during the upload cannot change what is
                // sent. The button is turned back on only after a failure.
                _upload.Enabled = false; string kind = _kind;
                try { var saved = await Task.Run(() => _api.UploadMedia(dialog.FileName, kind)); if (IsDisposed) return; Selected = saved; DialogResult = DialogResult.OK; Close(); }
                catch (Exception exc) { if (!IsDisposed) { _hint.Text = exc.Message; _upload.Enabled = true; } }
            }
        }
        /// <summary>
        /// Disposing a control removes it from _grid.Controls, so the loop ends. Images and streams
        /// are freed after the tiles that show them are gone.
        /// </summary>
        private void ClearImages()
        {
            while (_grid.Controls.Count > 0) _grid.Controls[0].Dispose();
            foreach (var image in _images) image.Dispose();
            foreach (var stream in _streams) stream.Dispose();
            _images.Clear(); _streams.Clear();
        }
        /// <summary>
        /// Bumping the generation makes pending awaits return before they touch disposed controls.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { _generation++; ClearImages(); } base.Dispose(disposing); }
    }

    internal static class MediaRuntime
    {
        /// <summary>
        /// The asset folder name includes this value, so changing it makes Prepare extract into a
        /// new folder.
        /// </summary>
        private const string Version = "1.0.4370.26";
        /// <summary>
        /// Makes sure the loader path is set at most once per process.
        /// </summary>
        private static bool _loaderConfigured;
        public static string AssetDirectory { get { return Path.Combine(SettingsStore.DataDirectory, "media-" + Version); } }

        public static void Initialize()
        {
            // The runtime raises AssemblyResolve only for assemblies it cannot find. Only the two
            // WebView2 names are served, from resources named Snout.Media.<name>.dll; any other
            // name returns null, so normal failure still applies.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e)
            {
                var name = new AssemblyName(e.Name).Name;
                if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms") return null;
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Snout.Media." + name + ".dll"))
                {
                    if (stream == null) return null;
                    // The resource is copied into memory because Assembly.Load takes a byte array.
                    using (var output = new MemoryStream()) { stream.CopyTo(output); return Assembly.Load(output.ToArray()); }
                }
            };
        }

        public static void Prepare()
        {
            Directory.CreateDirectory(AssetDirectory);
            Extract("WebView2Loader.dll");
            Extract("call.html");
            if (!_loaderConfigured)
            {
                // The loader path must be set before a WebView2 environment is created.
                CoreWebView2Environment.SetLoaderDllFolderPath(AssetDirectory);
                _loaderConfigured = true;
            }
        }

        private static void Extract(string name)
        {
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Snout.Media." + name))
            {
                // A missing resource throws even when the target file already exists.
                if (resource == null) throw new IOException("Missing media component: " + name);
                string target = Path.Combine(AssetDirectory, name);
                // An existing WebView2Loader.dll is kept as it is. call.html is always compared
                // with the embedded copy.
                if (File.Exists(target) && name != "call.html") return;
                using (var memory = new MemoryStream())
                {
                    resource.CopyTo(memory);
                    var bytes = memory.ToArray();
                    // The file is rewritten only when its contents differ, so an unchanged file is
                    // left alone.
                    if (File.Exists(target) && File.ReadAllBytes(target).SequenceEqual(bytes)) return;
                    File.WriteAllBytes(target, bytes);
                }
            }
        }
    }
}
