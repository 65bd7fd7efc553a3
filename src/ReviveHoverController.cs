/*
 * Tracks which dead player's revive point the local player is aiming at, writes a revive prompt
 * into the cursor tip, and turns a held revive input into a revive request.
 * CaptureNativeInteractRaycast stores the game's interaction hit for the local player.
 * OnHoverTipUpdated resolves a death entry from the hovered trigger, that stored hit or its own
 * longer raycast, checks ReviveRules and writes the tip. The input started and canceled events
 * begin or end a hold, and OnPlayerUpdate advances the hold each frame, requesting a revive once
 * progress reaches ReviveTime. All of these share the static hover, hold and request fields, so a
 * hold only survives while the hover written by OnHoverTipUpdated stays on the same target and is
 * fresh.
 */
using GameNetcodeStuff;
using System;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UltimateRevive.Patches;

namespace UltimateRevive;

public static class ReviveHoverController
{
    /// <summary>
    /// Lines starting with this prefix are dropped by StripReviveOverlay, along with lines shaped
    /// like "Revive X : Y" that this class writes itself.
    /// </summary>
    private const string ReviveOverlayPrefix = "Revive:";
    /// <summary>
    /// A hover stays valid this long after OnHoverTipUpdated last saw the target; for example, last
    /// seen at 10.0 means a hold is cancelled and a new press is ignored from 10.46 on.
    /// </summary>
    private const float HoverGraceSeconds = 0.45f;
    /// <summary>
    /// After a request, the target shows "requested" and cannot start a new hold for this many
    /// seconds.
    /// </summary>
    private const float RequestPendingCooldownSeconds = 2f;
    /// <summary>
    /// Mask with only layer 30 set, used for the line-of-sight linecasts in
    /// TryResolveExtendedRaycast.
    /// </summary>
    private const int VanillaObstructionMask = 1 << 30;

    /// <summary>
    /// Hover state written by OnHoverTipUpdated and read by the input handler and OnPlayerUpdate;
    /// -1 means nothing is hovered.
    /// </summary>
    private static int _hoveredPlayerId = -1;
    private static string _hoveredTargetName = string.Empty;
    /// <summary>
    /// -999 lies far in the past, so the grace check fails until a real hover is seen.
    /// </summary>
    private static float _lastHoverSeenAt = -999f;
    private static string _hoveredBlockedReason = string.Empty;
    private static bool _inputBound;
    /// <summary>
    /// Last interaction raycast hit for the local player; only meaningful while
    /// _hasCapturedNativeHit is true.
    /// </summary>
    private static RaycastHit _capturedNativeHit;
    private static bool _hasCapturedNativeHit;
    /// <summary>
    /// True when the revive line replaces the whole cursor tip rather than being put above the
    /// game's own text.
    /// </summary>
    private static bool _hoveredUsesCustomTrigger;
    private static bool _hoveredCanRevive;

    /// <summary>
    /// Hold state is kept apart from the hover so OnPlayerUpdate can check that the held target is
    /// still the hovered one.
    /// </summary>
    private static int _holdingPlayerId = -1;
    private static string _holdingTargetName = string.Empty;
    private static bool _isHolding;
    private static bool _holdingUsesCustomTrigger;
    /// <summary>
    /// Start time handed to GetLiveHoldProgress to compute progress.
    /// </summary>
    private static float _holdStartedAt;

    /// <summary>
    /// Target and time of the last revive request, read by IsRequestPendingFor.
    /// </summary>
    private static int _requestedPlayerId = -1;
    private static float _requestedAt = -999f;

    /// <summary>
    /// Only the local player's hit is cleared, so OnHoverTipUpdated cannot reuse an old hit and
    /// falls back to the extended raycast instead.
    /// </summary>
    public static void ClearCapturedHitIfLocal(PlayerControllerB player)
    {
        if (!IsLocalPlayer(player))
        {
            return;
        }

        _capturedNativeHit = default;
        _hasCapturedNativeHit = false;
    }

