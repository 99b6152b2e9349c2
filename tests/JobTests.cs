using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using Xunit;

// One test a job of the tray app, run as a user would: through its tray icon, menu, dialogs and a
// widget's WebSocket. Only one instance can hold 8088, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    /// <summary>
    /// The other songs are built from this one by Replace; Replace("}", ...) adds a field before
    /// the only closing brace.
    /// </summary>
    const string SongA = "{\"app\": \"spotify\", \"title\": \"Song A\", \"artist\": \"Band\", \"album\": \"First\", \"status\": \"Playing\"}";

    [Fact]
    public void StartDocksTheIconAndListens()
    {
        using var app = new TrayApp(SongA);
        Assert.True(app.Docked);
        Assert.True(app.Listening);
    }

    [Fact]
    public async Task WidgetsGetEveryChangeAndEmptyWhenTheSessionGoes()
    {
        using var app = new TrayApp(SongA);
        // The seeded Random gives the same 3000 bytes on every run, and the test expects exactly
        // their Base64, so the bytes need not be a real image.
        var cover = new byte[3000]; new Random(1).NextBytes(cover); File.WriteAllBytes(Path.Combine(app.Folder, "cover.png"), cover);
        using var ws = await TrayApp.Connect();
        await TrayApp.Receive(ws, "Song A");
        // The thumbnail name is taken relative to the folder of nowplaying.json, where the cover
        // was just written.
        app.Write(SongA.Replace("Song A", "Song B").Replace("First", "Second").Replace("}", ", \"thumbnail\": \"cover.png\"}"));
        var song = JsonDocument.Parse(await TrayApp.Receive(ws, "Song B")).RootElement;
        Assert.Equal(("Band", "Second", true, Convert.ToBase64String(cover)), (song.GetProperty("artist").GetString(), song.GetProperty("album").GetString(), song.GetProperty("isPlaying").GetBoolean(), song.GetProperty("albumArtBase64").GetString()));
        // A cover that can't be read is sent as null.
        app.Write(SongA.Replace("Playing", "Paused").Replace("}", ", \"thumbnail\": \"missing.png\"}"));
        // Going back to Song A gives Receive something to wait for, while Paused has to turn
        // isPlaying false.
        Assert.Contains("\"isPlaying\":false,\"albumArtBase64\":null", await TrayApp.Receive(ws, "Song A"));
        // With the file gone the stub sees no session, sets it to null and raises SessionsChanged.
        File.Delete(Path.Combine(app.Folder, "nowplaying.json"));
        Assert.Equal("{}", await TrayApp.Receive(ws, "{}"));
    }

    [Fact]
    public async Task AnotherAppIsFollowed()
    {
        using var app = new TrayApp(SongA);
        using var ws = await TrayApp.Connect();
        await TrayApp.Receive(ws, "Song A");
        // A new app value makes the stub build a new session object instead of updating the old
        // one.
        app.Write(SongA.Replace("spotify", "vlc").Replace("Song A", "Song C"));
        await TrayApp.Receive(ws, "Song C");
        // The handlers are on the new session: its next song comes too.
        app.Write(SongA.Replace("spotify", "vlc").Replace("Song A", "Song D"));
        await TrayApp.Receive(ws, "Song D");
    }

    [Fact]
    public async Task ALateWidgetGetsTheCurrentSong()
    {
        using var app = new TrayApp(SongA);
        using var ws = await TrayApp.Connect();
        // The song is set before the widget connects, so its first message must already carry it.
        Assert.Contains("\"artist\":\"Band\"", await TrayApp.Receive(ws, "Song A"));
    }

    [Fact]
    public async Task APlainRequestIsAnswered400()
    {
        using var app = new TrayApp(SongA);
        using var http = new HttpClient();
        // A request without an Upgrade header is not a WebSocket request, so the stub writes
        // StatusCode back as the status line when the context closes.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync("http://127.0.0.1:8088/")).StatusCode);
    }

    [Fact]
    public void TheTooltipShowsTheSongCutPast63Characters()
    {
        using var app = new TrayApp(SongA);
        // 1011,12 is the docked icon, and hovering it shows the tooltip window.
        app.Run("xdotool", "mousemove 1011 12");
        Assert.True(TrayApp.WaitFor(() => app.Window("Band - Song A$") != ""));
        app.Write(SongA.Replace("Song A", new string('x', 70)));
        // Moving away and waiting hides the old tooltip, so hovering again shows the new text.
        app.Run("xdotool", "mousemove 500 500"); Thread.Sleep(1500); app.Run("xdotool", "mousemove 1011 12");
        Assert.True(TrayApp.WaitFor(() => app.Window("xxx") != ""));
        var tooltip = app.Run("xdotool", $"getwindowname {app.Window("xxx")}");
        Assert.Equal(63, tooltip.Length);
        Assert.Matches("\nBand - x+\\.\\.\\.$", tooltip);
    }

    [Fact]
    public void ConfigureWidgetOpensTheSettingsPageInTheBrowser()
    {
        using var app = new TrayApp(SongA);
        // The URL goes through xdg-open to the folder's browser script (set as BROWSER), and its
        // echo writes it to "url" with the trailing newline that the pattern expects.
        app.Menu(TrayApp.Configure);
        var url = Path.Combine(app.Folder, "url");
        Assert.True(TrayApp.WaitFor(() => File.Exists(url)));
        Assert.Matches("^https://[^/]+/tools/music-widget-settings/\n$", File.ReadAllText(url));
        Assert.False(app.App.HasExited);
    }

    [Fact]
    public void ShowCurrentSongOpensADialogThatItsOkCloses()
    {
        using var app = new TrayApp(SongA);
        app.Menu(TrayApp.ShowSong);
        Assert.True(TrayApp.WaitFor(() => app.Window("Now Playing") != "" && app.Window("^Band - Song A$") != ""));
        // 512,410 is the dialog's OK button.
        Assert.True(app.ClickUntilGone(512, 410, "Now Playing"));
    }

    [Fact]
    public void CopySongInfoFillsTheClipboardOnlyWhenASongPlays()
    {
        using (var app = new TrayApp(SongA))
        {
            app.Menu(TrayApp.Copy);
            Assert.True(TrayApp.WaitFor(() => app.Run("xclip", "-o -selection clipboard") == "Band - Song A"));
            Assert.NotEqual("", app.Window("^Band - Song A$")); // the balloon
        }
        // No file is written here, so there is no session and Copy must leave the clipboard as it
        // was.
        using (var app = new TrayApp())
        {
            app.Run("xclip", "-selection clipboard", "before");
            app.Menu(TrayApp.Copy);
            // The test checks that nothing happens, so it waits a fixed time instead of polling
            // for a change.
            Thread.Sleep(1500);
            Assert.Equal("before", app.Run("xclip", "-o -selection clipboard"));
        }
    }

    [Fact]
    public void AboutOpensADialogThatItsOkCloses()
    {
        using var app = new TrayApp(SongA);
        app.Menu(TrayApp.About);
        Assert.True(TrayApp.WaitFor(() => app.Window("^About") != ""));
        Assert.True(app.ClickUntilGone(512, 445, "^About"));
    }

    [Fact]
    public async Task ExitClosesTheWidgetsAndEndsWith0()
    {
        using var app = new TrayApp(SongA);
        using var ws = await TrayApp.Connect();
        await TrayApp.Receive(ws, "Song A");
        app.Menu(TrayApp.Exit);
        // "none" never matches a message, so Receive only returns on the close frame's
        // description.
        Assert.Equal("Server shutting down", await TrayApp.Receive(ws, "none"));
        Assert.True(app.App.WaitForExit(10000));
        Assert.Equal(0, app.App.ExitCode);
        Assert.True(TrayApp.WaitFor(() => !app.Docked));
    }

    [Fact]
    public void ALeftClickOpensTheMenu()
    {
        using var app = new TrayApp(SongA);
        // Button 1 in place of the default right click.
        app.Menu(TrayApp.About, 1);
        Assert.True(TrayApp.WaitFor(() => app.Window("^About") != ""));
    }

    [Fact]
    public void ASecondInstanceWarnsThatThePortIsInUseAndExits()
    {
        using var app = new TrayApp(SongA);
        // The second instance runs in the same folder and display, and its listener fails because
        // the first one holds 8088.
        using var second = app.Start("mono", TrayApp.Exe);
        Assert.True(TrayApp.WaitFor(() => app.Window("Port In Use") != ""));
        Assert.True(app.ClickUntilGone(512, 401, "Port In Use"));
        Assert.True(second.WaitForExit(10000));
        Assert.False(app.App.HasExited);
    }
}
