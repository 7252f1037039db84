// Stand-in for every installer on the mirror (the real ones can't be had here): the stand-in server
// serves this one program under every file name its bundle lists. It records its own name and
// arguments in nshl-installer.log in the temp folder (a tester reads it), prints them, and exits 0.
using System;
using System.IO;

static class Setup {
    static int Main(string[] args) {
        var line = Path.GetFileName(Environment.GetCommandLineArgs()[0]) + " " + string.Join(" ", args);
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "nshl-installer.log"), line + Environment.NewLine);
        Console.WriteLine(line);
        return 0;
    }
}