    /// <summary>
    /// Stores the hit only for the local player and returns didHit unchanged, so it can wrap a
    /// raycast result without altering it; a miss stores default, whose collider is null.
    /// </summary>
    public static bool CaptureNativeInteractRaycast(bool didHit, PlayerControllerB player, RaycastHit hit)
    {
        if (IsLocalPlayer(player))
        {
            _hasCapturedNativeHit = didHit;
            _capturedNativeHit = didHit ? hit : default;
        }

        return didHit;
    }

    public static void BindInput()
    {
        // Guards against subscribing the handlers twice.
        if (_inputBound)
        {
            return;
        }

        InputAction reviveAction = Plugin.ReviveAction;
        // With no action yet, the flag stays false so a later call can bind.
        if (reviveAction == null)
        {
            return;
        }

        reviveAction.started += OnReviveInputStarted;
        reviveAction.canceled += OnReviveInputCanceled;
        _inputBound = true;
    }

    public static void UnbindInput()
    {
        if (!_inputBound)
        {
            return;
        }

        InputAction reviveAction = Plugin.ReviveAction;
        if (reviveAction != null)
        {
            reviveAction.started -= OnReviveInputStarted;
            reviveAction.canceled -= OnReviveInputCanceled;
        }

        _inputBound = false;
        // Reset also cancels any active hold, which tells the server the hold ended.
        Reset();
    }

    public static void Reset()
    {
        _capturedNativeHit = default;
        _hasCapturedNativeHit = false;
        _hoveredPlayerId = -1;
        _hoveredTargetName = string.Empty;
        _hoveredUsesCustomTrigger = false;
        _lastHoverSeenAt = -999f;
        _hoveredCanRevive = false;
        _hoveredBlockedReason = string.Empty;
        _requestedPlayerId = -1;
        _requestedAt = -999f;
        // CancelHold runs last and sends a cancel only if a hold was still active.
        CancelHold();
    }

    public static void ClearPendingRequest(int playerClientId)
    {
        // A clear for another player leaves the pending request in place.
        if (_requestedPlayerId != playerClientId)
        {
            return;
        }

        _requestedPlayerId = -1;
        _requestedAt = -999f;
    }

