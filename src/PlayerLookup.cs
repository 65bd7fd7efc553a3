/*
 * Resolves players, ragdolls and network objects for the revive logic, and checks revive
 * distances. Client ids are mapped to entries in StartOfRound.allPlayerScripts, GameObjects are
 * converted to and from NetworkObject ids, and a ragdoll's owner is found through a chain of
 * fallbacks. The only state is three reflected field handles, cached once when the type is
 * initialised. When the round, the network manager or an input is missing, lookups return null,
 * -1, 0 or false instead of throwing.
 */
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive;

public static class PlayerLookup
{
    /// <summary>
    /// Public and non-public instance fields are both included, so a field is found whatever its
    /// access modifier.
    /// </summary>
    private static readonly BindingFlags InstanceFieldFlags =
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    /// <summary>
    /// GetField returns null when RagdollGrabbableObject has no such field. TryGetRagdollOwner
    /// reads these handles with ?., so a missing field is skipped rather than thrown on.
    /// </summary>
    private static readonly FieldInfo BodyPlayerScriptField =
        typeof(RagdollGrabbableObject).GetField("playerScript", InstanceFieldFlags);
    private static readonly FieldInfo BodyPlayerObjectScriptField =
        typeof(RagdollGrabbableObject).GetField("playerObjectScript", InstanceFieldFlags);
    private static readonly FieldInfo BodySourcePlayerField =
        typeof(RagdollGrabbableObject).GetField("sourcePlayer", InstanceFieldFlags);

    /// <summary>
    /// All three conditions must hold: a NetworkManager singleton exists, it has a
    /// CustomMessagingManager, and it is listening.
    /// </summary>
    public static bool IsNetworkReady()
    {
        var networkManager = NetworkManager.Singleton;
        return networkManager != null &&
               networkManager.CustomMessagingManager != null &&
               networkManager.IsListening;
    }

    /// <summary>
    /// Scans every slot and compares playerClientId, cast from ulong to int, instead of indexing by
    /// id. Returns the first match, or null when there is no round or no match.
    /// </summary>
    public static PlayerControllerB GetPlayerByClientId(int playerClientId)
    {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return null;
        }

        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB candidate = players[i];
            if (candidate != null && (int)candidate.playerClientId == playerClientId)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the player's slot by reference identity. If the array is missing or the player isn't
    /// in it, falls back to playerClientId, which may lie outside the array, so callers must
    /// bound-check the result. Returns -1 only for a null player.
    /// </summary>
    public static int GetPlayerArrayIndex(PlayerControllerB player)
    {
        if (player == null)
        {
            return -1;
        }

        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players != null)
        {
            for (int i = 0; i < players.Length; i++)
            {
                if (ReferenceEquals(players[i], player))
                {
                    return i;
                }
            }
        }

