// Stand-in for the game's enemies that the plug-in patches: EnemyAI, the Masked (MaskedPlayerEnemy)
// that catches a player and turns them into a new Masked, the haunted mask item that does the same to
// its holder, the cadaver growth with its blooms and player infections, and the forest giant the
// tomb's ground check skips. Each method makes the plain state change of the game.
using System.Collections;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public bool isOutside;
    public Animator creatureAnimator;
    public NavMeshAgent agent;
    public PlayerControllerB inSpecialAnimationWithPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        RoundManager.Instance.SpawnedEnemies.Add(this);
    }

    /// <summary>The enemy dies and plays its death animation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (creatureAnimator != null)
        {
            creatureAnimator.SetTrigger("KillEnemy");
        }
    }

    public void KillEnemyClientRpc(bool destroy)
    {
        SendClientRpc(nameof(KillEnemyClientRpc), destroy);
        KillEnemy(destroy);
    }

    public void SetEnemyOutside(bool outside = false) => isOutside = outside;

    /// <summary>On the server: a new enemy of this type at the position.</summary>
    public static T SpawnEnemy<T>(EnemyType type, Vector3 position) where T : EnemyAI
    {
        GameObject instance = Instantiate(type.enemyPrefab, position, Quaternion.identity);
        instance.GetComponent<NetworkObject>().Spawn(true);
        return instance.GetComponent<T>();
    }
}

public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    public int suitId;
    private PlayerControllerB lastPlayerKilled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start()
    {
        base.Start();
    }

    /// <summary>The Masked catches the player; its kill animation then runs.</summary>
    public void KillPlayerAnimationClientRpc(int playerObjectId)
    {
        SendClientRpc(nameof(KillPlayerAnimationClientRpc), playerObjectId);
        inSpecialAnimationWithPlayer = StartOfRound.Instance.allPlayerScripts[playerObjectId];
        StartCoroutine(killAnimation());
    }

    /// <summary>
    /// The player dies without a body; the server spawns a new Masked that mimics them and tells
    /// every peer; the animation then finishes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator killAnimation()
    {
        yield return new WaitForSeconds(0.5f);
        PlayerControllerB player = inSpecialAnimationWithPlayer;
        lastPlayerKilled = player;
        if (IsServer)
        {
            player.KillPlayer(Vector3.zero, false, CauseOfDeath.Strangulation, 4);
            MaskedPlayerEnemy mimic = SpawnMimic(enemyType, player, player.transform.position);
            CreateMimicClientRpc(mimic.NetworkObject, player.isInsideFactory, (int)player.playerClientId);
        }

        FinishKillAnimation(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishKillAnimation(bool killedPlayer = false)
    {
        inSpecialAnimationWithPlayer = null;
    }

    /// <summary>Every peer learns which player the new Masked mimics.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateMimicClientRpc(NetworkObjectReference netObjectRef, bool inFactory, int playerKilled)
    {
        SendClientRpc(nameof(CreateMimicClientRpc), netObjectRef, inFactory, playerKilled);
        if (netObjectRef.TryGet(out NetworkObject mimicObject))
        {
            MaskedPlayerEnemy mimic = mimicObject.GetComponent<MaskedPlayerEnemy>();
            mimic.mimickingPlayer = StartOfRound.Instance.allPlayerScripts[playerKilled];
            mimic.SetEnemyOutside(!inFactory);
        }
    }

    /// <summary>The dead Masked falls over: its body now lies along its facing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
        CapsuleCollider body = GetComponent<CapsuleCollider>();
        if (body != null)
        {
            body.direction = 2;
            body.center = new Vector3(0f, body.radius, 0f);
        }
    }

    public void SetSuit(int suitId) => this.suitId = suitId;

    public void SetVisibilityOfMaskedEnemy()
    {
    }

    internal static MaskedPlayerEnemy SpawnMimic(EnemyType type, PlayerControllerB player, Vector3 position)
    {
        MaskedPlayerEnemy mimic = SpawnEnemy<MaskedPlayerEnemy>(type, position);
        mimic.mimickingPlayer = player;
        mimic.SetSuit(player.currentSuitID);
        return mimic;
    }
}

