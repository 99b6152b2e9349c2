using System.Diagnostics;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;

// The built tray app under mono, on a display of its own (Xvfb with trayer), in a temp folder that holds
// its nowplaying.json. Positions are those of the icon docked at the right of a 1024x768 screen and of
// the menu that a click on it opens.
sealed class TrayApp : IDisposable
{
    public static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/MusicNowPlaying.exe"));
    public const int Configure = 54, ShowSong = 85, Copy = 109, About = 140, Exit = 171;
    public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    readonly Process _xvfb, _trayer;
    readonly string _display;
    public Process App;

    public TrayApp(string song = null)
    {
        if (song != null) Write(song);
        File.WriteAllText(Path.Combine(Folder, "browser"), "#!/bin/sh\necho \"$1\" > \"$(dirname \"$0\")/url\"\n");
        File.SetUnixFileMode(Path.Combine(Folder, "browser"), (UnixFileMode)0b111_101_101);
        // Without -noreset the server resets when its last client leaves, and turns trayer away if it connects just then.
        _xvfb = Start("Xvfb", "-displayfd 1 -noreset -screen 0 1024x768x24");
        _display = ":" + _xvfb.StandardOutput.ReadLine();
        _trayer = Start("trayer", "--edge top --align right --widthtype pixel --width 100 --height 24");
        WaitFor(() => Windows().Contains("\"panel\""));
        App = Start("mono", Exe);
        WaitFor(() => Docked && Listening);
    }

    public Process Start(string file, string args)
    {
        var start = new ProcessStartInfo(file, args) { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardInput = true };
        start.Environment["DISPLAY"] = _display; start.Environment["BROWSER"] = Path.Combine(Folder, "browser");
        return Process.Start(start);
    }

    public string Run(string file, string args, string input = null)
    {
        using var process = Start(file, args);
        if (input != null) process.StandardInput.Write(input);
        process.StandardInput.Close();
        // xclip stays behind to hold what it was given, and keeps the pipe open: its output is not waited for long.
        var output = process.StandardOutput.ReadToEndAsync();
        process.WaitForExit(5000);
        return output.Wait(1000) ? output.Result.TrimEnd('\n') : "";
    }

    // A file is replaced whole, so the tray app never reads it half written.
    public void Write(string json) { File.WriteAllText(Path.Combine(Folder, "new.json"), json); File.Move(Path.Combine(Folder, "new.json"), Path.Combine(Folder, "nowplaying.json"), true); }

    public string Windows() => Run("xwininfo", "-root -tree");
    public bool Docked => Regex.IsMatch(Windows(), "\"panel\".*\\n\\s+2 children");
    public bool Listening { get { try { using var tcp = new TcpClient("127.0.0.1", 8088); return true; } catch (SocketException) { return false; } } }
    public string Window(string name) => Run("xdotool", $"search --name \"{name}\"");
    public void Click(int x, int y, int button = 1) => Run("xdotool", $"mousemove {x} {y} click {button}");
    // A dialog can show before its button takes clicks, so the click is repeated until the dialog is gone.
    public bool ClickUntilGone(int x, int y, string dialog) => WaitFor(() => { Click(x, y); Thread.Sleep(300); return Window(dialog) == ""; });
    // The menu's window is 286x174 once it has been shown.
    public void Menu(int item, int button = 3) { Click(1011, 12, button); WaitFor(() => Windows().Contains("286x174+")); Thread.Sleep(300); Click(850, item); }

    public static bool WaitFor(Func<bool> done, int seconds = 10)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200)) if (done()) return true;
        return done();
    }

    public static async Task<ClientWebSocket> Connect()
    {
        var ws = new ClientWebSocket(); await ws.ConnectAsync(new Uri("ws://127.0.0.1:8088/"), CancellationToken.None); return ws;
    }

    // The next message that holds the text, or the close frame's description.
    public static async Task<string> Receive(ClientWebSocket ws, string text)
    {
        using var timeout = new CancellationTokenSource(10000);
        while (true)
        {
            var message = new MemoryStream(); var buffer = new byte[4096]; WebSocketReceiveResult result;
            do { result = await ws.ReceiveAsync(buffer, timeout.Token); message.Write(buffer, 0, result.Count); } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close) return ws.CloseStatusDescription;
            var received = Encoding.UTF8.GetString(message.ToArray());
            if (received.Contains(text)) return received;
        }
    }

    public void Dispose()
    {
        foreach (var process in new[] { App, _trayer, _xvfb }) { try { process.Kill(true); process.WaitForExit(); } catch (InvalidOperationException) { } }
        Directory.Delete(Folder, true);
    }
}
