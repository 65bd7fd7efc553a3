/*
 * Loads the mod and serves as its static hub for logging, input display and coroutine hosting.
 * Awake stores the instance and logger in statics, builds the input actions, binds config and
 * hover input, subscribes to input-change events, then applies the Harmony patches and compat
 * setup and checks which hooks took effect. GetReviveBindingLabel caches the revive binding's
 * display text per input kind, and input changes clear that cache. RunCoroutineSafe starts a
 * coroutine on the first active host it finds. Teardown in OnDestroy runs only while the
 * application is quitting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UltimateRevive.Compat;

namespace UltimateRevive
{
    /// <summary>
    /// The first dependency is hard, so BepInEx will not load this plugin without it; the soft ones
    /// only order loading after those plugins when they are present.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("T-Rizzle.LethalBots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("qwbarch.Mirage", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "chaps.UltimateRevive";
        public const string ModName = "UltimateRevive";
        public const string ModVersion = "1.3.0";

        /// <summary>
        /// Instance and Log stay null until Awake runs, which is why most static helpers reach the
        /// logger through null-conditional calls.
        /// </summary>
        public static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        internal static ReviveInputActions InputActions { get; private set; }
        /// <summary>
        /// Returns null until Awake has created the input actions; GetReviveBindingLabel treats
        /// that as having no binding.
        /// </summary>
        internal static InputAction ReviveAction => InputActions?.Revive;

        private Harmony _harmony;
        private bool _isQuitting;
        private static RuntimeDriver _runtimeDriver;
        /// <summary>
        /// These three fields form one cache entry: the label is reused only while the valid flag
        /// is set and the stored controller flag matches the current input kind.
        /// </summary>
        private static string _cachedReviveBindingLabel;
        private static bool _cachedReviveBindingController;
        private static bool _hasCachedReviveBindingLabel;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Keeping the plugin object across scene loads lets coroutines started on Instance
            // keep running when scenes change.
            DontDestroyOnLoad(gameObject);

            InputActions = new ReviveInputActions();
            ModConfig.Bind(Config);
            ReviveHoverController.BindInput();
            InputSystem.onActionChange += OnInputActionChange;

            _harmony = new Harmony(ModGuid);

            // All patching steps share one try, so an exception in PatchAll also skips compat
            // setup and hook verification, yet the loaded message below is still logged.
            try
            {
                _harmony.PatchAll();
                LethalBotsCompat.Initialize(_harmony);
                MirageCompat.Initialize();
                VerifyHarmonyHooks();
            }
            catch (Exception e)
            {
                Log.LogError($"[UltimateRevive] Harmony patching failed: {e}");
            }

            Log.LogInfo($"{ModName} {ModVersion} loaded.");
        }

        private void OnApplicationQuit()
        {
            _isQuitting = true;
        }

        private void OnDestroy()
        {
            // Destroying the object during play leaves event handlers, input bindings, network
            // handlers and patches in place; teardown happens only once OnApplicationQuit has set
            // the flag.
            if (!_isQuitting)
            {
                return;
            }

            InputSystem.onActionChange -= OnInputActionChange;
            _hasCachedReviveBindingLabel = false;
            ReviveHoverController.UnbindInput();
            ReviveNetworkManager.UnregisterHandlers();
            _harmony?.UnpatchSelf();
        }

        private static void OnInputActionChange(object obj, InputActionChange change)
        {
            // Any of these changes can alter which binding applies or how it displays, so the
            // cached label is dropped and rebuilt on the next request.
            if (change == InputActionChange.BoundControlsChanged ||
                change == InputActionChange.ActionMapEnabled ||
                change == InputActionChange.ActionEnabled ||
                change == InputActionChange.ActionDisabled)
            {
                _hasCachedReviveBindingLabel = false;
            }
        }

        internal static void DebugLog(string message)
        {
            if (!ModConfig.EnableDebugLogs)
            {
                return;
            }

            Log?.LogInfo(message);
        }

        internal static string GetReviveBindingLabel()
        {
            try
            {
                // Without a StartOfRound instance the keyboard path is used.
                var usingController = StartOfRound.Instance != null && StartOfRound.Instance.localPlayerUsingController;
                // The cache holds one label, so switching between gamepad and keyboard forces a
                // recompute each time.
                if (_hasCachedReviveBindingLabel && _cachedReviveBindingController == usingController)
                {
                    return _cachedReviveBindingLabel;
                }

                var action = ReviveAction;
                if (action == null)
                {
                    // This fallback is not cached, so the lookup is retried on every call until
                    // the action exists.
                    return "key";
                }

                int index;
                if (usingController)
                {
                    index = action.GetBindingIndex(InputBinding.MaskByGroup("Gamepad"));
                }
                else
                {
                    // Binding group names are tried in order; for example, a binding in group
                    // "Keyboard&Mouse" misses the first lookup (-1) and matches the second.
                    index = action.GetBindingIndex(InputBinding.MaskByGroup("KeyboardAndMouse"));
                    if (index == -1)
                    {
                        index = action.GetBindingIndex(InputBinding.MaskByGroup("Keyboard&Mouse"));
                    }

                    if (index == -1)
                    {
                        index = action.GetBindingIndex(InputBinding.MaskByGroup("Keyboard"));
                    }
                }

                // When no group matches, "key" is cached like a real label until an input change
                // clears it.
                var bindingLabel = index == -1 ? "key" : action.GetBindingDisplayString(index);
                _cachedReviveBindingLabel = bindingLabel;
                _cachedReviveBindingController = usingController;
                _hasCachedReviveBindingLabel = true;
                return bindingLabel;
            }
            catch (Exception e)
            {
                // Failures return the fallback without touching the cache.
                Log?.LogWarning("[UltimateRevive] GetReviveBindingLabel failed: " + e.Message);
                return "key";
            }
        }

        /// <summary>
        /// Hosts are tried in order: the plugin, then StartOfRound, then a lazily created
        /// persistent driver object. A null routine is ignored, and if no host is active the
        /// routine is never started and only a warning is logged.
        /// </summary>
        internal static void RunCoroutineSafe(System.Collections.IEnumerator routine)
        {
            if (routine == null)
            {
                return;
            }

            try
            {
                if (Instance != null && Instance.gameObject != null && Instance.isActiveAndEnabled)
                {
                    Instance.StartCoroutine(routine);
                    return;
                }

                if (StartOfRound.Instance != null &&
                    StartOfRound.Instance.gameObject != null &&
                    StartOfRound.Instance.isActiveAndEnabled)
                {
                    StartOfRound.Instance.StartCoroutine(routine);
                    return;
                }

                EnsureRuntimeDriver();
                if (_runtimeDriver != null &&
                    _runtimeDriver.gameObject != null &&
                    _runtimeDriver.isActiveAndEnabled)
                {
                    _runtimeDriver.StartCoroutine(routine);
                    return;
                }

                Log?.LogWarning("[UltimateRevive] No active MonoBehaviour available for coroutine.");
            }
            catch (Exception e)
            {
                Log?.LogError($"[UltimateRevive] Failed to start coroutine: {e}");
            }
        }

        /// <summary>
        /// Each target is checked on its own, so a missing or unpatched method only logs a warning
        /// and the remaining checks still run.
        /// </summary>
        private void VerifyHarmonyHooks()
        {
            VerifyPatched(typeof(PlayerControllerB), "Update");
            VerifyPatched(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger");
            VerifyPatched(typeof(PlayerControllerB), "KillPlayer");
            VerifyPatched(typeof(PlayerControllerB), "SpawnDeadBody");
            VerifyPatched(typeof(StartOfRound), "Start");
            VerifyPatched(typeof(StartOfRound), "EndOfGameClientRpc");
            VerifyPatched(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc");
            VerifyPatched(typeof(RoundManager), "CollectNewScrapForThisRound");
            VerifyPatched(typeof(Terminal), "ParsePlayerSentence");
        }

        private void VerifyPatched(Type type, string methodName)
        {
            try
            {
                // AccessTools.Method returns null when the type has no such method, which is
                // reported separately from a method that exists but carries none of this mod's
                // patches.
                var method = AccessTools.Method(type, methodName);
                if (method == null)
                {
                    Log.LogWarning($"Harmony target missing: {type.Name}.{methodName}");
                    return;
                }

                var info = Harmony.GetPatchInfo(method);
                // Only patches whose owner equals ModGuid, the id given to this Harmony instance,
                // count; patches from other Harmony ids on the same method leave this false.
                var patched = info != null &&
                              ((info.Prefixes != null && info.Prefixes.Any(p => p.owner == ModGuid)) ||
                               (info.Postfixes != null && info.Postfixes.Any(p => p.owner == ModGuid)) ||
                               (info.Transpilers != null && info.Transpilers.Any(p => p.owner == ModGuid)) ||
                               (info.Finalizers != null && info.Finalizers.Any(p => p.owner == ModGuid)));

                if (patched)
                {
                    DebugLog($"Harmony hook active: {type.Name}.{methodName}");
                }
                else
                {
                    Log.LogWarning($"Harmony hook NOT active: {type.Name}.{methodName}");
                }
            }
            catch (Exception e)
            {
                Log?.LogWarning($"VerifyPatched failed for {type?.Name}.{methodName}: {e.Message}");
            }
        }

        private static void EnsureRuntimeDriver()
        {
            // Unity's overloaded null check also treats a destroyed driver or object as missing,
            // so a new driver is created after destruction.
            if (_runtimeDriver != null &&
                _runtimeDriver.gameObject != null)
            {
                return;
            }

            var driverObject = new GameObject("UltimateRevive.RuntimeDriver");
            DontDestroyOnLoad(driverObject);
            _runtimeDriver = driverObject.AddComponent<RuntimeDriver>();
        }

        /// <summary>
        /// Carries no behaviour of its own; it exists only so coroutines have an always-available
        /// host.
        /// </summary>
        private sealed class RuntimeDriver : MonoBehaviour
        {
        }
    }
}
