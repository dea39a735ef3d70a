// Stand-in for the start of GTA V with ScriptHookVDotNet, which these machines lack: it makes
// the game folder the working directory, loads every scripts/*.dll, ticks each script at its
// Interval until Ctrl+C or the end of its input, then aborts them.
using System;
using System.IO;
using System.Threading;
using SHVDN;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: ScriptHookVDotNetHost.exe GAME_FOLDER");
            return 2;
        }
        Directory.SetCurrentDirectory(args[0]);
        ScriptDomain.Message += Console.WriteLine;
        string shown = null;
        GameWorld.SubtitleShown += text => { if (text != shown) Console.WriteLine("[subtitle] " + (shown = text)); };
        var domain = new ScriptDomain(Directory.GetCurrentDirectory());
        Console.WriteLine("[host] starting scripts in " + domain.GameFolder);
        domain.Start();
        Console.WriteLine("[host] " + domain.RunningScripts.Length + " scripts running");

        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
        new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
        while (!stop.IsSet)
        {
            GameWorld.NewFrame();
            domain.DoTick();
            stop.Wait(5);
        }
        Console.WriteLine("[host] stopping scripts");
        domain.Abort();
        Console.WriteLine("[host] stopped");
        return 0;
    }
}
