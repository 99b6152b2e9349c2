// Stand-in for the Windows media session (Windows.Media.Control and Windows.Storage.Streams), which only
// Windows has. It holds just what Program.cs uses. What is playing is read from a JSON file: the path in
// NOWPLAYING_FILE, else nowplaying.json in the working directory, e.g.
// {"app": "spotify", "title": "Song A", "artist": "Band", "album": "First", "status": "Playing", "thumbnail": "cover.png"}
// A missing or empty file means no session. The file is re-read twice a second and the events of the
// real manager are raised for what changed.
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }
    public class SessionsChangedEventArgs { }
    public class MediaPropertiesChangedEventArgs { }
    public class PlaybackInfoChangedEventArgs { }
    public class GlobalSystemMediaTransportControlsSessionPlaybackInfo { public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; } }

    public class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Title { get; internal set; }
        public string Artist { get; internal set; }
        public string AlbumTitle { get; internal set; }
        public RandomAccessStreamReference Thumbnail { get; internal set; }
    }

    public class GlobalSystemMediaTransportControlsSessionManager
    {
        private static readonly string _path = Path.GetFullPath(Environment.GetEnvironmentVariable("NOWPLAYING_FILE") ?? "nowplaying.json");
        private GlobalSystemMediaTransportControlsSession _session;
        public event Action<GlobalSystemMediaTransportControlsSessionManager, SessionsChangedEventArgs> SessionsChanged;

        // As on Windows, the manager comes from another thread, after the caller has run on.
        public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        {
            var manager = new GlobalSystemMediaTransportControlsSessionManager(); manager.Poll();
            _ = Task.Run(async () => { while (true) { await Task.Delay(500); manager.Poll(); } });
            return Task.Run(() => manager);
        }

        public GlobalSystemMediaTransportControlsSession GetCurrentSession() => _session;

        private void Poll()
        {
            string app = null; GlobalSystemMediaTransportControlsSessionMediaProperties properties = null; var status = default(GlobalSystemMediaTransportControlsSessionPlaybackStatus);
            try
            {
                string text = File.Exists(_path) ? File.ReadAllText(_path) : "";
                if (text.Trim() != "") {
                    var json = JsonDocument.Parse(text).RootElement;
                    string Read(string name) => json.TryGetProperty(name, out var value) ? value.GetString() : null;
                    string thumbnail = Read("thumbnail");
                    app = Read("app") ?? ""; status = (GlobalSystemMediaTransportControlsSessionPlaybackStatus)Enum.Parse(typeof(GlobalSystemMediaTransportControlsSessionPlaybackStatus), Read("status") ?? "Closed");
                    properties = new GlobalSystemMediaTransportControlsSessionMediaProperties { Title = Read("title"), Artist = Read("artist"), AlbumTitle = Read("album"), Thumbnail = thumbnail == null ? null : new RandomAccessStreamReference(Path.Combine(Path.GetDirectoryName(_path), thumbnail)) };
                }
            }
            catch (Exception) { return; } // a file caught halfway through a write is read again on the next poll
            if (app != null && _session?.SourceAppUserModelId == app) { _session.Update(properties, status); return; }
            if (app == null && _session == null) return;
            // A session that appears, goes or changes its app is a new session object.
            _session = app == null ? null : new GlobalSystemMediaTransportControlsSession { SourceAppUserModelId = app, Properties = properties, Status = status };
            SessionsChanged?.Invoke(this, new SessionsChangedEventArgs());
        }
    }

    public class GlobalSystemMediaTransportControlsSession
    {
        internal GlobalSystemMediaTransportControlsSessionMediaProperties Properties;
        internal GlobalSystemMediaTransportControlsSessionPlaybackStatus Status;
        public string SourceAppUserModelId { get; internal set; }
        public event Action<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs> MediaPropertiesChanged;
        public event Action<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs> PlaybackInfoChanged;

        // WinRT answers from another process, so the caller runs on before the result comes. On the UI thread the
        // result comes through the message loop: Main shows "Waiting for music" before the song. Elsewhere it comes
        // from the thread pool.
        public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            var context = SynchronizationContext.Current; if (context == null) return Task.Run(() => Properties);
            var properties = new TaskCompletionSource<GlobalSystemMediaTransportControlsSessionMediaProperties>(); context.Post(_ => properties.SetResult(Properties), null); return properties.Task;
        }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() => new GlobalSystemMediaTransportControlsSessionPlaybackInfo { PlaybackStatus = Status };

        internal void Update(GlobalSystemMediaTransportControlsSessionMediaProperties properties, GlobalSystemMediaTransportControlsSessionPlaybackStatus status)
        {
            var old = Properties; bool statusChanged = status != Status;
            Properties = properties; Status = status;
            if (old.Title != properties.Title || old.Artist != properties.Artist || old.AlbumTitle != properties.AlbumTitle || old.Thumbnail?.Path != properties.Thumbnail?.Path)
                MediaPropertiesChanged?.Invoke(this, new MediaPropertiesChangedEventArgs());
            if (statusChanged) PlaybackInfoChanged?.Invoke(this, new PlaybackInfoChangedEventArgs());
        }
    }
}

namespace Windows.Storage.Streams
{
    public class RandomAccessStreamReference
    {
        internal readonly string Path;
        internal RandomAccessStreamReference(string path) { Path = path; }
        public Task<RandomAccessStream> OpenReadAsync() => Task.Run(() => new RandomAccessStream(Path));
    }

    public class RandomAccessStream : FileStream
    {
        internal RandomAccessStream(string path) : base(path, FileMode.Open, FileAccess.Read) { }
        public ulong Size => (ulong)Length;
    }

    public class DataReader : IDisposable
    {
        private readonly Stream _stream; private byte[] _buffer = new byte[0]; private int _position;
        public DataReader(Stream stream) { _stream = stream; }

        public async Task<uint> LoadAsync(uint count)
        {
            var buffer = new byte[count]; int loaded = 0, read;
            while (loaded < count && (read = await _stream.ReadAsync(buffer, loaded, (int)count - loaded)) > 0) loaded += read;
            _buffer = buffer; _position = 0; return (uint)loaded;
        }

        public void ReadBytes(byte[] value) { Array.Copy(_buffer, _position, value, 0, value.Length); _position += value.Length; }
        public void Dispose() => _stream.Dispose();
    }
}
