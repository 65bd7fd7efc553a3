// Stand-in for the game's round and session singletons: StartOfRound (players, ship state, levels and
// the round hooks the plug-in patches), RoundManager (spawned enemies, scrap collected in the ship,
// facility nodes), GameNetworkManager (the local player), HUDManager (prints its tips), SoundManager,
// the ship teleporter and map screen, levels and enemy types, and the small audio helpers.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.UI;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public GameObject[] allPlayerObjects = new GameObject[0];
    public bool localPlayerUsingController;
    public int connectedPlayersAmount;
    public bool shipHasLanded;
    public bool inShipPhase = true;
    public bool shipIsLeaving;
    public int livingPlayers;
    public bool allPlayersDead;
    public ManualCameraRenderer mapScreen;
    public Collider shipBounds;
    public Transform[] playerSpawnPositions = new Transform[0];
    public Transform middleOfShipNode;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public ReverbPreset shipReverb;
    /// <summary>The network prefab of a corpse's grabbable half, spawned by the server on a death.</summary>
    public GameObject ragdollGrabbableObjectPrefab;

    private void Awake()
    {
        Instance = this;
        NetworkManager.Singleton.OnClientConnectedCallback += clientId =>
        {
            if (IsServer && clientId != NetworkManager.ServerClientId)
            {
                OnClientConnect(clientId);
            }
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        CountLivingPlayers();
    }

    private void CountLivingPlayers()
    {
        livingPlayers = 0;
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (player.isPlayerControlled && !player.isPlayerDead)
            {
                livingPlayers++;
            }
        }
    }

    /// <summary>On the server, when a client joins: the player slot of that client is now theirs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClientConnect(ulong clientId)
    {
        if (clientId < (ulong)allPlayerScripts.Length)
        {
            allPlayerScripts[clientId].NetworkObject.ChangeOwnership(clientId);
        }
    }

    /// <summary>On this machine, when it leaves the session.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLocalDisconnect()
    {
    }

    /// <summary>Brings every dead player back at their spawn position, as the game does in orbit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            PlayerControllerB player = allPlayerScripts[i];
            if (player.deadBody != null)
            {
                GrabbableObject grabbable = player.deadBody.grabBodyObject;
                if (grabbable != null && grabbable.NetworkObject != null && grabbable.NetworkObject.IsSpawned && IsServer)
                {
                    grabbable.NetworkObject.Despawn();
                }

                Destroy(player.deadBody.gameObject);
                player.deadBody = null;
            }

            if (player.isPlayerDead && !player.disconnectedMidGame)
            {
                player.isPlayerDead = false;
                player.isPlayerControlled = true;
                player.health = 100;
                player.TeleportPlayer(playerSpawnPositions[i].position);
            }
        }

        CountLivingPlayers();
        allPlayersDead = false;
    }

    public void ReviveDeadPlayersClientRpc()
    {
        SendClientRpc(nameof(ReviveDeadPlayersClientRpc));
        ReviveDeadPlayers();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndOfGameClientRpc(int bodiesInsured, int daysPlayersSurvived, int connectedPlayersOnServer, int scrapCollectedOnServer)
    {
        SendClientRpc(nameof(EndOfGameClientRpc), bodiesInsured, daysPlayersSurvived, connectedPlayersOnServer, scrapCollectedOnServer);
        shipHasLanded = false;
        shipIsLeaving = false;
        inShipPhase = true;
    }

    /// <summary>
    /// This stub's body is empty, so no voice effect changes. The game's version updates each
    /// player's voice audio filters and volume.
    /// </summary>
    public void UpdatePlayerVoiceEffects()
    {
    }

    public void SetPlayerObjectExtrapolate(bool enable)
    {
    }

    public void RefreshPlayerVoicePlaybackObjects()
    {
    }

    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer = null)
    {
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<GrabbableObject> scrapDroppedInShip = new List<GrabbableObject>();
    public GameObject[] insideAINodes = new GameObject[0];

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingNewLevelClientRpc()
    {
        SendClientRpc(nameof(FinishGeneratingNewLevelClientRpc));
        StartOfRound round = StartOfRound.Instance;
        round.inShipPhase = false;
        round.shipIsLeaving = false;
        round.shipHasLanded = true;
    }

    /// <summary>Records a scrap item brought into the ship this round.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollectNewScrapForThisRound(GrabbableObject scrapObject)
    {
        if (!scrapDroppedInShip.Contains(scrapObject))
        {
            scrapDroppedInShip.Add(scrapObject);
        }
    }

    /// <summary>
    /// This stub never samples the NavMesh and ignores navHit, layerMask and verticalScale. It
    /// keeps pos.y and moves x and z each by up to radius in either direction. For example, pos (0,
    /// 2, 0), radius 5 and draws 0.75 and 0.25 give (2.5, 2, -2.5), which can lie off the NavMesh.
    /// The game's version snaps the random point onto the NavMesh.
    /// </summary>
    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius, NavMeshHit navHit, System.Random randomSeed, int layerMask = -1, float verticalScale = 1f)
    {
        float x = (float)(randomSeed.NextDouble() * 2.0 - 1.0) * radius;
        float z = (float)(randomSeed.NextDouble() * 2.0 - 1.0) * radius;
        return new Vector3(pos.x + x, pos.y, pos.z + z);
    }

    /// <summary>
    /// This stub plays nothing and always returns 0. The game's version plays a random clip from
    /// clipsArray on audioSource and returns that clip's index.
    /// </summary>
    public static int PlayRandomClip(AudioSource audioSource, AudioClip[] clipsArray, bool randomize = true, float oneShotVolume = 1f, int audibleNoiseID = 0, int maxIndex = 1000) => 0;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;

    /// <summary>Leaving the session (or losing the host) reaches the round's disconnect handling.</summary>
    private void Awake()
    {
        Instance = this;
        NetworkManager.Singleton.OnClientDisconnectCallback += clientId =>
        {
            if (clientId == NetworkManager.Singleton.LocalClientId && StartOfRound.Instance != null)
            {
                StartOfRound.Instance.OnLocalDisconnect();
            }
        };
    }
}

