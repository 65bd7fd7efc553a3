// The host's part, for one machine: prepares a game root with the plug-ins installed in
// BepInEx/plugins, runs the loader's chainloader, builds the game's world, starts the network and then
// runs frames in real time while it reads one command a line from stdin.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    internal sealed class Options
    {
        public bool Client;
        public int Port = 7777;
        public string[] Players = { "Alice", "Bob", "Carol", "Dave" };
        public string[] AddOns = new string[0];
        public string Root = Path.Combine(Environment.CurrentDirectory, "game");

        /// <summary>
        /// Options are read left to right. Each option that takes a value reads the next argument
        /// through ++i, so the loop skips that value. Any other word throws ArgumentException,
        /// which Main does not catch.
        /// </summary>
        public static Options Parse(string[] args)
        {
            Options options = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--client":
                        options.Client = true;
                        break;
                    case "--port":
                        options.Port = int.Parse(args[++i]);
                        break;
                    case "--players":
                        // Separators are trimmed and empty entries dropped, so "Alice, Bob,,Carol"
                        // gives three names. Their order becomes the player index and client id in
                        // World.Build.
                        options.Players = args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        break;
                    case "--with":
                        // The list is lowercased so that InstallAddOn's exact lookup of
                        // "lethalbots" or "mirage" matches whatever case was typed.
                        options.AddOns = args[++i].ToLowerInvariant().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        break;
                    case "--root":
                        options.Root = Path.GetFullPath(args[++i]);
                        break;
                    default:
                        throw new ArgumentException("Unknown option " + args[i]);
                }
            }

            return options;
        }
    }

    internal static class Program
    {
        private const int FrameMilliseconds = 16;

        private static int Main(string[] args)
        {
            // The order matters: the plug-ins are copied into the game root before
            // Chainloader.Start looks there, and the world exists before the network starts.
            Options options = Options.Parse(args);
            PrepareGameRoot(options);
            Chainloader.Start();

            // Local index 0 makes the first name the local player on the host. A client replaces
            // it by its own client id in StartNetwork.
            World world = World.Build(options.Players, 0);
            if (!world.StartNetwork(options))
            {
                return 1;
            }

            Commands commands = new Commands(world);

            // Console.ReadLine blocks, so a background thread reads stdin and hands the lines over
            // through the collection. Every game call therefore stays on this main thread. Because
            // the thread is a background thread, it does not keep the process alive after Main
            // returns.
            BlockingCollection<string> lines = new BlockingCollection<string>();
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }

                // At the end of stdin, adding is closed. IsCompleted turns true once the queue is
                // also empty, which ends the loop below.
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            Console.WriteLine("Ready. Type a command (status, quit, ...).");
            while (!commands.Quit && !lines.IsCompleted)
            {
                // Each pass ticks the engine, reports a changed cursor tip, then runs every queued
                // line, so all commands typed during a frame act after that frame.
                Engine.Tick();
                world.AfterFrame();
                while (lines.TryTake(out string line))
                {
                    commands.Run(line);
                }

                // The sleep comes on top of the work done, so a pass lasts 16 ms plus the tick and
                // command time.
                Thread.Sleep(FrameMilliseconds);
            }

            Application.Quit();
            return 0;
        }

        /// <summary>Installs the plug-in (with its placeholder bundle) and InputUtils, and the add-ons when asked.</summary>
        private static void PrepareGameRoot(Options options)
        {
            Paths.SetGameRoot(options.Root);
            Console.WriteLine($"Game root: {Paths.GameRootPath}");
            Install("modmaker-UltimateRevive", "UltimateRevive.dll", "sm_tombstone_3_dark_rip.bundle");
            Install("rune580-LethalCompanyInputUtils", "LethalCompanyInputUtils.dll");
            InstallAddOn(options, "lethalbots", "T-Rizzle-LethalBots", "LethalBots.dll");
            InstallAddOn(options, "mirage", "qwbarch-Mirage", "Mirage.dll");
        }

        /// <summary>An optional add-on is in BepInEx/plugins only when asked for.</summary>
        private static void InstallAddOn(Options options, string addOn, string folder, string file)
        {
            // An add-on is installed when its lowercase name is in the lowercased --with list.
            if (Array.IndexOf(options.AddOns, addOn) >= 0)
            {
                Install(folder, file);
            }
            else if (Directory.Exists(Path.Combine(Paths.PluginPath, folder)))
            {
                // A folder from an earlier run that asked for the add-on is deleted, so that only
                // the add-ons asked for this time are in BepInEx/plugins.
                Directory.Delete(Path.Combine(Paths.PluginPath, folder), true);
            }
        }

        /// <summary>
        /// Copies each named file from the executable's directory into
        /// BepInEx/plugins/&lt;folder&gt;, overwriting older copies. CreateDirectory does nothing
        /// when the folder already exists.
        /// </summary>
        private static void Install(string folder, params string[] files)
        {
            string target = Path.Combine(Paths.PluginPath, folder);
            Directory.CreateDirectory(target);
            foreach (string file in files)
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(target, file), true);
            }
        }
    }
}
