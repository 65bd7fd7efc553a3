// The small world the game would load, built the same way on every peer: network manager, the round
// singletons, a floor, the ship (spawn points, bounds, teleporter, map screen, terminal), the
// facility's AI nodes, the corpse prefab and the players.
using System;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Holds every object the commands reach. It is filled by Build, finished by StartNetwork, and
    /// queried each frame and by each command.
    /// </summary>
    internal sealed class World
    {
        public NetworkManager Network;
        public StartOfRound Round;
        public RoundManager RoundManager;
        public HUDManager Hud;
        public ShipTeleporter Teleporter;
        public Terminal Terminal;
        public EnemyType MaskedType;
        public EnemyType GrowthType;
        public GameObject MaskItemPrefab;
        public GameObject ScrapPrefab;
        public PlayerControllerB[] Players;
        public PlayerControllerB Local;
        /// <summary>
        /// The parent of all templates. It is inactive, so the templates stay inactive in the
        /// scene, while copies made by Instantiate without a parent are active.
        /// </summary>
        private GameObject _prefabs;
        /// <summary>
        /// Starts empty, so AfterFrame prints nothing until some tip appears.
        /// </summary>
        private string _lastCursorTip = string.Empty;

        /// <summary>
        /// Every peer calls this with the same names, so each index means the same player
        /// everywhere. localIndex must be a valid index into playerNames.
        /// </summary>
        public static World Build(string[] playerNames, int localIndex)
        {
            World world = new World();
            // The network manager is made first because EnemyPrefab, ItemPrefab and CorpsePrefab
            // register their prefabs with it.
            world.Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            GameNetworkManager gameNetwork = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();

            GameObject floor = new GameObject("Floor") { layer = LayerMask.NameToLayer("Room") };
            BoxCollider floorBox = floor.AddComponent<BoxCollider>();
            // A 1 m thick, 1000 m wide box centred 0.5 m down has its top face at y = 0, where the
            // spawn points and AI nodes stand.
            floorBox.center = new Vector3(0f, -0.5f, 0f);
            floorBox.size = new Vector3(1000f, 1f, 1000f);

            // This must exist before CorpsePrefab is called on the next lines, since every
            // template is parented to it.
            world._prefabs = new GameObject("Prefabs");
            world._prefabs.SetActive(false);

            world.Round = NetworkedObject("StartOfRound").AddComponent<StartOfRound>();
            world.Round.ragdollGrabbableObjectPrefab = world.CorpsePrefab();
            world.Round.middleOfShipNode = new GameObject("MiddleOfShip").transform;
            GameObject ship = new GameObject("ShipBounds");
            BoxCollider bounds = ship.AddComponent<BoxCollider>();
            bounds.isTrigger = true;
            // The trigger box spans x and z from −6 to 6 and y from 0 to 4, so all spawn points at
            // z = −2 lie inside the ship.
            bounds.center = new Vector3(0f, 2f, 0f);
            bounds.size = new Vector3(12f, 4f, 12f);
            world.Round.shipBounds = bounds;

            world.Terminal = NetworkedObject("Terminal").AddComponent<Terminal>();
            world.Terminal.screenText = new GameObject("TerminalScreen").AddComponent<TextMeshProUGUI>();
            world.Terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            // The node answered for any word the terminal does not know; Node makes it clear the
            // previous screen text.
            world.Terminal.terminalNodes.invalidCommandNode = Node("There is no such command.\n\n");
            // The only keyword the terminal knows, "other", which leads to the listed help text.
            TerminalKeyword other = ScriptableObject.CreateInstance<TerminalKeyword>();
            other.word = "other";
            other.specialKeywordResult = Node("Other commands:\n\n>SCAN\nTo scan for the number of items left on the current planet.\n\n");
            world.Terminal.terminalNodes.allKeywords = new[] { other };

            world.Round.mapScreen = NetworkedObject("MapScreen").AddComponent<ManualCameraRenderer>();
            world.Teleporter = NetworkedObject("Teleporter").AddComponent<ShipTeleporter>();
            // The teleporter uses its own transform as the arrival point, so moving the object on
            // the next line moves where bodies appear.
            world.Teleporter.teleporterPosition = world.Teleporter.transform;
            // Bodies beam in 2.6 m above the ship floor, which the plug-in's tomb offset corrects.
            world.Teleporter.transform.position = new Vector3(0f, 2.6f, 3f);

            world.MaskedType = world.EnemyPrefab<MaskedPlayerEnemy>("MaskedPlayerEnemy");
            world.GrowthType = world.EnemyPrefab<CadaverGrowthAI>("CadaverGrowth");
            // The growth template learns which enemy its blooms are, so a growth spawned from it
            // can burst into a bloom.
            world.GrowthType.enemyPrefab.GetComponent<CadaverGrowthAI>().bloomType = world.EnemyPrefab<CadaverBloomAI>("CadaverBloom");
            // One infection slot per player, indexed like Players; the status command reads a slot
            // through Array.IndexOf on Players.
            world.GrowthType.enemyPrefab.GetComponent<CadaverGrowthAI>().playerInfections = new PlayerInfection[playerNames.Length];
            world.MaskItemPrefab = world.ItemPrefab<HauntedMaskItem>("HauntedMask");
            // Links the mask to the Masked enemy type, which the mask's mimic creation uses.
            world.MaskItemPrefab.GetComponent<HauntedMaskItem>().mimicEnemy = world.MaskedType;
            world.ScrapPrefab = world.ItemPrefab<GrabbableObject>("Scrap");
            SelectableLevel moon = Level(0, "Moon");
            moon.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = world.MaskedType, rarity = 10 });
            // Moon is levels[0], so "land" with no name lands there. "Company" has levelID 3.
            world.Round.levels = new[] { moon, Level(3, "Company") };
            world.Round.currentLevel = moon;

            world.RoundManager = NetworkedObject("RoundManager").AddComponent<RoundManager>();
            // Four nodes at x = 40, 45, 50 and 55, all at z = 40, well away from the ship at the
            // origin.
            world.RoundManager.insideAINodes = new GameObject[4];
            for (int i = 0; i < world.RoundManager.insideAINodes.Length; i++)
            {
                world.RoundManager.insideAINodes[i] = new GameObject("AINode" + i);
                world.RoundManager.insideAINodes[i].transform.position = new Vector3(40f + 5f * i, 0f, 40f);
            }

            world.Hud = NetworkedObject("HUDManager").AddComponent<HUDManager>();
            world.Hud.tipsPanelHeader = new GameObject("TipHeader").AddComponent<TextMeshProUGUI>();
            world.Hud.tipsPanelBody = new GameObject("TipBody").AddComponent<TextMeshProUGUI>();
            // One voice-pitch slot per player, sized like the other per-player arrays.
            new GameObject("SoundManager").AddComponent<SoundManager>().playerVoicePitchTargets = new float[playerNames.Length];

            // The spawn positions, player objects and Players share index i, which Player also
            // stores as playerClientId.
            world.Players = new PlayerControllerB[playerNames.Length];
            world.Round.playerSpawnPositions = new Transform[playerNames.Length];
            world.Round.allPlayerObjects = new GameObject[playerNames.Length];
            for (int i = 0; i < playerNames.Length; i++)
            {
                Transform spawn = new GameObject("SpawnPosition" + i).transform;
                // With four players, x = −2.25 + 1.5·i gives −2.25, −0.75, 0.75 and 2.25, 1.5 m
                // apart and centred on the ship.
                spawn.position = new Vector3(-2.25f + 1.5f * i, 0f, -2f);
                world.Round.playerSpawnPositions[i] = spawn;
                world.Players[i] = Player(i, playerNames[i], spawn.position);
                world.Round.allPlayerObjects[i] = world.Players[i].gameObject;
            }

            // The same array instance is assigned, not a copy, so StartOfRound sees exactly the
            // Players slots.
            world.Round.allPlayerScripts = world.Players;
            foreach (PlayerControllerB player in world.Players)
            {
                world.Round.mapScreen.radarTargets.Add(new TransformAndName(player.transform, player.playerUsername));
            }

            world.Round.mapScreen.targetedPlayer = world.Players[0];
            // One less than the number of names; with the four default names it is 3.
            world.Round.connectedPlayersAmount = playerNames.Length - 1;
            world.Local = world.Players[localIndex];
            // The game's network manager points at the same local player; StartNetwork updates
            // both for a client.
            gameNetwork.localPlayerController = world.Local;
            return world;
        }

        private static GameObject NetworkedObject(string name)
        {
            GameObject go = new GameObject(name);
            go.AddComponent<NetworkObject>();
            return go;
        }

        /// <summary>
        /// Builds one networked player. Its character capsule is 1.8 m tall and centred at 0.9 m,
        /// so it rests on the floor at y = 0. The camera sits at 1.6 m, and LookAt aims from there.
        /// </summary>
        private static PlayerControllerB Player(int index, string name, Vector3 position)
        {
            GameObject go = NetworkedObject("Player" + index);
            go.AddComponent<NetworkTransform>();
            go.layer = LayerMask.NameToLayer("Player");
            go.transform.position = position;
            PlayerControllerB player = go.AddComponent<PlayerControllerB>();
            player.playerClientId = (ulong)index;
            player.playerUsername = name;
            player.thisController = go.AddComponent<CharacterController>();
            player.thisController.center = new Vector3(0f, 0.9f, 0f);
            player.thisController.radius = 0.4f;
            player.thisController.height = 1.8f;

            GameObject camera = new GameObject("PlayerCamera");
            // Passing false keeps the local offset, so the camera stays 1.6 m above the feet
            // wherever the player stands.
            camera.transform.SetParent(go.transform, false);
            camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            player.gameplayCamera = camera.AddComponent<Camera>();
            player.cursorTip = new GameObject("CursorTip").AddComponent<TextMeshProUGUI>();
            player.cursorIcon = new GameObject("CursorIcon").AddComponent<Image>();
            player.helmetLight = camera.AddComponent<Light>();
            player.statusEffectAudio = go.AddComponent<AudioSource>();
            // The map dot is a child on the MapRadar layer, which moves with the player.
            GameObject radarDot = new GameObject("MapDot") { layer = LayerMask.NameToLayer("MapRadar") };
            radarDot.transform.SetParent(go.transform, false);
            player.mapRadarDotAnimator = radarDot.AddComponent<Animator>();
            return player;
        }

        private static TerminalNode Node(string text)
        {
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = text;
            // Every node built here replaces the terminal text instead of adding to it.
            node.clearPreviousText = true;
            return node;
        }

        private static SelectableLevel Level(int id, string name)
        {
            SelectableLevel level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.levelID = id;
            level.PlanetName = name;
            level.sceneName = name;
            return level;
        }

        /// <summary>A network prefab of an enemy standing on its capsule, on the Enemies layer.</summary>
        private EnemyType EnemyPrefab<T>(string name) where T : EnemyAI
        {
            // The enemy capsule has the same 1.8 m height and 0.9 m centre as a player capsule, so
            // enemies stand on the floor as players do.
            GameObject prefab = new GameObject(name) { layer = LayerMask.NameToLayer("Enemies") };
            prefab.transform.SetParent(_prefabs.transform, false);
            prefab.AddComponent<NetworkObject>();
            CapsuleCollider body = prefab.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 0.9f, 0f);
            body.radius = 0.3f;
            body.height = 1.8f;
            T enemy = prefab.AddComponent<T>();
            enemy.creatureAnimator = prefab.AddComponent<Animator>();
            enemy.agent = prefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
            // Each template gets its own EnemyType that points back to the template; that type is
            // what Build stores and what spawning uses.
            enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemy.enemyType.enemyName = name;
            enemy.enemyType.enemyPrefab = prefab;
            // Registration lets the network spawn copies of the template on the host and on
            // clients alike.
            Network.AddNetworkPrefab(prefab);
            return enemy.enemyType;
        }

        /// <summary>A network prefab of a small item on the Props layer.</summary>
        private GameObject ItemPrefab<T>(string name) where T : GrabbableObject
        {
            // Items are 0.3 m trigger boxes on the Props layer tagged PhysicsProp, so they never
            // block movement.
            GameObject prefab = new GameObject(name) { layer = LayerMask.NameToLayer("Props"), tag = "PhysicsProp" };
            prefab.transform.SetParent(_prefabs.transform, false);
            prefab.AddComponent<NetworkObject>();
            BoxCollider box = prefab.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(0.3f, 0.3f, 0.3f);
            T item = prefab.AddComponent<T>();
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.itemName = name;
            Network.AddNetworkPrefab(prefab);
            return prefab;
        }

        /// <summary>The grabbable half of a corpse: a prop on the Props layer with its (trigger) collider and scan node.</summary>
        private GameObject CorpsePrefab()
        {
            // A trigger box 0.6 m wide, 0.4 m high and 1.8 m long lying on the floor. IsSolid
            // therefore calls the corpse passable, and AimPoint falls back to its trigger bounds.
            GameObject prefab = new GameObject("RagdollGrabbableObject") { layer = LayerMask.NameToLayer("Props"), tag = "PhysicsProp" };
            prefab.transform.SetParent(_prefabs.transform, false);
            prefab.AddComponent<NetworkObject>();
            BoxCollider box = prefab.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = new Vector3(0f, 0.2f, 0f);
            box.size = new Vector3(0.6f, 0.4f, 1.8f);
            RagdollGrabbableObject grabbable = prefab.AddComponent<RagdollGrabbableObject>();
            grabbable.itemProperties = ScriptableObject.CreateInstance<Item>();
            grabbable.itemProperties.itemName = "Body";
            // The body item is marked two-handed.
            grabbable.itemProperties.twoHanded = true;
            // The scan node is a child on the ScanNode layer, so it is spawned with every corpse
            // copy.
            GameObject scanNode = new GameObject("ScanNode") { layer = LayerMask.NameToLayer("ScanNode") };
            scanNode.transform.SetParent(prefab.transform, false);
            scanNode.AddComponent<ScanNodeProperties>();
            Network.AddNetworkPrefab(prefab);
            return prefab;
        }

        /// <summary>Hosts, or joins the host as a client, whose local player is the one with its client id.</summary>
        public bool StartNetwork(Options options)
        {
            // The port must be set before starting; the host and each client use the one given on
            // the command line.
            Network.Port = options.Port;
            if (!options.Client)
            {
                // A host keeps Players[0] as its local player from Build.
                bool hosting = Network.StartHost();
                Console.WriteLine(hosting ? $"Hosting on port {options.Port}." : "Could not host.");
                return hosting;
            }

            if (!Network.StartClient())
            {
                Console.WriteLine("Could not join the host.");
                return false;
            }

            // A client becomes the player whose index equals its client id, so id 2 is Carol with
            // the default names.
            Local = Players[(int)Network.LocalClientId];
            // Build gave the game's network manager Players[0], so it must follow the new Local.
            GameNetworkManager.Instance.localPlayerController = Local;
            Console.WriteLine($"Joined as client {Network.LocalClientId}; you are {Local.playerUsername}.");
            return true;
        }

        /// <summary>Prints the local player's cursor tip whenever it changes.</summary>
        public void AfterFrame()
        {
            // A null tip counts as empty, so the comparison and the "(none)" output hold.
            string tip = Local.cursorTip.text ?? string.Empty;
            if (tip != _lastCursorTip)
            {
                _lastCursorTip = tip;
                // Newlines become " | " so each tip change prints as one console line.
                Console.WriteLine("[Cursor] " + (tip.Length == 0 ? "(none)" : tip.Replace("\n", " | ")));
            }
        }

        /// <summary>
        /// What is left of a dead player: the Masked that mimics them, the living bloom that burst from
        /// them, the corpse's grabbable half, or the dead body itself (a tomb).
        /// </summary>
        public GameObject RemainsOf(PlayerControllerB player)
        {
            // A living player leaves no remains, and the status command shows "none".
            if (!player.isPlayerDead)
            {
                return null;
            }

            // Passing true lets a Masked that has already been killed still count as this player's
            // remains.
            EnemyAI enemy = EnemyMadeFrom(player, true);
            if (enemy != null)
            {
                return enemy.gameObject;
            }

            if (player.deadBody == null)
            {
                // A player killed without a body and turned into no enemy has nothing left.
                return null;
            }

            GrabbableObject grabbable = player.deadBody.grabBodyObject;
            // The grabbable half of the body is preferred; the dead body itself is the fallback.
            return grabbable != null ? grabbable.gameObject : player.deadBody.gameObject;
        }

        /// <summary>The Masked mimicking the dead player, or the bloom that burst from them, still alive unless asked.</summary>
        public EnemyAI EnemyMadeFrom(PlayerControllerB player, bool includeDeadMasked)
        {
            // Masked enemies are checked first, so a Masked wins over a bloom. A Masked only
            // counts while its mimicked player is dead.
            foreach (MaskedPlayerEnemy masked in UnityEngine.Object.FindObjectsOfType<MaskedPlayerEnemy>())
            {
                if (masked.mimickingPlayer == player && player.isPlayerDead && (includeDeadMasked || !masked.isEnemyDead))
                {
                    return masked;
                }
            }

            // Only living blooms count, whatever includeDeadMasked says.
            foreach (CadaverBloomAI bloom in UnityEngine.Object.FindObjectsOfType<CadaverBloomAI>())
            {
                if (bloom.burstPlayer == player && !bloom.isEnemyDead)
                {
                    return bloom;
                }
            }

            return null;
        }

        /// <summary>
        /// The local player walks to the given horizontal distance from the target (from the side
        /// they stand on) and aims the camera at the middle of its solid colliders.
        /// </summary>
        public void LookAt(GameObject target, float distance)
        {
            // The target's foot is the aim point lowered to the target's height. The player stands
            // back along the horizontal line from that foot to where the player already is. For
            // example, with the foot at (0,0,0), the player at (3,0,4) and a distance of 2, away
            // normalises to (0.6,0,0.8) and the player moves to (1.2,0,1.6).
            Vector3 aim = AimPoint(target);
            Vector3 foot = new Vector3(aim.x, target.transform.position.y, aim.z);
            Vector3 away = Local.transform.position - foot;
            away.y = 0f;
            // When the player stands within 1 cm of the foot horizontally, there is no direction
            // to keep. The player then steps back along −z.
            if (away.sqrMagnitude < 1e-4f)
            {
                away = Vector3.back;
            }

            Vector3 stand = foot + away.normalized * distance;
            // Only x and z change; the player keeps their own height.
            Local.transform.position = new Vector3(stand.x, Local.transform.position.y, stand.z);
            // The body turns level towards the target, and the camera is then pitched on its own
            // from its 1.6 m eye point towards the aim.
            Local.transform.rotation = Quaternion.LookRotation(-away, Vector3.up);
            Transform camera = Local.gameplayCamera.transform;
            camera.rotation = Quaternion.LookRotation(aim - camera.position, Vector3.up);
        }

        public static bool IsSolid(GameObject target) =>
            Array.Exists(target.GetComponentsInChildren<Collider>(), c => c.enabled && !c.isTrigger);

        private static Vector3 AimPoint(GameObject target)
        {
            // Aims at the centre of the combined bounds of the enabled solid colliders. Enabled
            // triggers are used when there are no solid ones, and a point 0.5 m above the pivot
            // when there are none at all. A corpse at y = 0 has bounds from 0 to 0.4, so the aim
            // is at 0.2.
            Collider[] colliders = target.GetComponentsInChildren<Collider>();
            Collider[] solid = Array.FindAll(colliders, c => c.enabled && !c.isTrigger);
            Collider[] used = solid.Length > 0 ? solid : Array.FindAll(colliders, c => c.enabled);
            if (used.Length == 0)
            {
                return target.transform.position + Vector3.up * 0.5f;
            }

            Vector3 min = used[0].bounds.min;
            Vector3 max = used[0].bounds.max;
            foreach (Collider c in used)
            {
                min = Vector3.Min(min, c.bounds.min);
                max = Vector3.Max(max, c.bounds.max);
            }

            return (min + max) * 0.5f;
        }

        /// <summary>
        /// Names match without regard to case, and the first match wins. The ArgumentException for
        /// an unknown name is caught and printed by Commands.Run.
        /// </summary>
        public PlayerControllerB FindPlayer(string name)
        {
            foreach (PlayerControllerB player in Players)
            {
                if (string.Equals(player.playerUsername, name, StringComparison.OrdinalIgnoreCase))
                {
                    return player;
                }
            }

            throw new ArgumentException($"No player named '{name}'.");
        }
    }
}
