/*
 * Runs the example game as one child dotnet process per Game. Commands go to its stdin, and its
 * stdout and stderr lines are collected into one shared list. Start prepares a temporary root with
 * a config file, picks a port and blocks until the networking handlers report ready; StartPair
 * does this for a host and then a client on the same port. Send records a mark in the list, and
 * WaitFor scans forward from that mark under the list's lock, waking on each new line that Add
 * pulses. Dispose quits or kills the process and then deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace UltimateRevive.Tests
{
    /// <summary>One example process (one game), driven through stdin and read through stdout.</summary>
    internal sealed class Game : IDisposable
    {
        /// <summary>
        /// Path of the example game's dll, read from an assembly metadata entry keyed "ExampleDll".
        /// First throws when the entry is absent, which fails type initialisation for every test.
        /// </summary>
        private static readonly string ExampleDll = typeof(Game).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "ExampleDll").Value;

        private readonly Process _process;
        /// <summary>
        /// All output lines in arrival order; the same object is the lock and monitor shared by
        /// Add, Send, WaitFor, Output and Since.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        private readonly bool _ownsRoot;
        /// <summary>
        /// Index in _lines where the next wait starts scanning. Send sets it to the current count,
        /// and a successful wait moves it just past the matched line.
        /// </summary>
        private int _mark;

        private Game(string root, bool ownsRoot, string args)
        {
            Root = root;
            _ownsRoot = ownsRoot;
            // Both streams are redirected so that lines written to stderr can be matched the same
            // way as stdout.
            ProcessStartInfo info = new ProcessStartInfo("dotnet", $"\"{Path.GetFullPath(ExampleDll)}\" --root \"{root}\" {args}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            _process = Process.Start(info);
            // These handlers run on threads the Process class owns, which is why Add locks the
            // list.
            _process.OutputDataReceived += (_, e) => Add(e.Data);
            _process.ErrorDataReceived += (_, e) => Add(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Root { get; }
        public string ConfigPath => Path.Combine(Root, "BepInEx", "config", "chaps.UltimateRevive.cfg");

        /// <summary>
        /// Starts a game in a fresh root. The config lines ("Section.Key = value") are saved in the
        /// config file first, as a player would edit it before starting.
        /// </summary>
        public static Game Start(string args = "", params string[] config)
        {
            // A fresh GUID-named temp folder per game keeps the config files and plug-in state of
            // concurrently running tests apart.
            string root = Path.Combine(Path.GetTempPath(), "ur-test-" + Guid.NewGuid().ToString("N"));
            WriteConfig(root, config);
            // A free port is appended unless the caller already passed one, as StartPair does so
            // that both peers share it.
            Game game = new Game(root, true, args.Contains("--port") ? args : $"{args} --port {FreePort()}");
            game.WaitFor("[Network] Custom messaging handlers registered.");
            return game;
        }

        /// <summary>A host and a client joined to it, on a free loopback port.</summary>
        public static (Game Host, Game Client) StartPair(string[] hostConfig, string[] clientConfig)
        {
            int port = FreePort();
            Game host = Start($"--port {port}", hostConfig);
            Game client = Start($"--client --port {port}", clientConfig);
            // The client is returned only after the host's settings have arrived, so tests see
            // host values from the first command on.
            client.WaitFor("[Network] Received host configuration.");
            return (host, client);
        }

        private static int FreePort()
        {
            // Binding port 0 lets the OS choose an unused port, which is read back and released
            // for the game to bind.
            System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void WriteConfig(string root, string[] config)
        {
            // With no entries no file is written, and the plug-in starts from its own defaults.
            if (config.Length == 0)
            {
                return;
            }

            string path = Path.Combine(root, "BepInEx", "config", "chaps.UltimateRevive.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Each entry is split at its first dot only, so "Revive.ReviveTime = 0.5" gives
            // section "Revive" and line "ReviveTime = 0.5". GroupBy keeps the order in which
            // sections first appear, so Rules.A, Revive.B, Rules.C is written as [Rules], A, C,
            // [Revive], B.
            IEnumerable<string> lines = config.Select(c => c.Split('.', 2)).GroupBy(p => p[0])
                .SelectMany(g => new[] { $"[{g.Key}]" }.Concat(g.Select(p => p[1])));
            File.WriteAllLines(path, lines);
        }

        private void Add(string line)
        {
            // A null Data marks the end of a stream and is not stored.
            if (line == null)
            {
                return;
            }

            lock (_lines)
            {
                _lines.Add(line);
                // Wakes any WaitFor blocked in Monitor.Wait so it rescans with the new line.
                Monitor.PulseAll(_lines);
            }
        }

        public string Output
        {
            get
            {
                lock (_lines)
                {
                    return string.Join("\n", _lines);
                }
            }
        }

        /// <summary>Sends a command; later waits only look at what it printed from here on.</summary>
        public void Send(string command)
        {
            lock (_lines)
            {
                // The mark is taken before writing, so no line the command prints can come before
                // it, and lines printed earlier are ignored by the waits that follow.
                _mark = _lines.Count;
            }

            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
        }

        public string WaitFor(string text, double seconds = 15) => WaitFor(l => l.Contains(text), text, seconds);

        public Match WaitForMatch(string pattern, double seconds = 15)
        {
            Regex regex = new Regex(pattern);
            return regex.Match(WaitFor(l => regex.IsMatch(l), pattern, seconds));
        }

        private string WaitFor(Func<string, bool> predicate, string what, double seconds)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (_lines)
            {
                while (true)
                {
                    for (int i = _mark; i < _lines.Count; i++)
                    {
                        if (predicate(_lines[i]))
                        {
                            // Moving past the match means two waits for the same text need two
                            // printed lines, and waits chained after one Send must follow print
                            // order.
                            _mark = i + 1;
                            return _lines[i];
                        }
                    }

                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        // The whole output is included so a failed test shows what the game
                        // actually printed.
                        throw new TimeoutException($"'{what}' not printed. Output:\n{string.Join("\n", _lines)}");
                    }

                    // Monitor.Wait releases the lock until Add pulses or the time runs out. Once
                    // the process has exited no pulses come, so it polls every 200 ms at most.
                    Monitor.Wait(_lines, _process.HasExited ? TimeSpan.FromMilliseconds(Math.Min(200, left.TotalMilliseconds)) : left);
                    if (_process.HasExited && _lines.Skip(_mark).All(l => !predicate(l)))
                    {
                        // An exited process with no matching line can print nothing more, so the
                        // deadline is pulled in and the next pass throws at once instead of
                        // waiting out the timeout.
                        deadline = DateTime.UtcNow;
                    }
                }
            }
        }

        /// <summary>The ship lands on a new level, which starts the plug-in's round.</summary>
        public Game Land()
        {
            Send("land");
            // This line shows the round has begun and its revive limits are built.
            WaitFor("[ReviveLimits] Mode=");
            return this;
        }

        /// <summary>Asks for the status table and returns the player's line.</summary>
        public string Status(string player)
        {
            Send("status");
            // The trailing space keeps one player's name from matching a longer one; the mark
            // moves just past the returned row.
            return WaitFor($"[Status] {player} ");
        }

        /// <summary>Asks for the status until the player's line holds the text (what this peer has heard so far).</summary>
        public string WaitForStatus(string player, string text, double seconds = 10)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                string line = Status(player);
                // Each round sends a new status command. Past the deadline the last line is
                // returned anyway, leaving the caller's assertion to fail.
                if (line.Contains(text) || DateTime.UtcNow > deadline)
                {
                    return line;
                }

                Thread.Sleep(200);
            }
        }

        /// <summary>Lines printed since the last Send, after a short settle.</summary>
        public string[] Since(double settleSeconds = 0.3)
        {
            // Since does not move the mark, so a later wait still sees these lines.
            Thread.Sleep(TimeSpan.FromSeconds(settleSeconds));
            lock (_lines)
            {
                return _lines.Skip(_mark).ToArray();
            }
        }

        public void Quit()
        {
            if (!_process.HasExited)
            {
                _process.StandardInput.WriteLine("quit");
                _process.StandardInput.Flush();
                // Up to 10 s is allowed for a clean exit, so shutdown lines reach the output
                // before it is read.
                _process.WaitForExit(10000);
            }
        }

        public void Dispose()
        {
            Quit();
            if (!_process.HasExited)
            {
                // Kill(true) ends the game's child processes too.
                _process.Kill(true);
            }

            _process.Dispose();
            if (_ownsRoot)
            {
                try
                {
                    // A delete failure such as a file still held is swallowed, so cleanup never
                    // fails a test.
                    Directory.Delete(Root, true);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