    public static void OnHoverTipUpdated(PlayerControllerB player)
    {
        if (!IsLocalPlayer(player))
        {
            return;
        }

        // When revive is inactive or the player is dead, the hold is dropped but the tip is left
        // as the game wrote it.
        if (!ReviveState.Active || player.isPlayerDead)
        {
            CancelHold();
            return;
        }

        TMP_Text cursorTip = player.cursorTip;
        if (cursorTip == null)
        {
            return;
        }

        // Without a captured hit, the default RaycastHit has a null collider, so the collider
        // branch in TryResolveHoveredEntry is skipped.
        RaycastHit nativeHit = _hasCapturedNativeHit ? _capturedNativeHit : default;
        if (!TryResolveHoveredEntry(player, nativeHit, cursorTip.text, out PlayerDeathEntry entry, out bool replaceEntireTip, out float? raycastDistance))
        {
            // Nothing revivable was found; if bodies cannot be picked up and the aim is on a
            // non-tomb ragdoll, the tip and icon are blanked so no pickup prompt shows.
            if (!ModConfig.CanPickUpBodies && _hasCapturedNativeHit && IsNonTombRagdollCollider(nativeHit.collider))
            {
                cursorTip.text = string.Empty;
                if (player.cursorIcon != null)
                {
                    player.cursorIcon.enabled = false;
                }
            }

            // Clearing the hover makes the input handler and OnPlayerUpdate treat nothing as
            // targeted.
            _hoveredPlayerId = -1;
            _hoveredTargetName = string.Empty;
            _hoveredUsesCustomTrigger = false;
            _hoveredCanRevive = false;
            _hoveredBlockedReason = string.Empty;
            CancelHold();
            return;
        }

        string targetName = GetTargetDisplayName(entry);
        _hoveredPlayerId = entry.PlayerClientId;
        _hoveredTargetName = targetName;
        _hoveredUsesCustomTrigger = replaceEntireTip;
        // Refreshes the timestamp that the HoverGraceSeconds checks compare against.
        _lastHoverSeenAt = Time.time;

        if (replaceEntireTip && player.cursorIcon != null)
        {
            player.cursorIcon.enabled = false;
        }

        // CanReviveEntry is told whether a hold is already running on this target, by the local
        // player or any other.
        bool localHolding = _isHolding && _holdingPlayerId == entry.PlayerClientId;
        bool othersHolding = ReviveNetworkManager.HasActiveHoldOnTarget(entry.PlayerClientId);
        bool canReviveTarget = ReviveRules.CanReviveEntry(entry, player, true, out string blockedReason, raycastDistance, true, localHolding || othersHolding);
        _hoveredCanRevive = canReviveTarget;
        _hoveredBlockedReason = blockedReason ?? string.Empty;

        if (!canReviveTarget)
        {
            CancelHold();

            // Blocked reasons are matched as exact strings.
            if (blockedReason == "kill masked first")
            {
                if (!ModConfig.ShowAliveMaskedPrompt)
                {
                    cursorTip.text = string.Empty;
                    return;
                }

                // The masked message is written only when no interact trigger is hovered;
                // otherwise the game's tip text stays.
                if (player.hoveringOverTrigger == null)
                {
                    cursorTip.text = "Kill masked to revive " + targetName;
                }

                return;
            }

            if (blockedReason == "player alive")
            {
                // Resyncs the alive state using the entry's player, or a lookup by client id when
                // that is null.
                ReviveState.CheckPlayerAliveState(entry.Player ?? PlayerLookup.GetPlayerByClientId(entry.PlayerClientId));
                if (replaceEntireTip)
                {
                    cursorTip.text = string.Empty;
                }

                return;
            }

            // These reasons hide the prompt: a custom-trigger tip is blanked, a native tip is left
            // untouched.
            if (string.IsNullOrWhiteSpace(blockedReason) ||
                blockedReason == "too far from body" ||
                blockedReason == "source missing" ||
                blockedReason == "body is held")
            {
                if (replaceEntireTip)
                {
                    cursorTip.text = string.Empty;
                }

                return;
            }

            // Any other reason is shown after the target name.
            ApplyReviveTip(cursorTip, "Revive " + targetName + " : " + blockedReason, replaceEntireTip);
            return;
        }

        // While a request is pending, no new hold starts and the tip reads "requested".
        if (IsRequestPendingFor(entry.PlayerClientId))
        {
            ApplyReviveTip(cursorTip, "Revive " + targetName + " : requested", replaceEntireTip);
            return;
        }

        // Moving to another target cancels the old hold, notifying the server, before a new one
        // may start.
        if (_isHolding && _holdingPlayerId != entry.PlayerClientId)
        {
            CancelHold();
        }

        // The started event fires only on the press, so a key already held down when the aim
        // reaches the target starts the hold here.
        if (!_isHolding && Plugin.ReviveAction != null && Plugin.ReviveAction.IsPressed())
        {
            StartHold(entry.PlayerClientId, targetName, replaceEntireTip, player);
        }

        if (_isHolding)
        {
            float progressValue = ReviveNetworkManager.GetLiveHoldProgress(_holdingPlayerId, _holdStartedAt, out int holderCount);
            ApplyReviveTip(cursorTip, BuildHoldingTip(targetName, progressValue, holderCount), replaceEntireTip);
            return;
        }

        ApplyReviveTip(cursorTip, BuildIdleTip(targetName, entry.PlayerClientId), replaceEntireTip);
    }

