// Stand-in for the LethalBots add-on: it keeps which players are bots and their identities, drives
// each bot (moving it, and running its rescue state's DoAI every frame), and respawns a bot through
// SpawnThisLethalBotServerRpc. On its own it knows of no revive mod, so it revives nobody: the
// answers a revive mod's compatibility layer changes are its plain "no".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using LethalBots.AI;
using LethalBots.AI.AIStates;
using LethalBots.Managers;
using LethalBots.NetworkSerializers;
using Unity.Netcode;
using UnityEngine;

namespace LethalBots
{
    [BepInPlugin("T-Rizzle.LethalBots", "LethalBots", "1.0.0")]
    public sealed class LethalBotsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            gameObject.AddComponent<LethalBotManager>();
        }
    }
}

namespace LethalBots.Enums
{
    public enum EnumSpawnAnimation
    {
        None,
        OnlyPlayerSpawnAnimation
    }
}

namespace LethalBots.NetworkSerializers
{
    public struct SpawnLethalBotParamsNetworkSerializable : INetworkSerializable
    {
        public int Hp;
        public bool ShouldDestroyDeadBody;
        public bool ResetBodyBlood;
        public Enums.EnumSpawnAnimation enumSpawnAnimation;
        public Vector3 SpawnPosition;
        public float YRot;
        public bool IsOutside;
        public int IndexNextPlayerObject;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Hp);
            serializer.SerializeValue(ref ShouldDestroyDeadBody);
            serializer.SerializeValue(ref ResetBodyBlood);
            serializer.SerializeValue(ref enumSpawnAnimation);
            serializer.SerializeValue(ref SpawnPosition);
            serializer.SerializeValue(ref YRot);
            serializer.SerializeValue(ref IsOutside);
            serializer.SerializeValue(ref IndexNextPlayerObject);
        }
    }
}

namespace LethalBots.Managers
{
    public sealed class LethalBotManager : MonoBehaviour
    {
        private readonly HashSet<int> _bots = new HashSet<int>();

        public static LethalBotManager Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>From now on LethalBots drives this player.</summary>
        public LethalBotAI MakeBot(PlayerControllerB player)
        {
            _bots.Add(Array.IndexOf(StartOfRound.Instance.allPlayerScripts, player));
            IdentityManager.Instance.Register(player);
            LethalBotAI ai = player.gameObject.AddComponent<LethalBotAI>();
            ai.Init(player);
            return ai;
        }

        public bool IsPlayerLethalBot(int idPlayer) => _bots.Contains(idPlayer);

        /// <summary>On the server: the bot of that identity comes back with the given health, at the given place.</summary>
        public void SpawnThisLethalBotServerRpc(int identityID, SpawnLethalBotParamsNetworkSerializable spawnParams)
        {
            LethalBotIdentity identity = IdentityManager.Instance.Identities[identityID];
            PlayerControllerB bot = identity.Player;
            if (spawnParams.ShouldDestroyDeadBody && bot.deadBody != null)
            {
                Destroy(bot.deadBody.gameObject);
            }

            bot.deadBody = null;
            bot.isPlayerDead = false;
            bot.isPlayerControlled = true;
            bot.health = spawnParams.Hp;
            bot.isInsideFactory = !spawnParams.IsOutside;
            bot.TeleportPlayer(spawnParams.SpawnPosition, true, spawnParams.YRot);
            StartOfRound.Instance.livingPlayers++;
            StartOfRound.Instance.allPlayersDead = false;
            Console.WriteLine($"[Info   :LethalBots] Spawned bot {identity.Name} (identity {identityID}) with {spawnParams.Hp} hp at {spawnParams.SpawnPosition}.");
        }
    }

    public sealed class IdentityManager
    {
        internal readonly List<LethalBotIdentity> Identities = new List<LethalBotIdentity>();

        public static IdentityManager Instance { get; } = new IdentityManager();

        internal void Register(PlayerControllerB player)
        {
            if (Identities.All(i => i.Player != player))
            {
                Identities.Add(new LethalBotIdentity(Identities.Count, player));
            }
        }

