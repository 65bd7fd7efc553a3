/*
 * Implements a terminal REVIVE command: it reads the typed text, resolves a player name, and then
 * either handles the revive on the server directly or, on a client, sends a request through
 * ReviveNetworkManager. The server path checks mod state, orbit, operator, target and credits. A
 * dead target is respawned at the ship or at a random facility node. A living target, when fake
 * revives are enabled, gets a masked enemy that mimics them. The price grows geometrically with
 * the per-round count of terminal revives. The terminal's 'other' help page gains or loses the
 * command line, and one cached Terminal in a static field serves every method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UltimateRevive.Compat;

namespace UltimateRevive
{
    public static class TerminalReviveService
    {
        /// <summary>
        /// This exact text is both appended to the help page and searched for by
        /// RemoveOtherCommandEntry, so the two must stay identical for removal to find it.
        /// </summary>
        private const string OtherCommandEntry =
            ">REVIVE [player name]\nTo revive a dead player.";

        /// <summary>
        /// Set by OnTerminalStarted and TryHandleCommand, and filled lazily by GetTerminal.
        /// </summary>
        private static Terminal _cachedTerminal;

        public static void OnTerminalStarted(Terminal terminal)
        {
            if (terminal == null)
            {
                return;
            }

            _cachedTerminal = terminal;
            // Brings the help text in line with the current config as soon as the terminal exists.
            RefreshOtherCommandText(terminal);
        }

        /// <summary>
        /// Unity's overloaded null check treats a destroyed cached terminal as null, so a stale
        /// cache triggers a new scene search whose result is cached again.
        /// </summary>
        public static Terminal GetTerminal()
        {
            if (_cachedTerminal != null)
            {
                return _cachedTerminal;
            }

            _cachedTerminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            return _cachedTerminal;
        }

        /// <summary>
        /// Always strips one existing entry first and re-adds it only when terminal revive is
        /// enabled. Repeated calls therefore leave a single copy instead of stacking them.
        /// </summary>
        public static void RefreshOtherCommandText(Terminal terminal = null)
        {
            try
            {
                Terminal resolvedTerminal = terminal ?? GetTerminal();
                if (resolvedTerminal?.terminalNodes?.allKeywords == null)
                {
                    return;
                }

                TerminalNode otherNode = FindOtherNode(resolvedTerminal);
                if (otherNode == null || otherNode.displayText == null)
                {
                    return;
                }

                string updatedText = RemoveOtherCommandEntry(otherNode.displayText);
                if (ModConfig.EnableTerminalRevive)
                {
                    // Trailing newlines are trimmed so one blank line separates the old text from
                    // the entry, e.g. 'abc\n\n\n' becomes 'abc\n\n' followed by the entry and
                    // '\n\n'.
                    updatedText = updatedText.TrimEnd('\r', '\n') +
                                  "\n\n" + OtherCommandEntry + "\n\n";
                }

                otherNode.displayText = updatedText;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[TerminalRevive] RefreshOtherCommandText failed: {e.Message}");
            }
        }

        /// <summary>
        /// Price is base × multiplier^revivesUsed, rounded half away from zero and capped to int.
        /// With base 100 and multiplier 1.5, two used revives give 100 × 2.25 = 225, and three give
        /// 337.5, which rounds to 338. A base of 0 or less is free whatever the multiplier.
        /// </summary>
        public static int GetCurrentTerminalReviveCost()
        {
            int baseCost = Mathf.Max(0, ModConfig.TerminalReviveCost);
            if (baseCost <= 0)
            {
                return 0;
            }

            int revivesUsed = Mathf.Max(0, ReviveState.TerminalRevivesUsedThisRound);
            if (revivesUsed == 0)
            {
                return baseCost;
            }

            // A negative multiplier is clamped to 0. Then 0^n = 0 for any used count above zero,
            // so the scaled <= 0 branch makes every revive after the first free.
            double multiplier = Math.Max(0.0, ModConfig.TerminalReviveMultiplier);
            double scaled = baseCost * Math.Pow(multiplier, revivesUsed);
            if (double.IsNaN(scaled) || scaled <= 0.0)
            {
                return 0;
            }

            // Capped before the cast so a large multiplier or many revives cannot overflow the int
            // conversion.
            if (double.IsInfinity(scaled) || scaled >= int.MaxValue)
            {
                return int.MaxValue;
            }

            return (int)Math.Round(scaled, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// A missing StartOfRound counts as orbit, so revives are refused when the round state is
        /// unavailable. Otherwise orbit means the ship phase, not yet landed, or leaving.
        /// </summary>
        public static bool IsInOrbit()
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null)
            {
                return true;
            }

            return startOfRound.inShipPhase ||
                   !startOfRound.shipHasLanded ||
                   startOfRound.shipIsLeaving;
        }

        /// <summary>
        /// True for level ID 3, for a level that spawns no enemies or scrap, or for a planet or
        /// scene name containing the listed substrings (case-insensitive). With no current level it
        /// returns false.
        /// </summary>
        public static bool IsCompanyMoon()
        {
            SelectableLevel level = StartOfRound.Instance?.currentLevel;
            if (level == null)
            {
                return false;
            }

            if (level.levelID == 3)
            {
                return true;
            }

            if (!level.spawnEnemiesAndScrap)
            {
                return true;
            }

            string planetName = level.PlanetName ?? string.Empty;
            string sceneName = level.sceneName ?? string.Empty;
            return planetName.IndexOf("Gordion", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   planetName.IndexOf("Company", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   sceneName.IndexOf("Company", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// False leaves the input to the game. True means the text was a revive command and
        /// resultNode holds the reply, including usage and error replies.
        /// </summary>
        public static bool TryHandleCommand(Terminal terminal, out TerminalNode resultNode)
        {
            resultNode = null;
            if (!ReviveState.Active || !ModConfig.EnableTerminalRevive ||
                terminal == null || terminal.screenText == null)
            {
                return false;
            }

            _cachedTerminal = terminal;

            string fullScreenText = terminal.screenText.text ?? string.Empty;
            // textAdded is used as the length of the typed tail of the screen text. Clamping keeps
            // Substring in range, e.g. a 20-character screen with textAdded 25 takes the whole
            // string.
            int textAdded = Mathf.Clamp(terminal.textAdded, 0, fullScreenText.Length);
            string submittedText =
                fullScreenText
                    .Substring(fullScreenText.Length - textAdded)
                    .Trim();

            if (string.IsNullOrWhiteSpace(submittedText))
            {
                return false;
            }

            bool isCommandOnly = string.Equals(
                submittedText,
                "revive",
                StringComparison.OrdinalIgnoreCase);

            // The required trailing space keeps longer words that only start with 'revive' from
            // matching.
            bool hasCommandArgs = submittedText.StartsWith(
                "revive ",
                StringComparison.OrdinalIgnoreCase);

            // Anything that is not the revive command returns false so the game's own commands
            // still work.
            if (!isCommandOnly && !hasCommandArgs)
            {
                return false;
            }

            if (isCommandOnly)
            {
                resultNode = CreateTerminalNode(
                    "Usage: REVIVE <player name>\n\n");

                return true;
            }

            // The text was trimmed before, so anything after "revive " holds at least one
            // non-space character here.
            string target = submittedText
                .Substring("revive".Length)
                .Trim();

            if (string.IsNullOrWhiteSpace(target))
            {
                resultNode = CreateTerminalNode(
                    "Usage: REVIVE <player name>\n\n");

                return true;
            }

            // Checked locally so the player gets quick feedback; ProcessTerminalReviveOnServer
            // checks again, so a client request is still refused on the server while in orbit.
            if (IsInOrbit())
            {
                resultNode = CreateTerminalNode(
                    "Cannot revive players while in orbit.\n" +
                    "Land the ship first.\n\n");

                return true;
            }

            // The name is resolved on this machine, and only the resolved client ID goes to the
            // server.
            if (!TryResolveTargetPlayer(
                    target,
                    out PlayerControllerB resolvedTargetPlayer,
                    out string targetResolutionError))
            {
                resultNode = CreateTerminalNode(
                    targetResolutionError + "\n\n");

                return true;
            }

            if (!PlayerLookup.IsNetworkReady())
            {
                resultNode = CreateTerminalNode(
                    "Revive failed: network is not ready.\n\n");

                return true;
            }

            // The operator is the local player at the terminal and must be alive.
            PlayerControllerB reviverPlayer =
                GameNetworkManager.Instance?.localPlayerController;

            if (reviverPlayer == null ||
                reviverPlayer.isPlayerDead)
            {
                resultNode = CreateTerminalNode(
                    "Revive failed: invalid terminal operator.\n\n");

                return true;
            }

            // A host handles the revive at once and shows the real result. A client sends a
            // request and shows a pending message instead.
            if (NetworkManager.Singleton.IsServer)
            {
                string resultMessage =
                    ProcessTerminalReviveOnServer(
                        (int)reviverPlayer.playerClientId,
                        (int)resolvedTargetPlayer.playerClientId,
                        out _);

                resultNode = CreateTerminalNode(
                    resultMessage + "\n\n");

                return true;
            }

            ReviveNetworkManager.RequestTerminalRevive(
                (int)resolvedTargetPlayer.playerClientId,
                reviverPlayer);

            resultNode = CreateTerminalNode(
                "Processing revive request for " +
                resolvedTargetPlayer.playerUsername +
                "...\n\n");

            return true;
        }

        public static void DisplayServerTerminalResult(string message)
        {
            Terminal terminal = GetTerminal();
            // The node is shown only while the terminal is in use, so a result that arrives after
            // the player has left does not change the screen.
            if (terminal == null || !terminal.terminalInUse)
            {
                return;
            }

            terminal.LoadNewNode(
                CreateTerminalNode(message + "\n\n"));
        }

        /// <summary>
        /// Checks run in this order: mod active, feature enabled, not in orbit, living operator,
        /// connected target, enough credits, then the alive-or-dead branch. Credits are deducted
        /// and the round counter raised only after all checks pass, so a refused revive neither
        /// costs credits nor raises the next price. success is true only on those paths.
        /// </summary>
        public static string ProcessTerminalReviveOnServer(
            int reviverPlayerClientId,
            int targetPlayerClientId,
            out bool success)
        {
            success = false;

            if (!ReviveState.Active)
            {
                return "Cannot revive: mod is inactive.";
            }

            if (!ModConfig.EnableTerminalRevive)
            {
                return "Cannot revive: terminal revive is disabled.";
            }

            if (IsInOrbit())
            {
                return "Cannot revive players while in orbit. Land the ship first.";
            }

            PlayerControllerB reviverPlayer =
                PlayerLookup.GetPlayerByClientId(
                    reviverPlayerClientId);

            if (reviverPlayer == null || reviverPlayer.isPlayerDead)
            {
                return "Cannot revive: invalid terminal operator.";
            }

            PlayerControllerB target =
                PlayerLookup.GetPlayerByClientId(
                    targetPlayerClientId);

            // A target who disconnected mid-game is treated as not found.
            if (target == null || target.disconnectedMidGame)
            {
                return "Cannot revive: target player not found.";
            }

            int reviveCost = GetCurrentTerminalReviveCost();
            Terminal terminal = GetTerminal();
            // With no terminal, any nonzero price is unaffordable and 0 credits are reported as
            // available. A free revive goes ahead even without a terminal.
            if (reviveCost > 0 &&
                (terminal == null || terminal.groupCredits < reviveCost))
            {
                int availableCredits = terminal != null
                    ? terminal.groupCredits
                    : 0;

                return
                    $"Not enough credits to revive {target.playerUsername}.\n" +
                    $"Required: {reviveCost} credits (Available: {availableCredits} credits).";
            }

            // A living target can only get a fake revive. It is charged and counted like a real
            // one, but nobody respawns; a masked enemy mimicking the target appears at the chosen
            // destination instead.
            if (!target.isPlayerDead)
            {
                if (!ModConfig.EnableFakeRevive)
                {
                    return
                        $"Cannot revive {target.playerUsername}: player is already alive.";
                }

                ResolveDestination(
                    target,
                    reviverPlayer,
                    out Vector3 fakePosition,
                    out bool fakeIsInsideFactory,
                    out bool fakeIsInHangarShipRoom,
                    out bool fakeIsInElevator,
                    out string fakeLocationLabel);

                int fakeRemainingCredits = DeductTerminalCredits(
                    terminal,
                    reviveCost);

                ReviveState.TerminalRevivesUsedThisRound++;

                SpawnFakeReviveMaskedOnServer(
                    target,
                    fakePosition,
                    fakeIsInsideFactory);

                success = true;
                return BuildConfirmationMessage(
                    target.playerUsername,
                    fakeLocationLabel,
                    reviveCost,
                    fakeRemainingCredits);
            }

            // The revive rules apply only to dead targets; the fake branch above skips them.
            if (!ReviveRules.CanTerminalRevivePlayer(
                    targetPlayerClientId,
                    reviverPlayer,
                    out string blockReason))
            {
                return
                    $"Cannot revive {target.playerUsername}: {blockReason}.";
            }

            ResolveDestination(
                target,
                reviverPlayer,
                out Vector3 position,
                out bool isInsideFactory,
                out bool isInHangarShipRoom,
                out bool isInElevator,
                out string locationLabel);

            int remainingCredits = DeductTerminalCredits(
                terminal,
                reviveCost);

            ReviveState.TerminalRevivesUsedThisRound++;

            // These two results become the health and remaining revives sent in the broadcast.
            int health =
                ReviveLimits.IncrementReviveCountAndComputeHealth(
                    targetPlayerClientId);

            // The count is incremented first and the revive consumed second, so the health value
            // reflects the new count.
            int remainingRevives =
                ReviveLimits.ConsumeRevive(
                    targetPlayerClientId);

            // The target is marked and its in-progress holds are cleared before the broadcast goes
            // out.
            ReviveNetworkManager.MarkTargetRecentlyRevived(
                targetPlayerClientId);

            ReviveNetworkManager.ClearActiveHoldsForTarget(
                targetPlayerClientId);

            ReviveNetworkManager.BroadcastRevive(
                targetPlayerClientId,
                health,
                remainingRevives,
                position,
                isInsideFactory,
                isInHangarShipRoom,
                isInElevator);

            success = true;
            return BuildConfirmationMessage(
                target.playerUsername,
                locationLabel,
                reviveCost,
                remainingCredits);
        }

        /// <summary>
        /// Runs as a coroutine because the masked object named by the server's ID is polled for
        /// until it exists on this client.
        /// </summary>
        public static void ApplyFakeReviveMaskedClientSync(
            ulong maskedNetworkObjectId,
            int targetPlayerClientId,
            bool isInsideFactory)
        {
            Plugin.RunCoroutineSafe(
                ApplyFakeReviveMaskedClientSyncCoroutine(
                    maskedNetworkObjectId,
                    targetPlayerClientId,
                    isInsideFactory));
        }

        private static IEnumerator ApplyFakeReviveMaskedClientSyncCoroutine(
            ulong maskedNetworkObjectId,
            int targetPlayerClientId,
            bool isInsideFactory)
        {
            // Polls every 0.05 s for up to 3 s, about 60 tries. If the object never appears, it
            // stops without changing anything.
            float deadline = Time.time + 3f;
            MaskedPlayerEnemy masked = null;

            while (Time.time < deadline)
            {
                masked = PlayerLookup.FindSpawnedComponent<MaskedPlayerEnemy>(maskedNetworkObjectId);
                if (masked != null)
                {
                    break;
                }

                yield return new WaitForSeconds(0.05f);
            }

            if (masked == null)
            {
                yield break;
            }

            // Gives this client's copy the same natural-spawn origin info that the server
            // assigned.
            MarkAsNaturalNonRevivableMasked(masked);

            PlayerControllerB localTarget =
                PlayerLookup.GetPlayerByClientId(targetPlayerClientId);
            if (localTarget != null)
            {
                // Mimic settings are applied only if the target exists on this client; the outside
                // flag and visibility are set either way.
                masked.mimickingPlayer = localTarget;
                masked.SetSuit(localTarget.currentSuitID);
            }

            // SetEnemyOutside takes an outside flag, hence the negation of isInsideFactory.
            masked.SetEnemyOutside(!isInsideFactory);
            masked.SetVisibilityOfMaskedEnemy();
        }

        /// <summary>
        /// Server-only spawn. Settings made before Spawn apply to the server instance; the finalize
        /// coroutine re-applies them a frame later and broadcasts them so clients can copy them
        /// onto their own instances.
        /// </summary>
        private static void SpawnFakeReviveMaskedOnServer(
            PlayerControllerB target,
            Vector3 spawnPos,
            bool isInsideFactory)
        {
            try
            {
                GameObject maskedPrefab = FindMaskedNetworkPrefab();
                if (maskedPrefab == null)
                {
                    Plugin.Log?.LogWarning(
                        "[TerminalRevive] FakeRevive: could not find MaskedPlayerEnemy prefab.");
                    return;
                }

                Vector3 safeSpawnPos = spawnPos;
                // Snaps the point to the NavMesh within 4 units; if no point is found there, the
                // raw position is used.
                if (NavMesh.SamplePosition(spawnPos, out NavMeshHit hit, 4f, NavMesh.AllAreas))
                {
                    safeSpawnPos = hit.position;
                }

                GameObject maskedInstance = UnityEngine.Object.Instantiate(
                    maskedPrefab,
                    safeSpawnPos,
                    Quaternion.identity);
                if (maskedInstance == null)
                {
                    return;
                }

                MaskedPlayerEnemy maskedEnemy =
                    maskedInstance.GetComponent<MaskedPlayerEnemy>();
                if (maskedEnemy != null)
                {
                    MarkAsNaturalNonRevivableMasked(maskedEnemy);
                    maskedEnemy.mimickingPlayer = target;
                    maskedEnemy.SetSuit(target.currentSuitID);
                }

                NetworkObject networkObject =
                    maskedInstance.GetComponent<NetworkObject>();
                // Without a NetworkObject the instance cannot be spawned for clients, so the local
                // copy is destroyed.
                if (networkObject == null)
                {
                    UnityEngine.Object.Destroy(maskedInstance);
                    Plugin.Log?.LogWarning(
                        "[TerminalRevive] FakeRevive: Masked prefab missing NetworkObject.");
                    return;
                }

                // With destroyWithScene the object is removed when its scene unloads.
                networkObject.Spawn(destroyWithScene: true);

                if (maskedEnemy != null)
                {
                    // Warp after Spawn places the agent on the sampled point; it is skipped when
                    // the agent is not on the NavMesh.
                    if (maskedEnemy.agent != null && maskedEnemy.agent.isOnNavMesh)
                    {
                        maskedEnemy.agent.Warp(safeSpawnPos);
                    }

                    maskedEnemy.SetEnemyOutside(!isInsideFactory);
                    maskedEnemy.SetVisibilityOfMaskedEnemy();
                    Plugin.RunCoroutineSafe(
                        FinalizeFakeReviveMaskedOnServerCoroutine(
                            maskedEnemy,
                            networkObject,
                            target,
                            isInsideFactory));
                }

                Plugin.Log?.LogInfo(
                    $"[TerminalRevive] FakeRevive spawned Masked mimicking '{target.playerUsername}' " +
                    $"(insideFactory={isInsideFactory}, mirage={MirageCompat.IsMirageInstalled}).");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError(
                    $"[TerminalRevive] SpawnFakeReviveMaskedOnServer failed: {e}");
            }
        }

        private static IEnumerator FinalizeFakeReviveMaskedOnServerCoroutine(
            MaskedPlayerEnemy masked,
            NetworkObject netObj,
            PlayerControllerB target,
            bool isInsideFactory)
        {
            // Waits one frame after Spawn, then applies the tag and mimic settings again, so the
            // values in place after that frame are the ones set here.
            yield return null;

            if (masked == null || target == null)
            {
                yield break;
            }

            MarkAsNaturalNonRevivableMasked(masked);

            // The Mirage path is tried first; when it returns false, the plain mimickingPlayer and
            // suit fields are set instead.
            if (!MirageCompat.TryForceMimicPlayer(masked, target))
            {
                masked.mimickingPlayer = target;
                masked.SetSuit(target.currentSuitID);
            }

            masked.SetEnemyOutside(!isInsideFactory);
            masked.SetVisibilityOfMaskedEnemy();

            // Broadcasts only while the object is still spawned, because clients find it by this
            // NetworkObjectId.
            if (netObj != null && netObj.IsSpawned)
            {
                ReviveNetworkManager.BroadcastFakeReviveMaskedSync(
                    netObj.NetworkObjectId,
                    (int)target.playerClientId,
                    isInsideFactory);
            }
        }

        /// <summary>
        /// Adds the origin component if it is missing, then overwrites it. FormerPlayerClientId -1
        /// ties it to no player, and TaggedAt records Time.time.
        /// </summary>
        private static void MarkAsNaturalNonRevivableMasked(MaskedPlayerEnemy masked)
        {
            if (masked == null)
            {
                return;
            }

            MaskedOriginInfo info =
                masked.GetComponent<MaskedOriginInfo>() ??
                masked.gameObject.AddComponent<MaskedOriginInfo>();

            info.Origin = MaskedOrigin.NaturalSpawn;
            info.FormerPlayerClientId = -1;
            info.TaggedAt = Time.time;
        }

        /// <summary>
        /// Searches the registered network prefabs first, then each level's inside and outside
        /// spawn lists in level order. It returns the first prefab that carries MaskedPlayerEnemy,
        /// or null.
        /// </summary>
        private static GameObject FindMaskedNetworkPrefab()
        {
            IReadOnlyList<NetworkPrefab> prefabs =
                NetworkManager.Singleton?.NetworkConfig?.Prefabs?.Prefabs;
            if (prefabs != null)
            {
                for (int i = 0; i < prefabs.Count; i++)
                {
                    GameObject prefab = prefabs[i]?.Prefab;
                    if (prefab != null && prefab.GetComponent<MaskedPlayerEnemy>() != null)
                    {
                        return prefab;
                    }
                }
            }

            SelectableLevel[] levels = StartOfRound.Instance?.levels;
            if (levels != null)
            {
                for (int i = 0; i < levels.Length; i++)
                {
                    SelectableLevel level = levels[i];
                    if (level == null)
                    {
                        continue;
                    }

                    GameObject fromEnemies = FindMaskedInSpawnList(level.Enemies);
                    if (fromEnemies != null)
                    {
                        return fromEnemies;
                    }

                    GameObject fromOutside = FindMaskedInSpawnList(level.OutsideEnemies);
                    if (fromOutside != null)
                    {
                        return fromOutside;
                    }
                }
            }

            return null;
        }

        private static GameObject FindMaskedInSpawnList(
            List<SpawnableEnemyWithRarity> list)
        {
            if (list == null)
            {
                return null;
            }

            for (int i = 0; i < list.Count; i++)
            {
                GameObject prefab = list[i]?.enemyType?.enemyPrefab;
                if (prefab != null &&
                    prefab.GetComponent<MaskedPlayerEnemy>() != null)
                {
                    return prefab;
                }
            }

            return null;
        }

        /// <summary>
        /// Dungeon placement is used only when configured, outside company-style moons, and when a
        /// facility point is found. Every other case falls back to the ship, flagged as in the
        /// hangar room and the elevator.
        /// </summary>
        private static void ResolveDestination(
            PlayerControllerB target,
            PlayerControllerB reviver,
            out Vector3 position,
            out bool isInsideFactory,
            out bool isInHangarShipRoom,
            out bool isInElevator,
            out string locationLabel)
        {
            if (ModConfig.CurrentTerminalReviveLocation ==
                    ModConfig.TerminalReviveLocation.Dungeon &&
                !IsCompanyMoon() &&
                TryGetDungeonRevivePosition(out Vector3 dungeonPos))
            {
                position = dungeonPos;
                isInsideFactory = true;
                isInHangarShipRoom = false;
                isInElevator = false;
                locationLabel = "the facility";
                return;
            }

            position = GetShipRevivePosition(target, reviver);
            isInsideFactory = false;
            isInHangarShipRoom = true;
            isInElevator = true;
            locationLabel = "the ship";
        }

        /// <summary>
        /// Fallback order: the target's own spawn slot (matched by player array index), then slot
        /// 0, then the ship's middle node, then the reviver's position, and finally the world
        /// origin.
        /// </summary>
        internal static Vector3 GetShipRevivePosition(
            PlayerControllerB target,
            PlayerControllerB reviver)
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound != null)
            {
                int playerIndex = PlayerLookup.GetPlayerArrayIndex(target);
                if (startOfRound.playerSpawnPositions != null &&
                    playerIndex >= 0 &&
                    playerIndex < startOfRound.playerSpawnPositions.Length &&
                    startOfRound.playerSpawnPositions[playerIndex] != null)
                {
                    return startOfRound
                        .playerSpawnPositions[playerIndex]
                        .position;
                }

                if (startOfRound.playerSpawnPositions != null &&
                    startOfRound.playerSpawnPositions.Length > 0 &&
                    startOfRound.playerSpawnPositions[0] != null)
                {
                    return startOfRound
                        .playerSpawnPositions[0]
                        .position;
                }

                if (startOfRound.middleOfShipNode != null)
                {
                    return startOfRound
                        .middleOfShipNode
                        .position;
                }
            }

            if (reviver != null && reviver.transform != null)
            {
                return reviver.transform.position;
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Picks a facility point. False only when there are no inside AI nodes or all of them are
        /// null.
        /// </summary>
        private static bool TryGetDungeonRevivePosition(
            out Vector3 position)
        {
            position = Vector3.zero;

            RoundManager roundManager = RoundManager.Instance;
            if (roundManager == null ||
                roundManager.insideAINodes == null ||
                roundManager.insideAINodes.Length == 0)
            {
                return false;
            }

            // Seeded from the tick count XOR a Unity random int, and used both to choose nodes and
            // in the NavMesh box search.
            System.Random randomSource =
                new System.Random(
                    Environment.TickCount ^
                    UnityEngine.Random.Range(
                        int.MinValue,
                        int.MaxValue));

            // Up to 12 random tries, fewer when there are fewer nodes; the same node may be picked
            // more than once.
            int attempts = Mathf.Min(
                12,
                roundManager.insideAINodes.Length);

            for (int i = 0; i < attempts; i++)
            {
                GameObject nodeObject =
                    roundManager.insideAINodes[
                        randomSource.Next(
                            0,
                            roundManager.insideAINodes.Length)];

                if (nodeObject == null)
                {
                    continue;
                }

                Vector3 candidate =
                    nodeObject.transform.position;

                // First tries a random NavMesh point near the node (range argument 10), snapped
                // within 3 units; failing that, it snaps the node itself within 3 units.
                if (NavMesh.SamplePosition(
                        roundManager
                            .GetRandomNavMeshPositionInBoxPredictable(
                                candidate,
                                10f,
                                default(NavMeshHit),
                                randomSource,
                                NavMesh.AllAreas,
                                1f),
                        out NavMeshHit hit,
                        3f,
                        NavMesh.AllAreas))
                {
                    position = hit.position;
                    return true;
                }

                if (NavMesh.SamplePosition(
                        candidate,
                        out NavMeshHit hitOnNode,
                        3f,
                        NavMesh.AllAreas))
                {
                    position = hitOnNode.position;
                    return true;
                }
            }

            // When every random try fails, the first non-null node's raw position is used without
            // NavMesh snapping.
            for (int i = 0;
                 i < roundManager.insideAINodes.Length;
                 i++)
            {
                if (roundManager.insideAINodes[i] != null)
                {
                    position =
                        roundManager.insideAINodes[i]
                            .transform
                            .position;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clamps at 0 so the balance cannot go negative, then sends the new balance with the
        /// current dropship item count to clients. A cost of 0 changes nothing, and a null terminal
        /// reports 0 remaining.
        /// </summary>
        private static int DeductTerminalCredits(
            Terminal terminal,
            int cost)
        {
            if (terminal == null)
            {
                return 0;
            }

            if (cost > 0)
            {
                terminal.groupCredits =
                    Mathf.Max(
                        0,
                        terminal.groupCredits - cost);

                terminal.SyncGroupCreditsClientRpc(
                    terminal.groupCredits,
                    terminal.numberOfItemsInDropship);
            }

            return terminal.groupCredits;
        }

        /// <summary>
        /// The cost line is left out for free revives.
        /// </summary>
        private static string BuildConfirmationMessage(
            string targetName,
            string locationLabel,
            int costPaid,
            int remainingCredits)
        {
            if (costPaid > 0)
            {
                return
                    $"Revive confirmed for {targetName}.\n" +
                    $"Target deployed to {locationLabel}.\n" +
                    $"Cost: {costPaid} credits (Remaining: {remainingCredits} credits).";
            }

            return
                $"Revive confirmed for {targetName}.\n" +
                $"Target deployed to {locationLabel}.";
        }

        /// <summary>
        /// Matches names case-insensitively in three tiers: exact, prefix, then substring. Only the
        /// highest non-empty tier counts, so 'player' with users 'Player' and 'Player2' picks
        /// 'Player' alone. Two or more matches in that tier produce a message listing them.
        /// </summary>
        private static bool TryResolveTargetPlayer(
            string query,
            out PlayerControllerB resolvedPlayer,
            out string errorMessage)
        {
            resolvedPlayer = null;
            errorMessage = string.Empty;

            PlayerControllerB[] allPlayers =
                StartOfRound.Instance?.allPlayerScripts;

            if (allPlayers == null || allPlayers.Length == 0)
            {
                errorMessage = $"Player '{query}' not found.";
                return false;
            }

            List<PlayerControllerB> exactMatches = new List<PlayerControllerB>();
            List<PlayerControllerB> prefixMatches = new List<PlayerControllerB>();
            List<PlayerControllerB> containsMatches = new List<PlayerControllerB>();

            for (int i = 0; i < allPlayers.Length; i++)
            {
                PlayerControllerB player = allPlayers[i];
                // Skips null and disconnected entries and slots that are neither player-controlled
                // nor dead, so unused slots are never matched.
                if (player == null ||
                    player.disconnectedMidGame ||
                    (!player.isPlayerControlled && !player.isPlayerDead))
                {
                    continue;
                }

                string username = player.playerUsername;
                if (string.IsNullOrWhiteSpace(username))
                {
                    continue;
                }

                if (string.Equals(
                        username,
                        query,
                        StringComparison.OrdinalIgnoreCase))
                {
                    exactMatches.Add(player);
                    continue;
                }

                if (username.StartsWith(
                        query,
                        StringComparison.OrdinalIgnoreCase))
                {
                    prefixMatches.Add(player);
                    continue;
                }

                if (username.IndexOf(
                        query,
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    containsMatches.Add(player);
                }
            }

            // Lower tiers are ignored whenever a higher tier has any match.
            List<PlayerControllerB> matches =
                exactMatches.Count > 0
                    ? exactMatches
                    : prefixMatches.Count > 0
                        ? prefixMatches
                        : containsMatches;

            if (matches.Count == 1)
            {
                resolvedPlayer = matches[0];
                return true;
            }

            if (matches.Count > 1)
            {
                List<string> usernames = new List<string>(matches.Count);
                for (int i = 0; i < matches.Count; i++)
                {
                    usernames.Add(matches[i].playerUsername);
                }

                errorMessage =
                    $"Multiple players match '{query}': " +
                    $"{string.Join(", ", usernames)}.\n" +
                    $"Please enter a more specific name.";

                return false;
            }

            errorMessage = $"Player '{query}' not found.";
            return false;
        }

        /// <summary>
        /// Returns the specialKeywordResult of the first keyword equal to 'other'
        /// (case-insensitive), or null.
        /// </summary>
        private static TerminalNode FindOtherNode(Terminal terminal)
        {
            TerminalKeyword[] allKeywords = terminal?.terminalNodes?.allKeywords;
            if (allKeywords == null)
            {
                return null;
            }

            for (int i = 0; i < allKeywords.Length; i++)
            {
                TerminalKeyword keyword = allKeywords[i];
                if (keyword == null)
                {
                    continue;
                }

                if (!string.Equals(keyword.word, "other", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return keyword.specialKeywordResult;
            }

            return null;
        }

        /// <summary>
        /// Normalizes CRLF to LF and removes only the first matching candidate. Longer variants
        /// with surrounding newlines are tried first so the blank lines around the entry go with
        /// it. Text containing no entry comes back unchanged apart from the line endings.
        /// </summary>
        private static string RemoveOtherCommandEntry(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            string updatedText = text.Replace("\r\n", "\n");
            string[] candidates =
            {
                "\n\n" + OtherCommandEntry + "\n\n",
                "\n\n" + OtherCommandEntry + "\n",
                "\n\n" + OtherCommandEntry,
                "\n" + OtherCommandEntry + "\n",
                "\n" + OtherCommandEntry,
                OtherCommandEntry
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                int index = updatedText.IndexOf(candidates[i], StringComparison.Ordinal);
                if (index < 0)
                {
                    continue;
                }

                updatedText = updatedText.Remove(index, candidates[i].Length);
                // Ensures the text ends in '\n\n'. For example, 'A\n\n' plus the entry matches the
                // third candidate and leaves 'A', which then becomes 'A\n\n'.
                if (updatedText.EndsWith("\n\n", StringComparison.Ordinal))
                {
                    break;
                }

                updatedText = updatedText.TrimEnd('\n') + "\n\n";
                break;
            }

            return updatedText;
        }

        /// <summary>
        /// Builds a display-only node that clears the previous text. The index fields are set to -1
        /// and the item cost to 0, leaving the node with only its text.
        /// </summary>
        private static TerminalNode CreateTerminalNode(string displayText)
        {
            TerminalNode node =
                ScriptableObject.CreateInstance<TerminalNode>();

            node.displayText =
                displayText ?? string.Empty;

            node.clearPreviousText = true;
            node.acceptAnything = false;
            node.overrideOptions = false;
            node.isConfirmationNode = false;
            node.buyItemIndex = -1;
            node.buyVehicleIndex = -1;
            node.buyRerouteToMoon = -1;
            node.shipUnlockableID = -1;
            node.creatureFileID = -1;
            node.storyLogFileID = -1;
            node.itemCost = 0;
            node.playSyncedClip = -1;

            return node;
        }
    }
}
