// The commands read from stdin: game events (on the host) and the local player's own actions. Each
// is a few lines over the game stand-in and prints what the game would show.
using System;
using System.Collections.Generic;
using System.Globalization;
using GameNetcodeStuff;

namespace Example
{
    internal sealed class Commands
    {
        private readonly World _world;
        private readonly Dictionary<string, Action<string[]>> _table;

        public Commands(World world)
        {
            _world = world;
            _table = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase)
            {
                ["status"] = _ => Status(),
                ["quit"] = _ => Quit = true
            };
        }

        public bool Quit { get; private set; }

        public void Run(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }

            if (!_table.TryGetValue(words[0], out Action<string[]> command))
            {
                Console.WriteLine($"Unknown command '{words[0]}'. Commands: {string.Join(", ", _table.Keys)}");
                return;
            }

            try
            {
                command(words[1..]);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                Console.WriteLine("Error: " + e.Message);
            }
        }

        private void Status()
        {
            foreach (PlayerControllerB p in _world.Players)
            {
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Status] {0,-8} client={1} {2,-5} health={3,-3} pos={4}",
                    p.playerUsername, p.playerClientId, p.isPlayerDead ? "dead" : "alive", p.health, p.transform.position));
            }
        }
    }
}
