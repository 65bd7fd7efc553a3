// Stand-in for the game's player controller (GameNetcodeStuff.PlayerControllerB): the fields the
// plug-in reads and restores as plain state, and the methods it patches making the plain state
// changes of the game: death (KillPlayer, KillPlayerClientRpc, SpawnDeadBody), damage, the hover tip
// with its interact raycast, and grabbing and dropping objects.
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public enum CauseOfDeath
{
    Unknown,
    Strangulation,
    Suffocation
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public const string GrabTip = "Grab : [E]";

        public ulong playerClientId;
        public string playerUsername = "Player";
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public bool disconnectedMidGame;
        public int health = 100;
        public DeadBodyInfo deadBody;
        public EnemyAI redirectToEnemy;
        public Camera gameplayCamera;
        public float grabDistance = 5f;
        public TMP_Text cursorTip;
        public Image cursorIcon;
        public InteractTrigger hoveringOverTrigger;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public bool isHoldingObject;
        public bool twoHanded;
        public bool twoHandedAnimation;
        public float carryWeight = 1f;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isClimbingLadder;
        public CharacterController thisController;
        public bool disableLookInput;
        public bool setPositionOfDeadPlayer;
        public float averageVelocity;
        public Vector3 velocityLastFrame;
        public Light helmetLight;
        public bool isCrouching;
        public bool criticallyInjured;
        public bool bleedingHeavily;
        public bool activatingItem;
        public bool inSpecialInteractAnimation;
        public bool disableSyncInAnimation;
        public EnemyAI inAnimationWithEnemy;
        public bool holdingWalkieTalkie;
        public bool speakingToWalkieTalkie;
        public bool isSinking;
        public bool isUnderwater;
        public float sinkingValue;
        public bool voiceMuffledByEnemy;
        public bool hasBegunSpectating;
        public float hinderedMultiplier = 1f;
        public int isMovementHindered;
        public int sourcesCausingSinking;
        public bool clampLooking;
        public bool inVehicleAnimation;
        public bool disableMoveInput;
        public bool disableInteract;
        public bool parentedToElevatorLastFrame;
        public Transform overrideGameOverSpectatePivot;
        public Vector3 externalForceAutoFade;
        public AudioSource statusEffectAudio;
        public Animator mapRadarDotAnimator;
        public ReverbPreset reverbPreset;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
        public PlayerControllerB spectatedPlayerScript;
        public bool overridePoisonValue;
        public float poison;
        public Rigidbody[] bodyParts;
        public int currentSuitID;
        public int shipTeleporterId = -1;
        public CauseOfDeath causeOfDeath;

        private int interactableObjectsMask = LayerMask.GetMask("Props", "InteractableObject", "Room", "Railing");
        private RaycastHit hit;
        private Ray interactRay;

        private bool IsLocalPlayer => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (IsLocalPlayer)
            {
                SetHoverTipAndCurrentInteractTrigger();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHoverTipAndCurrentInteractTrigger()
        {
            if (isPlayerDead || gameplayCamera == null || cursorTip == null)
            {
                return;
            }

            interactRay = new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward);
            if (Physics.Raycast(interactRay, out hit, grabDistance, interactableObjectsMask) && hit.collider.gameObject.layer != 8)
            {
                if (hit.collider.CompareTag("InteractTrigger"))
                {
                    InteractTrigger trigger = hit.collider.GetComponent<InteractTrigger>();
                    if (trigger != null && trigger.enabled)
                    {
                        hoveringOverTrigger = trigger;
                        cursorTip.text = trigger.interactable ? trigger.hoverTip : trigger.disabledHoverTip;
                        cursorIcon.enabled = true;
                        return;
                    }
                }
                else if (hit.collider.CompareTag("PhysicsProp"))
                {
                    GrabbableObject prop = hit.collider.GetComponentInParent<GrabbableObject>();
                    if (prop != null && prop.grabbable && !prop.isHeld)
                    {
                        hoveringOverTrigger = null;
                        cursorTip.text = GrabTip;
                        cursorIcon.enabled = true;
                        return;
                    }
                }
            }

            hoveringOverTrigger = null;
            cursorTip.text = string.Empty;
            cursorIcon.enabled = false;
        }

        /// <summary>Picks up the prop the camera looks at.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject()
        {
            if (isPlayerDead || isHoldingObject || gameplayCamera == null)
            {
                return;
            }

            interactRay = new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward);
            if (!Physics.Raycast(interactRay, out hit, grabDistance, interactableObjectsMask) ||
                hit.collider.gameObject.layer == 8 || !hit.collider.CompareTag("PhysicsProp"))
            {
                return;
            }

            GrabbableObject prop = hit.collider.GetComponentInParent<GrabbableObject>();
            if (prop == null || !prop.grabbable || prop.isHeld)
            {
                return;
            }

            GrabObject(prop);
        }

        /// <summary>The object goes into the player's hand.</summary>
        public void GrabObject(GrabbableObject prop)
        {
            currentlyHeldObjectServer = prop;
            ItemSlots[currentItemSlot] = prop;
            isHoldingObject = true;
            twoHanded = prop.itemProperties != null && prop.itemProperties.twoHanded;
            if (prop.itemProperties != null)
            {
                carryWeight = Mathf.Clamp(carryWeight + (prop.itemProperties.weight - 1f), 1f, 10f);
            }

            prop.playerHeldBy = this;
            prop.isHeld = true;
            prop.parentObject = transform;
            prop.EnablePhysics(false);
            prop.GrabItem();
        }

        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject prop = currentlyHeldObjectServer;
            if (prop == null)
            {
                return;
            }

            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] == prop)
                {
                    ItemSlots[i] = null;
                }
            }

            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            twoHanded = false;
            if (prop.itemProperties != null)
            {
                carryWeight = Mathf.Clamp(carryWeight - (prop.itemProperties.weight - 1f), 1f, 10f);
            }

            prop.playerHeldBy = null;
            prop.isHeld = false;
            prop.parentObject = null;
            Vector3 ahead = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            prop.transform.position = placeObject ? placePosition : transform.position + ahead;
            prop.EnablePhysics(true);
            prop.DiscardItem();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || !isPlayerControlled)
            {
                return;
            }

            int newHealth = health - damageNumber;
            if (newHealth <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
                return;
            }

            DamagePlayerClientRpc(damageNumber, newHealth);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerClientRpc(int damageNumber, int newHealthAmount)
        {
            SendClientRpc(nameof(DamagePlayerClientRpc), damageNumber, newHealthAmount);
            health = newHealthAmount;
            MakeCriticallyInjured(health <= 20);
        }

        /// <summary>On the server: spawns the body's grabbable object, then tells every peer of the death.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead || !isPlayerControlled || !IsServer)
            {
                return;
            }

            if (spawnBody)
            {
                SpawnCorpseGrabbable(transform.position + positionOffset);
            }

            KillPlayerClientRpc((int)playerClientId, spawnBody, bodyVelocity, (int)causeOfDeath, deathAnimation, positionOffset);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayerClientRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            SendClientRpc(nameof(KillPlayerClientRpc), playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation, positionOffset);
            if (isPlayerDead)
            {
                return;
            }

            if (currentlyHeldObjectServer != null)
            {
                DiscardHeldObject();
            }

            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = (CauseOfDeath)causeOfDeath;
            if (thisController != null)
            {
                thisController.enabled = false;
            }

            StartOfRound round = StartOfRound.Instance;
            round.livingPlayers--;
            round.allPlayersDead = round.livingPlayers <= 0;
            if (spawnBody)
            {
                SpawnDeadBody(playerId, bodyVelocity, causeOfDeath, this, deathAnimation, null, positionOffset);
            }
        }

        /// <summary>On the server: the grabbable half of this player's corpse, as a network object.</summary>
        private void SpawnCorpseGrabbable(Vector3 position)
        {
            GameObject body = Instantiate(StartOfRound.Instance.ragdollGrabbableObjectPrefab, position, Quaternion.identity);
            body.GetComponent<RagdollGrabbableObject>().bodyID = (int)playerClientId;
            body.GetComponent<NetworkObject>().Spawn();
        }

        /// <summary>A corpse of this dead player at the position (what a killed bloom leaves); the server spawns its grabbable half.</summary>
        public void SpawnBodyAt(Vector3 position)
        {
            if (IsServer)
            {
                SpawnCorpseGrabbable(position);
            }

            SpawnDeadBody((int)playerClientId, Vector3.zero, (int)causeOfDeath, this, 0, null, position - transform.position);
        }

        /// <summary>Makes the player's corpse and links it with the grabbable object the server spawned for it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController,
            int deathAnimation = 0, Transform overridePosition = null, Vector3 positionOffset = default)
        {
            Vector3 position = (overridePosition != null ? overridePosition.position : deadPlayerController.transform.position) + positionOffset;
            GameObject corpse = new GameObject($"PlayerRagdoll({deadPlayerController.playerUsername})");
            corpse.transform.position = position;
            DeadBodyInfo body = corpse.AddComponent<DeadBodyInfo>();
            body.playerScript = deadPlayerController;
            body.playerObjectId = playerId;
            body.causeOfDeath = (CauseOfDeath)causeOfDeath;
            body.bodyParts = new Rigidbody[11];
            for (int i = 0; i < body.bodyParts.Length; i++)
            {
                GameObject part = new GameObject("BodyPart" + i);
                part.transform.SetParent(corpse.transform, false);
                body.bodyParts[i] = part.AddComponent<Rigidbody>();
            }

            deadPlayerController.deadBody = body;
            foreach (RagdollGrabbableObject grabbable in FindObjectsOfType<RagdollGrabbableObject>())
            {
                if (grabbable.bodyID == playerId && grabbable.ragdoll == null)
                {
                    grabbable.LinkRagdoll(body);
                }
            }
        }

        public void MakeCriticallyInjured(bool enable)
        {
            criticallyInjured = enable;
            bleedingHeavily = enable;
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation)
            {
                transform.rotation = Quaternion.Euler(0f, rot, 0f);
            }

            if (enableController && thisController != null)
            {
                thisController.enabled = true;
            }
        }

        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false)
        {
            foreach (Renderer renderer in playerObject.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = enable;
            }
        }

        public void Crouch(bool crouch) => isCrouching = crouch;

        /// <summary>
        /// This stub's body is empty, so no blood is cleared. The game's version resets the
        /// player's blood decals.
        /// </summary>
        public void ResetPlayerBloodObjects(bool resetBodyBlood = true)
        {
        }

        public void ResetZAndXRotation()
        {
            Vector3 euler = transform.eulerAngles;
            transform.rotation = Quaternion.Euler(0f, euler.y, 0f);
        }

        /// <summary>
        /// This stub's body is empty, so no control state changes. The game's version undoes the
        /// jetpack's effects on the local player's controls.
        /// </summary>
        public void DisableJetpackControlsLocally()
        {
        }
    }
}
