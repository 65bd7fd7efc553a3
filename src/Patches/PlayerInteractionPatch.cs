/*
 * Feeds revive hover logic from vanilla's interaction raycast and can block grabbing bodies.
 * Reflection handles are resolved once when the class loads. On each
 * SetHoverTipAndCurrentInteractTrigger call, the prefix clears the captured hit, the transpiled
 * body captures the hit right after vanilla's mask raycast, and the postfix lets
 * ReviveHoverController act on it. The Update postfix drives per-frame hover work, and the
 * BeginGrabObject prefix casts its own ray to decide whether vanilla may grab.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive.Patches
{
    /// <summary>
    /// Interaction integration. A transpiler captures the RaycastHit of vanilla's
    /// interactable raycast in SetHoverTipAndCurrentInteractTrigger and hands it
    /// to ReviveHoverController. A BeginGrabObject filter blocks picking up
    /// bodies when that is disabled.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal static class PlayerInteractionPatch
    {
        /// <summary>
        /// These lookups yield null when a name or overload is not found, and the transpiler then
        /// leaves the method unpatched.
        /// </summary>
        private static readonly FieldInfo InteractableMaskField = AccessTools.Field(typeof(PlayerControllerB), "interactableObjectsMask");
        private static readonly FieldInfo HitField = AccessTools.Field(typeof(PlayerControllerB), "hit");
        /// <summary>
        /// Matches the Raycast overload that takes a Ray, an out RaycastHit, a distance and a layer
        /// mask.
        /// </summary>
        private static readonly MethodInfo RaycastMethod = AccessTools.Method(
            typeof(Physics),
            "Raycast",
            new Type[] { typeof(Ray), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) });
        private static readonly MethodInfo CaptureHitMethod = AccessTools.Method(
            typeof(ReviveHoverController),
            nameof(ReviveHoverController.CaptureNativeInteractRaycast));

        /// <summary>
        /// Return vanilla's configured interactable mask. Falls back to a fixed
        /// layer subset when the private field is unavailable.
        /// </summary>
        internal static int GetInteractableObjectsMask(PlayerControllerB player)
        {
            if (player != null && InteractableMaskField != null)
            {
                // Any failure reading or converting the field falls through to the fixed mask
                // below.
                try { return (int)InteractableMaskField.GetValue(player); }
                catch { }
            }

            return LayerMask.GetMask(
                "Props",
                "InteractableObject",
                "Room",
                "Railing");
        }

        [HarmonyPatch(nameof(PlayerControllerB.BeginGrabObject))]
        [HarmonyPrefix]
        private static bool BeginGrabObjectPrefix(PlayerControllerB __instance)
        {
            try
            {
                // Returning true lets vanilla BeginGrabObject run. The check below runs only when
                // body pickup is disabled and revive state is active.
                if (ModConfig.CanPickUpBodies || !ReviveState.Active || __instance == null)
                    return true;
                if (__instance.gameplayCamera == null)
                    return true;

                Ray ray = new Ray(__instance.gameplayCamera.transform.position, __instance.gameplayCamera.transform.forward);
                int mask = GetInteractableObjectsMask(__instance);
                RaycastHit hit;
                // The ray starts at the gameplay camera, points along its forward direction and
                // reaches the player's grabDistance; a miss allows the grab.
                if (!Physics.Raycast(ray, out hit, __instance.grabDistance, mask) || hit.collider == null)
                    return true;

                // Colliders on layer 8, or without the PhysicsProp tag, are left to vanilla.
                if (hit.collider.gameObject.layer == 8 || !hit.collider.CompareTag("PhysicsProp"))
                    return true;

                // The component may sit on the collider itself or on a parent.
                RagdollGrabbableObject ragdoll =
                    hit.collider.GetComponent<RagdollGrabbableObject>() ??
                    hit.collider.GetComponentInParent<RagdollGrabbableObject>();

                // Returning false makes Harmony skip vanilla BeginGrabObject. Tomb ragdolls stay
                // grabbable.
                if (ragdoll != null && !TombManager.IsTombRagdollGrabbable(ragdoll))
                    return false;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[PlayerInteractionPatch.BeginGrabObject] " + ex.Message);
            }

            return true;
        }

        [HarmonyPatch(nameof(PlayerControllerB.SetHoverTipAndCurrentInteractTrigger))]
        [HarmonyPrefix]
        private static void SetHoverTipPrefix(PlayerControllerB __instance)
        {
            ReviveHoverController.ClearCapturedHitIfLocal(__instance);
        }

        [HarmonyPatch(nameof(PlayerControllerB.SetHoverTipAndCurrentInteractTrigger))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> SetHoverTipTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            bool patched = false;

            if (InteractableMaskField != null && HitField != null && RaycastMethod != null && CaptureHitMethod != null)
            {
                // The loop starts at 1 because each match also inspects the preceding instruction.
                // A match is a call to the Raycast overload whose last argument was just loaded
                // from interactableObjectsMask.
                for (int i = 1; i < codes.Count; i++)
                {
                    if (!codes[i].Calls(RaycastMethod) || !codes[i - 1].LoadsField(InteractableMaskField))
                        continue;

                    // After the call, this and a copy of this.hit are pushed and passed to
                    // CaptureNativeInteractRaycast, so it sees the hit that vanilla's Raycast just
                    // wrote. Raycast's bool result stays on the stack beneath them. Only the first
                    // match is patched.
                    codes.InsertRange(i + 1, new List<CodeInstruction>
                    {
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(OpCodes.Ldfld, HitField),
                        new CodeInstruction(OpCodes.Call, CaptureHitMethod)
                    });
                    patched = true;
                    break;
                }
            }

            // Without a match the instructions are returned unchanged.
            if (!patched)
                Plugin.Log?.LogWarning("[PlayerInteractionPatch] Could not locate native interactableObjectsMask Raycast in SetHoverTipAndCurrentInteractTrigger.");

            return codes;
        }

        [HarmonyPatch(nameof(PlayerControllerB.SetHoverTipAndCurrentInteractTrigger))]
        [HarmonyPostfix]
        private static void SetHoverTipPostfix(PlayerControllerB __instance)
        {
            try { ReviveHoverController.OnHoverTipUpdated(__instance); }
            catch (Exception ex) { Plugin.Log?.LogError($"[PlayerInteractionPatch.SetHoverTip] {ex}"); }
        }

        [HarmonyPatch(nameof(PlayerControllerB.Update))]
        [HarmonyPostfix]
        private static void UpdatePostfix(PlayerControllerB __instance)
        {
            try { ReviveHoverController.OnPlayerUpdate(__instance); }
            catch (Exception ex) { Plugin.Log?.LogError($"[PlayerInteractionPatch.Update] {ex}"); }
        }
    }
}