    public static void OnPlayerUpdate(PlayerControllerB player)
    {
        // The alive check runs for any non-null player; the hold logic below runs only for the
        // local player with an active hold.
        if (ReviveState.Active && player != null)
        {
            ReviveState.CheckPlayerAliveState(player);
        }

        if (!_isHolding)
        {
            return;
        }

        if (!IsLocalPlayer(player))
        {
            return;
        }

        if (!ReviveState.Active || player.isPlayerDead)
        {
            CancelHold();
            return;
        }

        InputAction reviveAction = Plugin.ReviveAction;
        if (reviveAction == null || !reviveAction.IsPressed())
        {
            CancelHold();
            return;
        }

        // The hold ends if the hover moved to another target, the last hover check failed the
        // rules, or no hover was seen for over 0.45s.
        if (_hoveredPlayerId != _holdingPlayerId || !_hoveredCanRevive || Time.time - _lastHoverSeenAt > HoverGraceSeconds)
        {
            CancelHold();
            return;
        }

        float progress = ReviveNetworkManager.GetLiveHoldProgress(_holdingPlayerId, _holdStartedAt, out int holderCount);
        TMP_Text cursorTip = player.cursorTip;
        string targetName = _holdingTargetName;
        bool replaceEntireTip = _holdingUsesCustomTrigger;
        // Progress is in seconds, the same unit BuildHoldingTip rounds for its "n/total s"
        // display.
        if (progress >= ModConfig.ReviveTime)
        {
            // The target id is copied before CancelHold(false) clears it; no cancel is sent
            // because a request follows, and the pending mark blocks a restart for 2 seconds.
            int targetPlayerId = _holdingPlayerId;
            _requestedPlayerId = targetPlayerId;
            _requestedAt = Time.time;
            CancelHold(false);
            Plugin.DebugLog($"[HoverController] Hold completed -> RequestRevive player={targetPlayerId} holders={holderCount}");
            ReviveNetworkManager.RequestRevive(targetPlayerId, player);

            if (cursorTip != null)
            {
                ApplyReviveTip(cursorTip, "Revive " + targetName + " : requested", replaceEntireTip);
            }
            return;
        }

        if (cursorTip != null)
        {
            ApplyReviveTip(cursorTip, BuildHoldingTip(targetName, progress, holderCount), replaceEntireTip);
        }
    }

    /// <summary>
    /// A press starts a hold only for a fresh, revivable hover with no pending request.
    /// </summary>
    private static void OnReviveInputStarted(InputAction.CallbackContext _)
    {
        if (!ReviveState.Active)
        {
            return;
        }

        PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
        if (localPlayer == null || localPlayer.isPlayerDead)
        {
            return;
        }

        if (_hoveredPlayerId < 0 || !_hoveredCanRevive || IsRequestPendingFor(_hoveredPlayerId))
        {
            return;
        }

        if (Time.time - _lastHoverSeenAt > HoverGraceSeconds)
        {
            return;
        }

        // With a time limit, an expired target is refused unless someone is already holding on it.
        if (!ModConfig.InfiniteReviveTime &&
            !ReviveNetworkManager.HasActiveHoldOnTarget(_hoveredPlayerId) &&
            ReviveRules.SecondsLeft(_hoveredPlayerId) <= 0f)
        {
            return;
        }

        StartHold(_hoveredPlayerId, _hoveredTargetName, _hoveredUsesCustomTrigger, localPlayer);
    }

    /// <summary>
    /// Records the hold locally, then tells the network manager it began.
    /// </summary>
    private static void StartHold(
        int playerClientId,
        string targetName,
        bool usesCustomTrigger,
        PlayerControllerB localPlayer)
    {
        _isHolding = true;
        _holdingPlayerId = playerClientId;
        _holdingTargetName = targetName;
        _holdingUsesCustomTrigger = usesCustomTrigger;
        _holdStartedAt = Time.time;
        ReviveNetworkManager.NotifyBeginReviveHold(playerClientId, localPlayer);
    }

    private static bool IsRequestPendingFor(int playerClientId)
    {
        // For example, requested at 20.0 means pending until just before 22.0.
        return _requestedPlayerId == playerClientId && Time.time - _requestedAt < RequestPendingCooldownSeconds;
    }

    private static string BuildHoldingTip(string targetName, float progress, int holderCount)
    {
        // With ReviveTime 5 and progress 2.3 the text reads "3/5s"; progress 0 is clamped to 1,
        // and a ReviveTime of 0.5 still gives a total of 1.
        int totalSeconds = Mathf.Max(1, Mathf.CeilToInt(ModConfig.ReviveTime));
        int currentSecond = Mathf.Clamp(Mathf.CeilToInt(progress), 1, totalSeconds);
        if (ModConfig.EnableCoopReviveSpeedup && holderCount > 1)
        {
            float multiplier = ReviveNetworkManager.ComputeCoopSpeedMultiplier(holderCount);
            // The multiplier is shown only above 1.001, formatted with up to two decimals in the
            // invariant culture, such as "x1.5".
            if (multiplier > 1.001f)
            {
                string multiplierLabel = multiplier.ToString("0.##", CultureInfo.InvariantCulture);
                return $"Revive {targetName} : {currentSecond}/{totalSeconds}s (x{multiplierLabel})";
            }
        }

        return $"Revive {targetName} : {currentSecond}/{totalSeconds}s";
    }

