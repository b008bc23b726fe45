// Stand-in for the game BelveRix, which is not rebuilt here: started by the updater, it appends one
// line, its working folder and arguments, to launches.txt in that folder, and exits.
using System;
using System.IO;

internal static class Program {
    private static void Main(string[] args) {
        string dir = Environment.CurrentDirectory;
        File.AppendAllText(Path.Combine(dir, "launches.txt"), dir + " " + String.Join(" ", args) + Environment.NewLine);
    }
}
