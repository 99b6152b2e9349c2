// Stand-in for Process.Start with UseShellExecute, which under Mono cannot open a URL. Declared in
// namespace MusicNowPlaying, so Program.cs takes it up unchanged: the file or URL goes to xdg-open,
// started as a plain process, which opens it with the default program (the browser, for a URL).
using System.Diagnostics;

namespace MusicNowPlaying
{
    static class Process
    {
        public static System.Diagnostics.Process Start(ProcessStartInfo startInfo) => System.Diagnostics.Process.Start(new ProcessStartInfo("xdg-open", startInfo.FileName) { UseShellExecute = false });
    }
}
