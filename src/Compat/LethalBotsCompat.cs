/*
 * Lets bots from the LethalBots plugin be respawned and lets them revive players tracked by this
 * mod, reaching that plugin only through reflection. Initialize runs once: it checks the plugin is
 * loaded, caches the types, fields, properties and methods it needs, installs Harmony patches and
 * then sets IsActive. TryReviveBot does nothing unless IsActive is true. When called for a dead
 * bot on the server, it fills a spawn-params object and invokes the bot manager's spawn RPC. The
 * patches widen the bot's revive checks, steer its target search toward this mod's tomb and masked
 * entries, and replace its walk-and-revive step with a timed hold kept in ActiveBotHolds, which
 * OnExitStatePostfix and Reset clear.
 */
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimateRevive.Compat
{
    /// <summary>
    /// Optional direct compatibility with LethalBots for bot respawn and bot-attempt revive flow.
    /// All access is done via reflection to avoid hard dependency on the external plugin.
    /// </summary>
    internal static class LethalBotsCompat
    {
        /// <summary>
        /// Key looked up in the chainloader's loaded plugins; compatibility is set up only when a
        /// plugin with this id is present.
        /// </summary>
        public const string LethalBotsGuid = "T-Rizzle.LethalBots";

        /// <summary>
        /// True only after member caching succeeded and the patches were applied without an
        /// exception; TryReviveBot returns false at once while it is false.
        /// </summary>
        public static bool IsActive { get; private set; }

        /// <summary>
        /// Set before the plugin check, so Initialize runs its body at most once even when the bot
        /// plugin is absent or caching fails.
        /// </summary>
        private static bool _initialized;

        // LethalBotManager
        private static PropertyInfo _botManagerInstanceProp;
        /// <summary>
        /// Instance method taking a client id; its unboxed bool decides whether TryReviveBot treats
        /// the player as a bot at all.
        /// </summary>
        private static MethodInfo _isPlayerLethalBotIntMethod;
        private static MethodInfo _spawnLethalBotServerRpcMethod;

        // IdentityManager + LethalBotIdentity
        private static PropertyInfo _identityManagerInstanceProp;
        /// <summary>
        /// Looked up by saved body name first, then by username, to find the identity of a dead
        /// bot.
        /// </summary>
        private static MethodInfo _findIdentityFromBodyNameMethod;
        private static PropertyInfo _identityIdProp;
        private static PropertyInfo _identityAliveProp;

        // SpawnLethalBotParamsNetworkSerializable fields
        private static Type _spawnParamsType;
        /// <summary>
        /// Each spawn-params field is optional: TryReviveBot writes a field only if it was found,
        /// and leaves the rest at their defaults.
        /// </summary>
        private static FieldInfo _spHpField;
        private static FieldInfo _spShouldDestroyDeadBodyField;
        private static FieldInfo _spResetBodyBloodField;
        private static FieldInfo _spEnumSpawnAnimationField;
        private static FieldInfo _spSpawnPositionField;
        private static FieldInfo _spYRotField;
        private static FieldInfo _spIsOutsideField;
        private static FieldInfo _spIndexNextPlayerObjectField;
        /// <summary>
        /// Used to turn the integer 0 into a value of the spawn-animation enum; when absent, the
        /// animation field is not written.
        /// </summary>
        private static Type _enumSpawnAnimationType;

        // State + AI members
        private static FieldInfo _statePlayerToReviveField;
        /// <summary>
        /// Read as an integer by DoAiPrefix; only the value 0 (or a null value) is taken over, and
        /// any other value lets the original DoAI run.
        /// </summary>
        private static FieldInfo _stateReviveMethodField;
        private static FieldInfo _stateNpcControllerField;
        private static PropertyInfo _stateAiProp;
        /// <summary>
        /// Invoked to leave the revive state after a finished revive or when the target is no
        /// longer valid.
        /// </summary>
        private static MethodInfo _stateChangeBackMethod;

        private static PropertyInfo _npcControllerNpcProp;
        private static MethodInfo _npcStopSprintMethod;

        /// <summary>
        /// Movement members on the bot AI object; DoAiPrefix calls each through a null-conditional,
        /// so a missing one is skipped without error.
        /// </summary>
        private static MethodInfo _aiSetDestMethod;
        private static MethodInfo _aiOrderMoveMethod;
        private static MethodInfo _aiStopMovingMethod;
        private static PropertyInfo _aiNpcControllerProp;

        // Bot state keyed by AIState instance hash
        private sealed class BotReviveProgress
        {
            /// <summary>
            /// Client id of the dead player this hold belongs to; if the state's target changes,
            /// the hold restarts.
            /// </summary>
            public int TargetPlayerId;
            /// <summary>
            /// Time.time when the bot first stood in range of the current target.
            /// </summary>
            public float StartedAt;
        }
        /// <summary>
        /// Keyed by the revive state's GetHashCode. An entry exists only while a bot stands in
        /// range and holds, and it is removed on leaving range, on completion, on an invalid
        /// target, on state exit and on Reset.
        /// </summary>
        private static readonly Dictionary<int, BotReviveProgress> ActiveBotHolds = new();

        public static void Initialize(HarmonyLib.Harmony harmony)
        {
            // A null Harmony instance returns before _initialized is set, so a later call with a
            // real instance can still initialize.
            if (_initialized || harmony == null)
                return;
            _initialized = true;

            if (!Chainloader.PluginInfos.ContainsKey(LethalBotsGuid))
                return;

            try
            {
                // Any missing required type or member leaves IsActive false and skips patching
                // entirely.
                if (!CacheReflectionMembers())
                {
                    Plugin.Log?.LogWarning("[LethalBotsCompat] LethalBots detected, but some expected members were missing. Compatibility skipped.");
                    return;
                }

                // Patches go in before IsActive is set; an exception thrown here is caught below
                // and leaves IsActive false.
                ApplyHarmonyPatches(harmony);
                IsActive = true;
                Plugin.Log?.LogInfo("[LethalBotsCompat] Direct compatibility with LethalBots enabled.");
            }
            catch (Exception ex)
            {
                IsActive = false;
                Plugin.Log?.LogWarning($"[LethalBotsCompat] Initialization failed: {ex.Message}");
            }
        }

        public static void Reset()
        {
            // Drops all in-progress bot holds, so no bot carries a running hold timer over from an
            // earlier state object.
            ActiveBotHolds.Clear();
        }

        /// <summary>
        /// Returns false when the player is not handled here: compatibility is inactive, the player
        /// is not a bot, or an exception occurs. Returns true whenever the player is a bot, even
        /// when no spawn is sent because this is not the server, the identity manager or identity
        /// is missing, or the identity is already alive.
        /// </summary>
        public static bool TryReviveBot(PlayerControllerB player, int playerClientId, int health, Vector3 revivePosition, bool isInsideFactory, string savedBodyName)
        {
            if (!IsActive || player == null)
                return false;

            try
            {
                object managerInstance = _botManagerInstanceProp?.GetValue(null);
                if (managerInstance == null)
                    return false;

                // The client id is boxed as an int to match the cached IsPlayerLethalBot(int)
                // overload, and the result is unboxed straight to bool.
                bool isLethalBot = (bool)_isPlayerLethalBotIntMethod.Invoke(managerInstance, new object[] { playerClientId });
                if (!isLethalBot)
                    return false;

                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
                    return true; // It is a bot, but server authority flow handles respawn.

                object identityManager = _identityManagerInstanceProp?.GetValue(null);
                if (identityManager == null)
                    return true;

                // A blank or whitespace saved body name falls back to the username. If the saved
                // name finds no identity, the username is tried once more, but only when it is a
                // different string.
                string bodyName = !string.IsNullOrWhiteSpace(savedBodyName) ? savedBodyName : player.playerUsername;
                object identity = _findIdentityFromBodyNameMethod.Invoke(identityManager, new object[] { bodyName });
                if (identity == null && !string.Equals(bodyName, player.playerUsername, StringComparison.Ordinal))
                {
                    identity = _findIdentityFromBodyNameMethod.Invoke(identityManager, new object[] { player.playerUsername });
                }

                if (identity == null)
                {
                    Plugin.Log?.LogWarning($"[LethalBotsCompat] Could not resolve LethalBotIdentity for '{bodyName}' (player={playerClientId}).");
                    return true;
                }

                bool alive = (bool)_identityAliveProp.GetValue(identity);
                // An identity that is already alive is reported as handled without sending another
                // spawn.
                if (alive)
                    return true;

                int idIdentity = (int)_identityIdProp.GetValue(identity);
                // A new params object is created for each call and filled by reflection; fields
                // that were not found keep their default values.
                object spawnParams = Activator.CreateInstance(_spawnParamsType);
                _spHpField?.SetValue(spawnParams, health);
                _spShouldDestroyDeadBodyField?.SetValue(spawnParams, true);
                _spResetBodyBloodField?.SetValue(spawnParams, true);
                if (_spEnumSpawnAnimationField != null && _enumSpawnAnimationType != null)
                {
                    // Writes the enum member whose numeric value is 0, converted to the enum type
                    // with Enum.ToObject.
                    _spEnumSpawnAnimationField.SetValue(spawnParams, Enum.ToObject(_enumSpawnAnimationType, 0));
                }
                _spSpawnPositionField?.SetValue(spawnParams, revivePosition);
                // Keeps the dead player's current yaw; with no transform the bot spawns at yaw 0.
                _spYRotField?.SetValue(spawnParams, player.transform != null ? player.transform.eulerAngles.y : 0f);
                // IsOutside is the inverse of isInsideFactory; for example, a revive inside the
                // factory sends false.
                _spIsOutsideField?.SetValue(spawnParams, !isInsideFactory);
                // The dead player's client id is written into IndexNextPlayerObject.
                _spIndexNextPlayerObjectField?.SetValue(spawnParams, playerClientId);

                // The RPC is invoked as a plain method on the manager and is reached only on the
                // server, because of the check above.
                _spawnLethalBotServerRpcMethod.Invoke(managerInstance, new object[] { idIdentity, spawnParams });
                Plugin.Log?.LogInfo($"[LethalBotsCompat] Respawned LethalBot identity={idIdentity} player={playerClientId} hp={health}");
                return true;
            }
            catch (Exception ex)
            {
                // Any reflection or cast failure is logged with its full stack trace and reported
                // as not handled.
                Plugin.Log?.LogError($"[LethalBotsCompat] TryReviveBot exception: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Resolves the bot plugin's types by full name, then their members. Returns false if any
        /// core type is missing or any member named in the final check is null; members outside
        /// that check may stay null.
        /// </summary>
        private static bool CacheReflectionMembers()
        {
            Type managerType = AccessTools.TypeByName("LethalBots.Managers.LethalBotManager");
            Type identityManagerType = AccessTools.TypeByName("LethalBots.Managers.IdentityManager");
            Type identityType = AccessTools.TypeByName("LethalBots.AI.LethalBotIdentity");
            Type reviveStateType = AccessTools.TypeByName("LethalBots.AI.AIStates.RescueAndReviveState");
            Type aiStateType = AccessTools.TypeByName("LethalBots.AI.AIState");
            Type lethalBotAiType = AccessTools.TypeByName("LethalBots.AI.LethalBotAI");
            Type npcControllerType = AccessTools.TypeByName("LethalBots.AI.NpcController");
            _spawnParamsType = AccessTools.TypeByName("LethalBots.NetworkSerializers.SpawnLethalBotParamsNetworkSerializable");
            _enumSpawnAnimationType = AccessTools.TypeByName("LethalBots.Enums.EnumSpawnAnimation");

            // _enumSpawnAnimationType is not required here; when it is missing, only the
            // spawn-animation field is left unset.
            if (managerType == null || identityManagerType == null || identityType == null || reviveStateType == null ||
                aiStateType == null || lethalBotAiType == null || npcControllerType == null || _spawnParamsType == null)
            {
                return false;
            }

            _botManagerInstanceProp = AccessTools.Property(managerType, "Instance");
            // The int overload is requested explicitly by parameter types, so another overload of
            // the same name is not picked up.
            _isPlayerLethalBotIntMethod = AccessTools.Method(managerType, "IsPlayerLethalBot", new[] { typeof(int) });
            _spawnLethalBotServerRpcMethod = AccessTools.Method(
                managerType,
                "SpawnThisLethalBotServerRpc",
                new[] { typeof(int), _spawnParamsType });

            _identityManagerInstanceProp = AccessTools.Property(identityManagerType, "Instance");
            _findIdentityFromBodyNameMethod = AccessTools.Method(identityManagerType, "FindIdentityFromBodyName", new[] { typeof(string) });

            _identityIdProp = AccessTools.Property(identityType, "IdIdentity");
            _identityAliveProp = AccessTools.Property(identityType, "Alive");

            _spHpField = AccessTools.Field(_spawnParamsType, "Hp");
            _spShouldDestroyDeadBodyField = AccessTools.Field(_spawnParamsType, "ShouldDestroyDeadBody");
            _spResetBodyBloodField = AccessTools.Field(_spawnParamsType, "ResetBodyBlood");
            _spEnumSpawnAnimationField = AccessTools.Field(_spawnParamsType, "enumSpawnAnimation");
            _spSpawnPositionField = AccessTools.Field(_spawnParamsType, "SpawnPosition");
            _spYRotField = AccessTools.Field(_spawnParamsType, "YRot");
            _spIsOutsideField = AccessTools.Field(_spawnParamsType, "IsOutside");
            _spIndexNextPlayerObjectField = AccessTools.Field(_spawnParamsType, "IndexNextPlayerObject");

            _statePlayerToReviveField = AccessTools.Field(reviveStateType, "playerToRevive");
            _stateReviveMethodField = AccessTools.Field(reviveStateType, "reviveMethod");
            _stateNpcControllerField = AccessTools.Field(aiStateType, "npcController");
            _stateAiProp = AccessTools.Property(aiStateType, "ai");
            _stateChangeBackMethod = AccessTools.Method(aiStateType, "ChangeBackToPreviousState");

            _npcControllerNpcProp = AccessTools.Property(npcControllerType, "Npc");
            _npcStopSprintMethod = AccessTools.Method(npcControllerType, "OrderToStopSprint");

            _aiSetDestMethod = AccessTools.Method(lethalBotAiType, "SetDestinationToPositionLethalBotAI", new[] { typeof(Vector3) });
            _aiOrderMoveMethod = AccessTools.Method(lethalBotAiType, "OrderMoveToDestination");
            _aiStopMovingMethod = AccessTools.Method(lethalBotAiType, "StopMoving");
            _aiNpcControllerProp = AccessTools.Property(lethalBotAiType, "NpcController");

            return
                _botManagerInstanceProp != null &&
                _isPlayerLethalBotIntMethod != null &&
                _spawnLethalBotServerRpcMethod != null &&
                _identityManagerInstanceProp != null &&
                _findIdentityFromBodyNameMethod != null &&
                _statePlayerToReviveField != null &&
                _stateReviveMethodField != null &&
                _stateAiProp != null;
        }

        /// <summary>
        /// Resolves the same two types again by name and patches each target method only if it was
        /// found, so a missing method drops only its own patch.
        /// </summary>
        private static void ApplyHarmonyPatches(HarmonyLib.Harmony harmony)
        {
            Type reviveStateType = AccessTools.TypeByName("LethalBots.AI.AIStates.RescueAndReviveState");
            Type lethalBotAiType = AccessTools.TypeByName("LethalBots.AI.LethalBotAI");

            var isAnyReviveModInstalledMethod = AccessTools.Method(reviveStateType, "IsAnyReviveModInstalled");
            if (isAnyReviveModInstalledMethod != null)
            {
                harmony.Patch(
                    isAnyReviveModInstalledMethod,
                    postfix: new HarmonyMethod(typeof(LethalBotsCompat), nameof(IsAnyReviveModInstalledPostfix)));
            }

            // Static overload (ai, player, bool); the next one is the parameterless instance
            // overload.
            var canRevivePlayerStaticMethod = AccessTools.Method(reviveStateType, "CanRevivePlayer", new[] { lethalBotAiType, typeof(PlayerControllerB), typeof(bool) });
            if (canRevivePlayerStaticMethod != null)
            {
                harmony.Patch(
                    canRevivePlayerStaticMethod,
                    postfix: new HarmonyMethod(typeof(LethalBotsCompat), nameof(CanRevivePlayerStaticPostfix)));
            }

            // Type.EmptyTypes selects the parameterless overload, so the two CanRevivePlayer
            // patches always target different methods.
            var canRevivePlayerInstanceMethod = AccessTools.Method(reviveStateType, "CanRevivePlayer", Type.EmptyTypes);
            if (canRevivePlayerInstanceMethod != null)
            {
                harmony.Patch(
                    canRevivePlayerInstanceMethod,
                    postfix: new HarmonyMethod(typeof(LethalBotsCompat), nameof(CanRevivePlayerInstancePostfix)));
            }

            var lookingForPlayerToReviveMethod = AccessTools.Method(lethalBotAiType, "LookingForPlayerToRevive", new[] { typeof(bool), typeof(bool) });
            if (lookingForPlayerToReviveMethod != null)
            {
                harmony.Patch(
                    lookingForPlayerToReviveMethod,
                    postfix: new HarmonyMethod(typeof(LethalBotsCompat), nameof(LookingForPlayerToRevivePostfix)));
            }

            // DoAI gets a prefix rather than a postfix, so DoAiPrefix can stop the original from
            // running by returning false.
            var doAiMethod = AccessTools.Method(reviveStateType, "DoAI");
            if (doAiMethod != null)
            {
                harmony.Patch(
                    doAiMethod,
                    prefix: new HarmonyMethod(typeof(LethalBotsCompat), nameof(DoAiPrefix)));
            }

            var onExitStateMethod = AccessTools.Method(reviveStateType, "OnExitState");
            if (onExitStateMethod != null)
            {
                harmony.Patch(
                    onExitStateMethod,
                    postfix: new HarmonyMethod(typeof(LethalBotsCompat), nameof(OnExitStatePostfix)));
            }
        }

        // -------- Patch bodies --------

        private static void IsAnyReviveModInstalledPostfix(ref bool __result)
        {
            // Only ever forces true; when ReviveState.Active is false, the original result is
            // kept.
            if (ReviveState.Active)
                __result = true;
        }

        /// <summary>
        /// Harmony binds playerController by name to the original method's parameter, so renaming
        /// it breaks the injection. It only turns a false result into true, and only for a dead
        /// player whom ReviveAPI reports as revivable and whose body is not held.
        /// </summary>
        private static void CanRevivePlayerStaticPostfix(PlayerControllerB playerController, ref bool __result)
        {
            if (__result || !ReviveState.Active || playerController == null)
                return;
            if (ReviveAPI.TryGetDeadPlayerInfo(playerController, out var info) && info.CanRevive && !info.IsBodyHeld)
                __result = true;
        }

        /// <summary>
        /// Reads the target from the state's playerToRevive field and applies the same widening
        /// rule as the static overload; a native true is never changed.
        /// </summary>
        private static void CanRevivePlayerInstancePostfix(object __instance, ref bool __result)
        {
            if (__result || !ReviveState.Active || __instance == null)
                return;

            var player = _statePlayerToReviveField?.GetValue(__instance) as PlayerControllerB;
            if (player == null)
                return;
            if (ReviveAPI.TryGetDeadPlayerInfo(player, out var info) && info.CanRevive && !info.IsBodyHeld)
                __result = true;
        }

        /// <summary>
        /// Offers LethalBots the nearest revivable UltimateRevive tomb/masked player
        /// when it is closer than the native candidate.
        /// </summary>
        private static void LookingForPlayerToRevivePostfix(object __instance, bool ignoreLOS, bool shipOnly, ref PlayerControllerB __result)
        {
            if (!ReviveState.Active || __instance == null)
                return;

            try
            {
                // Two reflection hops, the AI's NpcController property and then its Npc property,
                // give the bot's own player controller; without it there is no position to measure
                // from.
                object aiInstance = _aiNpcControllerProp?.GetValue(__instance);
                PlayerControllerB botPlayer = aiInstance != null
                    ? _npcControllerNpcProp?.GetValue(aiInstance) as PlayerControllerB
                    : null;
                if (botPlayer == null || botPlayer.transform == null)
                    return;

                Vector3 botPos = botPlayer.transform.position;
                float bestDistSqr = float.MaxValue;
                // The native pick sets the distance to beat only if ReviveAPI knows it. Otherwise
                // bestDistSqr stays at float.MaxValue and any qualifying entry replaces it.
                // Example: a native target 5 units away gives 25, while a tomb 3 units away gives
                // 9, which is smaller, so the tomb's player becomes the result.
                if (__result != null && ReviveAPI.TryGetDeadPlayerInfo(__result, out var existing))
                {
                    bestDistSqr = (existing.Position - botPos).sqrMagnitude;
                }

                // Ship bounds are read once; when they are unavailable, shipOnly filtering is
                // skipped instead of rejecting every entry.
                Bounds? shipBounds = StartOfRound.Instance?.shipBounds != null
                    ? StartOfRound.Instance.shipBounds.bounds
                    : null;

                foreach (var entry in ReviveState.GetAllEntries())
                {
                    if (entry == null)
                        continue;
                    // Only Tomb and Masked entries are offered here; other death types are left to
                    // the native search.
                    if (entry.DeathType != DeathType.Tomb && entry.DeathType != DeathType.Masked)
                        continue;

                    if (!ReviveAPI.TryGetDeadPlayerInfo(entry.PlayerClientId, out var info))
                        continue;
                    if (!info.CanRevive || info.IsBodyHeld || info.Player == null)
                        continue;

                    if (shipOnly && shipBounds.HasValue && !shipBounds.Value.Contains(info.Position))
                        continue;

                    // If ignoreLOS is false, keep this lightweight: no additional raycast filtering here.
                    float distSqr = (info.Position - botPos).sqrMagnitude;
                    // Squared distances avoid a square root; on a tie the earlier pick is kept
                    // because the comparison is >=.
                    if (distSqr >= bestDistSqr)
                        continue;

                    bestDistSqr = distSqr;
                    __result = info.Player;
                }
            }
            catch (Exception ex)
            {
                // Errors go only to the debug log, and __result keeps whatever value it held when
                // the exception occurred.
                Plugin.DebugLog($"[LethalBotsCompat] LookingForPlayerToRevivePostfix error: {ex.Message}");
            }
        }

        /// <summary>
        /// Ensures bot keeps trying during walk-to-player and uses the target's revive hold time
        /// before reviving.
        /// </summary>
        private static bool DoAiPrefix(object __instance)
        {
            // Returning true runs the original DoAI; returning false skips it for this call.
            if (!ReviveState.Active || __instance == null)
                return true;

            try
            {
                object methodValue = _stateReviveMethodField?.GetValue(__instance);
                // A null field value counts as 0, so it is taken over as well.
                int methodInt = methodValue != null ? Convert.ToInt32(methodValue) : 0;
                if (methodInt != 0)
                    return true; // Other revive methods are untouched.

                var target = _statePlayerToReviveField?.GetValue(__instance) as PlayerControllerB;
                // An unresolvable, unrevivable or held target ends the attempt: the hold is
                // cleared and the state returns to its previous one without running the original.
                if (target == null || !ReviveAPI.TryGetDeadPlayerInfo(target, out var info) || !info.CanRevive || info.IsBodyHeld)
                {
                    ActiveBotHolds.Remove(__instance.GetHashCode());
                    _stateChangeBackMethod?.Invoke(__instance, null);
                    return false;
                }

                object ai = _stateAiProp?.GetValue(__instance);
                object npcController = _stateNpcControllerField?.GetValue(__instance);
                PlayerControllerB botPlayer = npcController != null
                    ? _npcControllerNpcProp?.GetValue(npcController) as PlayerControllerB
                    : null;
                // If the AI or the bot body is missing, the original DoAI runs instead.
                if (ai == null || botPlayer == null || botPlayer.transform == null)
                    return true;

                int stateId = __instance.GetHashCode();
                // Worked example: with a configured distance of 2.0, the bot must be within 2.6
                // units. At 3.0 it keeps walking and any hold is cleared; at 2.5 it stops and
                // holds.
                float requiredDistance = (info.DeathType == DeathType.Tomb ? ModConfig.MaxReviveDistanceTomb : ModConfig.MaxReviveDistance) + 0.6f;
                float dist = Vector3.Distance(botPlayer.transform.position, info.Position);

                // Because the entry is removed before the bot moves again, stepping out of range
                // restarts the hold from zero when the bot comes back.
                if (dist > requiredDistance)
                {
                    ActiveBotHolds.Remove(stateId);
                    _aiSetDestMethod?.Invoke(ai, new object[] { info.Position });
                    _aiOrderMoveMethod?.Invoke(ai, null);
                    return false;
                }

                // In range, the bot stops moving and sprinting so it stays in place while the hold
                // timer runs.
                _aiStopMovingMethod?.Invoke(ai, null);
                _npcStopSprintMethod?.Invoke(npcController, null);

                // A new entry starts when no hold exists for this state or its target changed; a
                // matching entry keeps its start time across calls.
                if (!ActiveBotHolds.TryGetValue(stateId, out var progress) || progress.TargetPlayerId != info.PlayerClientId)
                {
                    progress = new BotReviveProgress
                    {
                        TargetPlayerId = info.PlayerClientId,
                        StartedAt = Time.time
                    };
                    ActiveBotHolds[stateId] = progress;
                }

                // Example: StartedAt 10.0 with ReviveHoldTime 3.0 triggers the revive on the first
                // call where Time.time reaches 13.0. The hold is then removed and the state goes
                // back to its previous one.
                if (Time.time - progress.StartedAt >= info.ReviveHoldTime)
                {
                    ActiveBotHolds.Remove(stateId);
                    ReviveAPI.TryRevive(info.PlayerClientId, botPlayer);
                    _stateChangeBackMethod?.Invoke(__instance, null);
                }

                // Every path that gets this far skips the original, including calls that are still
                // holding.
                return false;
            }
            catch (Exception ex)
            {
                // On an exception the original DoAI runs instead.
                Plugin.Log?.LogWarning($"[LethalBotsCompat] DoAiPrefix failed: {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// Clears this state's hold on exit, so re-entering with the same state object starts a
        /// fresh timer.
        /// </summary>
        private static void OnExitStatePostfix(object __instance)
        {
            if (__instance == null)
                return;
            ActiveBotHolds.Remove(__instance.GetHashCode());
        }
    }
}
