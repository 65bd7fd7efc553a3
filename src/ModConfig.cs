/*
 * Holds every mod setting in static fields, filled either from the local BepInEx config file or
 * from values the host sends. Bind attaches a ConfigFile, loads all entries through
 * ApplyFromConfigFile, and subscribes to its SettingChanged event. After that, a local edit is
 * ignored on a connected non-host client; on the host it reapplies the file and broadcasts the
 * values through ReviveNetworkManager.SendConfigToAllClients, which clients receive through
 * ApplySyncedConfig. Each path that rewrites the fields compares the tomb bundle path before and
 * after, and drops TombManager's bundle cache only when it differs.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using Unity.Netcode;
using UnityEngine;

namespace UltimateRevive;

public static class ModConfig
{
    /// <summary>
    /// Default for the DeathTombAssetBundlePath entry; per that entry's description, a relative
    /// path is resolved against BepInEx/plugins.
    /// </summary>
    public const string DefaultDeathTombBundlePath = "modmaker-UltimateRevive/sm_tombstone_3_dark_rip.bundle";

    // Revive.
    public static float ReviveTime;
    /// <summary>
    /// Only matters when more than one teammate revives the same target.
    /// </summary>
    public static bool EnableCoopReviveSpeedup;
    /// <summary>
    /// Per its config description, with 0.5 two revivers give 1.5x speed and three give 2.0x.
    /// </summary>
    public static float CoopReviveSpeedBonusPerPlayer;

    // Bodies.
    public static bool EnableBodyPlayerRevive;
    public static bool CanPickUpBodies;
    public static float DeadBodyWeight;

    // Terminal / fake revive.
    public static bool EnableTerminalRevive;
    /// <summary>
    /// Bound under the key "TerminalReviveLocation", not the field name; ApplySyncedConfig accepts
    /// only defined enum values for it.
    /// </summary>
    public static TerminalReviveLocation CurrentTerminalReviveLocation;
    public static bool EnableFakeRevive;
    /// <summary>
    /// Per its description, cost = round(TerminalReviveCost * TerminalReviveMultiplier ^
    /// revivesDone): with 100 and 1.4, revives cost 100, 140, then 196.
    /// </summary>
    public static int TerminalReviveCost;
    public static float TerminalReviveMultiplier;

    // Quota revive.
    public static bool EnableQuotaRevive;
    /// <summary>
    /// Same formula as the terminal cost: with 200 and 1.5, the scrap needed goes 200, 300, then
    /// 450.
    /// </summary>
    public static int QuotaReviveCost;
    public static float QuotaReviveMultiplier;
    public static float QuotaReviveDelay;

    // Rules.
    public static bool CanReviveTeleportedBodies;
    /// <summary>
    /// When true, ReviveHealth is ignored, per its description.
    /// </summary>
    public static bool RestoreFullHealthOnRevive;
    /// <summary>
    /// Bound under the key "HealthYouReviveWith".
    /// </summary>
    public static int ReviveHealth;
    public static int ExtraHealthLostPerRevive;
    /// <summary>
    /// Bound under the key "ReviveMode", which is also what nameof(ReviveMode) yields in
    /// OnLocalSettingChanged.
    /// </summary>
    public static ReviveMode CurrentReviveMode;
    /// <summary>
    /// Read only in PerLevelMultiplier mode: controlled players times this value.
    /// </summary>
    public static float RevivesPerLevelMultiplier;
    /// <summary>
    /// Read only in FixedPerLevel mode.
    /// </summary>
    public static int FixedRevivesPerLevel;
    /// <summary>
    /// Read only in PerPlayer mode; ApplySyncedConfig ignores negative values for it.
    /// </summary>
    public static int RevivesPerPlayer;
    /// <summary>
    /// When true, TimeUntilCannotBeRevived is not applied, per its description.
    /// </summary>
    public static bool InfiniteReviveTime;
    public static int TimeUntilCannotBeRevived;
    /// <summary>
    /// Raycast reach from the reviver's camera to a body or masked corpse; tombs use
    /// MaxReviveDistanceTomb.
    /// </summary>
    public static float MaxReviveDistance;
    public static float MaxReviveDistanceTomb;

    // Masked.
    public static bool EnableMaskedPlayerRevive;
    /// <summary>
    /// A change to this key rebuilds the masked triggers through
    /// ReviveTriggerService.RefreshMaskedTriggers.
    /// </summary>
    public static bool ShowAliveMaskedPrompt;

    // DeathMarker.
    public static bool EnableDeathTombFallback;
    public static bool ReplaceDeadMaskedWithTomb;
    public static bool ReplaceClassicBodyWithTomb;
    public static bool EnableDeathTombCollider;
    /// <summary>
    /// A change to this path, compared case-insensitively, empties the tomb bundle cache.
    /// </summary>
    public static string DeathTombAssetBundlePath;
    public static float DeathTombGroundOffset;
    public static float DeathTombDownOffset;
    public static float DeathTombSpawnHeight;
    /// <summary>Radar dot color for tomb revive markers.</summary>
    public static Color TombMonitorDotColor = new(0.15f, 0.75f, 1f, 1f);

    // Debug.
    public static bool EnableDebugLogs;

    /// <summary>
    /// Config file whose SettingChanged event is subscribed; null until Bind runs, and while null
    /// both the handler and ReloadLocalConfig do nothing.
    /// </summary>
    private static ConfigFile? _boundConfig;

    /// <summary>
    /// Can be called again with another file: the old subscription is removed first, so events from
    /// a previous file stop and the same file is never subscribed twice.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        if (_boundConfig is not null)
            _boundConfig.SettingChanged -= OnLocalSettingChanged;

        _boundConfig = config;
        // Fields are filled before the handler is attached, so the handler only ever sees a
        // populated configuration.
        ApplyFromConfigFile(config);

        if (_boundConfig is not null)
            _boundConfig.SettingChanged += OnLocalSettingChanged;
    }

    /// <summary>
    /// Reacts to a single edited entry; the key of that entry decides which extra refreshes run.
    /// </summary>
    private static void OnLocalSettingChanged(object? sender, SettingChangedEventArgs e)
    {
        if (_boundConfig is null)
            return;

        // With no NetworkManager, or one that is not listening (offline or menu), the edit applies
        // locally; a connected client that is not the server returns here and keeps the host's
        // synced values.
        var nm = NetworkManager.Singleton;
        if (nm != null && nm.IsListening && !nm.IsServer)
            return;

        // Snapshot so the cache is invalidated only when the reapply actually changes the bundle
        // path.
        var previousBundlePath = DeathTombAssetBundlePath;
        ApplyFromConfigFile(_boundConfig);
        if (!string.Equals(previousBundlePath, DeathTombAssetBundlePath, StringComparison.OrdinalIgnoreCase))
            TombManager.InvalidateBundleCache();

        // Null-propagation yields a null key when event data is missing; string.Equals with null
        // never matches, so only the reapply and, on the server, the broadcast happen.
        var key = e?.ChangedSetting?.Definition?.Key;

        // Matching relies on these names equalling the config keys; all four here do, and
        // nameof(ReviveMode) names the enum, which matches the "ReviveMode" key.
        var limitConfigChanged = string.Equals(key, nameof(ReviveMode), StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(key, nameof(RevivesPerLevelMultiplier), StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(key, nameof(FixedRevivesPerLevel), StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(key, nameof(RevivesPerPlayer), StringComparison.OrdinalIgnoreCase);

        var quotaConfigChanged = string.Equals(key, nameof(EnableQuotaRevive), StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(key, nameof(QuotaReviveCost), StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(key, nameof(QuotaReviveMultiplier), StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(key, nameof(QuotaReviveDelay), StringComparison.OrdinalIgnoreCase);

        if (string.Equals(key, nameof(ShowAliveMaskedPrompt), StringComparison.OrdinalIgnoreCase))
            ReviveTriggerService.RefreshMaskedTriggers();

        if (string.Equals(key, nameof(EnableTerminalRevive), StringComparison.OrdinalIgnoreCase))
            TerminalReviveService.RefreshOtherCommandText();

        // Hover state is reset only when body revive is switched off, not when it is switched on.
        if (string.Equals(key, nameof(EnableBodyPlayerRevive), StringComparison.OrdinalIgnoreCase) && !EnableBodyPlayerRevive)
            ReviveHoverController.Reset();

        // Only the server pushes values to clients, after applying them locally so the broadcast
        // carries the new settings.
        if (nm != null && nm.IsListening && nm.IsServer)
        {
            ReviveNetworkManager.SendConfigToAllClients();

            // Limits are reinitialized only while a round object exists; outside a round nothing
            // is recomputed here.
            if (limitConfigChanged && StartOfRound.Instance != null)
                ReviveLimits.InitializeForRound();

            // A limit change also reschedules quota revives, but only when quota revive is enabled
            // after the reapply.
            if ((quotaConfigChanged || limitConfigChanged) && EnableQuotaRevive)
                QuotaReviveService.TryScheduleQuotaRevives(deferOneFrameIfZeroDelay: false);
        }
    }

    /// <summary>
    /// Reloads from disk and applies only on the machine this config instance is bound to.
    /// </summary>
    public static void ReloadLocalConfig()
    {
        // Unlike OnLocalSettingChanged, there is no network-role check and no broadcast; the
        // result stays on this machine.
        if (_boundConfig is null)
            return;

        var previousBundlePath = DeathTombAssetBundlePath;
        // Rereads the file from disk before the values are copied into the fields.
        _boundConfig.Reload();
        ApplyFromConfigFile(_boundConfig);
        if (!string.Equals(previousBundlePath, DeathTombAssetBundlePath, StringComparison.OrdinalIgnoreCase))
            TombManager.InvalidateBundleCache();
        // Refreshed on every reload, whether or not EnableTerminalRevive changed.
        TerminalReviveService.RefreshOtherCommandText();
    }

    /// <summary>
    /// Each config.Bind returns the existing entry for a section and key, or creates it with the
    /// given default and description, so calling this repeatedly only reads current values.
    /// </summary>
    private static void ApplyFromConfigFile(ConfigFile config)
    {
        // Kept as a string and parsed only at the end, with the same fallback as the field
        // initializer.
        var tombMonitorDotColorRaw = config.Bind(
            "DeathMarker",
            "TombMonitorDotColor",
            "0.15,0.75,1,1",
            "Color of the tomb radar dot (format: r,g,b,a between 0 and 1).\n" +
            "Examples: red=1,0,0,1; black=0,0,0,1; blue=0,0,1,1; green=0,1,0,1; yellow=1,1,0,1; white=1,1,1,1; orange=1,0.5,0,1; purple=0.5,0,0.5,1.").Value;

        ReviveTime = config.Bind("Revive", "ReviveTime", 5f, "How long, in seconds, the revive button must be held.").Value;
        EnableCoopReviveSpeedup = config.Bind("Revive", "EnableCoopReviveSpeedup", true, "If true, reviving the same dead player with multiple teammates speeds up the revive.").Value;
        CoopReviveSpeedBonusPerPlayer = config.Bind("Revive", "CoopReviveSpeedBonusPerPlayer", 0.5f, "Additional revive speed multiplier per extra player reviving the same target (e.g. 0.50 = +50% faster per extra player: 2 players = 1.5x, 3 players = 2.0x).").Value;
        MaxReviveDistance = config.Bind("Revive", "MaxReviveDistance", 5f, "Maximum raycast distance from reviver camera to body or masked corpse (default 5 matches vanilla grab distance).").Value;
        MaxReviveDistanceTomb = config.Bind("Revive", "MaxReviveDistanceTomb", 5f, "Maximum raycast distance from reviver camera to tomb revive source (default 5 matches vanilla grab distance).").Value;

        EnableBodyPlayerRevive = config.Bind("Bodies", "EnableBodyPlayerRevive", true, "If true, classic dead bodies can be revived directly via the body revive trigger/prompt.").Value;
        CanPickUpBodies = config.Bind("Bodies", "CanPickUpBodies", true, "If false, picking up dead bodies is blocked so the revive prompt is easier to use.").Value;
        DeadBodyWeight = config.Bind("Bodies", "DeadBodyWeight", 1.25f, "Weight multiplier applied to dead bodies.").Value;

        EnableTerminalRevive = config.Bind("Terminal", "EnableTerminalRevive", false, "If true, enables the 'revive <player>' command in the ship terminal.").Value;
        // Enum entry, so the file accepts the member names Ship or Dungeon.
        CurrentTerminalReviveLocation = config.Bind("Terminal", "TerminalReviveLocation", TerminalReviveLocation.Ship, "Where players revived from the terminal respawn: Ship or Dungeon (Inverse Teleporter style).").Value;
        EnableFakeRevive = config.Bind("Terminal", "EnableFakeRevive", false, "If true, running 'revive <player>' on a living player shows the normal confirmation message and spawns a Masked mimicking that player at the configured terminal revive location.").Value;
        TerminalReviveCost = config.Bind("Terminal", "TerminalReviveCost", 100, "Base credit cost to revive a player via the terminal.").Value;
        TerminalReviveMultiplier = config.Bind("Terminal", "TerminalReviveMultiplier", 1.4f, "Exponential cost multiplier applied per terminal revive already performed during the current day (cost = round(TerminalReviveCost * TerminalReviveMultiplier ^ revivesDone), e.g. 1.45 = +45% per revive). Reset at the end of each day.").Value;

        EnableQuotaRevive = config.Bind("Quota", "EnableQuotaRevive", false, "If true, dead players are automatically revived in the ship once enough scrap value has been deposited in the ship.").Value;
        QuotaReviveCost = config.Bind("Quota", "QuotaReviveCost", 200, "Base scrap value deposited in the ship required to trigger a quota revive.").Value;
        QuotaReviveMultiplier = config.Bind("Quota", "QuotaReviveMultiplier", 1.5f, "Exponential cost multiplier applied per quota revive already performed during the current day (cost = round(QuotaReviveCost * QuotaReviveMultiplier ^ revivesDone), e.g. 1.5 = +50% per revive). Reset at the end of each day.").Value;
        QuotaReviveDelay = config.Bind("Quota", "QuotaReviveDelay", 3f, "Delay in seconds before a triggered quota revive executes.").Value;

        // The key differs from the field name, so key-based checks in OnLocalSettingChanged must
        // use "CanReviveTeleported".
        CanReviveTeleportedBodies = config.Bind("Rules", "CanReviveTeleported", true, "If false, bodies and tombs teleported back to the ship cannot be revived.").Value;
        RestoreFullHealthOnRevive = config.Bind("Rules", "RestoreFullHealthOnRevive", false, "If true, reviving restores the player's full observed max health (including max HP bonuses from other mods) minus ExtraHealthLostPerRevive.").Value;
        ReviveHealth = config.Bind("Rules", "HealthYouReviveWith", 35, "Base health after revive (ignored when RestoreFullHealthOnRevive is true).").Value;
        ExtraHealthLostPerRevive = config.Bind("Rules", "ExtraHealthLostPerRevive", 5, "Additional health penalty each time the same player is revived in the same round.").Value;
        CurrentReviveMode = config.Bind("Rules", "ReviveMode", ReviveMode.PerPlayer, "Revive limit mode: Unlimited, PerLevelMultiplier, FixedPerLevel, PerPlayer.").Value;
        RevivesPerLevelMultiplier = config.Bind("Rules", "RevivesPerLevelMultiplier", 1.25f, "Revives per level = controlled players * this value (used if ReviveMode=PerLevelMultiplier).").Value;
        FixedRevivesPerLevel = config.Bind("Rules", "FixedRevivesPerLevel", 4, "Maximum number of revives allowed per level (used if ReviveMode=FixedPerLevel).").Value;
        RevivesPerPlayer = config.Bind("Rules", "RevivesPerPlayer", 2, "Maximum number of revives allowed per player per level (used if ReviveMode=PerPlayer).").Value;

        InfiniteReviveTime = config.Bind("Rules", "InfiniteReviveTime", false, "If true, players can be revived no matter how long they have been dead.").Value;
        TimeUntilCannotBeRevived = config.Bind("Rules", "TimeUntilCannotBeRevived", 120, "How long someone can be dead and still be revived, in seconds.").Value;

        EnableMaskedPlayerRevive = config.Bind("Masked", "EnableMaskedPlayerRevive", true, "If true, a player converted into a Masked can be revived after the converted Masked is killed.").Value;
        ShowAliveMaskedPrompt = config.Bind("Masked", "ShowAliveMaskedPrompt", true, "If true, display a hover prompt ('Kill masked to revive <Player>') when looking at a living converted Masked.").Value;

        EnableDeathTombFallback = config.Bind("DeathMarker", "EnableDeathTombFallback", true, "If true, spawn a 3D networked tomb marker at the death position when no body is left.").Value;
        ReplaceDeadMaskedWithTomb = config.Bind("DeathMarker", "ReplaceDeadMaskedWithTomb", false, "If true, when a converted Masked is killed, replace the dead Masked with a revive tomb once its death animation finishes.").Value;
        ReplaceClassicBodyWithTomb = config.Bind("DeathMarker", "ReplaceClassicBodyWithTomb", false, "If true, when a player dies with a normal body, replace the body with a revive tomb.").Value;
        EnableDeathTombCollider = config.Bind("DeathMarker", "EnableDeathTombCollider", true, "If false, the death tomb has no solid collision.").Value;
        DeathTombAssetBundlePath = config.Bind("DeathMarker", "DeathTombAssetBundlePath", DefaultDeathTombBundlePath, "Absolute path or path relative to BepInEx/plugins (can point to another mod's AssetBundle). Optional syntax for multi-prefab bundles: 'path/to/file.bundle|PrefabName'. Otherwise, the prefab name is inferred from the filename with fallback to the first GameObject in the bundle (not synchronized from host).").Value;
        DeathTombGroundOffset = config.Bind("DeathMarker", "DeathTombGroundOffset", 0.02f, "Vertical offset applied above detected ground.").Value;
        DeathTombDownOffset = config.Bind("DeathMarker", "DeathTombDownOffset", 2.6f, "How much to move the tomb down after ship teleporter correction.").Value;
        DeathTombSpawnHeight = config.Bind("DeathMarker", "DeathTombSpawnHeight", 0f, "Height above death position used for downward ground detection.").Value;
        // An unparsable string falls back to the default color rather than throwing.
        TombMonitorDotColor = ParseColorConfig(tombMonitorDotColorRaw, new Color(0.15f, 0.75f, 1f, 1f));

        // EnableDebugLogs is not among ApplySyncedConfig's parameters, so it always stays local to
        // each machine.
        EnableDebugLogs = config.Bind("Debug", "EnableDebugLogs", false, "If true, emit local-only debug logs (not synchronized from host).").Value;
    }

    /// <summary>
    /// Applies host values on a client; enums arrive as ints, and argument order must match the
    /// sender's. Unlike the local path, refreshes are decided by comparing old and new values, not
    /// by a changed key.
    /// </summary>
    public static void ApplySyncedConfig(
        float reviveTime,
        bool enableCoopReviveSpeedup,
        float coopReviveSpeedBonusPerPlayer,
        bool enableBodyPlayerRevive,
        bool canPickUpBodies,
        float deadBodyWeight,
        bool enableTerminalRevive,
        int terminalReviveLocation,
        bool enableFakeRevive,
        int terminalReviveCost,
        float terminalReviveMultiplier,
        bool enableQuotaRevive,
        int quotaReviveCost,
        float quotaReviveMultiplier,
        float quotaReviveDelay,
        bool canReviveTeleportedBodies,
        bool restoreFullHealthOnRevive,
        int reviveHealth,
        int extraHealthLostPerRevive,
        int reviveMode,
        float revivesPerLevelMultiplier,
        int fixedRevivesPerLevel,
        int revivesPerPlayer,
        bool infiniteReviveTime,
        int timeUntilCannotBeRevived,
        float maxReviveDistance,
        float maxReviveDistanceTomb,
        bool enableMaskedPlayerRevive,
        bool showAliveMaskedPrompt,
        bool enableDeathTombFallback,
        bool replaceDeadMaskedWithTomb,
        bool replaceClassicBodyWithTomb,
        bool enableDeathTombCollider,
        string deathTombAssetBundlePath,
        float deathTombGroundOffset,
        float deathTombDownOffset,
        float deathTombSpawnHeight,
        Color tombMonitorDotColor)
    {
        // Snapshots taken before overwriting, so the checks after the assignments run only on real
        // changes.
        var previousBundlePath = DeathTombAssetBundlePath;
        var prevShowAliveMaskedPrompt = ShowAliveMaskedPrompt;
        var prevEnableTerminalRevive = EnableTerminalRevive;
        var prevEnableBodyPlayerRevive = EnableBodyPlayerRevive;

        ReviveTime = reviveTime;
        EnableCoopReviveSpeedup = enableCoopReviveSpeedup;
        CoopReviveSpeedBonusPerPlayer = coopReviveSpeedBonusPerPlayer;
        EnableBodyPlayerRevive = enableBodyPlayerRevive;
        CanPickUpBodies = canPickUpBodies;
        DeadBodyWeight = deadBodyWeight;
        EnableTerminalRevive = enableTerminalRevive;
        // An undefined or negative value leaves the current location unchanged.
        if (terminalReviveLocation >= 0 && Enum.IsDefined(typeof(TerminalReviveLocation), terminalReviveLocation))
            CurrentTerminalReviveLocation = (TerminalReviveLocation)terminalReviveLocation;
        EnableFakeRevive = enableFakeRevive;
        TerminalReviveCost = terminalReviveCost;
        TerminalReviveMultiplier = terminalReviveMultiplier;
        EnableQuotaRevive = enableQuotaRevive;
        QuotaReviveCost = quotaReviveCost;
        QuotaReviveMultiplier = quotaReviveMultiplier;
        QuotaReviveDelay = quotaReviveDelay;
        CanReviveTeleportedBodies = canReviveTeleportedBodies;
        RestoreFullHealthOnRevive = restoreFullHealthOnRevive;
        ReviveHealth = reviveHealth;
        ExtraHealthLostPerRevive = extraHealthLostPerRevive;
        // A negative value keeps the current mode; any non-negative value is cast to ReviveMode.
        if (reviveMode >= 0)
            CurrentReviveMode = (ReviveMode)reviveMode;
        RevivesPerLevelMultiplier = revivesPerLevelMultiplier;
        FixedRevivesPerLevel = fixedRevivesPerLevel;
        if (revivesPerPlayer >= 0)
            RevivesPerPlayer = revivesPerPlayer;
        InfiniteReviveTime = infiniteReviveTime;
        TimeUntilCannotBeRevived = timeUntilCannotBeRevived;
        MaxReviveDistance = maxReviveDistance;
        MaxReviveDistanceTomb = maxReviveDistanceTomb;
        EnableMaskedPlayerRevive = enableMaskedPlayerRevive;
        ShowAliveMaskedPrompt = showAliveMaskedPrompt;
        EnableDeathTombFallback = enableDeathTombFallback;
        ReplaceDeadMaskedWithTomb = replaceDeadMaskedWithTomb;
        ReplaceClassicBodyWithTomb = replaceClassicBodyWithTomb;
        EnableDeathTombCollider = enableDeathTombCollider;
        DeathTombAssetBundlePath = deathTombAssetBundlePath;
        DeathTombGroundOffset = deathTombGroundOffset;
        DeathTombDownOffset = deathTombDownOffset;
        DeathTombSpawnHeight = deathTombSpawnHeight;
        TombMonitorDotColor = tombMonitorDotColor;

        if (prevShowAliveMaskedPrompt != ShowAliveMaskedPrompt)
            ReviveTriggerService.RefreshMaskedTriggers();

        if (prevEnableTerminalRevive != EnableTerminalRevive)
            TerminalReviveService.RefreshOtherCommandText();

        // Reset only on a true-to-false transition, matching the local handler.
        if (prevEnableBodyPlayerRevive && !EnableBodyPlayerRevive)
            ReviveHoverController.Reset();

        if (!string.Equals(previousBundlePath, DeathTombAssetBundlePath, StringComparison.OrdinalIgnoreCase))
            TombManager.InvalidateBundleCache();
    }

    /// <summary>
    /// Parses color config string in format "r,g,b,a" where values are 0-1. If parsing fails, returns fallback.
    /// Examples: "1,0,0,1" (red), "0,1,0,1" (green), "0,0,1,1" (blue), "0.5,0.5,0.5,1" (gray)
    /// </summary>
    private static Color ParseColorConfig(string value, Color fallback)
    {
        // Null, empty or whitespace input returns the fallback at once.
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        var parts = value.Split(',');
        // Needs at least r,g,b; "1,0" returns the fallback, while "1,0.5,0" gives an opaque orange
        // since alpha defaults to 1. Parts beyond the fourth are ignored.
        if (parts.Length < 3)
            return fallback;

        try
        {
            // Invariant culture keeps '.' as the decimal point on any locale; components are not
            // clamped to 0..1.
            var r = float.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
            var g = float.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
            var b = float.Parse(parts[2].Trim(), CultureInfo.InvariantCulture);
            var a = parts.Length > 3 ? float.Parse(parts[3].Trim(), CultureInfo.InvariantCulture) : 1f;
            return new Color(r, g, b, a);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Synced as an int: Unlimited 0, PerLevelMultiplier 1, FixedPerLevel 2, PerPlayer 3.
    /// </summary>
    public enum ReviveMode
    {
        Unlimited,
        PerLevelMultiplier,
        FixedPerLevel,
        PerPlayer
    }

    /// <summary>
    /// Synced as an int: Ship 0, Dungeon 1.
    /// </summary>
    public enum TerminalReviveLocation
    {
        Ship,
        Dungeon
    }
}