public class HauntedMaskItem : GrabbableObject
{
    public EnemyType mimicEnemy;
    private PlayerControllerB previousPlayerHeldBy;

    /// <summary>On the server: the mask takes its holder, who dies and comes back as a Masked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateMimicServerRpc(bool inFactory, Vector3 playerPositionAtDeath)
    {
        PlayerControllerB player = playerHeldBy;
        previousPlayerHeldBy = player;
        player.KillPlayer(Vector3.zero, false, CauseOfDeath.Unknown, 4);
        MaskedPlayerEnemy mimic = MaskedPlayerEnemy.SpawnMimic(mimicEnemy, player, playerPositionAtDeath);
        CreateMimicClientRpc(mimic.NetworkObject, inFactory);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateMimicClientRpc(NetworkObjectReference netObjectRef, bool inFactory)
    {
        SendClientRpc(nameof(CreateMimicClientRpc), netObjectRef, inFactory);
        if (netObjectRef.TryGet(out NetworkObject mimicObject))
        {
            mimicObject.GetComponent<MaskedPlayerEnemy>().SetEnemyOutside(!inFactory);
        }
    }

    /// <summary>The mask is spent once it has attached.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishAttaching()
    {
        grabbable = false;
    }
}

public class PlayerInfection
{
    public bool bloomOnDeath;
    public GameObject backFlowers;
    public Renderer[] backFlowerRenderers;
    public ScanNodeProperties backFlowersScanNode;
    public ParticleSystem faceSpores;
    public float faceSporesOutput;
}

/// <summary>The cadaver growth: infects players, and blooms burst from the infected dead.</summary>
public class CadaverGrowthAI : EnemyAI
{
    public CadaverBloomAI[] bloomEnemies = new CadaverBloomAI[4];
    public PlayerInfection[] playerInfections = new PlayerInfection[0];
    public EnemyType bloomType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start()
    {
        base.Start();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
    }

    /// <summary>The player carries the growth's spores: flowers on the back, spores on the face, poison.</summary>
    public void InfectPlayer(PlayerControllerB player)
    {
        int index = System.Array.IndexOf(StartOfRound.Instance.allPlayerScripts, player);
        GameObject spores = new GameObject("FaceSpores");
        playerInfections[index] = new PlayerInfection
        {
            bloomOnDeath = true,
            backFlowers = new GameObject("BackFlowers"),
            faceSpores = spores.AddComponent<ParticleSystem>(),
            faceSporesOutput = 1f
        };
        player.overridePoisonValue = true;
        player.poison = 1f;
    }

    /// <summary>On the server: a bloom bursts from the dead infected player into a free slot.</summary>
    public CadaverBloomAI BurstFromPlayer(PlayerControllerB player)
    {
        int slot = System.Array.FindIndex(bloomEnemies, b => b == null);
        CadaverBloomAI bloom = SpawnEnemy<CadaverBloomAI>(bloomType, player.transform.position);
        if (slot >= 0)
        {
            bloomEnemies[slot] = bloom;
        }

        bloom.BurstForthClientRpc((int)player.playerClientId);
        return bloom;
    }
}

public class CadaverBloomAI : EnemyAI
{
    public bool hasBurst;
    public PlayerControllerB burstPlayer;

    public void BurstForthClientRpc(int playerId)
    {
        SendClientRpc(nameof(BurstForthClientRpc), playerId);
        BurstForth(StartOfRound.Instance.allPlayerScripts[playerId]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BurstForth(PlayerControllerB player)
    {
        if (hasBurst)
        {
            return;
        }

        hasBurst = true;
        burstPlayer = player;
    }

    /// <summary>A killed bloom leaves the body of the player it burst from.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
        if (burstPlayer != null && burstPlayer.isPlayerDead && burstPlayer.deadBody == null)
        {
            burstPlayer.SpawnBodyAt(transform.position);
        }
    }
}

public class ForestGiantAI : EnemyAI
{
}