    private static void OnReviveInputCanceled(InputAction.CallbackContext _)
    {
        CancelHold();
    }

    /// <summary>
    /// notifyServer is false only when a hold completes; a cancel is sent only for an active hold
    /// with a valid id, but the fields are always reset.
    /// </summary>
    private static void CancelHold(bool notifyServer = true)
    {
        if (_isHolding && notifyServer && _holdingPlayerId >= 0)
        {
            ReviveNetworkManager.NotifyCancelReviveHold(_holdingPlayerId);
        }

        _isHolding = false;
        _holdingPlayerId = -1;
        _holdingTargetName = string.Empty;
        _holdingUsesCustomTrigger = false;
        _holdStartedAt = 0f;
    }

    /// <summary>
    /// Checks three sources in order: the hovered trigger (whole tip replaced), the captured
    /// ragdoll collider (replaced only when bodies cannot be picked up), then an extended raycast
    /// tried only when no hit was captured and some death is active.
    /// </summary>
    private static bool TryResolveHoveredEntry(PlayerControllerB player, RaycastHit nativeHit, string currentCursorText, out PlayerDeathEntry entry, out bool replaceEntireTip, out float? raycastDistance)
    {
        entry = null;
        replaceEntireTip = false;
        raycastDistance = null;

        InteractTrigger interactTrigger = player.hoveringOverTrigger;
        if (interactTrigger != null && TryResolveEntryFromTrigger(interactTrigger, out PlayerDeathEntry triggerEntry))
        {
            entry = triggerEntry;
            replaceEntireTip = true;
            // The distance comes from the captured hit when there is one, else null.
            raycastDistance = _hasCapturedNativeHit ? nativeHit.distance : null;
            return true;
        }

        Collider nativeCollider = nativeHit.collider;
        // A collider counts only while the game shows non-revive tip text for it.
        if (nativeCollider != null && !string.IsNullOrWhiteSpace(StripReviveOverlay(currentCursorText)) && TryResolveEntryFromRagdollCollider(nativeCollider, out PlayerDeathEntry colliderEntry))
        {
            entry = colliderEntry;
            replaceEntireTip = !ModConfig.CanPickUpBodies;
            raycastDistance = nativeHit.distance;
            return true;
        }

        if (!_hasCapturedNativeHit && ReviveState.HasAnyActiveDeath())
        {
            return TryResolveExtendedRaycast(player, out entry, out replaceEntireTip, out raycastDistance);
        }

        return false;
    }

