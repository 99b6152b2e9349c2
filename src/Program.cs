/*
 * Runs a Windows tray app that follows the system's current media session and pushes track details
 * to local WebSocket clients. Main builds the tray menu, gets the session manager, binds the
 * current session, starts an HttpListener on loopback port 8088 and then runs the forms message
 * loop, while a background loop re-checks every 5 seconds which app owns the current session.
 * Session events feed UpdateMediaInfo, which reads the track and broadcasts a JSON object only
 * when it differs from the last values kept in static fields. All sockets share one locked list
 * and one semaphore that serializes sends, and CleanupWebSocketServer closes them on exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace MusicNowPlaying
{
    class Program
    {
        private static GlobalSystemMediaTransportControlsSessionManager _sessionManager;
        private static GlobalSystemMediaTransportControlsSession _currentSession;
        private static NotifyIcon _trayIcon;
        private static HttpListener _httpListener;
        private static CancellationTokenSource _serverCts;
        /// <summary>
        /// Last values broadcast; UpdateMediaInfo compares each new read against these to skip
        /// duplicate sends, and UpdateCurrentSession resets them when no session exists.
        /// </summary>
        private static string _lastTitle = "", _lastArtist = "", _lastAlbumArtBase64 = null;
        private static bool _lastIsPlaying = false;
        /// <summary>
        /// Shown in the song popup and copied by the menu; the copy item compares against this
        /// exact default string to decide whether there is anything to copy.
        /// </summary>
        private static string _currentSongInfo = "No music playing";
        /// <summary>
        /// Open sockets, added by the accept loop and removed by HandleClient's finally. Every
        /// access locks the list itself because the accept loop, handler tasks and cleanup run on
        /// different threads.
        /// </summary>
        private static List<WebSocket> _connectedClients = new List<WebSocket>();
        /// <summary>
        /// Count of one makes this an async mutex for BroadcastToAll, since a lock statement cannot
        /// be held across an await.
        /// </summary>
        private static SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Forms and Clipboard.SetText need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            _trayIcon = new NotifyIcon
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
                Text = "Pulse Tunes",
                Visible = true
            };

            ContextMenuStrip contextMenu = new ContextMenuStrip();
            var titleItem = contextMenu.Items.Add("Pulse Tunes • drasato.com");
            titleItem.Enabled = false;
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("🎨 Configure Widget", null, (s, e) => 
                Process.Start(new ProcessStartInfo { FileName = "https://drasato.com/tools/music-widget-settings/", UseShellExecute = true }));
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("🎵 Show Current Song", null, (s, e) => ShowCurrentSongPopup());
            contextMenu.Items.Add("📋 Copy Song Info", null, (s, e) => {
                if (_currentSongInfo != "No music playing") {
                    Clipboard.SetText(_currentSongInfo);
                    _trayIcon.ShowBalloonTip(2000, "Copied!", _currentSongInfo, ToolTipIcon.Info);
                }
            });
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("ℹ️ About", null, (s, e) => ShowAboutPopup());
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("❌ Exit", null, (s, e) => ShutdownApplication());
            _trayIcon.ContextMenuStrip = contextMenu;
            
            // A NotifyIcon shows its ContextMenuStrip on right click; this opens the same menu on
            // left click at the cursor.
            _trayIcon.MouseClick += (s, e) => {
                if (e.Button == MouseButtons.Left) {
                    contextMenu.Show(Control.MousePosition);
                }
            };
            
            // Clean up WebSocket server when the forms app exits.
            Application.ApplicationExit += (s, e) => CleanupWebSocketServer();
            // Both exit paths can run cleanup, so it may run twice; the second pass does nothing,
            // as the list is already empty and the listener no longer listening.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => CleanupWebSocketServer();

            try
            {
                // Main waits here rather than awaiting: the menu has installed the forms context, and an
                // await would post the rest of Main to this thread, which no message loop pumps yet.
                _sessionManager = GlobalSystemMediaTransportControlsSessionManager.RequestAsync().GetAwaiter().GetResult();
                // Main returns here without starting the server or the message loop.
                if (_sessionManager == null) { UpdateTrayTooltip("ERROR: Could not access Windows Media Session"); return; }
                _sessionManager.SessionsChanged += OnSessionsChanged;
                UpdateCurrentSession();
                StartWebSocketServer();
                // Runs on a thread-pool thread for the life of the process. It re-binds when the
                // current session comes from a different app than the bound one, or appears while
                // none is bound; exceptions are swallowed so polling never stops.
                _ = Task.Run(async () => { while (true) { await Task.Delay(5000); try {
                    var curr = _sessionManager?.GetCurrentSession();
                    if (curr != null && _currentSession?.SourceAppUserModelId != curr.SourceAppUserModelId) UpdateCurrentSession();
                    else if (curr != null && _currentSession == null) UpdateCurrentSession();
                } catch { } } });
                UpdateTrayTooltip("Pulse Tunes - Waiting for music");
                // Without a form this loop runs until Application.Exit.
                Application.Run();
            }
            catch (Exception) { UpdateTrayTooltip("ERROR: Could not start bridge"); }
        }

        /// <summary>
        /// Environment.Exit ends the process even when no message loop is running yet, as when the
        /// port check in StartWebSocketServer fails before Application.Run.
        /// </summary>
        private static void ShutdownApplication()
        {
            CleanupWebSocketServer();
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
            }
            Application.Exit();
            Environment.Exit(0);
        }

        /// <summary>
        /// Cancels the token first so the accept loop treats the listener failing after Stop as
        /// shutdown and breaks, and handler loops stop at their next check. Clients are closed
        /// before the listener stops; every error is swallowed.
        /// </summary>
        private static void CleanupWebSocketServer()
        {
            try
            {
                _serverCts?.Cancel();
                lock (_connectedClients) {
                    foreach (var client in _connectedClients) {
                        try {
                            // The close frame is sent synchronously so it goes out before the process
                            // ends. The client's reply is not awaited: HandleClient needs this lock to end.
                            if (client.State == WebSocketState.Open) client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Server shutting down", CancellationToken.None).GetAwaiter().GetResult();
                            client.Dispose();
                        } catch {}
                    }
                    _connectedClients.Clear();
                }
                if (_httpListener != null && _httpListener.IsListening) {
                    _httpListener.Stop();
                    _httpListener.Close();
                }
            }
            catch {}
        }

        private static void ShowCurrentSongPopup()
        {
            Form popup = new Form() { Text = "Pulse Tunes - Now Playing", Width = 380, Height = 180, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.FromArgb(18, 18, 24), ForeColor = Color.White, Font = new Font("Segoe UI", 10) };
            // Any line breaks in the song text are doubled to space the lines out.
            Label lbl = new Label() { Text = _currentSongInfo.Replace("\n", "\n\n"), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12, FontStyle.Bold), Padding = new Padding(20) };
            popup.Controls.Add(lbl);
            Button btn = new Button() { Text = "OK", Width = 80, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(255, 42, 77), ForeColor = Color.White, Cursor = Cursors.Hand };
            // The button is placed at a fixed point over the label that Dock.Fill stretches across
            // the form; BringToFront keeps it drawn above the label.
            btn.FlatAppearance.BorderSize = 0; btn.Location = new Point(150, 100); btn.Click += (s, e) => popup.Close(); popup.Controls.Add(btn); btn.BringToFront();
            popup.ShowDialog();
        }

        private static void ShowAboutPopup()
        {
            Form about = new Form() { Text = "About Pulse Tunes", Width = 400, Height = 250, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.FromArgb(18, 18, 24), ForeColor = Color.White };
            Label title = new Label() { Text = "🎵 Pulse Tunes", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Top, Height = 40, Font = new Font("Segoe UI", 14, FontStyle.Bold), Padding = new Padding(10) };
            Label info = new Label() { Text = "Version 1.9.1\n\nReads what's playing on your PC and sends it\nto your OBS stream widget in real time.\n\nWorks with Spotify, YouTube, Windows Media Player, and more.\n\ndrasato.com/tools/music-widget-settings/", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9), Padding = new Padding(20) };
            Button ok = new Button() { Text = "OK", Width = 80, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(255, 42, 77), ForeColor = Color.White, Cursor = Cursors.Hand };
            ok.FlatAppearance.BorderSize = 0; ok.Location = new Point(160, 170); ok.Click += (s, e) => about.Close();
            about.Controls.Add(title); about.Controls.Add(info); about.Controls.Add(ok); ok.BringToFront();
            about.ShowDialog();
        }

        /// <summary>
        /// Keeps tooltip text within 63 characters: a 70-character text becomes its first 60
        /// characters plus "...".
        /// </summary>
        static void UpdateTrayTooltip(string text) { if (_trayIcon != null) _trayIcon.Text = text.Length > 63 ? text.Substring(0, 60) + "..." : text; }
        static void OnSessionsChanged(GlobalSystemMediaTransportControlsSessionManager sender, SessionsChangedEventArgs args) { UpdateCurrentSession(); ForceSendUpdate(); }

        /// <summary>
        /// Unsubscribes from the old session first, otherwise its events would keep calling
        /// UpdateMediaInfo. With no session it resets the last-sent values so the next track counts
        /// as new, and broadcasts "{}" so clients can clear their display.
        /// </summary>
        static void UpdateCurrentSession()
        {
            if (_currentSession != null) { _currentSession.MediaPropertiesChanged -= OnMediaPropertiesChanged; _currentSession.PlaybackInfoChanged -= OnPlaybackInfoChanged; }
            _currentSession = _sessionManager?.GetCurrentSession();
            if (_currentSession != null) { _currentSession.MediaPropertiesChanged += OnMediaPropertiesChanged; _currentSession.PlaybackInfoChanged += OnPlaybackInfoChanged; ForceSendUpdate(); }
            else { _lastTitle = ""; _lastArtist = ""; _lastAlbumArtBase64 = null; _lastIsPlaying = false; _currentSongInfo = "No music playing"; UpdateTrayTooltip("Pulse Tunes - No active session"); BroadcastToAll("{}"); }
        }

        /// <summary>
        /// WinRT event handlers return void, so these are async void; UpdateMediaInfo catches its
        /// own exceptions, so none escape them.
        /// </summary>
        private static async void OnMediaPropertiesChanged(GlobalSystemMediaTransportControlsSession sender, MediaPropertiesChangedEventArgs args) { await UpdateMediaInfo(sender); }
        private static async void OnPlaybackInfoChanged(GlobalSystemMediaTransportControlsSession sender, PlaybackInfoChangedEventArgs args) { await UpdateMediaInfo(sender); }

        private static async Task UpdateMediaInfo(GlobalSystemMediaTransportControlsSession session, bool force = false)
        {
            try
            {
                var mediaProperties = await session.TryGetMediaPropertiesAsync();
                var playbackInfo = session.GetPlaybackInfo();
                // Missing properties become empty strings, so comparisons and the JSON never see
                // null text fields.
                string title = mediaProperties?.Title ?? ""; string artist = mediaProperties?.Artist ?? ""; string album = mediaProperties?.AlbumTitle ?? "";
                bool isPlaying = playbackInfo != null && playbackInfo.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                string albumArtBase64 = null;
                try
                {
                    var thumbnail = mediaProperties?.Thumbnail;
                    if (thumbnail != null)
                    {
                        // The whole thumbnail stream is loaded in one LoadAsync call sized by
                        // stream.Size; any failure leaves albumArtBase64 null and the update goes
                        // on without art.
                        using (var stream = await thumbnail.OpenReadAsync()) {
                            using (var reader = new DataReader(stream)) {
                                await reader.LoadAsync((uint)stream.Size);
                                byte[] bytes = new byte[stream.Size]; reader.ReadBytes(bytes); albumArtBase64 = Convert.ToBase64String(bytes);
                            }
                        }
                    }
                } catch {}

                // Only changes from the last sent values are broadcast, so repeated WinRT events
                // for the same track send nothing. Album art is compared as the full Base64
                // string, so a cover change alone triggers a send. A forced update always sends.
                if (force || title != _lastTitle || artist != _lastArtist || albumArtBase64 != _lastAlbumArtBase64 || isPlaying != _lastIsPlaying)
                {
                    _lastTitle = title; _lastArtist = artist; _lastAlbumArtBase64 = albumArtBase64; _lastIsPlaying = isPlaying;
                    _currentSongInfo = $"{artist} - {title}";
                    // Property names are kept as written, and missing art serializes as null, e.g.
                    // {"title":"T","artist":"A","album":"","isPlaying":true,"albumArtBase64":null}.
                    var json = JsonSerializer.Serialize(new { title, artist, album, isPlaying, albumArtBase64 });
                    // The tooltip's line break separates the app name from the track; long track
                    // names are trimmed by UpdateTrayTooltip.
                    BroadcastToAll(json); UpdateTrayTooltip($"Pulse Tunes\n{artist} - {title}");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fire-and-forget: callers do not wait for the read or the send. Forcing skips the change
        /// check, which is how a newly connected client gets the current track.
        /// </summary>
        static async void ForceSendUpdate() { if (_currentSession != null) await UpdateMediaInfo(_currentSession, true); }

        /// <summary>
        /// The method has no await of its own, so the listener start and the port-in-use check run
        /// inside Main's call, before the message loop starts.
        /// </summary>
        static async void StartWebSocketServer()
        {
            _serverCts = new CancellationTokenSource(); _httpListener = new HttpListener();
            // A loopback prefix, so only connections from this machine reach the listener.
            _httpListener.Prefixes.Add("http://127.0.0.1:8088/");
            try { _httpListener.Start(); }
            catch (HttpListenerException ex) when (ex.ErrorCode == 32)
            {
                MessageBox.Show("Port 8088 is already in use by another instance of PulseTunes.\n\nPlease close all PulseTunes instances and try again, or restart your computer.",
                    "Port In Use", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ShutdownApplication();
                return;
            }
            _ = Task.Run(async () => {
                while (!_serverCts.Token.IsCancellationRequested) {
                    try {
                        var ctx = await _httpListener.GetContextAsync();
                        if (ctx.Request.IsWebSocketRequest) {
                            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                            lock (_connectedClients) { _connectedClients.Add(ws); }
                            // This re-reads the session and sends the current song, so the new
                            // client has it at once.
                            ForceSendUpdate();
                            // Not awaited, so the loop goes straight back to accepting the next
                            // connection.
                            _ = HandleClient(ws);
                        }
                        else { ctx.Response.StatusCode = 400; ctx.Response.Close(); }
                    }
                    catch (HttpListenerException) when (_serverCts.Token.IsCancellationRequested) { break; }
                    catch (Exception) {}
                }
            });
        }

        /// <summary>
        /// Only drains incoming frames; their content is ignored and the 1024-byte buffer is
        /// reused. ReceiveAsync has no token, so cancellation is seen only between messages or when
        /// cleanup disposes the socket and the receive throws.
        /// </summary>
        static async Task HandleClient(WebSocket ws)
        {
            var buffer = new byte[1024];
            try { while (ws.State == WebSocketState.Open && !_serverCts.Token.IsCancellationRequested) {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                // Answering a close frame moves the socket out of Open, which ends the loop, and
                // the finally then removes and disposes it.
                if (result.MessageType == WebSocketMessageType.Close) await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            } } catch { } finally { lock (_connectedClients) { _connectedClients.Remove(ws); } ws.Dispose(); }
        }

        static async void BroadcastToAll(string message)
        {
            var bytes = Encoding.UTF8.GetBytes(message); var segment = new ArraySegment<byte>(bytes);
            // Sending from a snapshot keeps the list lock off the awaits, and clients added or
            // removed meanwhile cannot disturb the foreach.
            List<WebSocket> clientsCopy; lock (_connectedClients) clientsCopy = new List<WebSocket>(_connectedClients);
            // One broadcast sends at a time, in the order they came: a WebSocket takes only one SendAsync at
            // once, and an overlapping one would throw and its message would be lost.
            await _sendLock.WaitAsync();
            // One failing client is skipped so the rest still get the message; the same encoded
            // segment is sent to each.
            try { foreach (var client in clientsCopy) { try { if (client.State == WebSocketState.Open) await client.SendAsync(segment, WebSocketMessageType.Text, true, CancellationToken.None); } catch {} } }
            finally { _sendLock.Release(); }
        }
    }
}
