/*
 * Lets the server force a masked enemy to copy a chosen player through the Mirage plugin, without
 * a compile-time reference to it. Initialize only records whether the plugin is loaded. The
 * reflected type, method and id field are looked up on the first TryForceMimicPlayer call through
 * EnsureMembersResolved, which caches the outcome. TryForceMimicPlayer then finds the component on
 * the masked enemy, turns the player into an index into allPlayerScripts, makes sure the component
 * has an id, and invokes its MimicPlayer(int) method.
 */
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive.Compat
{
    /// <summary>
    /// Optional compatibility layer for the Mirage mod. All access is reflection-based with
    /// deferred type resolution so the plugin loads without Mirage installed. When the host
    /// triggers a mask swap directly, we call <c>MimicPlayer(int playerIndex)</c> on the
    /// masked enemy's Mirage <c>MimicPlayer</c> component.
    /// </summary>
    internal static class MirageCompat
    {
        public const string MirageGuid = "qwbarch.Mirage";

        /// <summary>
        /// Reflects only the plugin check done in Initialize, and stays false until Initialize
        /// runs.
        /// </summary>
        public static bool IsMirageInstalled => _mirageInstalled;

        private static bool _initialized;
        private static bool _mirageInstalled;
        /// <summary>
        /// Once true, EnsureMembersResolved stops retrying and answers from the cached type and
        /// method.
        /// </summary>
        private static bool _membersResolved;

        private static Type _mimicPlayerType;
        private static MethodInfo _mimicPlayerMethod;
        /// <summary>
        /// Optional: when it is not found, the id step is skipped and the mimic call still goes
        /// ahead.
        /// </summary>
        private static FieldInfo _mimicIdField;

        public static void Initialize()
        {
            if (_initialized)
                return;
            _initialized = true;

            _mirageInstalled = Chainloader.PluginInfos.ContainsKey(MirageGuid);
            if (_mirageInstalled)
            {
                Plugin.Log?.LogInfo("[MirageCompat] Mirage detected (deferred reflection enabled).");
            }
        }

        /// <summary>
        /// Forces Mirage to mimic <paramref name="targetPlayer" /> on the <paramref name="masked" />'s
        /// MimicPlayer component by calling <c>MimicPlayer(playerIndex)</c>. Server / host only.
        ///
        /// Returns false if Mirage isn't installed, the masked has no MimicPlayer component,
        /// or the controlling player can't be resolved in <c>allPlayerScripts</c>.
        /// </summary>
        public static bool TryForceMimicPlayer(MaskedPlayerEnemy masked, PlayerControllerB targetPlayer)
        {
            if (!_mirageInstalled || masked == null || targetPlayer == null)
                return false;

            // Clients, and any case with no network manager, get false without touching
            // reflection.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
                return false;

            if (!EnsureMembersResolved())
                return false;

            try
            {
                var mimicComp = masked.GetComponent(_mimicPlayerType);
                if (mimicComp == null)
                {
                    Plugin.DebugLog("[MirageCompat] MaskedPlayerEnemy has no Mirage MimicPlayer component.");
                    return false;
                }

                // The index must fall inside allPlayerScripts; a negative or too-large index
                // returns false before the component is changed.
                var idx = PlayerLookup.GetPlayerArrayIndex(targetPlayer);
                var playerScripts = StartOfRound.Instance?.allPlayerScripts;
                if (playerScripts == null || idx < 0 || idx >= playerScripts.Length)
                {
                    return false;
                }

                // Give the mimic a fresh id when it has none yet.
                if (_mimicIdField != null)
                {
                    var existingId = _mimicIdField.GetValue(mimicComp);
                    // The type pattern also treats a null or non-Guid value as having no id.
                    if (existingId is not Guid existingGuid || existingGuid == Guid.Empty)
                        _mimicIdField.SetValue(mimicComp, Guid.NewGuid());
                }

                // The index is boxed as an int to match the resolved MimicPlayer(int) overload.
                _mimicPlayerMethod.Invoke(mimicComp, new object[] { idx });
                Plugin.DebugLog(
                    $"[MirageCompat] Forced Mirage MimicPlayer onto playerIndex={idx} ({targetPlayer.playerUsername}).");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[MirageCompat] TryForceMimicPlayer failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns whether both the type and the method are available. A missing assembly returns
        /// false without setting _membersResolved, so later calls search again. A missing type or
        /// method, or an exception, marks resolution done, and every later call then returns false.
        /// </summary>
        private static bool EnsureMembersResolved()
        {
            if (_membersResolved)
                return _mimicPlayerType != null && _mimicPlayerMethod != null;

            try
            {
                var asm = FindMirageAssembly();
                if (asm == null)
                    return false;

                // The '+' marks a nested type, so this looks for a MimicPlayer type nested inside
                // MimicPlayer in the Mirage.Unity namespace.
                _mimicPlayerType = asm.GetType("Mirage.Unity.MimicPlayer+MimicPlayer", throwOnError: false);
                if (_mimicPlayerType == null)
                {
                    _membersResolved = true;
                    Plugin.Log?.LogWarning("[MirageCompat] Mirage.Unity.MimicPlayer+MimicPlayer type not found.");
                    return false;
                }

                _mimicPlayerMethod = AccessTools.Method(_mimicPlayerType, "MimicPlayer", new[] { typeof(int) });
                _mimicIdField = AccessTools.Field(_mimicPlayerType, "mimicId");
                _membersResolved = true;

                if (_mimicPlayerMethod == null)
                {
                    Plugin.Log?.LogWarning("[MirageCompat] Mirage MimicPlayer(int) method not found.");
                    return false;
                }

                Plugin.Log?.LogInfo("[MirageCompat] Resolved Mirage MimicPlayer API.");
                return true;
            }
            catch (Exception ex)
            {
                _membersResolved = true;
                Plugin.Log?.LogWarning($"[MirageCompat] Reflection resolution failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Scans the loaded assemblies and returns the first whose simple name equals Mirage,
        /// ignoring case, or null if none is loaded yet.
        /// </summary>
        private static Assembly FindMirageAssembly()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm == null)
                    continue;
                if (string.Equals(asm.GetName().Name, "Mirage", StringComparison.OrdinalIgnoreCase))
                    return asm;
            }
            return null;
        }
    }
}