    private static bool TryResolveExtendedRaycast(PlayerControllerB player, out PlayerDeathEntry entry, out bool replaceEntireTip, out float? raycastDistance)
    {
        entry = null;
        replaceEntireTip = true;
        raycastDistance = null;

        if (player == null || player.gameplayCamera == null)
        {
            return false;
        }

        // The search reaches the larger of the two configured distances, each at least 0.1; with 4
        // and 6 it searches 6.
        float searchDistance = Mathf.Max(Mathf.Max(0.1f, ModConfig.MaxReviveDistance), Mathf.Max(0.1f, ModConfig.MaxReviveDistanceTomb));
        // At or within grab distance the captured raycast already covers the range, so no second
        // raycast is needed.
        if (searchDistance <= player.grabDistance + 0.01f)
        {
            return false;
        }

        Vector3 origin = player.gameplayCamera.transform.position;
        int interactableMask = PlayerInteractionPatch.GetInteractableObjectsMask(player);
        Ray ray = new(origin, player.gameplayCamera.transform.forward);
        if (!Physics.Raycast(ray, out RaycastHit hit, searchDistance, interactableMask) || hit.collider == null)
        {
            return false;
        }

        int hitLayer = hit.collider.gameObject.layer;
        // Hits on layers 8 and 30 are rejected.
        if (hitLayer == 8 || hitLayer == 30)
        {
            return false;
        }

        if (hit.collider.CompareTag("InteractTrigger"))
        {
            InteractTrigger interactTrigger = hit.collider.GetComponent<InteractTrigger>();
            // A trigger counts only when a linecast on layer 30 to the hit point is clear.
            if (interactTrigger != null &&
                !Physics.Linecast(origin, hit.point, VanillaObstructionMask, QueryTriggerInteraction.Ignore) &&
                TryResolveEntryFromTrigger(interactTrigger, out PlayerDeathEntry triggerEntry))
            {
                entry = triggerEntry;
                replaceEntireTip = true;
                raycastDistance = hit.distance;
                return true;
            }
        }

        // Props are checked for line of sight to the collider's transform position rather than the
        // hit point.
        if (hit.collider.CompareTag("PhysicsProp") &&
            !Physics.Linecast(origin, hit.collider.transform.position, VanillaObstructionMask, QueryTriggerInteraction.Ignore) &&
            TryResolveEntryFromRagdollCollider(hit.collider, out PlayerDeathEntry colliderEntry))
        {
            entry = colliderEntry;
            replaceEntireTip = true;
            raycastDistance = hit.distance;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Maps the trigger to a player id, then to its death entry; entries with DeathType None are
    /// rejected.
    /// </summary>
    private static bool TryResolveEntryFromTrigger(InteractTrigger trigger, out PlayerDeathEntry entry)
    {
        entry = null;
        if (trigger == null || !ReviveTriggerService.TryResolvePlayerIdFromTrigger(trigger, out int playerId) || !ReviveState.TryGetEntry(playerId, out PlayerDeathEntry candidate) || candidate.DeathType == DeathType.None)
        {
            return false;
        }

        if (candidate.DeathType == DeathType.ClassicBody)
        {
            if (!ModConfig.EnableBodyPlayerRevive)
            {
                return false;
            }

            // The held state is read from the ragdoll when one exists, else from the entry, and
            // written back so the entry stays current.
            bool heldNow = candidate.RagdollBody != null
                ? candidate.RagdollBody.isHeld || candidate.RagdollBody.heldByEnemy || candidate.RagdollBody.isPocketed
                : candidate.IsBodyHeld;
            candidate.IsBodyHeld = heldNow;
            if (heldNow)
            {
                return false;
            }
        }

        entry = candidate;
        return true;
    }

    /// <summary>
    /// Looks for a ragdoll on the collider or its parents, skipping tomb ragdolls, ignored sources
    /// and held or pocketed bodies.
    /// </summary>
    private static bool TryResolveEntryFromRagdollCollider(Collider collider, out PlayerDeathEntry entry)
    {
        entry = null;
        if (!ModConfig.EnableBodyPlayerRevive || collider == null)
        {
            return false;
        }

        RagdollGrabbableObject ragdoll = collider.GetComponent<RagdollGrabbableObject>() ?? collider.GetComponentInParent<RagdollGrabbableObject>();
        if (ragdoll == null || TombManager.IsTombRagdollGrabbable(ragdoll) || ReviveState.IsSourceIgnored(ragdoll.gameObject))
        {
            return false;
        }

        if (ragdoll.isHeld || ragdoll.heldByEnemy || ragdoll.isPocketed)
        {
            return false;
        }

        // Reuses an existing classic-body entry, otherwise tries to bind the ragdoll and looks it
        // up again; IsBodyHeld is cleared because the body was just seen not held.
        if (ReviveState.TryGetEntryByGameObject(ragdoll.gameObject, out PlayerDeathEntry existing) && existing.DeathType == DeathType.ClassicBody)
        {
            existing.IsBodyHeld = false;
            entry = existing;
            return true;
        }

        if (ClassicBodyHandler.TryBindRagdoll(ragdoll, "NativeGrabHit") && ReviveState.TryGetEntryByGameObject(ragdoll.gameObject, out PlayerDeathEntry bound) && bound.DeathType == DeathType.ClassicBody)
        {
            bound.IsBodyHeld = false;
            entry = bound;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Used to hide the pickup prompt for plain player bodies.
    /// </summary>
    private static bool IsNonTombRagdollCollider(Collider collider)
    {
        if (collider == null)
        {
            return false;
        }

        RagdollGrabbableObject ragdoll = collider.GetComponent<RagdollGrabbableObject>() ?? collider.GetComponentInParent<RagdollGrabbableObject>();
        return ragdoll != null && !TombManager.IsTombRagdollGrabbable(ragdoll);
    }

    /// <summary>
    /// Returns false when there is no local player controller.
    /// </summary>
    private static bool IsLocalPlayer(PlayerControllerB player)
    {
        if (player == null)
        {
            return false;
        }

        PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
        return localPlayer != null && player == localPlayer;
    }

    /// <summary>
    /// Prefers the username, then "Player {id}", and just "Player" for a null entry.
    /// </summary>
    private static string GetTargetDisplayName(PlayerDeathEntry entry)
    {
        if (entry?.Player != null && !string.IsNullOrWhiteSpace(entry.Player.playerUsername))
        {
            return entry.Player.playerUsername;
        }

        return entry == null ? "Player" : $"Player {entry.PlayerClientId}";
    }

    /// <summary>
    /// Infinite time shows "hold &lt;key&gt;", an expired timer "0s left", otherwise the seconds
    /// rounded up, so 3.2 shows "(4s)".
    /// </summary>
    private static string BuildIdleTip(string targetName, int targetPlayerId)
    {
        string bindingLabel = Plugin.GetReviveBindingLabel();
        if (ModConfig.InfiniteReviveTime)
        {
            return "Revive " + targetName + " : hold " + bindingLabel;
        }

        float secondsLeft = ReviveRules.SecondsLeft(targetPlayerId);
        if (secondsLeft <= 0f)
        {
            return "Revive " + targetName + " : 0s left";
        }

        return $"Revive {targetName} : hold {bindingLabel} ({Mathf.CeilToInt(secondsLeft)}s)";
    }

    /// <summary>
    /// The revive line either replaces the tip or goes above the text left after
    /// StripReviveOverlay, so earlier revive lines do not stack.
    /// </summary>
    private static void ApplyReviveTip(TMP_Text cursorTip, string reviveLine, bool replaceEntireTip)
    {
        if (cursorTip == null)
        {
            return;
        }

        string updatedText;
        if (replaceEntireTip)
        {
            updatedText = reviveLine;
        }
        else
        {
            string baseText = StripReviveOverlay(cursorTip.text);
            updatedText = string.IsNullOrWhiteSpace(baseText)
                ? reviveLine
                : reviveLine + "\n" + baseText;
        }

        // Assigning only on change avoids setting the same text every frame.
        if (!string.Equals(cursorTip.text, updatedText, StringComparison.Ordinal))
        {
            cursorTip.text = updatedText;
        }
    }

    /// <summary>
    /// Splits on '\n' and drops blank lines, "Revive:" lines and "Revive ... : ..." lines; "Revive
    /// Bob : hold E\nPick up" becomes "Pick up".
    /// </summary>
    private static string StripReviveOverlay(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Text with no "Revive" anywhere is returned as is, blank lines included.
        if (text.IndexOf("Revive", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return text;
        }

        string[] lines = text.Split('\n');
        StringBuilder cleaned = new();
        for (int index = 0; index < lines.Length; index++)
        {
            string line = lines[index];
            string trimmed = line?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(trimmed) &&
                !trimmed.StartsWith(ReviveOverlayPrefix, StringComparison.OrdinalIgnoreCase) &&
                (!trimmed.StartsWith("Revive ", StringComparison.OrdinalIgnoreCase) || !trimmed.Contains(" : ")))
            {
                if (cleaned.Length > 0)
                {
                    cleaned.Append('\n');
                }

                // Kept lines are appended untrimmed, keeping their original spacing.
                cleaned.Append(line);
            }
        }

        return cleaned.ToString();
    }
}
