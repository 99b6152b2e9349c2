// Stand-in for System.Net.HttpListener, whose Mono build has no WebSocket support. Declared in namespace
// MusicNowPlaying, so Program.cs takes it up unchanged. It holds just what Program.cs calls: a TcpListener
// on the prefix's host and port, the request head, the WebSocket handshake, and the status of any other
// request. The upgraded stream goes to the runtime's WebSocket.CreateFromStream.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace MusicNowPlaying
{
    class HttpListener
    {
        private TcpListener _listener;
        public List<string> Prefixes { get; } = new List<string>();
        public bool IsListening { get; private set; }

        public void Start()
        {
            var prefix = new Uri(Prefixes[0]);
            _listener = new TcpListener(IPAddress.Parse(prefix.Host), prefix.Port);
            // 32 is the code Windows gives for a port held by another process.
            try { _listener.Start(); } catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse) { throw new HttpListenerException(32); }
            IsListening = true;
        }

        public void Stop() { IsListening = false; _listener.Stop(); }
        public void Close() => Stop();

        public async Task<HttpListenerContext> GetContextAsync()
        {
            var client = await _listener.AcceptTcpClientAsync(); var stream = client.GetStream();
            var head = new StringBuilder(); var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one, 0, 1) == 1) head.Append((char)one[0]);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)) { int colon = line.IndexOf(':'); if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim(); }
            return new HttpListenerContext(client, headers);
        }
    }

    class HttpListenerContext
    {
        private readonly TcpClient _client;
        private readonly string _key;
        // The context is its own Request and Response: all three stand for the one connection.
        public HttpListenerContext Request => this;
        public HttpListenerContext Response => this;
        public bool IsWebSocketRequest => _key != null;
        public int StatusCode { get; set; } = 200;

        public HttpListenerContext(TcpClient client, Dictionary<string, string> headers)
        {
            _client = client;
            if (headers.TryGetValue("Upgrade", out var upgrade) && upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase)) headers.TryGetValue("Sec-WebSocket-Key", out _key);
        }

        public async Task<HttpListenerWebSocketContext> AcceptWebSocketAsync(string subProtocol)
        {
            string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(_key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var reply = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
            var stream = _client.GetStream(); await stream.WriteAsync(reply, 0, reply.Length);
            // Public in Mono's System.dll at run time, absent from the net48 reference assemblies.
            var create = typeof(WebSocket).GetMethod("CreateFromStream", new[] { typeof(Stream), typeof(bool), typeof(string), typeof(TimeSpan) });
            return new HttpListenerWebSocketContext { WebSocket = (WebSocket)create.Invoke(null, new object[] { stream, true, subProtocol, WebSocket.DefaultKeepAliveInterval }) };
        }

        public void Close()
        {
            var reply = Encoding.ASCII.GetBytes($"HTTP/1.1 {StatusCode} {(HttpStatusCode)StatusCode}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            _client.GetStream().Write(reply, 0, reply.Length); _client.Close();
        }
    }

    class HttpListenerWebSocketContext { public WebSocket WebSocket { get; set; } }
}
