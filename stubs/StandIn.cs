// Stand-in for the two outside programs that Updater starts: the installer update.exe that the update
// server hands out, and i-BuddyManager.exe. It says which of the two it is (its own file name) and exits 0.
using System;
using System.IO;

static class StandIn
{
    static void Main()
    {
        Console.WriteLine(Path.GetFileName(Environment.GetCommandLineArgs()[0]) + " (stand-in) ran");
    }
}
