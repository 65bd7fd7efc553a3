/*
 * Applies a revive for one player on the local client. It stores the revive count, restores the
 * player (through LethalBotsCompat for bots, otherwise by resetting PlayerControllerB fields),
 * clears everything tied to the death, and then updates the tip panel and spectator boxes.
 * ApplyRevive is the entry point and runs these as three phases, each in its own try/catch, so a
 * failing restore still lets cleanup and UI run. Shared state lives in ReviveState entries and the
 * game's singletons (StartOfRound, HUDManager, SoundManager). The remaining-revives count is
 * stored even when the player turns out to be alive already.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UltimateRevive.Compat;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimateRevive;

public static class ReviveExecutor
{
    public static void ApplyRevive(int playerClientId, int health, int remainingRevives, Vector3 revivePosition, bool isInsideFactory, bool isInHangarShipRoom, bool isInElevator)
    {
        PlayerControllerB player = PlayerLookup.GetPlayerByClientId(playerClientId);
        if (player == null)
        {
            Plugin.Log?.LogWarning($"[ReviveExecutor] Cannot revive player {playerClientId}: not found.");
            return;
        }

        // PerPlayer mode writes the count into the player's own ReviveState entry, creating it if
        // needed; every other mode writes the shared counter. This happens before the alive check,
        // so the stored count updates even when no revive follows.
        if (ModConfig.CurrentReviveMode == ModConfig.ReviveMode.PerPlayer)
        {
            ReviveState.GetOrCreateEntry(playerClientId, player).RemainingRevivesForPlayer = remainingRevives;
        }
        else
        {
            ReviveState.RemainingRevives = remainingRevives;
        }

        if (!player.isPlayerDead)
        {
            Plugin.DebugLog($"[ReviveExecutor] Ignoring revive for player {playerClientId}: already alive.");
            return;
        }

        PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
        // Ids are compared, not death state, so this doesn't depend on the restore below.
        // ShowReviveTip uses it to decide whether to delay the tip.
        bool wasLocalPlayerRevived = localPlayer != null && (int)localPlayer.playerClientId == playerClientId;

        // The death entry is read before cleanup because ClearDeathState runs later in this
        // method. With no entry, the death type is default(DeathType) and the identifier passed to
        // the bot compat is null.
        ReviveState.TryGetEntry(playerClientId, out PlayerDeathEntry deathEntry);
        DeathType deathType = deathEntry?.DeathType ?? default(DeathType);
        string boundDeathIdentifier = deathEntry?.BodyNameOrHeaderText;

        bool compatReviveApplied = false;
        try
        {
            // The bot revive is tried only when the compat is active. The human restore runs
            // whenever that path is inactive or returns false.
            if (LethalBotsCompat.IsActive)
            {
                compatReviveApplied = LethalBotsCompat.TryReviveBot(
                    player, playerClientId, health, revivePosition, isInsideFactory, boundDeathIdentifier);
            }

            if (!compatReviveApplied)
            {
                RestoreHumanPlayerState(player, health, revivePosition, isInsideFactory, isInHangarShipRoom, isInElevator);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogError($"[ReviveExecutor] Restore state exception for player {playerClientId}: {ex}");
        }

        try
        {
            ReviveTriggerService.RemoveTrigger(playerClientId);

            // Each handler runs when the death type matches or when the entry still holds that
            // kind of object, so an object is cleaned up even if the recorded type differs. The
            // per-player cleanups below run unconditionally, and ClearDeathState comes last, after
            // the handlers have used the entry.
            if (deathType == DeathType.ClassicBody || deathEntry?.RagdollBody != null)
            {
                ClassicBodyHandler.CleanupBody(deathEntry);
            }

            if (deathType == DeathType.Masked || deathEntry?.MaskedEnemy != null)
            {
                MaskedDeathHandler.CleanupMasked(deathEntry);
            }

            if (deathType == DeathType.CadaverBloom || deathEntry?.CadaverBloom != null)
            {
                CadaverBloomHandler.DetachLivingBloom(deathEntry);
            }

            TombManager.CleanupTomb(playerClientId);
            MaskedDeathHandler.ForgetPlayer(playerClientId);
            CadaverBloomHandler.ClearForPlayer(playerClientId);
            ReviveHoverController.ClearPendingRequest(playerClientId);
            ReviveState.ClearDeathState(playerClientId);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogError($"[ReviveExecutor] Cleanup exception for player {playerClientId}: {ex}");
        }

        try
        {
            // UI runs after cleanup, in its own try/catch, so a HUD failure can't undo or block
            // the state changes above.
            ShowReviveTip(player, remainingRevives, wasLocalPlayerRevived);
            RefreshSpectatorListForDeadPlayers();
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogError($"[ReviveExecutor] UI exception for player {playerClientId}: {ex}");
        }
    }

    /// <summary>
    /// Modeled on vanilla revive: flip state first, then restore model/position after state is settled.
    /// </summary>
    private static void RestoreHumanPlayerState(PlayerControllerB player, int health, Vector3 revivePosition, bool isInsideFactory, bool isInHangarShipRoom, bool isInElevator)
    {
        // GetPlayerArrayIndex may return a client id rather than a slot. The index is therefore
        // bounds-checked wherever it is used, both here for allPlayerObjects and in FixVoiceState.
        int playerArrayIndex = PlayerLookup.GetPlayerArrayIndex(player);

        // This receives true, because ApplyRevive only reaches here for a player whose
        // isPlayerDead is set, and the flag isn't cleared until below.
        player.ResetPlayerBloodObjects(player.isPlayerDead);
        player.isClimbingLadder = false;
        player.ResetZAndXRotation();
        if (player.thisController != null)
        {
            player.thisController.enabled = true;
        }

        player.health = health;
        player.disableLookInput = false;
        player.isPlayerDead = false;
        player.isPlayerControlled = true;
        player.isInElevator = isInElevator;
        player.isInHangarShipRoom = isInHangarShipRoom;
        player.isInsideFactory = isInsideFactory;
        player.setPositionOfDeadPlayer = false;
        player.deadBody = null;
        player.redirectToEnemy = null;

        if (StartOfRound.Instance != null)
        {
            // Adds exactly one to livingPlayers per restore and clears allPlayersDead. Voice
            // effects are then recomputed with the player counted as alive.
            StartOfRound.Instance.livingPlayers++;
            StartOfRound.Instance.allPlayersDead = false;
            StartOfRound.Instance.UpdatePlayerVoiceEffects();

            if (StartOfRound.Instance.allPlayerObjects != null &&
                playerArrayIndex >= 0 &&
                playerArrayIndex < StartOfRound.Instance.allPlayerObjects.Length)
            {
                player.DisablePlayerModel(StartOfRound.Instance.allPlayerObjects[playerArrayIndex], enable: true, disableLocalArms: true);
            }
        }

        // Velocity is zeroed before the teleport, so no motion from before death is applied at the
        // new position.
        player.averageVelocity = 0f;
        player.velocityLastFrame = Vector3.zero;
        player.TeleportPlayer(revivePosition, withRotation: false, 0.2f, false, true);

        if (player.helmetLight != null)
        {
            player.helmetLight.enabled = false;
        }

        player.Crouch(crouch: false);
        // Marks the player critically injured when health is 20 or less. Example: 20 is injured,
        // 21 is not.
        player.MakeCriticallyInjured(health <= 20);
        // These lines reset bleeding, item use, animation, walkie-talkie, sinking, underwater,
        // hindrance and input flags to neutral values. hinderedMultiplier goes to 1, and the
        // hindrance and sinking counts go to 0.
        player.bleedingHeavily = false;
        player.activatingItem = false;
        player.twoHanded = false;
        player.inSpecialInteractAnimation = false;
        player.disableSyncInAnimation = false;
        player.inAnimationWithEnemy = null;
        player.holdingWalkieTalkie = false;
        player.speakingToWalkieTalkie = false;
        player.isSinking = false;
        player.isUnderwater = false;
        player.sinkingValue = 0f;
        player.voiceMuffledByEnemy = false;
        player.hasBegunSpectating = false;
        player.hinderedMultiplier = 1f;
        player.isMovementHindered = 0;
        player.sourcesCausingSinking = 0;
        player.clampLooking = false;
        player.inVehicleAnimation = false;
        player.disableMoveInput = false;
        player.disableInteract = false;
        player.parentedToElevatorLastFrame = false;
        player.overrideGameOverSpectatePivot = null;
        player.externalForceAutoFade = Vector3.zero;

        CadaverBloomHandler.CleanupPlayerInfectionVisuals(player);

        if (player.statusEffectAudio != null)
        {
            player.statusEffectAudio.Stop();
        }

        player.DisableJetpackControlsLocally();

        if (player.mapRadarDotAnimator != null)
        {
            player.mapRadarDotAnimator.SetBool("dead", false);
        }

        // Reverb and extrapolation are only touched when a round exists; both depend on
        // StartOfRound.
        if (StartOfRound.Instance != null)
        {
            ApplyReviveReverb(player, isInsideFactory);
            StartOfRound.Instance.SetPlayerObjectExtrapolate(false);
        }

        // Voice and local HUD are fixed last, after all player state above is settled.
        FixVoiceState(player, playerArrayIndex);
        FixLocalPlayerUiIfNeeded(player, health);
    }

    private static void ApplyReviveReverb(PlayerControllerB player, bool isInsideFactory)
    {
        if (player == null)
        {
            return;
        }

        // Inside the factory, applies the third preset of the first AudioReverbPresets found, if
        // it exists, and returns. Outside, or when the preset is missing or throws, the player
        // falls back to the ship's reverb.
        if (isInsideFactory)
        {
            try
            {
                AudioReverbPresets factoryPresets = Object.FindObjectOfType<AudioReverbPresets>();
                if (factoryPresets != null && factoryPresets.audioPresets != null && factoryPresets.audioPresets.Length > 2 && factoryPresets.audioPresets[2] != null)
                {
                    factoryPresets.audioPresets[2].ChangeAudioReverbForPlayer(player);
                    return;
                }
            }
            catch (Exception ex)
            {
                Plugin.DebugLog("[ReviveExecutor] Interior reverb preset skipped: " + ex.Message);
            }
        }

        if (StartOfRound.Instance != null)
        {
            player.reverbPreset = StartOfRound.Instance.shipReverb;
        }
    }

    private static void FixVoiceState(PlayerControllerB player, int playerIndex)
    {
        // Resets ear ringing and sets the player's pitch to 1, but only when the index fits
        // playerVoicePitchTargets. It then rebuilds voice playback objects if the player has none,
        // initialises the missing voiceAudio, and clears the low-pass override. An exception stops
        // the remaining steps and is logged as a warning; steps already done stay applied.
        try
        {
            if (SoundManager.Instance != null)
            {
                SoundManager.Instance.earsRingingTimer = 0f;

                if (SoundManager.Instance.playerVoicePitchTargets != null &&
                    playerIndex >= 0 &&
                    playerIndex < SoundManager.Instance.playerVoicePitchTargets.Length)
                {
                    SoundManager.Instance.playerVoicePitchTargets[playerIndex] = 1f;
                    SoundManager.Instance.SetPlayerPitch(1f, playerIndex);
                }
            }

            if (player.currentVoiceChatIngameSettings == null && StartOfRound.Instance != null)
            {
                StartOfRound.Instance.RefreshPlayerVoicePlaybackObjects();
            }

            if (player.currentVoiceChatIngameSettings != null)
            {
                if (player.currentVoiceChatIngameSettings.voiceAudio == null)
                {
                    player.currentVoiceChatIngameSettings.InitializeComponents();
                }

                if (player.currentVoiceChatIngameSettings.voiceAudio != null)
                {
                    OccludeAudio occludeAudio = player.currentVoiceChatIngameSettings.voiceAudio.GetComponent<OccludeAudio>();
                    if (occludeAudio != null)
                    {
                        occludeAudio.overridingLowPass = false;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("[ReviveExecutor] Voice reset skipped: " + ex.Message);
        }
    }

    private static void FixLocalPlayerUiIfNeeded(PlayerControllerB revivedPlayer, int health)
    {
        PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
        // Only runs on the machine whose local player is the revived one. The ulong ids are
        // compared directly.
        if (localPlayer == null || localPlayer.playerClientId != revivedPlayer.playerClientId)
        {
            return;
        }

        // Repeats the core state reset on the local controller and clears the spectated player. It
        // then removes the low-pass filter and spectate UI, shows the HUD, updates health, fires
        // the game-over animator's "revive" trigger, and turns off game-over spectate camera mode.
        localPlayer.bleedingHeavily = false;
        localPlayer.isPlayerDead = false;
        localPlayer.isPlayerControlled = true;
        localPlayer.disableLookInput = false;
        localPlayer.hasBegunSpectating = false;
        localPlayer.health = health;
        localPlayer.spectatedPlayerScript = null;
        localPlayer.MakeCriticallyInjured(health <= 20);

        if (HUDManager.Instance != null)
        {
            if (HUDManager.Instance.audioListenerLowPass != null)
            {
                HUDManager.Instance.audioListenerLowPass.enabled = false;
            }

            HUDManager.Instance.UpdateHealthUI(health, false);
            HUDManager.Instance.RemoveSpectateUI();
            HUDManager.Instance.HideHUD(false);

            if (HUDManager.Instance.gasHelmetAnimator != null)
            {
                HUDManager.Instance.gasHelmetAnimator.SetBool("gasEmitting", false);
            }

            if (HUDManager.Instance.gameOverAnimator != null)
            {
                HUDManager.Instance.gameOverAnimator.SetTrigger("revive");
            }
        }

        if (StartOfRound.Instance != null)
        {
            StartOfRound.Instance.SetSpectateCameraToGameOverMode(false, localPlayer);
            StartOfRound.Instance.SetPlayerObjectExtrapolate(false);
        }
    }

    /// <summary>
    /// AccessTools returns null when a member is missing. Both handles are used with ?., so a
    /// missing member is skipped: a missing coroutine field makes the queue look idle, and the
    /// spectator tip is not shown.
    /// </summary>
    private static readonly FieldInfo TipsPanelCoroutineField =
        AccessTools.Field(typeof(HUDManager), "tipsPanelCoroutine");

    private static readonly MethodInfo DisplaySpectatorTipMethod =
        AccessTools.Method(typeof(HUDManager), "DisplaySpectatorTip", new[] { typeof(string) });

    private static void ShowReviveTip(PlayerControllerB player, int remainingRevives, bool wasLocalPlayerRevived)
    {
        if (HUDManager.Instance == null)
        {
            return;
        }

        // Unlimited mode, or a count of int.MaxValue, reads "Unlimited revives."; otherwise, for
        // example, 3 reads "3 revives left.".
        string revivesText = ModConfig.CurrentReviveMode == ModConfig.ReviveMode.Unlimited || remainingRevives == int.MaxValue
            ? "Unlimited revives."
            : remainingRevives + " revives left.";

        string body = $"{player.playerUsername} was revived. {revivesText}";

        PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
        bool localPlayerIsDead = localPlayer != null && localPlayer.isPlayerDead;

        Plugin.DebugLog($"[ReviveExecutor] ShowReviveTip target={player.playerClientId} body='{body}' localDead={localPlayerIsDead} wasLocalRevived={wasLocalPlayerRevived}");

        // A dead local player gets the spectator tip instead of the normal one, and the spectator
        // boxes are refreshed. The revived player's name presumably drops out of the list here.
        if (localPlayerIsDead)
        {
            try
            {
                DisplaySpectatorTipMethod?.Invoke(HUDManager.Instance, new object[] { body });
            }
            catch (Exception ex)
            {
                Plugin.DebugLog("[ReviveExecutor] DisplaySpectatorTip skipped: " + ex.Message);
            }

            HUDManager.Instance.UpdateBoxesSpectateUI();
            return;
        }

        if (wasLocalPlayerRevived)
        {
            // Revived local players alive: show after a short delay.
            Plugin.RunCoroutineSafe(ShowReviveTipDelayed(body, 0.25f));
            return;
        }

        DisplayReviveTipNow(body);
    }

    /// <summary>
    /// Displays the tip after the delay; DisplayReviveTipNow re-checks that the HUD still exists at
    /// that point.
    /// </summary>
    private static IEnumerator ShowReviveTipDelayed(string body, float delaySeconds)
    {
        yield return new WaitForSeconds(delaySeconds);
        DisplayReviveTipNow(body);
    }

    private static void DisplayReviveTipNow(string body)
    {
        HUDManager hud = HUDManager.Instance;
        if (hud == null)
        {
            return;
        }

        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        // The HUD is shown only for a living local player, so it stays hidden while spectating.
        if (local != null && !local.isPlayerDead)
        {
            hud.HideHUD(false);
        }

        bool tipQueueBusy;
        // A non-null tipsPanelCoroutine counts as busy. A failed read counts as idle and falls
        // through to DisplayTip.
        try
        {
            tipQueueBusy = TipsPanelCoroutineField?.GetValue(hud) != null;
        }
        catch
        {
            tipQueueBusy = false;
        }

        if (!tipQueueBusy)
        {
            hud.DisplayTip("Revive", body, false, false, "LC_Tip1");
            return;
        }

        // While a tip is already showing, the panel text is overwritten directly and the animation
        // and sound are retriggered, so the revive text replaces the current tip at once.
        if (hud.tipsPanelHeader != null)
        {
            hud.tipsPanelHeader.text = "Revive";
        }

        if (hud.tipsPanelBody != null)
        {
            hud.tipsPanelBody.text = body;
        }

        if (hud.tipsPanelAnimator != null)
        {
            hud.tipsPanelAnimator.SetTrigger("TriggerHint");
        }

        if (hud.UIAudio != null && hud.tipsSFX != null && hud.tipsSFX.Length > 0)
        {
            // Plays a random clip from tipsSFX on the UI audio source, guarded by the null and
            // empty checks above.
            RoundManager.PlayRandomClip(hud.UIAudio, hud.tipsSFX, false, 1f, 0, 1000);
        }
    }

    /// <summary>
    /// Keeps other dead players' names in the spectator box after someone else is revived.
    /// </summary>
    private static void RefreshSpectatorListForDeadPlayers()
    {
        // Runs only while the local player is dead. The spectator boxes are updated now and again
        // on the next frame.
        PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
        if (localPlayer == null || !localPlayer.isPlayerDead || HUDManager.Instance == null)
        {
            return;
        }

        HUDManager.Instance.UpdateBoxesSpectateUI();

        Plugin.RunCoroutineSafe(RefreshSpectatorListNextFrame());
    }

    private static IEnumerator RefreshSpectatorListNextFrame()
    {
        // Waits one frame, then re-checks everything, since the local player may have been revived
        // or the HUD destroyed in the meantime.
        yield return null;

        PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
        if (localPlayer == null || !localPlayer.isPlayerDead || HUDManager.Instance == null)
        {
            yield break;
        }

        HUDManager.Instance.UpdateBoxesSpectateUI();
    }
}
