// Stand-in for the game's enemies that the plug-in patches: EnemyAI, the Masked (MaskedPlayerEnemy)
// and the haunted mask item that makes one, the cadaver growth with its blooms and player infections,
// and the forest giant the tomb's ground check skips.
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
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
    }

    public void SetEnemyOutside(bool outside = false) => isOutside = outside;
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void killAnimation()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishKillAnimation(bool killedPlayer = false)
    {
        lastPlayerKilled = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateMimicClientRpc(NetworkObjectReference netObjectRef, bool inFactory, int playerKilled)
    {
        SendClientRpc(nameof(CreateMimicClientRpc), netObjectRef, inFactory, playerKilled);
    }

    public void SetSuit(int suitId) => this.suitId = suitId;

    public void SetVisibilityOfMaskedEnemy()
    {
    }
}

public class HauntedMaskItem : GrabbableObject
{
    private PlayerControllerB previousPlayerHeldBy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateMimicServerRpc(bool inFactory, Vector3 playerPositionAtDeath)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateMimicClientRpc(NetworkObjectReference netObjectRef, bool inFactory)
    {
        SendClientRpc(nameof(CreateMimicClientRpc), netObjectRef, inFactory);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishAttaching()
    {
        previousPlayerHeldBy = playerHeldBy;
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

public class CadaverGrowthAI : EnemyAI
{
    public CadaverBloomAI[] bloomEnemies = new CadaverBloomAI[4];
    public PlayerInfection[] playerInfections = new PlayerInfection[0];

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
}

public class CadaverBloomAI : EnemyAI
{
    public bool hasBurst;
    public PlayerControllerB burstPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BurstForth(PlayerControllerB player)
    {
        hasBurst = true;
        burstPlayer = player;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
    }
}

public class ForestGiantAI : EnemyAI
{
}