/// <summary>The local player's HUD. Its tips are printed, since that is what the player would see.</summary>
public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public Coroutine tipsPanelCoroutine;
    public TextMeshProUGUI tipsPanelHeader;
    public TextMeshProUGUI tipsPanelBody;
    public Animator tipsPanelAnimator;
    public AudioSource UIAudio;
    public AudioClip[] tipsSFX = new AudioClip[0];
    public Image[] itemSlotIcons = new Image[0];
    public Image holdingTwoHandedItem;
    public AudioLowPassFilter audioListenerLowPass;
    public Animator gasHelmetAnimator;
    public Animator gameOverAnimator;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// This stub ignores isWarning, useSave and prefsKey, so every call shows and prints the tip.
    /// The game's version can skip a tip that the save already marks as seen.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        tipsPanelHeader.text = headerText;
        tipsPanelBody.text = bodyText;
        System.Console.WriteLine($"[Tip] {headerText}: {bodyText}");
    }

    private void DisplaySpectatorTip(string body)
    {
        System.Console.WriteLine($"[Spectator tip] {body}");
    }

    /// <summary>
    /// This stub's body is empty, so the health display never changes. The game's version updates
    /// the HUD to show the new health.
    /// </summary>
    public void UpdateHealthUI(int health, bool hurtPlayer = true)
    {
    }

    public void RemoveSpectateUI()
    {
    }

    public void HideHUD(bool hide)
    {
    }

    public void UpdateBoxesSpectateUI()
    {
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }

    public float earsRingingTimer;
    public float[] playerVoicePitchTargets = new float[0];

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// This stub's body is empty, so no voice pitch changes. The game's version sets the pitch of
    /// that player's voice.
    /// </summary>
    public void SetPlayerPitch(float pitch, int playerObjectNum)
    {
    }
}

/// <summary>The ship teleporter: beams the dead body of the player on the map screen back to the ship.</summary>
public class ShipTeleporter : NetworkBehaviour
{
    public bool isInverseTeleporter;
    public Transform teleporterPosition;

    public void PressTeleportButtonOnLocalClient()
    {
        StartCoroutine(beamUpPlayer());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator beamUpPlayer()
    {
        yield return null;
        PlayerControllerB playerToBeamUp = StartOfRound.Instance.mapScreen.targetedPlayer;
        if (playerToBeamUp == null)
        {
            yield break;
        }

        if (playerToBeamUp.deadBody != null)
        {
            GrabbableObject grabbable = playerToBeamUp.deadBody.grabBodyObject;
            if (grabbable != null)
            {
                grabbable.transform.position = teleporterPosition.position;
            }

            playerToBeamUp.deadBody.transform.position = teleporterPosition.position;
        }

        SetPlayerTeleporterId(playerToBeamUp, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerTeleporterId(PlayerControllerB playerScript, int teleporterId)
    {
        playerScript.shipTeleporterId = teleporterId;
    }
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public PlayerControllerB targetedPlayer;
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
}

public class TransformAndName
{
    public Transform transform;
    public string name;
    public bool isNonPlayer;

    public TransformAndName(Transform newTransform, string newName, bool nonPlayer = false)
    {
        transform = newTransform;
        name = newName;
        isNonPlayer = nonPlayer;
    }
}

public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public string hoverTip = string.Empty;
    public string disabledHoverTip = string.Empty;
    public bool holdInteraction;
    public float timeToHold;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public InteractEvent onInteract;
}

public class SelectableLevel : ScriptableObject
{
    public int levelID;
    public string PlanetName = string.Empty;
    public string sceneName = string.Empty;
    public bool spawnEnemiesAndScrap = true;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class EnemyType : ScriptableObject
{
    public string enemyName = string.Empty;
    public GameObject enemyPrefab;
}

public class ReverbPreset : ScriptableObject
{
}

public class AudioReverbPresets : MonoBehaviour
{
    public AudioReverbTrigger[] audioPresets = new AudioReverbTrigger[0];
}

public class AudioReverbTrigger : MonoBehaviour
{
    public ReverbPreset reverbPreset;

    public void ChangeAudioReverbForPlayer(PlayerControllerB player)
    {
        player.reverbPreset = reverbPreset;
    }
}

public class OccludeAudio : MonoBehaviour
{
    public bool overridingLowPass;
}

/// <summary>The voice chat settings of one player.</summary>
public class PlayerVoiceIngameSettings : MonoBehaviour
{
    public AudioSource voiceAudio;

    public void InitializeComponents()
    {
        voiceAudio = GetComponent<AudioSource>();
    }
}