        return (int)player.playerClientId;
    }

    /// <summary>
    /// Skips null, dead, uncontrolled and transform-less players. Squared distances keep the same
    /// order as real ones without a square root. Because the comparison is strict, a tie keeps the
    /// earlier slot. Returns null when no candidate qualifies.
    /// </summary>
    public static PlayerControllerB GetClosestAlivePlayer(Vector3 position)
    {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return null;
        }

        PlayerControllerB closest = null;
        float closestDistance = float.MaxValue;

        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB candidate = players[i];
            if (candidate == null || candidate.isPlayerDead || !candidate.isPlayerControlled)
            {
                continue;
            }

            if (candidate.transform == null)
            {
                continue;
            }

            float distance = (candidate.transform.position - position).sqrMagnitude;
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closest = candidate;
            }
        }

        return closest;
    }

    /// <summary>
    /// Looks on the object first, then on its parents. A result of 0 means no object or no
    /// NetworkObject, and FindSpawnedComponent treats 0 the same way.
    /// </summary>
    public static ulong GetNetworkObjectId(GameObject go)
    {
        if (go == null)
        {
            return 0;
        }

        NetworkObject networkObject = go.GetComponent<NetworkObject>() ?? go.GetComponentInParent<NetworkObject>();
        return networkObject == null ? 0UL : networkObject.NetworkObjectId;
    }

    public static ulong GetNetworkObjectId(Component comp)
    {
        if (comp == null)
        {
            return 0;
        }

        return GetNetworkObjectId(comp.gameObject);
    }

    /// <summary>
    /// Id 0 is the "none" value from GetNetworkObjectId and is rejected at once. For a spawned
    /// object, returns T from its root, else from its children including inactive ones, else null.
    /// </summary>
    public static T FindSpawnedComponent<T>(ulong networkObjectId) where T : Component
    {
        if (networkObjectId == 0)
        {
            return null;
        }

        NetworkManager networkManager = NetworkManager.Singleton;
        if (networkManager?.SpawnManager != null &&
            networkManager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject networkObject) &&
            networkObject != null)
        {
            T component = networkObject.GetComponent<T>();
            if (component == null)
            {
                component = networkObject.GetComponentInChildren<T>(true);
            }

            return component;
        }

        return null;
    }

    /// <summary>
    /// Tries owners in this order: a ReviveTargetMarker, ragdoll.playerScript, the player whose
    /// deadBody is this ragdoll, bodyID or playerObjectId, then reflected fields. The first route
    /// that yields a player wins. The outputs are reset first, so a false result leaves -1 and
    /// null.
    /// </summary>
    public static bool TryGetRagdollOwner(RagdollGrabbableObject body, out int playerClientId, out PlayerControllerB player)
    {
        playerClientId = -1;
        player = null;

        if (body == null)
        {
            return false;
        }

        ReviveTargetMarker marker = body.GetComponent<ReviveTargetMarker>() ?? body.GetComponentInParent<ReviveTargetMarker>();
        // A marker holding a non-negative id decides the result by itself. If that id resolves to
        // no player, the method returns false without trying the later routes.
        if (marker != null && marker.TargetPlayerClientId >= 0)
        {
            playerClientId = marker.TargetPlayerClientId;
            player = marker.TargetPlayer ?? GetPlayerByClientId(playerClientId);
            return player != null;
        }

        if (body.ragdoll != null && body.ragdoll.playerScript != null)
        {
            player = body.ragdoll.playerScript;
            playerClientId = (int)player.playerClientId;
            return true;
        }

        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (body.ragdoll != null && players != null)
        {
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB p = players[i];
                if (p != null && ReferenceEquals(p.deadBody, body.ragdoll))
                {
                    player = p;
                    playerClientId = (int)p.playerClientId;
                    return true;
                }
            }
        }

        // Uses bodyID, or ragdoll.playerObjectId when bodyID is negative. The id is tried as a
        // client id, then as an array index. It is accepted only if that player is dead. Example:
        // bodyID 2 maps to a living client 2, so that match is rejected and the reflected fields
        // are tried next.
        int inferredClientId = body.bodyID;
        if (inferredClientId < 0 && body.ragdoll != null)
        {
            inferredClientId = body.ragdoll.playerObjectId;
        }

        if (inferredClientId >= 0)
        {
            PlayerControllerB byBodyId = GetPlayerByClientId(inferredClientId);
            if (byBodyId == null && players != null && inferredClientId < players.Length)
            {
                byBodyId = players[inferredClientId];
            }

            if (byBodyId != null && byBodyId.isPlayerDead)
            {
                player = byBodyId;
                playerClientId = (int)byBodyId.playerClientId;
                return true;
            }
        }

        // Takes the first non-null of the three reflected fields. A handle that is null because
        // the field doesn't exist is skipped.
        PlayerControllerB playerScript =
            BodyPlayerScriptField?.GetValue(body) as PlayerControllerB ??
            BodyPlayerObjectScriptField?.GetValue(body) as PlayerControllerB ??
            BodySourcePlayerField?.GetValue(body) as PlayerControllerB;

        if (playerScript != null)
        {
            player = playerScript;
            playerClientId = (int)playerScript.playerClientId;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Prefers the header of the first ScanNodeProperties under root, inactive ones included,
    /// provided it isn't blank. Otherwise uses the fallback player's username, and otherwise
    /// returns null.
    /// </summary>
    public static string ExtractScanHeaderText(GameObject root, PlayerControllerB fallbackPlayer = null)
    {
        if (root != null)
        {
            ScanNodeProperties nodeProps = root.GetComponentInChildren<ScanNodeProperties>(true);
            if (nodeProps != null && !string.IsNullOrWhiteSpace(nodeProps.headerText))
            {
                return nodeProps.headerText;
            }
        }

        if (fallbackPlayer != null && !string.IsNullOrWhiteSpace(fallbackPlayer.playerUsername))
        {
            return fallbackPlayer.playerUsername;
        }

        return null;
    }

    /// <summary>
    /// Tomb deaths use their own configured limit and all other death types share the general one.
    /// Both are clamped to at least 0.1, so a configured 0 or a negative value becomes 0.1.
    /// </summary>
    public static float GetMaxReviveDistance(DeathType deathType)
    {
        if (deathType == DeathType.Tomb)
        {
            return Mathf.Max(0.1f, ModConfig.MaxReviveDistanceTomb);
        }

        return Mathf.Max(0.1f, ModConfig.MaxReviveDistance);
    }

    public static bool IsRaycastDistanceCloseEnough(float raycastDistance, DeathType deathType)
    {
        // Negative distances are rejected. The range check is inclusive, so a distance equal to
        // the limit passes.
        return raycastDistance >= 0f && raycastDistance <= GetMaxReviveDistance(deathType);
    }

    /// <summary>
    /// Validates the reviver's own camera position against the target position.
    /// </summary>
    public static bool IsLocalReviverCloseEnough(PlayerControllerB reviver, Vector3 targetPosition, DeathType deathType)
    {
        if (reviver == null)
        {
            return false;
        }

        // Measures from the gameplay camera. If there is none, measures from the transform raised
        // 1.6 units. Returns false if neither exists. The comparison is a straight-line distance,
        // inclusive of the limit.
        float maxDistance = GetMaxReviveDistance(deathType);
        Vector3 reviverCameraPosition;
        if (reviver.gameplayCamera != null)
        {
            reviverCameraPosition = reviver.gameplayCamera.transform.position;
        }
        else if (reviver.transform != null)
        {
            reviverCameraPosition = reviver.transform.position + Vector3.up * 1.6f;
        }
        else
        {
            return false;
        }

        return Vector3.Distance(reviverCameraPosition, targetPosition) <= maxDistance;
    }
}
