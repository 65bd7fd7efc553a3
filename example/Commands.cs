// The commands read from stdin: game events (on the host) and the local player's own actions. Each
// is a few lines over the game stand-in and prints what the game would show.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example
{
    internal sealed class Commands
    {
        /// <summary>The game's events: only the host makes them; clients see them through the network.</summary>
        private static readonly HashSet<string> HostOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "kill", "damage", "target", "teleport", "mask", "maskitem", "bloom", "killenemy", "credits", "scrap", "land", "leave", "bot", "botrevive"
        };

        private readonly World _world;
        private readonly Dictionary<string, Action<string[]>> _table;

        public Commands(World world)
        {
            _world = world;
            _table = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase)
            {
                ["status"] = _ => Status(),
                ["kill"] = Kill,
                ["damage"] = a => _world.FindPlayer(a[0]).DamagePlayer(int.Parse(a[1], CultureInfo.InvariantCulture)),
                ["look"] = Look,
                ["hold"] = _ => Keyboard.current.Press("h"),
                ["release"] = _ => Keyboard.current.Release("h"),
                ["grab"] = _ => Grab(),
                ["drop"] = _ => Drop(),
                ["config"] = Config,
                ["target"] = a => Target(_world.FindPlayer(a[0])),
                ["teleport"] = _ => _world.Teleporter.PressTeleportButtonOnLocalClient(),
                ["mask"] = a => Mask(_world.FindPlayer(a[0])),
                ["maskitem"] = a => MaskItem(_world.FindPlayer(a[0])),
                ["bloom"] = a => Bloom(_world.FindPlayer(a[0])),
                ["killenemy"] = a => KillEnemy(_world.FindPlayer(a[0])),
                ["terminal"] = a => Type(string.Join(' ', a)),
                ["credits"] = a => _world.Terminal.SyncGroupCreditsClientRpc(int.Parse(a[0], CultureInfo.InvariantCulture), 0),
                ["scrap"] = Scrap,
                ["land"] = Land,
                ["leave"] = _ => Leave(),
                ["bot"] = a => Bots(() => Bot(_world.FindPlayer(a[0]))),
                ["botrevive"] = a => Bots(() => BotRevive(_world.FindPlayer(a[0]), _world.FindPlayer(a[1]))),
                ["api"] = a => ApiInfo(_world.FindPlayer(a[0])),
                ["api-revive"] = a => Console.WriteLine($"[API] TryRevive({a[0]}) = {UltimateRevive.ReviveAPI.TryRevive(_world.FindPlayer(a[0]))}"),
                ["disconnect"] = _ => _world.Network.Shutdown(),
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

            if (HostOnly.Contains(words[0]) && !_world.Network.IsServer)
            {
                Console.WriteLine($"Only the host makes '{words[0]}' happen.");
                return;
            }

            try
            {
                command(words[1..]);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException)
            {
                Console.WriteLine("Error: " + e.Message);
            }
        }

        private void Status()
        {
            Console.WriteLine($"[Status] credits={_world.Terminal.groupCredits}");
            CadaverGrowthAI growth = UnityEngine.Object.FindObjectOfType<CadaverGrowthAI>();
            foreach (PlayerControllerB p in _world.Players)
            {
                GameObject remains = _world.RemainsOf(p);
                bool infected = growth != null && growth.playerInfections[Array.IndexOf(_world.Players, p)]?.backFlowers != null;
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Status] {0,-8} client={1} {2,-5} health={3,-3} pos={4} remains={5} poison={6:0.00}{7}",
                    p.playerUsername, p.playerClientId, p.isPlayerDead ? "dead" : "alive", p.health, p.transform.position,
                    remains == null ? "none" : remains.name + "@" + remains.transform.position, p.poison, infected ? " infected" : ""));
            }
        }

        /// <summary>kill &lt;player&gt; [nobody]: the player dies, leaving a body unless "nobody".</summary>
        private void Kill(string[] args)
        {
            PlayerControllerB player = _world.FindPlayer(args[0]);
            bool spawnBody = args.Length < 2 || !string.Equals(args[1], "nobody", StringComparison.OrdinalIgnoreCase);
            player.KillPlayer(Vector3.zero, spawnBody);
            Console.WriteLine($"[Game] {player.playerUsername} died{(spawnBody ? "" : " without a body")}.");
        }

        /// <summary>look &lt;player&gt; [distance]: the local player walks up to that player's remains and aims at them.</summary>
        private void Look(string[] args)
        {
            PlayerControllerB player = _world.FindPlayer(args[0]);
            float distance = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 2f;
            GameObject target = _world.RemainsOf(player) ?? player.gameObject;
            _world.LookAt(target, distance);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Game] {0} looks at {1} ({2}) from {3:0.0} m.",
                _world.Local.playerUsername, target.name, World.IsSolid(target) ? "solid" : "passable", distance));
        }

        /// <summary>target &lt;player&gt;: the ship's map screen switches to that player.</summary>
        private void Target(PlayerControllerB player)
        {
            _world.Round.mapScreen.targetedPlayer = player;
            Console.WriteLine($"[Map] Monitoring {player.playerUsername}.");
        }

        /// <summary>mask &lt;player&gt;: a Masked appears next to the player and catches them.</summary>
        private void Mask(PlayerControllerB player)
        {
            MaskedPlayerEnemy masked = EnemyAI.SpawnEnemy<MaskedPlayerEnemy>(_world.MaskedType, player.transform.position + Vector3.right);
            masked.KillPlayerAnimationClientRpc(Array.IndexOf(_world.Players, player));
            Console.WriteLine($"[Game] A Masked catches {player.playerUsername}.");
        }

        /// <summary>maskitem &lt;player&gt;: the player holds a haunted mask, which attaches to them.</summary>
        private void MaskItem(PlayerControllerB player)
        {
            GameObject item = UnityEngine.Object.Instantiate(_world.MaskItemPrefab, player.transform.position, Quaternion.identity);
            item.GetComponent<Unity.Netcode.NetworkObject>().Spawn();
            HauntedMaskItem mask = item.GetComponent<HauntedMaskItem>();
            player.GrabObject(mask);
            mask.CreateMimicServerRpc(player.isInsideFactory, player.transform.position);
            mask.FinishAttaching();
            Console.WriteLine($"[Game] The haunted mask attaches to {player.playerUsername}.");
        }

        /// <summary>bloom &lt;player&gt;: a cadaver growth infects the player, who dies, and a bloom bursts from them.</summary>
        private void Bloom(PlayerControllerB player)
        {
            CadaverGrowthAI growth = UnityEngine.Object.FindObjectOfType<CadaverGrowthAI>()
                                     ?? EnemyAI.SpawnEnemy<CadaverGrowthAI>(_world.GrowthType, new Vector3(45f, 0f, 45f));
            growth.InfectPlayer(player);
            player.KillPlayer(Vector3.zero, false, CauseOfDeath.Suffocation);
            growth.BurstFromPlayer(player);
            Console.WriteLine($"[Game] A cadaver bloom bursts from {player.playerUsername}.");
        }

        /// <summary>killenemy &lt;player&gt;: the Masked or the bloom made from that player is killed.</summary>
        private void KillEnemy(PlayerControllerB player)
        {
            EnemyAI enemy = _world.EnemyMadeFrom(player, false) ?? throw new ArgumentException($"No living enemy was made from {player.playerUsername}.");
            enemy.KillEnemyClientRpc(false);
            Console.WriteLine($"[Game] {enemy.name} is killed.");
        }

        private void Grab()
        {
            _world.Local.BeginGrabObject();
            GrabbableObject held = _world.Local.currentlyHeldObjectServer;
            Console.WriteLine(held == null
                ? "[Game] Nothing was picked up."
                : string.Format(CultureInfo.InvariantCulture, "[Game] {0} holds {1}; carry weight {2:0.00}.", _world.Local.playerUsername, held.name, _world.Local.carryWeight));
        }

        private void Drop()
        {
            _world.Local.DiscardHeldObject();
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Game] {0} dropped what they held; carry weight {1:0.00}.", _world.Local.playerUsername, _world.Local.carryWeight));
        }

        /// <summary>terminal &lt;text&gt;: the local player types the line at the ship's terminal and submits it.</summary>
        private void Type(string text)
        {
            Terminal terminal = _world.Terminal;
            terminal.terminalInUse = true;
            terminal.screenText.text += "\n\n> " + text;
            terminal.textAdded = text.Length;
            terminal.OnSubmit();
        }

        /// <summary>
        /// scrap &lt;value&gt; [tool|old]: an item of that value is brought into the ship and collected; "tool"
        /// makes it an item that is not scrap, "old" one carried over from an earlier round.
        /// </summary>
        private void Scrap(string[] args)
        {
            GameObject instance = UnityEngine.Object.Instantiate(_world.ScrapPrefab, _world.Round.middleOfShipNode.position, Quaternion.identity);
            GrabbableObject item = instance.GetComponent<GrabbableObject>();
            string kind = args.Length > 1 ? args[1].ToLowerInvariant() : "scrap";
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.itemName = kind == "tool" ? "Tool" : "Scrap";
            item.itemProperties.isScrap = kind != "tool";
            item.scrapValue = int.Parse(args[0], CultureInfo.InvariantCulture);
            item.scrapPersistedThroughRounds = kind == "old";
            instance.GetComponent<Unity.Netcode.NetworkObject>().Spawn();
            _world.RoundManager.CollectNewScrapForThisRound(item);
            Console.WriteLine($"[Game] {item.itemProperties.itemName} worth {item.scrapValue} was brought into the ship.");
        }

        /// <summary>land [level]: the ship lands on the level (the first one by default), which is generated.</summary>
        private void Land(string[] args)
        {
            _world.Round.currentLevel = args.Length == 0
                ? _world.Round.levels[0]
                : Array.Find(_world.Round.levels, l => string.Equals(l.PlanetName, args[0], StringComparison.OrdinalIgnoreCase))
                  ?? throw new ArgumentException($"No level named '{args[0]}'.");
            _world.RoundManager.FinishGeneratingNewLevelClientRpc();
            Console.WriteLine($"[Game] The ship landed on {_world.Round.currentLevel.PlanetName}.");
        }

        /// <summary>The LethalBots commands need the add-on loaded by the chainloader.</summary>
        private static void Bots(Action command)
        {
            if (!Chainloader.PluginInfos.ContainsKey("T-Rizzle.LethalBots"))
            {
                Console.WriteLine("LethalBots is not installed (start with --with lethalbots).");
                return;
            }

            command();
        }

        /// <summary>bot &lt;player&gt;: that player is a LethalBots bot.</summary>
        private static void Bot(PlayerControllerB player)
        {
            LethalBots.Managers.LethalBotManager.Instance.MakeBot(player);
            Console.WriteLine($"[Game] {player.playerUsername} is a bot.");
        }

        /// <summary>botrevive &lt;bot&gt; &lt;target&gt;: the bot sets out to revive the target.</summary>
        private static void BotRevive(PlayerControllerB bot, PlayerControllerB target)
        {
            LethalBots.AI.LethalBotAI ai = bot.GetComponent<LethalBots.AI.LethalBotAI>() ?? throw new ArgumentException($"{bot.playerUsername} is not a bot.");
            Console.WriteLine(ai.OrderRevive(target)
                ? $"[Game] {bot.playerUsername} sets out to revive {target.playerUsername}."
                : $"[Game] {bot.playerUsername} finds no way to revive {target.playerUsername}.");
        }

        /// <summary>api &lt;player&gt;: what ReviveAPI tells another mod about that player.</summary>
        private static void ApiInfo(PlayerControllerB player)
        {
            if (!UltimateRevive.ReviveAPI.TryGetDeadPlayerInfo(player, out UltimateRevive.DeadPlayerReviveInfo info))
            {
                Console.WriteLine($"[API] {player.playerUsername}: not a tracked dead player.");
                return;
            }

            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "[API] {0}: type={1} name={2} pos={3} canRevive={4} reason='{5}' held={6} teleported={7} secondsLeft={8:0} holdTime={9} revivesLeft={10}",
                player.playerUsername, info.DeathType, info.BodyNameOrHeaderText, info.Position, info.CanRevive, info.BlockedReason,
                info.IsBodyHeld, info.HasBeenTeleported, info.SecondsLeft, info.ReviveHoldTime, info.RemainingRevives));
        }

        /// <summary>config &lt;section&gt; &lt;key&gt; &lt;value&gt;: a live change of the plug-in's setting, as a config menu makes it.</summary>
        private void Config(string[] args)
        {
            BepInEx.Configuration.ConfigEntryBase entry = Chainloader.PluginInfos["chaps.UltimateRevive"].Instance.Config[args[0], args[1]];
            entry.SetSerializedValue(string.Join(' ', args[2..]));
            Console.WriteLine($"[Config] {args[0]}.{args[1]} = {entry.BoxedValue}");
        }

        /// <summary>The round ends and the ship goes back to orbit, where dead players come back.</summary>
        private void Leave()
        {
            _world.Round.EndOfGameClientRpc(0, 0, _world.Players.Length, 0);
            _world.Round.ReviveDeadPlayersClientRpc();
        }
    }
}
