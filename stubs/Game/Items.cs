// Stand-in for the game's items and corpses: Item, GrabbableObject (held / pocketed / scrap state and
// the grab, discard and pocket hooks), RagdollGrabbableObject (the grabbable half of a corpse, which
// the corpse follows), DeadBodyInfo and ScanNodeProperties.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName = string.Empty;
    public float weight = 1f;
    public bool isScrap;
    public bool twoHanded;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public bool isHeld;
    public bool isPocketed;
    public bool heldByEnemy;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public int scrapValue;
    public bool scrapPersistedThroughRounds;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
    }

    /// <summary>Held items do not collide.</summary>
    public void EnablePhysics(bool enable)
    {
        foreach (Collider collider in GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = enable;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        // This stub places a held item one unit above its parent's position and never changes its
        // rotation. The game's version places the item using its own position and rotation offsets
        // from the parent.
        if (parentObject != null)
        {
            transform.position = parentObject.position + Vector3.up;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void GrabItem()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DiscardItem()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void PocketItem()
    {
        isPocketed = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void GrabItemFromEnemy(EnemyAI enemy)
    {
        heldByEnemy = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DiscardItemFromEnemy()
    {
        heldByEnemy = false;
    }
}

public class RagdollGrabbableObject : GrabbableObject
{
    public DeadBodyInfo ragdoll;
    public int bodyID = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start()
    {
        base.Start();
        LinkOwnersCorpse();
        if (IsServer)
        {
            SendClientsBodyIdRpc(bodyID);
        }
    }

    /// <summary>The corpse follows its grabbable object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (ragdoll != null)
        {
            ragdoll.transform.position = transform.position;
        }
    }

    internal void LinkRagdoll(DeadBodyInfo corpse)
    {
        ragdoll = corpse;
        corpse.grabBodyObject = this;
        ScanNodeProperties scanNode = GetComponentInChildren<ScanNodeProperties>(true);
        if (scanNode != null && corpse.playerScript != null)
        {
            scanNode.headerText = corpse.playerScript.playerUsername;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendClientsBodyIdRpc(int setBodyId)
    {
        SendClientRpc(nameof(SendClientsBodyIdRpc), setBodyId);
        bodyID = setBodyId;
        LinkOwnersCorpse();
    }

    /// <summary>Links this grabbable with the corpse of the player its body id names, if neither is linked yet.</summary>
    private void LinkOwnersCorpse()
    {
        DeadBodyInfo corpse = ragdoll == null && bodyID >= 0 && bodyID < StartOfRound.Instance.allPlayerScripts.Length
            ? StartOfRound.Instance.allPlayerScripts[bodyID].deadBody
            : null;
        if (corpse != null && corpse.grabBodyObject == null)
        {
            LinkRagdoll(corpse);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public int playerObjectId;
    public PlayerControllerB playerScript;
    public bool setMaterialToPlayerSuit = true;
    public bool bodyBleedingHeavily;
    public bool detachedHead;
    public bool overrideSpawnPosition;
    public CauseOfDeath causeOfDeath;
    public Rigidbody attachedLimb;
    public Transform attachedTo;
    public Rigidbody secondaryAttachedLimb;
    public Transform secondaryAttachedTo;
    public GrabbableObject grabBodyObject;
    public ParticleSystem bloodSplashParticle;
    public ParticleSystem beamUpParticle;
    public ParticleSystem beamOutParticle;
    public AudioSource bodyAudio;
    public GameObject[] bodyBloodDecals;
    public bool canBeGrabbedBackByPlayers = true;
    public bool deactivated;
    public Transform radarDot;
    public Light nightVisionRadar;
    public Rigidbody[] bodyParts;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = string.Empty;
    public string subText = string.Empty;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight;
    public int nodeType;
    public int creatureScanID;
}
