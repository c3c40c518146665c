/*
 * Installs Harmony patches on the game's spawning, update and death methods, and handles what
 * those hooks report. Patched spawn calls record the latest spawn position and player, and spawned
 * entities are wired into leader groups or marked as the event boss or as blood-moon horde. A
 * throttled game-update hook drives storm escalation, heatmap buffs and a one-time deferred
 * compatibility retry, and kills trigger a same-tier replacement spawn. The hooks share static
 * state such as the spawn context under SpawnContextSync, the capture flags and the shared random
 * source under RandomSync. The public AI-event helpers test whether a spawn, position or biome has
 * a player at a required game stage. They also format localized trader radio messages whose voice
 * and color depend on the biome.
 */
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GarroRel
{
    public static partial class SpawnDebugPatcher
    {
        /// <summary>
        /// Installs each hook in its own try block, so a missing type or a failed patch is logged
        /// and the remaining hooks are still attempted. _applied is set only after all attempts, so
        /// a second call returns at once whatever succeeded. The reported count covers the
        /// GetRandomFromGroup postfix, the LogSpawnPrefix overloads and the SleeperVolume hook, not
        /// the World, GameManager or EntityAlive hooks.
        /// </summary>
        public static void Apply()
        {
            // A repeat call returns here, so no method is patched twice by this code.
            if (_applied)
            {
                return;
            }

            // The Harmony id groups every patch installed here under one owner.
            var harmony = new Harmony("gardenia.extremezombies.spawndebug");
            int patchedMethods = 0;

            try
            {
                var entityGroupsType = AccessTools.TypeByName("EntityGroups");
                if (entityGroupsType == null)
                {
                    LogPink("[GARDENIA-SpawnDebug] FATAL: EntityGroups type not found");
                }
                else
                {
                    LogPink("[GARDENIA-SpawnDebug] EntityGroups type found: " + entityGroupsType.FullName);

                    // Every binding flag is passed, so an instance or static, public or private
                    // method qualifies.
                    var targetMethod = entityGroupsType.GetMethod("GetRandomFromGroup", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                    if (targetMethod == null)
                    {
                        // The fallback scan takes the first method of that name in the order
                        // GetMethods yields.
                        foreach (var method in entityGroupsType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                        {
                            if (method.Name != "GetRandomFromGroup")
                            {
                                continue;
                            }

                            targetMethod = method;
                            break;
                        }
                    }

                    if (targetMethod != null)
                    {
                        LogPink("[GARDENIA-SpawnDebug] Target found: " + targetMethod.Name + " params=" + targetMethod.GetParameters().Length + " static=" + targetMethod.IsStatic);

                        // The postfix is found by its string name, so renaming
                        // GetRandomFromGroupPostfix without this string makes the hook log FATAL
                        // instead of patching.
                        var postfixMethod = typeof(SpawnDebugPatcher).GetMethod("GetRandomFromGroupPostfix", BindingFlags.Public | BindingFlags.Static);
                        if (postfixMethod == null)
                        {
                            LogPink("[GARDENIA-SpawnDebug] FATAL: postfix method not found in SpawnDebugPatcher");
                        }
                        else
                        {
                            var postfixHook = new HarmonyMethod(postfixMethod);
                            harmony.Patch(targetMethod, postfix: postfixHook);
                            patchedMethods++;
                            LogPink("[GARDENIA-SpawnDebug] Patched solid hook: EntityGroups.GetRandomFromGroup");
                        }
                    }
                    else
                    {
                        LogPink("[GARDENIA-SpawnDebug] Solid hook target not found: EntityGroups.GetRandomFromGroup");
                    }
                }
            }
            catch (Exception ex)
            {
                LogPink("[GARDENIA-SpawnDebug] Solid hook patch failed: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
            }

            // Each type name is resolved through FindTypeByName and every overload with the method
            // name gets LogSpawnPrefix; a missing type adds 0 to the count.
            patchedMethods += PatchMethodsByName(harmony, "GameManager", "SpawnEntityInWorld");
            patchedMethods += PatchMethodsByName(harmony, "EntityFactory", "CreateEntity");
            patchedMethods += PatchMethodsByName(harmony, "EntitySpawner", "Spawn");
            patchedMethods += PatchMethodsByName(harmony, "SpawnManagerBiomes", "Update");

            try
            {
                // Only the overload taking a single World is patched; the prefix stores the volume
                // being updated and the finalizer clears it, so spawns made during that update can
                // see which sleeper volume caused them.
                var updateSpawnMethod = AccessTools.Method(typeof(SleeperVolume), nameof(SleeperVolume.UpdateSpawn), new[] { typeof(World) });
                if (updateSpawnMethod != null)
                {
                    var prefix = new HarmonyMethod(typeof(SpawnDebugPatcher).GetMethod(nameof(SleeperVolumeUpdateSpawnPrefix), BindingFlags.Public | BindingFlags.Static));
                    var finalizer = new HarmonyMethod(typeof(SpawnDebugPatcher).GetMethod(nameof(SleeperVolumeUpdateSpawnFinalizer), BindingFlags.Public | BindingFlags.Static));
                    harmony.Patch(updateSpawnMethod, prefix: prefix, finalizer: finalizer);
                    patchedMethods++;
                    LogPink("[GARDENIA-Quest] Patched SleeperVolume.UpdateSpawn for exact quest POI context");
                }
                else
                {
                    LogPink("[GARDENIA-Quest] WARNING: SleeperVolume.UpdateSpawn(World) not found");
                }
            }
            catch (Exception ex)
            {
                LogPink("[GARDENIA-Quest] SleeperVolume.UpdateSpawn patch failed: " + ex.Message);
            }

            try
            {
                var worldType   = AccessTools.TypeByName("World");
                var spawnMethod = AccessTools.Method(worldType, "SpawnEntityInWorld");
                if (spawnMethod != null)
                {
                    // Attached as a postfix, so the entity passed to SpawnEntityInWorld has
                    // already been through the original method when SpawnEntityInWorldPostfix
                    // inspects it.
                    var postfix = new HarmonyMethod(typeof(SpawnDebugPatcher).GetMethod(nameof(SpawnEntityInWorldPostfix), BindingFlags.Public | BindingFlags.Static));
                    harmony.Patch(spawnMethod, postfix: postfix);
                    LogPink("[GARDENIA-SpawnDebug] Postfix patched: World.SpawnEntityInWorld");
                }
            }
            catch (Exception ex)
            {
                LogPink("[GARDENIA-SpawnDebug] World.SpawnEntityInWorld postfix failed: " + ex.Message);
            }

            // ── Heatmap buff timer: hook GameManager update ────────────────────
            try
            {
                var gameManagerType = FindTypeByName("GameManager");
                if (gameManagerType != null)
                {
                    var timerPostfix = new HarmonyMethod(typeof(SpawnDebugPatcher).GetMethod(nameof(GameManagerHeatBuffLoopPostfix), BindingFlags.Public | BindingFlags.Static));
                    int patchedGmUpdates = 0;
                    // Both names are tried and each parameterless match is patched, so the postfix
                    // may run from two update methods; its shared throttle still limits the work
                    // to one run per interval.
                    foreach (string updateName in new[] { "Update", "GMUpdate" })
                    {
                        var gmUpdate = gameManagerType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                            .FirstOrDefault(methodInfo => string.Equals(methodInfo.Name, updateName, StringComparison.Ordinal) && methodInfo.GetParameters().Length == 0);
                        if (gmUpdate == null)
                        {
                            continue;
                        }

                        harmony.Patch(gmUpdate, postfix: timerPostfix);
                        patchedGmUpdates++;
                        LogPink("[GARDENIA-SpawnDebug] Postfix patched: GameManager." + updateName + " (heat buff loop)");
                    }

                    if (patchedGmUpdates == 0)
                    {
                        LogPink("[GARDENIA-SpawnDebug] WARNING: no GameManager update method patched for heat buff loop");
                    }
                }
            }
            catch (Exception ex)
            {
                LogPink("[GARDENIA-SpawnDebug] GameManager update patch failed: " + ex.Message);
            }

            // ── Under Siege: kill-replacement hook on EntityAlive.Kill ─────────
            try
            {
                var entityAliveType = AccessTools.TypeByName("EntityAlive");
                if (entityAliveType != null)
                {
                    MethodInfo killMethod = null;
                    foreach (var method in entityAliveType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        // Takes the first instance Kill with at least one parameter; any other
                        // overloads stay unpatched.
                        if (method.Name == "Kill" && method.GetParameters().Length >= 1)
                        {
                            killMethod = method;
                            break;
                        }
                    }

                    if (killMethod != null)
                    {
                        var killPostfix = new HarmonyMethod(typeof(SpawnDebugPatcher).GetMethod(nameof(EntityAliveKillPostfix), BindingFlags.Public | BindingFlags.Static));
                        harmony.Patch(killMethod, postfix: killPostfix);
                        LogPink("[GARDENIA-SpawnDebug] Postfix patched: EntityAlive.Kill (kill-replacement hook)");
                    }
                    else
                    {
                        LogPink("[GARDENIA-SpawnDebug] WARNING: EntityAlive.Kill not found");
                    }
                }
            }
            catch (Exception ex)
            {
                LogPink("[GARDENIA-SpawnDebug] EntityAlive.Kill patch failed: " + ex.Message);
            }

            _applied = true;
            LogPink("[GARDENIA-SpawnDebug] Harmony patch completed. Methods patched=" + patchedMethods);
            LogPink("[GARDENIA-SpawnDebug] Heatmap buff timer started (interval=" + 20f + "s)");
        }

        /// <summary>
        /// Publishes the volume in _currentSleeperVolume for the duration of
        /// SleeperVolume.UpdateSpawn.
        /// </summary>
        public static void SleeperVolumeUpdateSpawnPrefix(SleeperVolume __instance)
        {
            _currentSleeperVolume = __instance;
        }

        /// <summary>
        /// As a Harmony finalizer it runs even when UpdateSpawn throws, so the stored volume never
        /// outlives the call; returning the received exception unchanged lets it propagate as
        /// before, and null means none occurred.
        /// </summary>
        public static Exception SleeperVolumeUpdateSpawnFinalizer(Exception __exception)
        {
            _currentSleeperVolume = null;
            return __exception;
        }

        /// <summary>
        /// Matches names with ordinal, case-sensitive comparison and patches every overload found,
        /// catching per overload so one failure doesn't stop the others. Returns how many overloads
        /// were patched, 0 when the type is absent.
        /// </summary>
        private static int PatchMethodsByName(Harmony harmony, string typeName, string methodName)
        {
            var type = FindTypeByName(typeName);
            if (type == null)
            {
                LogPink("[GARDENIA-SpawnDebug] Type not found: " + typeName);
                return 0;
            }

            var methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            int count = 0;
            foreach (var method in methods)
            {
                if (!string.Equals(method.Name, methodName, StringComparison.Ordinal))
                {
                    continue;
                }

                try
                {
                    var prefix = new HarmonyMethod(typeof(SpawnDebugPatcher).GetMethod(nameof(LogSpawnPrefix), BindingFlags.Public | BindingFlags.Static));
                    harmony.Patch(method, prefix: prefix);
                    count++;
                }
                catch (Exception ex)
                {
                    LogPink("[GARDENIA-SpawnDebug] Patch failed for " + type.FullName + "." + method.Name + " -> " + ex.Message);
                }
            }

            if (count > 0)
            {
                LogPink("[GARDENIA-SpawnDebug] Patched " + count + " overload(s) on " + type.FullName + "." + methodName);
            }

            return count;
        }

        /// <summary>
        /// Asks each loaded assembly for the exact name and returns the first hit, so a type inside
        /// a namespace needs its full name; blank names return null without scanning.
        /// </summary>
        private static Type FindTypeByName(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }

            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = asm.GetType(typeName, throwOnError: false);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs after every patched GameManager update; realtimeSinceStartup keeps counting while
        /// the game is paused or time-scaled, so the interval is real time.
        /// </summary>
        public static void GameManagerHeatBuffLoopPostfix()
        {
            float now = Time.realtimeSinceStartup;
            // Throttle to every 5 seconds.
            if (now - _gmHeatBuffLastTick < HeatBuffUpdateInterval)
            {
                return;
            }

            _gmHeatBuffLastTick = now;
            // The deferred retry runs first; the storm and heatmap steps each have their own empty
            // catch, so a storm failure can't skip the heatmap update on the same tick.
            TryRunDeferredCompanionRetry(now);
            // Storm hazards: escalate biome group level ONCE at storm START (edge detection).
            try { UpdateStormHazardEscalation(); } catch { }
            try { UpdateHeatmapThreatBuffs(); } catch { }
        }

        /// <summary>
        /// Edge detection across ticks: each call builds the set of non-safe biomes that hold a
        /// player inside an active storm, raises a biome's level when it first enters that set, and
        /// forgets it once it drops out so the next storm can raise it again. Example: pine_forest
        /// at level 2 becomes 3, stays 3 while the storm lasts, and a later storm raises it to 4.
        /// </summary>
        private static void UpdateStormHazardEscalation()
        {
            var storm = Settings?.StormEvents;
            // These early returns come before the reset step, so with storms disabled or no
            // players online the applied set is kept as it was.
            if (storm == null || !storm.Enabled || !storm.HeatmapEnabled)
            {
                return;
            }

            var world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null)
            {
                return;
            }

            var players = world.GetPlayers();
            if (players == null || players.Count == 0)
            {
                return;
            }

            // Track each affected biome once per storm
            var stormActiveBiomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                if (player == null)
                {
                    continue;
                }

                var pos = player.position;
                if (!IsStormActive(pos))
                {
                    continue;
                }

                // Player coordinates are truncated to ints for the biome lookup; an unresolved
                // biome counts as pine_forest.
                string biomeName = GetBiomeNameAt(world, (int)pos.x, (int)pos.z);
                if (string.IsNullOrWhiteSpace(biomeName))
                {
                    biomeName = "pine_forest";
                }

                // Safe biomes are neither escalated nor added to the active set.
                if (IsSafeBiomeByModule(biomeName))
                {
                    continue;
                }

                stormActiveBiomes.Add(biomeName);

                // Storm-Start Spawn-Boost: fire ONCE per biome per storm activation
                if (!_stormEscalationAppliedBiomes.Contains(biomeName))
                {
                    int currentLevel;
                    if (!BiomeEscalationLevels.TryGetValue(biomeName, out currentLevel))
                    {
                        currentLevel = 0;
                    }
                    // Clamps to 0..5: a stored -1 becomes 1, 4 becomes 5, and 5 stays 5.
                    int nextLevel = Math.Min(MaxHazardLevel, Math.Max(0, currentLevel) + 1);
                    BiomeEscalationLevels[biomeName] = nextLevel;
                    _stormEscalationAppliedBiomes.Add(biomeName);
                    LogPink("[GARDENIA-STORM] biome=" + biomeName + " storm-start escalation " + currentLevel + "->" + nextLevel + " (once this storm)");
                }
            }

            // storm-end: remove tracking (next storm can escalate again)
            if (_stormEscalationAppliedBiomes.Count > 0)
            {
                // Removals are collected first because changing a HashSet while enumerating it
                // throws. A biome also counts as ended once no storm-affected player stands in it,
                // even if the storm continues there.
                var reset = new List<string>();
                foreach (var key in _stormEscalationAppliedBiomes)
                {
                    if (!stormActiveBiomes.Contains(key))
                    {
                        reset.Add(key);
                    }
                }

                for (int i = 0; i < reset.Count; i++)
                {
                    _stormEscalationAppliedBiomes.Remove(reset[i]);
                    LogPink("[GARDENIA-STORM] biome=" + reset[i] + " storm-end (ready for next +1)");
                }
            }
        }

        /// <summary>
        /// One-shot: the completed flag is set before the retry work, so it runs at most once even
        /// if it throws, and a disabled option completes it without running anything.
        /// </summary>
        private static void TryRunDeferredCompanionRetry(float now)
        {
            if (_deferredCompanionRetryCompleted)
            {
                return;
            }

            var compat = Settings != null ? Settings.Compat : null;
            if (compat == null || !compat.EnableDeferredCompanionRetry)
            {
                _deferredCompanionRetryCompleted = true;
                return;
            }

            // The delay is at least one second and measured in wall-clock UTC from StartupUtc; a
            // configured 0 or negative value waits 1 second.
            float delay = Math.Max(1f, compat.DeferredRetryDelaySeconds);
            if ((DateTime.UtcNow - StartupUtc).TotalSeconds < delay)
            {
                return;
            }

            _deferredCompanionRetryCompleted = true;
            try
            {
                InitializeModContext(null);
                EnsureCompanionAssembliesLoaded();
                ApplyCompanionSettingsAtStartup();
                LogCompatibilityReport("deferred-retry");
            }
            catch (Exception ex)
            {
                // Any exception ends the remaining steps, and only the first failure message is
                // logged.
                if (!_deferredRetryLogged)
                {
                    _deferredRetryLogged = true;
                    LogPink("[GARDENIA-SpawnDebug] Deferred companion retry failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Prefix on every overload of the spawn-related methods; it only records context and never
        /// changes arguments or skips the original. Position and player id are taken from whatever
        /// arguments are recognisable, so one may be updated while the other keeps an earlier
        /// value.
        /// </summary>
        public static void LogSpawnPrefix(MethodBase __originalMethod, object[] __args)
        {
            try
            {
                if (__args == null || __args.Length == 0)
                {
                    return;
                }

                bool hasPosition = TryExtractSpawnPosition(__args, out var position);
                bool hasPlayerId = TryExtractRelatedPlayerId(__args, out var playerId);
                if (!hasPosition && !hasPlayerId)
                {
                    return;
                }

                // The lock keeps position, its flag, player id and timestamp consistent for
                // readers; the timestamp is refreshed whenever either value is recorded.
                lock (SpawnContextSync)
                {
                    if (hasPosition)
                    {
                        _lastSpawnPosition = position;
                        _hasLastSpawnPosition = true;
                    }

                    if (hasPlayerId)
                    {
                        _lastSpawnPlayerId = playerId;
                    }

                    _lastSpawnContextUtc = DateTime.UtcNow;
                }

                TryBoostVanillaSpawnUpdate(__originalMethod, __args);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefers the player id from the last spawn; if there is none or its stage can't be found,
        /// falls back to the player nearest the last spawn position. A negative minimum is raised
        /// to 0, and missing context or any exception gives false.
        /// </summary>
        public static bool PublicIsCurrentSpawnContextEligibleForAiEvent(int minGameStage)
        {
            minGameStage = Math.Max(0, minGameStage);
            try
            {
                if (TryGetSpawnContextPlayerId(out int playerId) && TryGetPlayerGameStageById(playerId, out int stage))
                {
                    return stage >= minGameStage;
                }

                if (TryGetSpawnContextPosition(out Vector3 pos) && TryGetNearestPlayerGameStage(pos, out int nearestStage, out int nearestPlayerId))
                {
                    return nearestStage >= minGameStage;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns true on the first living, non-spectating player at or above the stage who stands
        /// in the biome; a blank biome name accepts any such player wherever they are.
        /// </summary>
        public static bool PublicBiomeHasAiEventEligiblePlayer(string biomeName, int minGameStage)
        {
            minGameStage = Math.Max(0, minGameStage);
            try
            {
                var world = GameManager.Instance != null ? GameManager.Instance.World : null;
                if (world == null)
                {
                    return false;
                }

                var players = world.GetPlayers();
                if (players == null || players.Count == 0)
                {
                    return false;
                }

                // Lower-casing only feeds the blank check, since the comparison below ignores case
                // anyway.
                string targetBiome = string.IsNullOrWhiteSpace(biomeName) ? string.Empty : biomeName.ToLowerInvariant();
                for (int i = 0; i < players.Count; i++)
                {
                    var player = players[i];
                    if (player == null || player.IsDead() || player.IsSpectator || player.gameStage < minGameStage)
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(targetBiome))
                    {
                        return true;
                    }

                    var pos = player.position;
                    string playerBiome = GetBiomeNameAt(world, (int)pos.x, (int)pos.z);
                    if (string.Equals(playerBiome, targetBiome, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Only the nearest player's stage, as reported by TryGetNearestPlayerGameStage, is
        /// checked, so a farther higher-stage player does not make the position eligible.
        /// </summary>
        public static bool PublicIsPositionNearAiEventEligiblePlayer(Vector3 position, int minGameStage)
        {
            minGameStage = Math.Max(0, minGameStage);
            try
            {
                return TryGetNearestPlayerGameStage(position, out int stage, out int playerId) && stage >= minGameStage;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Global switch read by both PublicFormatAiEventMessage overloads.
        /// </summary>
        public static void PublicSetAiEventMessagesEnabled(bool enabled)
        {
            _aiEventMessagesEnabled = enabled;
        }

        /// <summary>
        /// Returns an empty string when messages are disabled, so callers should treat empty as
        /// nothing to send. Example: "Snowy Forest" normalizes to snow, giving trader Hugh, key
        /// trader.name.hugh with fallback Hugh, label Snowy Forest and color AEEBFF; the result
        /// starts "[AEEBFF][Hugh][-] " before Hugh's line. This overload colors the event name with
        /// the biome color.
        /// </summary>
        public static string PublicFormatAiEventMessage(string biomeName, string eventName, string detail)
        {
            if (!_aiEventMessagesEnabled)
            {
                return string.Empty;
            }

            string normalizedBiome = NormalizeBiomeForEventText(biomeName);
            string trader = GetTraderForBiome(normalizedBiome);
            string traderLabel = PublicGetEventLocalization("trader.name." + ToTraderLocalizationKey(trader), trader);
            string biomeLabel = GetDisplayBiomeName(normalizedBiome);
            string biomeColor = GetBiomeColor(normalizedBiome);
            // A blank event name is shown as GARDENIA.
            string label = string.IsNullOrWhiteSpace(eventName) ? "GARDENIA" : eventName.Trim();
            return "[" + biomeColor + "][" + traderLabel + "][-] " + BuildTraderRadioLine(trader, label, biomeColor, biomeLabel, CleanEventDetail(detail), biomeColor);
        }

        public static string PublicGetEventLocalization(string key, string fallback)
        {
            return SylanoEventsLocalization.Get(key, fallback);
        }

        public static string PublicFormatEventLocalization(string key, string fallback, params string[] tokenPairs)
        {
            return SylanoEventsLocalization.Format(key, fallback, tokenPairs);
        }

        public static string PublicFormatAiEventMessage(string biomeName, string eventName, string detail, string eventColor)
        {
            if (!_aiEventMessagesEnabled)
            {
                return string.Empty;
            }

            string normalizedBiome = NormalizeBiomeForEventText(biomeName);
            string trader = GetTraderForBiome(normalizedBiome);
            string traderLabel = PublicGetEventLocalization("trader.name." + ToTraderLocalizationKey(trader), trader);
            string biomeLabel = GetDisplayBiomeName(normalizedBiome);
            string biomeColor = GetBiomeColor(normalizedBiome);
            // Accepts the color with or without brackets, so "[FF0000]" becomes FF0000; blank
            // falls back to the biome color.
            string safeEventColor = string.IsNullOrWhiteSpace(eventColor) ? biomeColor : eventColor.Trim().Trim('[', ']');
            string label = string.IsNullOrWhiteSpace(eventName) ? "GARDENIA" : eventName.Trim();
            return "[" + biomeColor + "][" + traderLabel + "][-] " + BuildTraderRadioLine(trader, label, biomeColor, biomeLabel, CleanEventDetail(detail), safeEventColor);
        }

        /// <summary>
        /// Fills the shared event_in template first, then wraps it in the trader's own line; each
        /// text is localized with the English string as fallback. Example with fallbacks: label
        /// Storm, biome Desert, detail "High winds" and event color DDBB55 give "Report confirmed.
        /// [DDBB55]Storm[-] event in [DDBB55]Desert[-]: High winds Check your gear and move when
        /// ready."
        /// </summary>
        private static string BuildTraderRadioLine(string trader, string eventLabel, string biomeColor, string biomeLabel, string detail, string eventColor)
        {
            string eventText = PublicFormatEventLocalization(
                "event_template.event_in",
                "[{eventColor}]{eventLabel}[-] event in [{biomeColor}]{biomeLabel}[-]",
                "eventColor",
                eventColor,
                "eventLabel",
                eventLabel,
                "biomeColor",
                biomeColor,
                "biomeLabel",
                biomeLabel);
            // The space is added here so a blank detail leaves the line ending in a bare colon
            // with no extra space.
            string detailText = string.IsNullOrWhiteSpace(detail) ? string.Empty : " " + detail.Trim();
            // Matches the exact names from GetTraderForBiome; the generic Trader and anything else
            // use the plain default line.
            switch (trader)
            {
                case "Rekt":
                    return PublicFormatEventLocalization("trader.line.rekt", "Listen up, you useless stump. {eventText}:{detailText} Try not to embarrass yourself.", "eventText", eventText, "detailText", detailText);
                case "Jen":
                    return PublicFormatEventLocalization("trader.line.jen", "Hey, quick heads-up. {eventText}:{detailText} Take it slow and stay safe out there.", "eventText", eventText, "detailText", detailText);
                case "Bob":
                    return PublicFormatEventLocalization("trader.line.bob", "Report confirmed. {eventText}:{detailText} Check your gear and move when ready.", "eventText", eventText, "detailText", detailText);
                case "Hugh":
                    return PublicFormatEventLocalization("trader.line.hugh", "Hugh here. {eventText}:{detailText} Keep quiet. Nobody's coming to pull you out.", "eventText", eventText, "detailText", detailText);
                case "Joel":
                    return PublicFormatEventLocalization("trader.line.joel", "Well now, partner. {eventText}:{detailText} Saddle your nerves and keep your boots under you.", "eventText", eventText, "detailText", detailText);
                case "All Traders":
                    return PublicFormatEventLocalization("trader.line.all_traders", "Open channel. {eventText}:{detailText} All traders are relaying the warning.", "eventText", eventText, "detailText", detailText);
                default:
                    return PublicFormatEventLocalization("trader.line.default", "{eventText}:{detailText}", "eventText", eventText, "detailText", detailText);
            }
        }

        /// <summary>
        /// Builds the localization-key suffix: All Traders maps to all_traders, other names are
        /// trimmed and lower-cased so Trader becomes trader, and blank becomes unknown.
        /// </summary>
        private static string ToTraderLocalizationKey(string trader)
        {
            if (string.IsNullOrWhiteSpace(trader))
            {
                return "unknown";
            }

            if (string.Equals(trader, "All Traders", StringComparison.Ordinal))
            {
                return "all_traders";
            }

            return trader.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Rewrites fixed phrases with case-sensitive replacements; text without them passes
        /// through trimmed.
        /// </summary>
        private static string CleanEventDetail(string detail)
        {
            if (string.IsNullOrWhiteSpace(detail))
            {
                return string.Empty;
            }

            return detail
                .Trim()
                .Replace("HAZARD ALERT // ", string.Empty)
                .Replace("HAZARD UPDATE // ", string.Empty)
                .Replace("signal locked @", "drop signal locked near")
                .Replace("appeared at coordinates", "sighted near coordinates")
                .Replace("armed at", "boss signal armed at");
        }

        /// <summary>
        /// Produces the lower-case underscore form the lookups below switch on: "Burnt Forest"
        /// becomes burnt_forest, snowy_forest folds into snow, and blank becomes any, which the
        /// lookups treat as all biomes.
        /// </summary>
        private static string NormalizeBiomeForEventText(string biomeName)
        {
            if (string.IsNullOrWhiteSpace(biomeName))
            {
                return "any";
            }

            string normalized = biomeName.Trim().Replace(" ", "_").ToLowerInvariant();
            if (string.Equals(normalized, "snowy_forest", StringComparison.Ordinal))
            {
                return "snow";
            }

            return normalized;
        }

        private static string GetTraderForBiome(string biomeName)
        {
            switch (biomeName)
            {
                case "pine_forest": return "Rekt";
                case "burnt_forest": return "Jen";
                case "desert": return "Bob";
                case "snow": return "Hugh";
                case "wasteland": return "Joel";
                case "any": return "All Traders";
                default: return "Trader";
            }
        }

        /// <summary>
        /// Unlisted biomes show with underscores turned to spaces, e.g. red_mesa as red mesa;
        /// Unknown Biome is returned only for blank input.
        /// </summary>
        private static string GetDisplayBiomeName(string biomeName)
        {
            switch (biomeName)
            {
                case "pine_forest": return "Pine Forest";
                case "burnt_forest": return "Burnt Forest";
                case "desert": return "Desert";
                case "snow": return "Snowy Forest";
                case "wasteland": return "Wasteland";
                case "any": return "all biomes";
                default:
                    if (!string.IsNullOrWhiteSpace(biomeName))
                    {
                        return biomeName.Replace("_", " ");
                    }
                    break;
            }

            return "Unknown Biome";
        }

        /// <summary>
        /// Hex RGB without brackets, used inside [RRGGBB] color tags; any and unlisted biomes get
        /// light grey.
        /// </summary>
        private static string GetBiomeColor(string biomeName)
        {
            switch (biomeName)
            {
                case "pine_forest": return "64C864";
                case "burnt_forest": return "C46A32";
                case "desert": return "DDBB55";
                case "snow": return "AEEBFF";
                case "wasteland": return "FF5555";
                default: return "CFCFCF";
            }
        }
        private static void TryBoostVanillaSpawnUpdate(MethodBase originalMethod, object[] args) { }

        /// <summary>
        /// Skips non-positive ids and a repeat of the id just handled, so a second call for one
        /// entity isn't counted twice. The capture flags are read and cleared here: while a
        /// follower list is active each spawn's id joins it, the leader flag makes the next spawn
        /// the leader that takes the list, and the boss flag records the next spawn as
        /// LastEventBossEntityId. The leader flag is checked first, so the boss flag waits if both
        /// are set.
        /// </summary>
        public static void SpawnEntityInWorldPostfix(Entity _entity)
        {
            try
            {
                if (_entity == null)
                {
                    return;
                }

                int entityId = _entity.entityId;
                if (entityId <= 0 || _lastCapturedSpawnEntityId == entityId)
                {
                    return;
                }
                _lastCapturedSpawnEntityId = entityId;

                // Leader-Group wiring: register the captured followers under the leader id.
                if (_captureLeaderNextSpawn)
                {
                    // Flag and list are cleared before registering, so the leader is never added
                    // as its own follower and later spawns don't join this group.
                    _captureLeaderNextSpawn = false;
                    var captured = _activeFollowerCapture;
                    _activeFollowerCapture = null;
                    // A missing or empty capture registers no group.
                    if (captured != null && captured.Count > 0)
                    {
                        ActiveLeaderGroups[entityId] = captured;
                        LogPink("[GARDENIA-SpawnDebug] ✔ group #" + entityId + " registered → " + captured.Count + " followers");
                    }
                }
                else if (_captureEventBossNextSpawn)
                {
                    _captureEventBossNextSpawn = false;
                    LastEventBossEntityId = entityId;
                }
                else if (_activeFollowerCapture != null)
                {
                    // Followers: record the id so the leader can track it.
                    _activeFollowerCapture.Add(entityId);
                }

                // Blood-Moon horde zombies: mark chunk observer & horde status.
                try
                {
                    var enemy = _entity as EntityEnemy;
                    // Remote copies are skipped so only the locally owned entity is tagged.
                    if (enemy != null && !enemy.isEntityRemote)
                    {
                        var world = GameManager.Instance != null ? GameManager.Instance.World : null;
                        // During a blood moon every local enemy spawn is flagged as horde,
                        // blood-moon and chunk observer, with its spawner source set to Biome,
                        // whatever spawned it.
                        if (world != null && world.isEventBloodMoon)
                        {
                            enemy.IsHordeZombie = true;
                            _entity.bIsChunkObserver = true;
                            enemy.IsBloodMoon = true;
                            _entity.SetSpawnerSource(EnumSpawnerSource.Biome);
                        }
                    }
                }
                catch
                {
                }

                TryApplySpawnRateBonus(_entity);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Swallows all exceptions so a failing replacement can't disturb Kill's caller.
        /// </summary>
        public static void EntityAliveKillPostfix(EntityAlive __instance)
        {
            try
            {
                TrySpawnReplacementOnKill(__instance);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cheap guards run first: the re-entrancy flag, the active setting, the ghost-on-kill
        /// lock, a local EntityEnemy, a nearest player at stage 100 or above, a non-ghost class
        /// name and a spawn controller. It then draws a same-tier class for the biome, picks a
        /// point 8 to 24 blocks away on the terrain, refuses when the killed chunk holds more than
        /// 15 living enemies, and spawns with suppression raised.
        /// </summary>
        private static void TrySpawnReplacementOnKill(EntityAlive killedEntity)
        {
            // Skip while a replacement spawn is in progress.
            if (_suppressSpawnRateBonus)
            {
                return;
            }

            if (!GetKillReplacementActive())
            {
                return;
            }

            lock (SpawnRateSync)
            {
                if (_ghostOnKillActive)
                {
                    return;
                }
            }

            if (killedEntity == null)
            {
                return;
            }

            var killedEnemy = killedEntity as EntityEnemy;
            if (killedEnemy == null || killedEnemy.isEntityRemote)
            {
                // Only respond to local enemies.
                return;
            }

            Vector3 pos = killedEntity.position;
            if (!PublicIsPositionNearAiEventEligiblePlayer(pos, 100))
            {
                return;
            }

            string killedClassName = string.Empty;
            try
            {
                var killedClass = killedEntity.EntityClass;
                if (killedClass != null)
                {
                    killedClassName = killedClass.entityClassName ?? string.Empty;
                }
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(killedClassName))
            {
                return;
            }

            // Don't spawn a replacement for ghosts.
            if (killedClassName.IndexOf("Ghost", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return;
            }

            if (!TryGetController(out ServerSpawnController controller))
            {
                return;
            }

            // pine_forest is the fallback; a resolved biome name is only lower-cased, not
            // space-normalized.
            string biome = "pine_forest";
            try
            {
                var world = GameManager.Instance != null ? GameManager.Instance.World : null;
                if (world != null)
                {
                    var biomeAtPos = world.GetBiome((int)pos.x, (int)pos.z);
                    if (biomeAtPos != null && !string.IsNullOrEmpty(biomeAtPos.m_sBiomeName))
                    {
                        biome = biomeAtPos.m_sBiomeName.ToLowerInvariant();
                    }
                }
            }
            catch
            {
            }

            // Resolve the killed zombie’s tier so the replacement is drawn from the SAME tier.
            int killedTier = 0;
            // The return value is ignored; only a tier above 0 triggers tier selection, otherwise
            // the killed class itself is respawned.
            controller.TryGetEntityTierAny(killedClassName, out killedTier);

            // Spawn a random zombie from the same tier.
            string selectedEntry = killedClassName;
            if (killedTier > 0)
            {
                // SharedRandom is shared and System.Random isn't thread-safe, so every draw
                // happens under RandomSync.
                lock (RandomSync)
                {
                    string tierEntry;
                    if (controller.TrySelectAnyAtAbsoluteTier(killedTier, biome, SharedRandom, out tierEntry) && !string.IsNullOrWhiteSpace(tierEntry))
                    {
                        selectedEntry = tierEntry;
                    }
                }
            }

            // A class id of 0 means unresolved; the killed class is tried next, and if that fails
            // too nothing spawns.
            int targetClassId = ResolveEntityClassId(selectedEntry);
            if (targetClassId == 0)
            {
                targetClassId = ResolveEntityClassId(killedClassName);
            }
            if (targetClassId == 0)
            {
                return;
            }

            // Spawn with a small offset so it doesn’t spawn directly inside the killed zombie.
            Vector3 spawnPosition;
            lock (RandomSync)
            {
                // Uniform angle and a distance of 8 to 24 blocks: draws of 0.25 and 0.5 give angle
                // π/2 and distance 16, i.e. the same x and z plus 16.
                double angle = SharedRandom.NextDouble() * Math.PI * 2.0;
                double distance = 8.0 + (SharedRandom.NextDouble() * 16.0);
                spawnPosition = new Vector3(
                    pos.x + (float)(Math.Cos(angle) * distance),
                    pos.y,
                    pos.z + (float)(Math.Sin(angle) * distance));
            }

            // Ensure it’s above the ground.
            try
            {
                var world = GameManager.Instance != null ? GameManager.Instance.World : null;
                if (world != null)
                {
                    float terrainHeight = world.GetTerrainHeight((int)spawnPosition.x, (int)spawnPosition.z);
                    // Places the spawn one block above the terrain at the offset column; if the
                    // world is missing or the lookup throws, the killed entity's height is kept.
                    spawnPosition.y = terrainHeight + 1f;
                }
            }
            catch
            {
            }

            // Block horde infinite-growth: skip if chunk already has too many zombies.
            try
            {
                var world = GameManager.Instance != null ? GameManager.Instance.World : null;
                if (world != null)
                {
                    // Shifting by 4 gives 16-block chunk coordinates, e.g. x 37 lands in chunk 2.
                    // The count uses the killed position's chunk, not the offset spawn point,
                    // which may lie in a neighbouring chunk.
                    int killChunkX = (int)pos.x >> 4;
                    int killChunkZ = (int)pos.z >> 4;
                    int chunkZombieCount = 0;
                    var list = world.Entities.list;
                    for (int ei = 0; ei < list.Count; ei++)
                    {
                        var e = list[ei] as EntityEnemy;
                        if (e == null || e.IsDead()) { continue; }
                        int ecX = (int)e.position.x >> 4;
                        int ecZ = (int)e.position.z >> 4;
                        if (ecX == killChunkX && ecZ == killChunkZ) { chunkZombieCount++; }
                    }
                    // 16 or more living enemies in that chunk stop the replacement, logged under
                    // one throttle key.
                    if (chunkZombieCount > 15)
                    {
                        ThrottledLog("kill-replace-cap", "[GARDENIA-AI03] Kill-replacement skipped: " + chunkZombieCount + " zombies in chunk");
                        return; // Chunk is too saturated; skip replacement
                    }
                }
            }
            catch
            {
            }

            // Raised during the spawn so a kill caused by it starts no further replacement;
            // finally lowers it even if the spawn throws.
            _suppressSpawnRateBonus = true;
            try
            {
                string spawnedDebugName;
                if (TrySpawnEntityByClassIdAtPosition(targetClassId, spawnPosition, out spawnedDebugName))
                {
                    // Throttled per killed class name, so each class logs independently.
                    ThrottledLog("kill-replace-" + killedClassName, "[GARDENIA-AI03] Kill-replacement: " + selectedEntry + " tier=" + killedTier + " biome=" + biome + " near (" + (int)pos.x + "," + (int)pos.z + ")");
                }
            }
            finally
            {
                _suppressSpawnRateBonus = false;
            }
        }
    }
}
