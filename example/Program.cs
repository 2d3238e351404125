// The game's part for trying BaseCam: starts the stand-in game with a world and a local player,
// loads the mods in Mods/ beside this program, raises game start, runs frames at 60 a second and
// hands every line of standard input to the game's console window. It ends at end of input.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        var lines = new BlockingCollection<string>();
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        GameManager game = GameManager.StartWorld(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mods"));
        GUIWindowConsole console = game.World.GetPrimaryPlayer().PlayerUI.GetComponent<GUIWindowConsole>();
        while (!lines.IsCompleted)
        {
            EngineLoop.Frame();
            if (lines.TryTake(out string line)) console.EnterCommand(line);
            Thread.Sleep(16);
        }
        // A last frame, so that what the final line started is finished and logged.
        EngineLoop.Frame();
    }
}