        public LethalBotIdentity FindIdentityFromBodyName(string bodyName) =>
            Identities.FirstOrDefault(i => string.Equals(i.Name, bodyName, StringComparison.Ordinal));
    }
}

namespace LethalBots.AI
{
    public sealed class LethalBotIdentity
    {
        internal LethalBotIdentity(int id, PlayerControllerB player)
        {
            IdIdentity = id;
            Player = player;
        }

        public int IdIdentity { get; }
        public PlayerControllerB Player { get; }
        public string Name => Player.playerUsername;
        public bool Alive => !Player.isPlayerDead;
    }

    public sealed class NpcController
    {
        internal NpcController(PlayerControllerB npc)
        {
            Npc = npc;
        }

        public PlayerControllerB Npc { get; }

        public void OrderToStopSprint()
        {
        }
    }

    public abstract class AIState
    {
        public NpcController npcController;
        private readonly AIState _previousState;

        protected AIState(LethalBotAI ai, AIState previousState)
        {
            this.ai = ai;
            npcController = ai.NpcController;
            _previousState = previousState;
        }

        public LethalBotAI ai { get; }

        public abstract void DoAI();

        public virtual void OnExitState()
        {
        }

        public void ChangeBackToPreviousState()
        {
            OnExitState();
            ai.State = _previousState;
        }
    }

    /// <summary>A bot: it walks where it is sent and runs its current state each frame.</summary>
    public sealed class LethalBotAI : MonoBehaviour
    {
        private const float WalkSpeed = 4f;
        private Vector3 _destination;
        private bool _moving;

        public NpcController NpcController { get; private set; }
        public AIState State { get; set; }

        internal void Init(PlayerControllerB player) => NpcController = new NpcController(player);

        public void SetDestinationToPositionLethalBotAI(Vector3 position) => _destination = position;
        public void OrderMoveToDestination() => _moving = true;
        public void StopMoving() => _moving = false;

        /// <summary>The nearest dead player whose corpse the bot can carry to a revive.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlayerControllerB LookingForPlayerToRevive(bool ignoreLOS, bool shipOnly)
        {
            Vector3 from = NpcController.Npc.transform.position;
            return StartOfRound.Instance.allPlayerScripts
                .Where(p => p.isPlayerDead && p.deadBody != null && p.deadBody.grabBodyObject != null)
                .OrderBy(p => (p.deadBody.transform.position - from).sqrMagnitude)
                .FirstOrDefault();
        }

        /// <summary>The bot is told to revive the target: it does if its own search leads there and a revive mod allows it.</summary>
        public bool OrderRevive(PlayerControllerB target)
        {
            if (LookingForPlayerToRevive(true, false) != target ||
                !RescueAndReviveState.IsAnyReviveModInstalled() ||
                !RescueAndReviveState.CanRevivePlayer(this, target, true))
            {
                return false;
            }

            State = new RescueAndReviveState(this, State) { playerToRevive = target };
            return true;
        }

        private void Update()
        {
            if (NpcController.Npc.isPlayerDead)
            {
                State = null;
                _moving = false;
                return;
            }

            State?.DoAI();
            if (_moving)
            {
                Transform body = NpcController.Npc.transform;
                Vector3 toGo = _destination - body.position;
                toGo.y = 0f;
                float step = WalkSpeed * Time.deltaTime;
                body.position += toGo.magnitude <= step ? toGo : toGo.normalized * step;
            }
        }
    }
}

namespace LethalBots.AI.AIStates
{
    public sealed class RescueAndReviveState : AIState
    {
        public PlayerControllerB playerToRevive;
        /// <summary>0: through an installed revive mod.</summary>
        public int reviveMethod;

        public RescueAndReviveState(LethalBotAI ai, AIState previousState) : base(ai, previousState)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsAnyReviveModInstalled() => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanRevivePlayer(LethalBotAI ai, PlayerControllerB playerController, bool ignoreDistance) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanRevivePlayer() => CanRevivePlayer(ai, playerToRevive, true);

        /// <summary>Without a revive mod the bot cannot go on, and gives up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoAI()
        {
            if (!CanRevivePlayer())
            {
                ChangeBackToPreviousState();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExitState()
        {
        }
    }
}
