/*
 * Spawns heatmap bosses and escort zombies for contested biomes, finds the players near a point,
 * keeps the biome heat and newbie-protection buffs on live players, and detects storms through
 * reflection into the weather system. The spawn paths share one pattern: skip during a blood moon,
 * get a spawn controller, read the biome at the position with "pine_forest" as the default, and
 * pick a class under the RandomSync lock on SharedRandom. If the home biome yields no class, they
 * retry over a fixed list of other biomes, then resolve the class id and spawn.
 * UpdateHeatmapThreatBuffs is the periodic driver: it purges leader groups and per-player timer
 * dictionaries, then applies the newbie buff before the heat buff for each live player. Storm
 * results are cached per biome in _stormCache with an expiry time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace GarroRel
{
    public static partial class SpawnDebugPatcher
    {
        /// <summary>
        /// Tries each candidate name in order and writes value into the first static field (public
        /// or non-public) that exists on targetType, returning true. A null report is allowed and
        /// simply suppresses messages. The search stops at the first field found even if writing it
        /// fails, so later names are never tried after an error.
        /// </summary>
        private static bool TrySetStaticField(Type targetType, object value, StringBuilder report, string scope, params string[] fieldNames)
        {
            // Nothing to try, so it returns false without adding a line to the report.
            if (targetType == null || fieldNames == null || fieldNames.Length == 0)
                return false;

            foreach (string fieldName in fieldNames)
            {
                // Blank entries in fieldNames are skipped rather than treated as a lookup failure.
                if (string.IsNullOrWhiteSpace(fieldName))
                    continue;

                try
                {
                    FieldInfo field = targetType.GetField(fieldName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    // A missing name is not an error; it just moves on to the next candidate.
                    if (field == null)
                        continue;

                    // Passes null as the target because the field is static; a value of the wrong
                    // type throws here and lands in the catch below.
                    field.SetValue(null, value);
                    return true;
                }
                catch (Exception ex)
                {
                    // Reports the error for the field that was found and gives up at once; the
                    // remaining candidates are not attempted.
                    report?.AppendLine("  " + scope + ": field '" + fieldName + "' apply error — " + ex.Message);
                    return false;
                }
            }

            // Reached only when none of the names matched a field, e.g. "  scope: field not found
            // — a|b".
            report?.AppendLine("  " + scope + ": field not found — " + string.Join("|", fieldNames));
            return false;
        }
        /// <summary>
        /// Maps a game stage to a follower count. A band gives a base max and a spread min, a
        /// random offset in [-min, min] is added, the sum is scaled by
        /// Settings.Spawner.FollowerCountMultiplier and rounded, and the result is clamped to
        /// 1..40. Example: gs 4000 hits the 3200-4999 band (max 9, min 2), so the base is 7..11;
        /// with a multiplier of 1.5 and a base of 9, the result is 13.5, which rounds to 14.
        /// </summary>
        private static int GetFollowerCountForGs(int gs, System.Random rng)
        {
            int max, min;
            // Upper bounds are inclusive and checked in ascending order, so a negative or zero gs
            // lands in the first band (max 5, min 1).
            if (gs <= 1199)
            { max = 5; min = 1; }
            else if (gs <= 1999)
            { max = 6; min = 1; }
            else if (gs <= 3199)
            { max = 7; min = 1; }
            else if (gs <= 4999)
            { max = 9; min = 2; }
            else if (gs <= 7499)
            { max = 11; min = 2; }
            else if (gs <= 10499)
            { max = 13; min = 2; }
            else if (gs <= 13999)
            { max = 15; min = 2; }
            else if (gs <= 17999)
            { max = 17; min = 2; }
            else if (gs <= 21999)
            { max = 19; min = 1; }
            else
            { max = 20; min = 0; }

            // rng.Next excludes its upper bound, hence min + 1; the top band has min 0 and so adds
            // no randomness to its max of 20.
            int randBonus = min > 0 ? rng.Next(-min, min + 1) : 0;
            int baseCount = max + randBonus;
            // Math.Round with no mode uses banker's rounding: a scaled 7.5 becomes 8, but 6.5
            // becomes 6.
            int scaled = (int)Math.Round(baseCount * Settings.Spawner.FollowerCountMultiplier);
            // Clamping after scaling keeps at least one follower even for a zero multiplier and
            // caps large multipliers at 40.
            return Math.Max(1, Math.Min(40, scaled));
        }

        // ─────────────────────────────────────────────────────────────────────
        // BIOME HELPER (heat-buff system)
        // ─────────────────────────────────────────────────────────────────────

        public static string GetBiomeNameAt(World world, int x, int z)
        {
            try
            {
                // Looks up GetBiome(int, int) by reflection on the world's runtime type. A null
                // world throws inside the try and so also ends in "unknown".
                MethodInfo getBiome = world.GetType().GetMethod("GetBiome", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(int), typeof(int) }, null);
                if (getBiome == null) return "unknown";
                object biome = getBiome.Invoke(world, new object[] { x, z });
                if (biome == null) return "unknown";
                Type bt = biome.GetType();
                // For each candidate name, a field is checked before a property of the same name.
                // The first non-empty string wins and is lowercased, so results compare against
                // lowercase biome keys.
                foreach (string fieldName in new[] { "m_sBiomeName", "biomeName", "BiomeName", "name", "Name" })
                {
                    FieldInfo bf = bt.GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (bf != null)
                    {
                        string val = bf.GetValue(biome) as string;
                        if (!string.IsNullOrEmpty(val)) return val.ToLowerInvariant();
                    }
                    PropertyInfo pi = bt.GetProperty(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (pi != null)
                    {
                        string val = pi.GetValue(biome) as string;
                        if (!string.IsNullOrEmpty(val)) return val.ToLowerInvariant();
                    }
                }
                // Last resort is ToString, but only if it was overridden; the default
                // Object.ToString returns the type's full name, which is rejected as meaningless.
                string str = biome.ToString();
                if (!string.IsNullOrEmpty(str) && str != bt.FullName) return str.ToLowerInvariant();
            }
            catch { }
            // "unknown" is what callers see for any failure. Unlike the spawn paths, it does not
            // default to "pine_forest", so it matches no escalation entry.
            return "unknown";
        }

        // ── TrySpawnEventBoss ─────────────────────────────────────────────────
        // Spawns a boss-tagged entity chosen for the biome at `position`,
        // using the main spawn controller and the given game stage.
        public static bool TrySpawnEventBoss(
            UnityEngine.Vector3 position,
            int                 gameStage,
            out string          spawnedClass)
        {
            // Cleared first so that every false return leaves spawnedClass empty.
            spawnedClass = string.Empty;
            try
            {
                // No boss is spawned while a blood moon is active; the suppression is logged.
                if (IsBloodMoonActive())
                {
                    LogPink("[GARDENIA-SpawnDebug] ⏸ TrySpawnEventBoss suppressed — bloodmoon active");
                    return false;
                }

                // Without a main controller, it returns false silently.
                if (!TryGetController(out ServerSpawnController controller))
                    return false;

                // Detect biome at spawn position.
                string biomeName = "pine_forest";
                // The biome is read directly here; any failure keeps "pine_forest", so selection
                // always has a biome to work with.
                try
                {
                    World world = GameManager.Instance?.World;
                    if (world != null)
                    {
                        BiomeDefinition biome = world.GetBiome((int)position.x, (int)position.z);
                        if (biome != null && !string.IsNullOrEmpty(biome.m_sBiomeName))
                            biomeName = biome.m_sBiomeName.ToLowerInvariant();
                    }
                }
                catch { }

                // Select a boss from the biome pool; if the biome has no boss
                // candidate, retry across the other biomes.
                string selectedClass = string.Empty;
                // SharedRandom is shared across callers and System.Random is not thread-safe, so
                // every selection that draws from it runs under RandomSync.
                lock (RandomSync)
                {
                    if (!controller.TrySelectEntityClass(gameStage, biomeName, true, SharedRandom, true, true, out selectedClass) || string.IsNullOrWhiteSpace(selectedClass))
                    {
                        // Reset in case the failed call left a whitespace value in the out
                        // parameter, so that empty keeps meaning "nothing chosen".
                        selectedClass = string.Empty;
                        // The fallback biomes are tried in this fixed order; the biome already
                        // tried is skipped, and the first non-empty pick stops the loop.
                        string[] fallback = { "pine_forest", "burnt_forest", "desert", "snow", "wasteland" };
                        foreach (string fb in fallback)
                        {
                            if (string.Equals(fb, biomeName, StringComparison.OrdinalIgnoreCase)) continue;
                            if (controller.TrySelectEntityClass(gameStage, fb, true, SharedRandom, true, true, out selectedClass) && !string.IsNullOrWhiteSpace(selectedClass))
                                break;
                            // Cleared after each failed fallback so that a value from a failed try
                            // is never mistaken for a result when the list runs out.
                            selectedClass = string.Empty;
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(selectedClass)) return false;

                // A class id of 0 is treated as unresolved, and the spawn is abandoned.
                int classId = ResolveEntityClassId(selectedClass);
                if (classId == 0) return false;

                // via describes the spawn route that worked; it is used only in the log line.
                if (!TrySpawnEntityByClassIdAtPosition(classId, position, out string via)) return false;

                spawnedClass = selectedClass;
                LogPink($"[GARDENIA-SpawnDebug] ★ [EVENT] heatmap boss spawned: {selectedClass}" +
                        $" biome={biomeName} gs={gameStage} @ ({(int)position.x},{(int)position.y},{(int)position.z}) via {via}");
                return true;
            }
            catch (Exception ex)
            {
                LogPink("[GARDENIA-SpawnDebug] TrySpawnEventBoss error: " + ex.Message);
                return false;
            }
        }

        // ── TrySpawnEventBossForHeatmap ───────────────────────────────────────
        // Spawns a heatmap boss. With absoluteBossTier <= 0 the boss is chosen
        // by game stage; otherwise the highest available tier up to
        // absoluteBossTier is used, falling back to the other biomes.
        // Tiers 1-4 below the controller's activation stage use the low-GS controller.
        public static bool TrySpawnEventBossForHeatmap(
            UnityEngine.Vector3 position,
            int                 gameStage,
            int                 absoluteBossTier,
            out string          spawnedClass,
            out int             spawnedEntityId,
            out int             detectedBossTier)
        {
            // All three outputs get failure values up front: an empty class, entity id -1 and tier
            // 0.
            spawnedClass = string.Empty;
            spawnedEntityId = -1;
            detectedBossTier = 0;
            try
            {
                if (IsBloodMoonActive())
                {
                    LogPink("[GARDENIA-SpawnDebug] ⏸ TrySpawnEventBossForHeatmap suppressed — bloodmoon active");
                    return false;
                }

                if (!TryGetController(out ServerSpawnController controller))
                    return false;

                ServerSpawnController lowGsController = null;
                // The low-GS controller is used only for absolute tiers 1-4 when the stage is
                // below the main controller's activation stage. Because && short-circuits,
                // TryGetControllerLowGs is called only when both earlier checks pass; if it fails,
                // the main controller stays in use.
                bool useLowGs = absoluteBossTier > 0 && absoluteBossTier <= 4
                    && gameStage < controller.GetActivationGameStage()
                    && TryGetControllerLowGs(out lowGsController);
                if (useLowGs)
                    controller = lowGsController;

                // Detect biome at spawn position.
                string biomeName = "pine_forest";
                try
                {
                    World world = GameManager.Instance?.World;
                    if (world != null)
                    {
                        BiomeDefinition biome = world.GetBiome((int)position.x, (int)position.z);
                        if (biome != null && !string.IsNullOrEmpty(biome.m_sBiomeName))
                            biomeName = biome.m_sBiomeName.ToLowerInvariant();
                    }
                }
                catch { }

                // These are the same fallback biomes and order as TrySpawnEventBoss, declared
                // outside the lock so both branches can use them.
                string[] fallback = { "pine_forest", "burnt_forest", "desert", "snow", "wasteland" };
                string selectedClass = string.Empty;
                int bossTier = 0;
                lock (RandomSync)
                {
                    // The low-GS path ignores the absolute tier for selection and picks by game
                    // stage like TrySpawnEventBoss; the tier is then read back from the chosen
                    // class.
                    if (absoluteBossTier <= 0 || useLowGs)
                    {
                        if (!controller.TrySelectEntityClass(gameStage, biomeName, true, SharedRandom, true, true, out selectedClass) || string.IsNullOrWhiteSpace(selectedClass))
                        {
                            selectedClass = string.Empty;
                            foreach (string fb in fallback)
                            {
                                if (string.Equals(fb, biomeName, StringComparison.OrdinalIgnoreCase)) continue;
                                if (controller.TrySelectEntityClass(gameStage, fb, true, SharedRandom, true, true, out selectedClass) && !string.IsNullOrWhiteSpace(selectedClass))
                                    break;
                                selectedClass = string.Empty;
                            }
                        }
                        // The tier is looked up only when a class was found; otherwise bossTier
                        // stays 0.
                        if (!string.IsNullOrWhiteSpace(selectedClass))
                            controller.TryGetEntityTier(gameStage, selectedClass, out bossTier);
                    }
                    else
                    {
                        int targetTier = absoluteBossTier;
                        // A positive max tier caps the request to what the biome has. A max of 0
                        // or less leaves the requested tier unchanged, and the descending loop
                        // below finds whatever exists.
                        int maxTier = controller.GetMaxAvailableBossTier(biomeName);
                        if (maxTier > 0 && targetTier > maxTier)
                            targetTier = maxTier;

                        // Walks down from the target tier and stops at the first hit. Example:
                        // request 12 with maxTier 9 tries 9, 8, … down to 1.
                        for (int tier = targetTier; tier >= 1 && string.IsNullOrWhiteSpace(selectedClass); tier--)
                            controller.TrySelectBossAtAbsoluteTier(tier, biomeName, SharedRandom, out selectedClass);

                        if (string.IsNullOrWhiteSpace(selectedClass))
                        {
                            foreach (string fb in fallback)
                            {
                                if (string.Equals(fb, biomeName, StringComparison.OrdinalIgnoreCase)) continue;
                                int fbMaxTier = controller.GetMaxAvailableBossTier(fb);
                                // Each fallback biome starts at the lower of the target and its
                                // own max tier, so a biome topping out at tier 6 is searched from
                                // 6 down for a target of 9.
                                for (int tier = fbMaxTier > 0 ? Math.Min(targetTier, fbMaxTier) : targetTier; tier >= 1 && string.IsNullOrWhiteSpace(selectedClass); tier--)
                                    controller.TrySelectBossAtAbsoluteTier(tier, fb, SharedRandom, out selectedClass);
                                if (!string.IsNullOrWhiteSpace(selectedClass))
                                    break;
                            }
                        }

                        // The reported tier is the clamped target, not the tier where the
                        // descending search succeeded. A target of 9 filled at tier 7 still
                        // reports 9.
                        bossTier = !string.IsNullOrWhiteSpace(selectedClass) ? targetTier : 0;
                    }
                }

                if (string.IsNullOrWhiteSpace(selectedClass)) return false;

                int classId = ResolveEntityClassId(selectedClass);
                if (classId == 0) return false;

                // The capture flag is raised and the last id reset to -1 before spawning, so the
                // id read after a successful spawn is -1 unless it was recorded during this spawn.
                _captureEventBossNextSpawn = true;
                LastEventBossEntityId = -1;
                if (!TrySpawnEntityByClassIdAtPosition(classId, position, out string via))
                {
                    // The flag is lowered on failure so it does not carry over to an unrelated
                    // later spawn.
                    _captureEventBossNextSpawn = false;
                    return false;
                }

                spawnedClass = selectedClass;
                // This may still be -1 even though the spawn reported success; callers must handle
                // that.
                spawnedEntityId = LastEventBossEntityId;
                detectedBossTier = bossTier;
                LogPink(string.Format("[GARDENIA-SpawnDebug] ★ [HEATMAP BOSS] {0}  tier={1}  biome={2}  gs={3}  ctrl={4}  entityId={5}  @ ({6},{7},{8})  via {9}",
                    selectedClass, bossTier, biomeName, gameStage, useLowGs ? "lowgs" : "main", spawnedEntityId,
                    (int)position.x, (int)position.y, (int)position.z, via));
                return true;
            }
            catch (Exception ex)
            {
                LogPink("[GARDENIA-SpawnDebug] TrySpawnEventBossForHeatmap error: " + ex.Message);
                return false;
            }
        }

        // ── SpawnHeatmapEscortZombies ─────────────────────────────────────────
        // Spawns `count` zombies of `absoluteTier` (or the next lower tier
        // available) scattered around centerPos.
        public static void SpawnHeatmapEscortZombies(
            UnityEngine.Vector3 centerPos,
            int                 gameStage,
            int                 absoluteTier,
            int                 count)
        {
            try
            {
                // A zero or negative count is a no-op and is not logged.
                if (count <= 0) return;
                if (IsBloodMoonActive())
                {
                    LogPink("[GARDENIA-SpawnDebug] ⏸ SpawnHeatmapEscortZombies suppressed — bloodmoon active");
                    return;
                }

                if (!TryGetController(out ServerSpawnController controller)) return;

                ServerSpawnController lowGsController = null;
                // This is the same low-GS switch rule as the heatmap boss: absolute tier 1-4,
                // stage below activation, and a low-GS controller available.
                if (absoluteTier > 0 && absoluteTier <= 4
                    && gameStage < controller.GetActivationGameStage()
                    && TryGetControllerLowGs(out lowGsController))
                    controller = lowGsController;

                string biomeName = "pine_forest";
                try
                {
                    World world = GameManager.Instance?.World;
                    if (world != null)
                    {
                        BiomeDefinition biome = world.GetBiome((int)centerPos.x, (int)centerPos.z);
                        if (biome != null && !string.IsNullOrEmpty(biome.m_sBiomeName))
                            biomeName = biome.m_sBiomeName.ToLowerInvariant();
                    }
                }
                catch { }

                // This counts only successful spawns, for the summary log.
                int spawned = 0;
                // Each escort is picked independently, so one call can mix classes and tiers.
                for (int i = 0; i < count; i++)
                {
                    string zombieClass = string.Empty;
                    lock (RandomSync)
                    {
                        // Descends from absoluteTier to 1 until some class is found. With
                        // absoluteTier 0 or less the loop never runs, every escort is skipped, and
                        // the log reports 0/count.
                        for (int tier = absoluteTier; tier >= 1 && string.IsNullOrWhiteSpace(zombieClass); tier--)
                            controller.TrySelectAnyAtAbsoluteTier(tier, biomeName, SharedRandom, out zombieClass);
                    }
                    // A failed pick or an unresolved class id skips only that escort; the loop
                    // continues with the next.
                    if (string.IsNullOrWhiteSpace(zombieClass)) continue;

                    int zClassId = ResolveEntityClassId(zombieClass);
                    if (zClassId == 0) continue;

                    // Random angle and a distance of 5-13 m so zombies don't stack.
                    double angle = SharedRandom.NextDouble() * Math.PI * 2.0;
                    // Distance is uniform in [5, 13) metres. With angle 0 and dist 5, the zombie
                    // lands 5 m along +x from the center.
                    double dist  = 5.0 + SharedRandom.NextDouble() * 8.0;
                    UnityEngine.Vector3 spos = new UnityEngine.Vector3(
                        centerPos.x + (float)(Math.Cos(angle) * dist),
                        centerPos.y,
                        centerPos.z + (float)(Math.Sin(angle) * dist));
                    try
                    {
                        World w = GameManager.Instance?.World;
                        // Snaps the height to 1 m above the terrain at the offset point. If the
                        // world or height lookup fails, the center's y is kept.
                        if (w != null) spos.y = w.GetTerrainHeight((int)spos.x, (int)spos.z) + 1f;
                    }
                    catch { }

                    // The spawn route is discarded; only success counts toward the total.
                    if (TrySpawnEntityByClassIdAtPosition(zClassId, spos, out _))
                        spawned++;
                }

                // Logged even when nothing spawned, which shows a shortfall such as 0/4.
                LogPink($"[GARDENIA-SpawnDebug] ▶ Escort zombies: {spawned}/{count} spawned  tier={absoluteTier}  biome={biomeName}  @ ({(int)centerPos.x},{(int)centerPos.z})");
            }
            catch (Exception ex)
            {
                LogPink("[GARDENIA-SpawnDebug] SpawnHeatmapEscortZombies error: " + ex.Message);
            }
        }

        // ── GetHighestPlayerGsNearPosition ────────────────────────────────────
        // Returns the highest game stage among all players within `radius` metres of `position`.
        public static int GetHighestPlayerGsNearPosition(UnityEngine.Vector3 position, float radius)
        {
            try
            {
                // Returns -1 for no world, no players, nobody in range, or any exception, so -1
                // means "no usable player".
                World world = GameManager.Instance?.World;
                if (world == null) return -1;

                List<EntityPlayer> players = world.GetPlayers();
                if (players == null || players.Count == 0) return -1;

                int highest = -1;
                for (int i = 0; i < players.Count; i++)
                {
                    EntityPlayer p = players[i];
                    if (p == null) continue;
                    // Players whose entity id can't be read are skipped rather than failing the
                    // whole scan.
                    if (!TryGetEntityId(p, out int pid)) continue;

                    // The player is re-resolved through the world by id to get a live EntityAlive
                    // and its current position.
                    EntityAlive pa = world.GetEntity(pid) as EntityAlive;
                    if (pa == null) continue;

                    // The distance is horizontal only: both y values are zeroed. Example: a player
                    // at (3, 50, 4) is 5 m from (0, 0, 0). The radius test is inclusive.
                    UnityEngine.Vector3 pos2d = new UnityEngine.Vector3(pa.position.x, 0f, pa.position.z);
                    UnityEngine.Vector3 epos2d = new UnityEngine.Vector3(position.x, 0f, position.z);
                    if (UnityEngine.Vector3.Distance(pos2d, epos2d) > radius) continue;

                    // A player in range whose game stage can't be read doesn't raise the result.
                    if (TryGetGameStage(p, out int pgs) && pgs > highest)
                        highest = pgs;
                }
                return highest;
            }
            catch { return -1; }
        }

        // ── GetPlayerIdsNearPosition ──────────────────────────────────────────
        // Returns the entity ids of all players within `radius` metres of `position`.
        public static List<int> GetPlayerIdsNearPosition(UnityEngine.Vector3 position, float radius)
        {
            // The list is created before the try so callers always get a list, never null.
            var ids = new List<int>();
            try
            {
                World world = GameManager.Instance?.World;
                if (world == null) return ids;

                List<EntityPlayer> players = world.GetPlayers();
                if (players == null) return ids;

                for (int i = 0; i < players.Count; i++)
                {
                    EntityPlayer p = players[i];
                    if (p == null) continue;
                    if (!TryGetEntityId(p, out int pid)) continue;

                    EntityAlive pa = world.GetEntity(pid) as EntityAlive;
                    if (pa == null) continue;

                    UnityEngine.Vector3 pos2d = new UnityEngine.Vector3(pa.position.x, 0f, pa.position.z);
                    UnityEngine.Vector3 epos2d = new UnityEngine.Vector3(position.x, 0f, position.z);
                    // Uses the same horizontal, inclusive-radius test as
                    // GetHighestPlayerGsNearPosition.
                    if (UnityEngine.Vector3.Distance(pos2d, epos2d) > radius) continue;

                    ids.Add(pid);
                }
            }
            catch { }
            // Ids collected before an exception are still returned, so a failure mid-scan yields a
            // partial list.
            return ids;
        }

        /// <summary>
        /// Reads the world's isEventBloodMoon field by reflection. Returns false for no world, a
        /// missing field or any exception, so spawning goes ahead whenever the state can't be read.
        /// </summary>
        private static bool IsBloodMoonActive()
        {
            try
            {
                World world = GameManager.Instance?.World;
                if (world == null) return false;

                FieldInfo field = world.GetType().GetField("isEventBloodMoon", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return field != null && (bool)field.GetValue(world);
            }
            catch { return false; }
        }

        // ─────────────────────────────────────────────────────────────────────
        // HEATMAP THREAT BUFF
        //
        // Applies/removes a biome-specific heat buff based on the biome
        // escalation level pushed by the Events module via BiomeEscalationLevels:
        //   • Level 0: buffGARDENIAHeatL0 while the biome still has heat,
        //     buffGARDENIASafeZone in safe biomes, otherwise no buff.
        //   • Levels 1-5: buffGARDENIAHeatLxTy (x = biome level, y = boss tier 5-15).
        // Buffs are re-applied every 8 s or whenever they have vanished.
        //
        // The heat percentage (0-100) is also stored as the "gardeniaHeatPct" CVar.
        // Players at or below the newbie game stage cap get the protection buff.
        public static void UpdateHeatmapThreatBuffs()
        {
            // Runs three stages in order: leader-group purge, purge of stale player dictionaries,
            // then buff application per live player. Any exception ends the whole pass silently.
            try
            {
                World world = GameManager.Instance?.World;
                if (world == null) return;

                List<EntityPlayer> players = world.GetPlayers();
                if (players == null) return;

                // ── Leader group cleanup: remove entries whose leader is dead or gone ──
                // so the dictionary doesn't grow unbounded.
                if (ActiveLeaderGroups.Count > 0)
                {
                    // Dead leader ids are gathered first and removed in a second pass, so the key
                    // collection is not changed while it is being enumerated.
                    var deadLeaders = new List<int>();
                    foreach (int leaderId in ActiveLeaderGroups.Keys)
                    {
                        EntityAlive leader = world.GetEntity(leaderId) as EntityAlive;
                        // A leader id that no longer resolves to an EntityAlive counts as gone,
                        // just like a dead leader.
                        if (leader == null || leader.IsDead()) deadLeaders.Add(leaderId);
                    }
                    foreach (int leaderId in deadLeaders)
                    {
                        ActiveLeaderGroups.TryRemove(leaderId, out _);
                    }
                }

                // ── Per-player buff cleanup ───────────────────────────────────
                // Remove stale entries for players who have left the server
                // so the dictionary doesn't grow indefinitely.
                if (_playerHeatBuffKey.Count > 0)
                {
                    // The ids of players currently on the server; anything in the heat-key map not
                    // in this set is stale.
                    var currentIds = new HashSet<int>();
                    for (int i = 0; i < players.Count; i++)
                    {
                        if (players[i] != null && TryGetEntityId(players[i], out int pid))
                            currentIds.Add(pid);
                    }
                    var stale = new List<int>();
                    foreach (var kvp in _playerHeatBuffKey)
                    {
                        if (!currentIds.Contains(kvp.Key)) stale.Add(kvp.Key);
                    }
                    foreach (int staleId in stale)
                    {
                        // All three per-player maps are purged together. The trigger is only the
                        // heat-key map, so timer entries for a player who never got a heat key are
                        // not removed here.
                        _playerHeatBuffKey.Remove(staleId);
                        _playerHeatBuffLastApplyTime.Remove(staleId);
                        _playerNewbieProtectionBuffLastApplyTime.Remove(staleId);
                    }
                }

                // Only live players are processed. Dead players keep their entries because they
                // are still in the player list.
                for (int i = 0; i < players.Count; i++)
                {
                    EntityPlayer player = players[i];
                    if (player == null) continue;
                    if (!TryGetEntityId(player, out int pid)) continue;

                    EntityAlive pa = world.GetEntity(pid) as EntityAlive;
                    if (pa == null || pa.IsDead()) continue;

                    // The newbie buff is handled before the heat buff. Each call catches its own
                    // errors, so one failing doesn't stop the other.
                    ApplyNewbieProtectionBuff(pa, pid);
                    ApplyHeatmapThreatBuff(pa, pid);
                }
            }
            catch { }
        }

        /// <summary>
        /// Keeps NewbieProtectionBuffName on players at or below NewbieProtectionMaxGameStage and
        /// strips it from everyone else. A per-player timestamp limits re-applies.
        /// </summary>
        private static void ApplyNewbieProtectionBuff(EntityAlive player, int entityId)
        {
            try
            {
                // The timer is dropped when the player or buff container is missing, so the next
                // valid call re-applies at once.
                if (player == null || player.Buffs == null)
                {
                    _playerNewbieProtectionBuffLastApplyTime.Remove(entityId);
                    return;
                }

                // An unreadable game stage is treated like exceeding the cap. The cap itself is
                // inclusive: a stage equal to NewbieProtectionMaxGameStage still gets the buff.
                if (!TryGetGameStage(player, out int displayGs) || displayGs > NewbieProtectionMaxGameStage)
                {
                    if (player.Buffs.HasBuff(NewbieProtectionBuffName))
                        player.Buffs.RemoveBuff(NewbieProtectionBuffName, player.entityId, true);
                    _playerNewbieProtectionBuffLastApplyTime.Remove(entityId);
                    return;
                }

                float now = Time.realtimeSinceStartup;
                // Re-applies if there is no record, if 8 s have passed, or if the buff is gone.
                // Example: applied at 100 s, a check at 105 s with the buff present does nothing,
                // and a check at 108 s re-applies.
                if (!_playerNewbieProtectionBuffLastApplyTime.TryGetValue(entityId, out float lastApply)
                    || now - lastApply >= HeatBuffRefreshIntervalSeconds
                    || !player.Buffs.HasBuff(NewbieProtectionBuffName))
                {
                    player.Buffs.AddBuff(NewbieProtectionBuffName, HeatBuffAppliedDurationSeconds, true, false, -1f);
                    _playerNewbieProtectionBuffLastApplyTime[entityId] = now;
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the tiered buff name. Level 3, tier 12 gives "buffGARDENIAHeatL3T12".
        /// </summary>
        private static string GetHeatBuffName(int level, int tier)
        {
            return "buffGARDENIAHeatL" + level + "T" + tier;
        }

        /// <summary>
        /// Picks exactly one heat-related buff for the player's biome, or none, and encodes the
        /// choice as an int key in _playerHeatBuffKey. It removes the previous buff only when the
        /// key changes and refreshes the current one on the 8 s timer.
        /// </summary>
        private static void ApplyHeatmapThreatBuff(EntityAlive player, int entityId)
        {
            try
            {
                Vector3 pos = player.position;
                int biomeLvl  = 0;
                int bossTier  = 0;
                string biomeName = "pine_forest";

                World world = GameManager.Instance?.World;
                if (world != null)
                {
                    // The biome comes from the reflective resolver, so an unresolved biome is
                    // "unknown" and finds no level or tier below.
                    biomeName = GetBiomeNameAt(world, (int)pos.x, (int)pos.z);
                    // Safe biomes never read escalation data, so they stay at level 0 and tier 0.
                    if (!IsSafeBiomeByModule(biomeName))
                    {
                        if (BiomeEscalationLevels.TryGetValue(biomeName, out int lvl))
                            biomeLvl = lvl;
                        if (BiomeBossTiers.TryGetValue(biomeName, out int tier))
                            bossTier = tier;
                    }
                    // Safe biomes stay at level 0.
                }

                // ── Heat percentage CVar ─────────────────────────────────────────
                // Read from the Events module's HeatmapGrid.GetBiomeHeatPercent,
                // resolved once via reflection. Set unconditionally — safe biomes
                // report 0 — so the CVar always reflects the player's current location.
                float heatPct = 0f;
                try
                {
                    // The flag is set before the lookup, so a failed lookup is never retried. The
                    // method then stays null and heat reads as 0 from then on.
                    if (!_heatmapGetBiomeHeatPercentMethodResolved)
                    {
                        _heatmapGetBiomeHeatPercentMethodResolved = true;
                        Type heatmapGridType = HarmonyLib.AccessTools.TypeByName(
                            "SylanoCustomZombieEvents.HeatmapGrid");
                        if (heatmapGridType != null)
                        {
                            _heatmapGetBiomeHeatPercentMethod = heatmapGridType.GetMethod(
                                "GetBiomeHeatPercent",
                                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                                null, new[] { typeof(string) }, null);
                        }
                    }
                    if (_heatmapGetBiomeHeatPercentMethod != null)
                    {
                        if (!IsSafeBiomeByModule(biomeName))
                        {
                            // The boxed result is unboxed straight to float. Any other return type
                            // throws, is swallowed, and leaves heatPct at 0.
                            heatPct = (float)_heatmapGetBiomeHeatPercentMethod.Invoke(
                                null, new object[] { biomeName });
                        }
                    }
                }
                catch { }
                // The CVar gets the rounded value while the checks below use the raw value. At 0.6
                // % heat the CVar shows 1, but the L0 buff (which needs ≥ 1) is not chosen.
                player.Buffs.SetCustomVar("gardeniaHeatPct", (float)Math.Round(heatPct), true);

                // Target buff key: level*100 + tier for levels 1-5 (tier 5-15);
                // -1 = buffGARDENIAHeatL0 (level 0 with heat), -2 = buffGARDENIASafeZone
                // (safe biome), 0 = no buff.
                int clampedBiomeLvl = Math.Min(Math.Max(biomeLvl, 0), MaxHazardLevel);
                // Only when the level is positive, the tier is clamped to 5..15, and a missing
                // tier (0) becomes 5. Level 2 with no tier gives key 205; level 7 with tier 20
                // gives 515.
                int clampedBossTier = (clampedBiomeLvl > 0)
                    ? Math.Min(Math.Max(bossTier > 0 ? bossTier : 5, 5), 15) : 0;
                bool useHeatZeroBuff = clampedBiomeLvl == 0 && heatPct >= 1f;
                // The safe-zone buff applies only to a level-0 safe biome without measurable heat;
                // heat takes precedence.
                bool useSafeZoneBuff = clampedBiomeLvl == 0
                    && !useHeatZeroBuff
                    && IsSafeBiomeByModule(biomeName);
                // Because the tier is at most 15, level*100 + tier decodes back cleanly with /100
                // and %100.
                int targetKey = clampedBiomeLvl > 0
                    ? clampedBiomeLvl * 100 + clampedBossTier
                    : (useHeatZeroBuff ? -1
                        : (useSafeZoneBuff ? -2 : 0));

                int currentKey;
                // A missing entry leaves currentKey at 0, the same as "no buff".
                _playerHeatBuffKey.TryGetValue(entityId, out currentKey);

                // The first time a player with no recorded key needs no buff, every possible heat
                // buff is swept. That is 55 tiered buffs (5 levels × 11 tiers) plus L0 and
                // SafeZone. Recording 0 afterwards means the sweep runs once, until the entry is
                // purged as stale.
                if (targetKey == 0 && !_playerHeatBuffKey.ContainsKey(entityId))
                {
                    // Clear any leftover heat buffs once while the player has no recorded key.
                    for (int l = 1; l <= MaxHazardLevel; l++)
                    {
                        for (int tClear = 5; tClear <= 15; tClear++)
                        {
                            string staleBuff = GetHeatBuffName(l, tClear);
                            if (player.Buffs.HasBuff(staleBuff))
                                player.Buffs.RemoveBuff(staleBuff, player.entityId, true);
                        }
                    }
                    if (player.Buffs.HasBuff("buffGARDENIAHeatL0"))
                        player.Buffs.RemoveBuff("buffGARDENIAHeatL0", player.entityId, true);
                    if (player.Buffs.HasBuff("buffGARDENIASafeZone"))
                        player.Buffs.RemoveBuff("buffGARDENIASafeZone", player.entityId, true);
                    _playerHeatBuffKey[entityId] = 0;
                    _playerHeatBuffLastApplyTime.Remove(entityId);
                    return;
                }

                // On a key change only the previously recorded buff is removed; the new one is
                // added further down.
                if (currentKey != targetKey)
                {
                    if (currentKey > 0)
                    {
                        // Decodes the old key. For example, 312 removes "buffGARDENIAHeatL3T12".
                        string oldBuff = GetHeatBuffName(currentKey / 100, currentKey % 100);
                        if (player.Buffs.HasBuff(oldBuff))
                            player.Buffs.RemoveBuff(oldBuff, player.entityId, true);
                    }
                    else if (currentKey == -2)
                    {
                        if (player.Buffs.HasBuff("buffGARDENIASafeZone"))
                            player.Buffs.RemoveBuff("buffGARDENIASafeZone", player.entityId, true);
                    }
                    else if (currentKey == -1)
                    {
                        if (player.Buffs.HasBuff("buffGARDENIAHeatL0"))
                            player.Buffs.RemoveBuff("buffGARDENIAHeatL0", player.entityId, true);
                    }
                    // Clearing the timestamp forces the new buff to be applied in this same call.
                    _playerHeatBuffKey[entityId] = targetKey;
                    _playerHeatBuffLastApplyTime.Remove(entityId);
                }

                // Key 0 means no buff, and the timer is cleared so a later non-zero key applies
                // immediately.
                if (targetKey == 0) { _playerHeatBuffLastApplyTime.Remove(entityId); return; }

                // Maps the key to a buff name: positive keys to a tiered name, -1 to the L0 buff,
                // -2 to the safe-zone buff.
                string targetBuff = targetKey > 0
                    ? GetHeatBuffName(targetKey / 100, targetKey % 100)
                    : (targetKey == -1 ? "buffGARDENIAHeatL0" : "buffGARDENIASafeZone");
                float now = Time.realtimeSinceStartup;
                // Re-apply when (a) enough time has elapsed since the last apply, or
                // (b) the buff has vanished for any reason.
                if (!_playerHeatBuffLastApplyTime.TryGetValue(entityId, out float lastApply)
                    || now - lastApply >= HeatBuffRefreshIntervalSeconds
                    || !player.Buffs.HasBuff(targetBuff))
                {
                    // Uses the same 8 s / missing-buff rule and HeatBuffAppliedDurationSeconds as
                    // the newbie buff.
                    player.Buffs.AddBuff(targetBuff, HeatBuffAppliedDurationSeconds, true, false, -1f);
                    _playerHeatBuffLastApplyTime[entityId] = now;
                }
            }
            catch { }
        }

        // ── Storm Detection ───────────────────────────────────────────────────
        // Reflects into the game's WeatherManager to detect active storm/rain
        // at the given world position. The threshold is
        // Settings.StormEvents.MinStormIntensity (default 0.3). Results are
        // cached per biome for StormCacheTtl seconds because the reflection
        // probes are expensive and this method is called once per zombie spawn.
        public static bool IsStormActive(UnityEngine.Vector3 pos)
        {
            try
            {
                // Cache key = biome name (weather is constant within a biome).
                string cacheKey = "__global__";
                // When the biome can't be read, every position shares the "__global__" cache slot.
                try
                {
                    GameManager gm = GameManager.Instance;
                    World w = gm?.World;
                    if (w != null)
                    {
                        BiomeDefinition biome = w.GetBiome((int)pos.x, (int)pos.z);
                        if (biome != null && !string.IsNullOrEmpty(biome.m_sBiomeName))
                            cacheKey = biome.m_sBiomeName.ToLowerInvariant();
                    }
                }
                catch { }

                // Each cache entry holds (result, expiry time) on the realtimeSinceStartup clock.
                float now = UnityEngine.Time.realtimeSinceStartup;
                // A cached result is used only while now is strictly before its expiry.
                if (_stormCache.TryGetValue(cacheKey, out var cached) && now < cached.expiry)
                    return cached.isActive;

                // The result probed at this position is reused for every position in the same
                // biome until the entry expires.
                bool result = DetectStormInternal(pos);
                _stormCache[cacheKey] = (result, now + StormCacheTtl);
                return result;
            }
            catch { return false; }
        }

        /// <summary>
        /// Probes WeatherManager.Instance by reflection in three stages, stopping at the first
        /// positive reading: known methods, then known properties, then fields on a current weather
        /// package. Returns whether the reading reaches the threshold; any exception gives false.
        /// </summary>
        private static bool DetectStormInternal(UnityEngine.Vector3 pos)
        {
            try
            {
                // Falls back to 0.3 when Settings or StormEvents is null.
                float threshold = Settings?.StormEvents?.MinStormIntensity ?? 0.3f;

                Type wm = HarmonyLib.AccessTools.TypeByName("WeatherManager");
                if (wm == null) return false;

                // Only a public static Instance property is accepted; without it the method
                // reports no storm.
                object manager = wm.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (manager == null) return false;

                float storm = 0f;

                foreach (string methodName in new[] { "GetStormStrength", "GetStormIntensity", "GetBlizzardStrength", "GetCurrentStormValue", "GetPrecipitation", "GetCurrentPrecipitation" })
                {
                    MethodInfo m = wm.GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    if (m == null) continue;

                    // Only parameterless methods and (float, float) methods are invoked; the
                    // latter get the position's x and z. Other signatures leave result null and
                    // are skipped.
                    ParameterInfo[] ps = m.GetParameters();
                    object result = null;
                    if (ps.Length == 0)
                        result = m.Invoke(manager, null);
                    else if (ps.Length == 2 && ps[0].ParameterType == typeof(float) && ps[1].ParameterType == typeof(float))
                        result = m.Invoke(manager, new object[] { pos.x, pos.z });

                    if (result != null)
                    {
                        // A result that can't convert to float throws, and the outer catch makes
                        // the whole probe return false.
                        storm = Convert.ToSingle(result);
                        if (storm > 0f) break;
                    }
                }

                if (storm <= 0f)
                {
                    // Properties are tried only if no method gave a positive value. A null
                    // property value converts to 0 and the search moves on.
                    foreach (string propName in new[] { "StormValue", "StormStrength", "PrecipitationValue", "WeatherIntensity", "RainValue", "BlizzardValue" })
                    {
                        PropertyInfo p = HarmonyLib.AccessTools.Property(wm, propName);
                        if (p == null) continue;
                        object v = p.GetValue(manager);
                        storm = Convert.ToSingle(v);
                        if (storm > 0f) break;
                    }
                }

                if (storm <= 0f)
                {
                    foreach (string fieldName in new[] { "CurrentWeatherPackage", "currentWeatherPackage", "CurrentWeather", "currentWeather" })
                    {
                        PropertyInfo pkg = HarmonyLib.AccessTools.Property(wm, fieldName);
                        // Each package name is tried as a property first, then as a field, using
                        // whichever yields a non-null object.
                        object pkgVal = pkg != null ? pkg.GetValue(manager) : HarmonyLib.AccessTools.Field(wm, fieldName)?.GetValue(manager);
                        if (pkgVal == null) continue;

                        // Unlike the earlier stages, this takes the maximum over all matching
                        // fields of the package rather than the first positive one.
                        foreach (string rainFieldName in new[] { "rain", "snow", "blizzard", "storm", "stormStrength", "precipitationValue" })
                        {
                            FieldInfo rf = pkgVal.GetType().GetField(rainFieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                            if (rf == null) continue;
                            float rv = Convert.ToSingle(rf.GetValue(pkgVal));
                            storm = Math.Max(storm, rv);
                        }
                        if (storm > 0f) break;
                    }
                }

                // The threshold is inclusive: a reading of exactly 0.3 with the default threshold
                // counts as a storm.
                return storm >= threshold;
            }
            catch { return false; }
        }
    }
}
