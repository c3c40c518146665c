/*
 * Builds follower groups for spawned leaders, estimates the blood-moon boss chance, resolves
 * wilderness and minion tiers, counts living non-player entities per map cell, and writes
 * throttled colour-coded logs. EnqueueFollowersFromLeader picks a tier and class for each follower
 * and tries to spawn it around the leader. Followers that cannot be placed there go into
 * PendingFollowersByKey under a key that BuildFollowerQueueKey produces, and TryDequeueFollower
 * drains them later by the same key. Every draw from SharedRandom is made while holding
 * RandomSync, and the queues are touched only while holding FollowerSync. Reflected spawn methods,
 * the resolved boss-chance method and per-cell counts are cached in static fields after their
 * first lookup.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using HarmonyLib;
using Platform;
using UnityEngine;

namespace GarroRel
{
    public static partial class SpawnDebugPatcher
    {
        /// <summary>
        /// Returns true only when a spawn target player resolves and carries the named buff; a
        /// failed lookup, a null player or a null buff list each give false.
        /// </summary>
        private static bool HasHeatmapImmunityBuffForCurrentSpawn()
        {
            EntityPlayer targetPlayer;
            if (!TryGetSpawnTargetPlayer(out targetPlayer))
            {
                return false;
            }

            return targetPlayer != null
                && targetPlayer.Buffs != null
                && targetPlayer.Buffs.HasBuff("buffGARDENIAInjectableHeatmapImmunity");
        }

        /// <summary>
        /// Takes the world time modulo 24000 ticks per day and divides by 1000 ticks per hour,
        /// giving 0 to 23; for example 30500 becomes 6500 and then hour 6. Returns -1 when there is
        /// no world or the lookup throws.
        /// </summary>
        private static int GetCurrentGameHour()
        {
            try
            {
                GameManager gm = GameManager.Instance;
                World world = gm != null ? gm.World : null;
                if (world == null)
                {
                    return -1;
                }

                ulong worldTime = world.GetWorldTime();
                ulong hourTicks = worldTime % 24000UL;
                return (int)(hourTicks / 1000UL);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Produces "group|band|biome|N or D|context", for example "g|band|desert|N|Context".
        /// Enqueue and dequeue find the same queue only when they build the key from identical
        /// inputs. A null group becomes "none", and a null biome concatenates as an empty segment.
        /// </summary>
        private static string BuildFollowerQueueKey(
            int gameStage,
            string groupName,
            string biome,
            bool isNight,
            SpawnContextCategory context)
        {
            string gsBand = ResolveGsBand(gameStage);
            string safeGroup = groupName ?? "none";
            return safeGroup + "|" + gsBand + "|" + biome + "|" + (isNight ? "N" : "D") + "|" + context.ToString();
        }

        /// <summary>
        /// Counts living EntityAlive instances that are not players inside a square of whole cells
        /// centred on (cx, cz). The result is cached for 3 seconds of real time per packed cell
        /// key. A missing world, a missing entity list or an exception returns 0 and leaves the
        /// cache unchanged.
        /// </summary>
        private static int CountZombiesInCell(int cx, int cz, int radius = 0)
        {
            // Places cx in the high 32 bits and cz in the low 32 bits. The uint cast stops a
            // negative cz from sign-extending over the cx half, so cx=1, cz=-1 packs to
            // 0x00000001FFFFFFFF.
            long cellKey = ((long)cx << 32) | (uint)cz;
            float now = Time.realtimeSinceStartup;
            if (_cellZombieCountCache.TryGetValue(cellKey, out var cached) && now < cached.expiry)
                return cached.count;

            try
            {
                World world = GameManager.Instance != null ? GameManager.Instance.World : null;
                if (world == null) return 0;
                // The bounds are half-open and span (2*radius+1) cells per axis; with cx=2,
                // radius=1 and cell size S, the X range is [S, 4S), which covers cells 1 to 3.
                float minX = (cx - radius) * HeatmapCellSize;
                float maxX = (cx + radius + 1) * HeatmapCellSize;
                float minZ = (cz - radius) * HeatmapCellSize;
                float maxZ = (cz + radius + 1) * HeatmapCellSize;
                int count = 0;
                DictionaryList<int, Entity> allEntities = world.Entities;
                if (allEntities == null) return 0;
                List<Entity> list = allEntities.list;
                if (list == null) return 0;
                for (int i = 0; i < list.Count; i++)
                {
                    Entity entity = list[i];
                    if (entity == null || entity is EntityPlayer) continue;
                    EntityAlive alive = entity as EntityAlive;
                    if (alive == null || alive.IsDead()) continue;
                    Vector3 p = alive.position;
                    if (p.x >= minX && p.x < maxX && p.z >= minZ && p.z < maxZ) count++;
                }
                // The expiry time is stored beside the count, and the check above serves the
                // cached count until realtimeSinceStartup passes it.
                _cellZombieCountCache[cellKey] = (count, now + CellZombieCountCacheTtl);
                return count;
            }
            catch { return 0; }
        }

        /// <summary>
        /// The reflected result may be a double, a float or any type that Convert can turn into a
        /// double. A null result or a throwing call falls through to the internal curve. The
        /// one-time notice is logged the first time any call ends up on the fallback, including
        /// after a failed API call.
        /// </summary>
        private static double ResolveBloodMoonBossChancePercent(int gameStage)
        {
            // Priority 1: call the bloodmoon mod's live API when available.
            MethodInfo apiMethod = GetBloodmoonBossChanceMethod();
            if (apiMethod != null)
            {
                try
                {
                    object result = apiMethod.Invoke(null, new object[] { gameStage });
                    if (result is double) return (double)result;
                    if (result is float) return (float)result;
                    if (result != null) return Convert.ToDouble(result);
                }
                catch (Exception ex)
                {
                    ThrottledLog("bloodmoon-api-call-fail", "[GARDENIA-SpawnDebug] Bloodmoon API call failed, fallback enabled: " + ex.Message);
                }
            }

            if (!_bloodmoonApiMissingLogged)
            {
                _bloodmoonApiMissingLogged = true;
                ThrottledLog("bloodmoon-api-missing", "[GARDENIA-SpawnDebug] SylanoCustomZombieBloodmoon missing/inactive, using internal BloodMoon fallback.");
            }

            // Priority 2: internal fallback curve.
            return GetBloodMoonBossChancePercentFallback(gameStage);
        }

        /// <summary>
        /// Double-checked locking means the reflection search runs once per process. The outcome is
        /// cached, including a null method, so an absent assembly is not searched for again.
        /// </summary>
        private static MethodInfo GetBloodmoonBossChanceMethod()
        {
            if (_bloodmoonApiResolved)
            {
                return _bloodmoonBossChanceMethod;
            }

            lock (BloodmoonApiSync)
            {
                if (_bloodmoonApiResolved)
                {
                    return _bloodmoonBossChanceMethod;
                }

                try
                {
                    Assembly bloodmoonAssembly = GetLoadedAssembly("SylanoCustomZombieBloodmoon");
                    if (bloodmoonAssembly == null)
                    {
                        // A second pass over every loaded assembly matches the simple name without
                        // regard to case, for the case where GetLoadedAssembly returns nothing.
                        Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
                        for (int i = 0; i < all.Length; i++)
                        {
                            AssemblyName name = all[i].GetName();
                            if (name != null && string.Equals(name.Name, "SylanoCustomZombieBloodmoon", StringComparison.OrdinalIgnoreCase))
                            {
                                bloodmoonAssembly = all[i];
                                break;
                            }
                        }
                    }

                    Type bridgeType = bloodmoonAssembly != null
                        ? bloodmoonAssembly.GetType("SylanoCustomZombieBloodmoon.BloodmoonRuntime", false)
                        : null;
                    // Only a public static overload that takes exactly one int is accepted; any
                    // other signature leaves the cached method null.
                    _bloodmoonBossChanceMethod = bridgeType != null
                        ? bridgeType.GetMethod("GetBloodMoonBossChancePercent", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(int) }, null)
                        : null;
                }
                catch
                {
                    _bloodmoonBossChanceMethod = null;
                }

                // The flag is set whether lookup succeeded, found nothing or threw, so a failed
                // resolution is never retried.
                _bloodmoonApiResolved = true;
                return _bloodmoonBossChanceMethod;
            }
        }

        // Internal fallback when the bloodmoon API is unavailable.
        // 0 until GS 600, then rises 1% per 5000 GS, capped at 8%.
        private static double GetBloodMoonBossChancePercentFallback(int gameStage)
        {
            // Worked values: gs 600 gives 0%, gs 10600 gives (10000/5000) = 2%, and gs 50600
            // computes 10% and is clamped to 8%.
            if (gameStage < 600)
            {
                return 0.0;
            }

            double chancePercent = (gameStage - 600) / 5000.0;
            if (chancePercent < 0.0)
            {
                chancePercent = 0.0;
            }
            if (chancePercent > 8.0)
            {
                chancePercent = 8.0;
            }

            return chancePercent;
        }

        /// <summary>
        /// Removes the queue's dictionary entry once it is emptied, so the map holds no empty keys.
        /// A null or empty key returns false without locking. A dequeued null entry is consumed but
        /// reported as false.
        /// </summary>
        private static bool TryDequeueFollower(string key, out FollowerSpawnEntry entry)
        {
            entry = null;
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            lock (FollowerSync)
            {
                Queue<FollowerSpawnEntry> queue;
                if (!PendingFollowersByKey.TryGetValue(key, out queue) || queue == null || queue.Count == 0)
                {
                    return false;
                }

                entry = queue.Dequeue();
                if (queue.Count == 0)
                {
                    PendingFollowersByKey.Remove(key);
                }

                return entry != null;
            }
        }

        /// <summary>
        /// Leaders at tier 1 or below, or with no known tier, get no followers. Three guards run
        /// first: a per-key cooldown, an exclusion radius around living leaders, and arming of
        /// group capture. The follower count is drawn from SharedRandom. Each follower's class
        /// comes from its sampled tier, then the leader's tier, then a vanilla fallback. With a
        /// leader position, each follower is tried near the leader and any failures are queued.
        /// Without one, all followers are queued.
        /// </summary>
        private static void EnqueueFollowersFromLeader(
            ServerSpawnController controller,
            int gameStage,
            string biome,
            bool isNight,
            string leaderClass,
            string key,
            bool hasLeaderSpawnPos,
            Vector3 leaderSpawnPos,
            SpawnContextCategory context,
            string sourceGroupName)
        {
            if (controller == null || string.IsNullOrWhiteSpace(leaderClass) || string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            int leaderTier;
            if (!controller.TryGetEntityTier(gameStage, leaderClass, out leaderTier) || leaderTier <= 1)
            {
                return;
            }

            // ── Kill Zone guards ──────────────────────────────────────────────────
            float now = Time.realtimeSinceStartup;

            // Guard 1 — Leader cooldown: if this leader group was reinforced recently, suppress.
            float cooldownExpiry;
            if (_leaderGroupCooldownExpiry.TryGetValue(key, out cooldownExpiry) && now < cooldownExpiry)
            {
                ThrottledLog("leader-cd-" + key,
                    "[GARDENIA-SpawnDebug] ⏳ leader group suppressed (cooldown " + (int)(cooldownExpiry - now) + "s left) key=" + key);
                return;
            }
            // The 300-second cooldown starts before the zone check and before any candidates are
            // found. A leader blocked by the zone guard, or one that yields no followers, still
            // suppresses the key for five minutes.
            _leaderGroupCooldownExpiry[key] = now + LeaderGroupCooldownSeconds;

            // Guard 2 — Leader zone: if an existing alive leader is within the exclusion radius, block new leader.
            if (hasLeaderSpawnPos)
            {
                World world = GameManager.Instance != null ? GameManager.Instance.World : null;
                if (world != null)
                {
                    // ActiveLeaderGroups keys are entity ids. Ids that no longer resolve to a
                    // living EntityAlive are skipped, so they never block a new leader.
                    foreach (int existingLeaderId in ActiveLeaderGroups.Keys)
                    {
                        Entity existingEntity = world.GetEntity(existingLeaderId);
                        EntityAlive existingLeader = existingEntity as EntityAlive;
                        if (existingLeader == null || existingLeader.IsDead())
                        {
                            continue;
                        }
                        float dist = Vector3.Distance(existingLeader.position, leaderSpawnPos);
                        if (dist < LeaderZoneExclusionRadius)
                        {
                            ThrottledLog("leader-zone-block-" + leaderClass,
                                "[GARDENIA-SpawnDebug] ⛔ leader blocked (" + leaderClass + ") — existing leader within "
                                + (int)LeaderZoneExclusionRadius + "m");
                            return;
                        }
                    }
                }
            }
            // ─────────────────────────────────────────────────────────────────────

            List<FollowerSpawnEntry> entries = new List<FollowerSpawnEntry>();
            List<string> tierSummary = new List<string>();
            int followerCount;

            lock (RandomSync)
            {
                // The follower count is drawn under the same lock as every other SharedRandom use,
                // because System.Random is not safe for concurrent calls.
                followerCount = GetFollowerCountForGs(gameStage, SharedRandom);
            }

            for (int i = 0; i < followerCount; i++)
            {
                int followerTier = PickFollowerTier(leaderTier);
                if (followerTier <= 0)
                {
                    continue;
                }

                string followerClass;
                bool usedTierFallback = false;

                // Selection uses the shared Random instance; hold the same lock as the main spawn selection path.
                bool selected;
                lock (RandomSync)
                {
                    selected = controller.TrySelectEntityClassForExplicitTier(
                        gameStage,
                        followerTier,
                        biome,
                        isNight,
                        SharedRandom,
                        includeBosses: false,
                        onlyBosses: false,
                        forFollower: true,
                        out followerClass);

                    // Fall back to leader's own tier if the sampled tier pool is empty.
                    if (!selected && followerTier != leaderTier)
                    {
                        // The retry at the leader's own tier runs only when the sampled tier
                        // differed. When the sampled tier already equalled the leader tier, a
                        // second call would hit the same empty pool.
                        selected = controller.TrySelectEntityClassForExplicitTier(
                            gameStage,
                            leaderTier,
                            biome,
                            isNight,
                            SharedRandom,
                            includeBosses: false,
                            onlyBosses: false,
                            forFollower: true,
                            out followerClass);
                    }
                }

                if (string.IsNullOrWhiteSpace(followerClass))
                {
                    // Runs when neither tier pool produced a name; a vanilla class found here is
                    // tagged "(vanilla)" in the summary instead of its tier.
                    TryGetVanillaFollowerClass(biome, isNight, out followerClass);
                    usedTierFallback = !string.IsNullOrWhiteSpace(followerClass);
                }

                if (string.IsNullOrWhiteSpace(followerClass))
                {
                    continue;
                }

                entries.Add(new FollowerSpawnEntry { EntityClass = followerClass });
                tierSummary.Add(followerClass + (usedTierFallback ? "(vanilla)" : "(t" + followerTier + ")"));
            }

            if (entries.Count == 0)
            {
                ThrottledLog("follower-no-candidates-" + leaderClass,
                    "[GARDENIA-SpawnDebug] ✘ no follower candidates for " + leaderClass + " (tier " + leaderTier + ")");
                return;
            }

            // Without a leader position this stays the full list, so every follower goes to the
            // pending queue and none are spawned immediately.
            List<FollowerSpawnEntry> deferredEntries = entries;
            int nearSpawned = 0;
            if (hasLeaderSpawnPos)
            {
                // A fresh capture list is installed before the near-leader spawns run, giving this
                // pass's spawns their own list rather than one shared with an earlier leader.
                _activeFollowerCapture = new List<int>();
                deferredEntries = new List<FollowerSpawnEntry>();
                for (int i = 0; i < entries.Count; i++)
                {
                    FollowerSpawnEntry entry = entries[i];
                    string failReason;
                    Vector3 followerSpawnPos;
                    // The follower index widens the ring radius, so followers later in the list
                    // are tried farther from the leader.
                    if (TrySpawnFollowerNearLeader(entry.EntityClass, leaderSpawnPos, i, out followerSpawnPos, out failReason))
                    {
                        nearSpawned++;
                    }
                    else
                    {
                        deferredEntries.Add(entry);
                        if (!string.IsNullOrWhiteSpace(failReason))
                        {
                            ThrottledLog("follower-near-fail-" + entry.EntityClass, "[GARDENIA-SpawnDebug] ⚠ near-spawn failed: " + entry.EntityClass + " for " + leaderClass + " — " + failReason);
                        }
                    }
                }
            }

            // Guard 3 — Arm group capture for the next leader spawn.
            if (hasLeaderSpawnPos)
            {
                // Capture of the next leader spawn is armed only when a position was known, which
                // is the same condition as the near-spawn pass.
                _captureLeaderNextSpawn = true;
            }

            int queued = 0;
            if (deferredEntries.Count > 0)
            {
                lock (FollowerSync)
                {
                    Queue<FollowerSpawnEntry> queue;
                    if (!PendingFollowersByKey.TryGetValue(key, out queue) || queue == null)
                    {
                        queue = new Queue<FollowerSpawnEntry>();
                        PendingFollowersByKey[key] = queue;
                    }

                    foreach (FollowerSpawnEntry entry in deferredEntries)
                    {
                        queue.Enqueue(entry);
                    }

                    // The queue is capped at 24 by dropping the oldest entries; 20 waiting plus 8
                    // new gives 28, so the 4 oldest are discarded.
                    while (queue.Count > 24)
                    {
                        queue.Dequeue();
                    }

                    queued = queue.Count;
                }
            }

            // The totals line reports every built entry. The nearby and queued figures can differ
            // from it, because queued counts the whole queue under this key after trimming,
            // including earlier leftovers.
            LogPink(
                "[GARDENIA-SpawnDebug] ★ " + leaderClass + " | tier " + leaderTier + " gs " + gameStage + " | "
                + entries.Count + " followers (" + nearSpawned + " nearby, " + queued + " queued)");

            LogPink(
                "[GARDENIA-SpawnDebug]   └→ " + string.Join(", ", tierSummary.ToArray()));
        }

        /// <summary>
        /// A class name that resolves to id 0 fails at once with "classId-not-found". Otherwise up
        /// to four positions are tried, each one farther out. The first position that spawns is
        /// returned in spawnedPos.
        /// </summary>
        private static bool TrySpawnFollowerNearLeader(
            string followerClass,
            Vector3 leaderPos,
            int followerIndex,
            out Vector3 spawnedPos,
            out string failReason)
        {
            spawnedPos = leaderPos;
            failReason = string.Empty;

            int classId = ResolveEntityClassId(followerClass);
            if (classId == 0)
            {
                failReason = "classId-not-found";
                return false;
            }

            for (int attempt = 0; attempt < 4; attempt++)
            {
                Vector3 candidate = GetFollowerSpawnPositionNearLeader(leaderPos, followerIndex, attempt);
                if (TrySpawnEntityByClassIdAtPosition(classId, candidate, out _))
                {
                    spawnedPos = candidate;
                    return true;
                }
            }

            failReason = "spawn-method-failed";
            return false;
        }

        /// <summary>
        /// The angle is random on every call, and the radius is 1.2 + 0.6*followerIndex +
        /// 0.35*attempt; follower 2 on attempt 3 gives 1.2 + 1.2 + 1.05 = 3.45 units. Y is lifted
        /// 0.1 above the leader's position.
        /// </summary>
        private static Vector3 GetFollowerSpawnPositionNearLeader(Vector3 leaderPos, int followerIndex, int attempt)
        {
            double angle;
            double radius;
            lock (RandomSync)
            {
                angle = SharedRandom.NextDouble() * Math.PI * 2.0;
                radius = 1.2 + (followerIndex * 0.6) + (attempt * 0.35);
            }

            float x = leaderPos.x + (float)(Math.Cos(angle) * radius);
            float z = leaderPos.z + (float)(Math.Sin(angle) * radius);
            float y = leaderPos.y + 0.1f;
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Spawns in three stages. Any spawn within the trader radius is refused first. Next, every
        /// reflected EntityFactory.CreateEntity overload is tried until one returns an entity. That
        /// entity is then passed to GameManager.SpawnEntityInWorld overloads and, if none succeeds,
        /// to World.SpawnEntityInWorld overloads. methodUsed records which overloads and arities
        /// worked.
        /// </summary>
        private static bool TrySpawnEntityByClassIdAtPosition(int classId, Vector3 position, out string methodUsed)
        {
            methodUsed = string.Empty;
            if (IsNearTrader(position, TraderExclusionRadius))
            {
                LogPink(string.Format("[GARDENIA-SpawnDebug] Spawn suppressed near trader @ ({0},{1}).", (int)position.x, (int)position.z));
                return false;
            }

            GameManager gameManager = GameManager.Instance;
            if (gameManager == null || gameManager.World == null)
            {
                return false;
            }

            Type entityFactoryType = AccessTools.TypeByName("EntityFactory");
            if (entityFactoryType == null)
            {
                return false;
            }

            // Prefer EntityFactory.CreateEntity first.
            if (_cachedEntityFactoryCreateMethods == null)
            {
                // The overload list is built on first use and reused afterwards, so the reflection
                // search is not repeated on every spawn.
                _cachedEntityFactoryCreateMethods = entityFactoryType
                    .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                    .Where(m => string.Equals(m.Name, "CreateEntity", StringComparison.Ordinal))
                    .ToArray();
            }
            MethodInfo[] createMethods = _cachedEntityFactoryCreateMethods;

            object entity = null;
            // Stops at the first overload that returns a non-null entity. Overloads whose
            // arguments cannot be built are skipped, and throwing overloads are silently passed
            // over.
            for (int i = 0; i < createMethods.Length && entity == null; i++)
            {
                MethodInfo method = createMethods[i];
                object[] args;
                if (!TryBuildInvokeArgs(method.GetParameters(), classId, position, null, out args))
                {
                    continue;
                }

                try
                {
                    // Instance overloads get a new EntityFactory from its parameterless
                    // constructor. If that constructor is missing, the throw is caught and the
                    // next overload is tried.
                    entity = method.Invoke(
                        method.IsStatic ? null : Activator.CreateInstance(entityFactoryType),
                        args);

                    if (entity != null)
                    {
                        methodUsed = "CreateEntity:" + method.GetParameters().Length;
                    }
                }
                catch
                {
                }
            }

            if (entity == null)
            {
                return false;
            }

            Type gameType = gameManager.GetType();
            if (_cachedGameMgrSpawnMethods == null)
            {
                _cachedGameMgrSpawnMethods = gameType
                    .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                    .Where(m => string.Equals(m.Name, "SpawnEntityInWorld", StringComparison.Ordinal))
                    .ToArray();
            }
            MethodInfo[] gmSpawnMethods = _cachedGameMgrSpawnMethods;
            foreach (MethodInfo method in gmSpawnMethods)
            {
                object[] args;
                if (!TryBuildInvokeArgs(method.GetParameters(), classId, position, entity, out args))
                {
                    continue;
                }

                try
                {
                    object result = method.Invoke(method.IsStatic ? null : gameManager, args);
                    // A false result means that overload refused the spawn, so the next one is
                    // tried. Any other result, including void's null, counts as success.
                    if (result is bool && !(bool)result)
                    {
                        continue;
                    }

                    methodUsed += "|SpawnEntityInWorld:" + method.GetParameters().Length;
                    return true;
                }
                catch
                {
                }
            }

            // Reached only when no GameManager overload accepted the entity; World overloads are
            // tried next with the same entity and arguments.
            World world = gameManager.World;
            if (world == null)
            {
                return false;
            }

            Type worldType = world.GetType();
            if (_cachedWorldSpawnMethods == null)
            {
                _cachedWorldSpawnMethods = worldType
                    .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(m => string.Equals(m.Name, "SpawnEntityInWorld", StringComparison.Ordinal))
                    .ToArray();
            }
            MethodInfo[] worldSpawnMethods = _cachedWorldSpawnMethods;
            foreach (MethodInfo method in worldSpawnMethods)
            {
                object[] args;
                if (!TryBuildInvokeArgs(method.GetParameters(), classId, position, entity, out args))
                {
                    continue;
                }

                try
                {
                    object result = method.Invoke(world, args);
                    if (result is bool && !(bool)result)
                    {
                        continue;
                    }

                    methodUsed += "|World.SpawnEntityInWorld:" + method.GetParameters().Length;
                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Fills each parameter by type, in this order of checks. A type that the entity instance
        /// satisfies gets the entity. Int gets classId, Vector3 gets the position, Quaternion gets
        /// identity and bool gets false. An enum gets its zero value, and Vector3i is converted
        /// from the position. Any other parameter gets its declared default, then null for
        /// reference types, then a default struct. The method fails only when a Vector3i cannot be
        /// built.
        /// </summary>
        private static bool TryBuildInvokeArgs(
            ParameterInfo[] parameters,
            int classId,
            Vector3 position,
            object entity,
            out object[] args)
        {
            args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo p = parameters[i];
                Type t = p.ParameterType;

                // Entity matching comes first, so an object-typed or base-typed parameter receives
                // the entity rather than any later fallback.
                if (entity != null && t.IsInstanceOfType(entity))
                {
                    args[i] = entity;
                    continue;
                }
                // Every int parameter receives classId, whatever its purpose in the target
                // overload.
                if (t == typeof(int))
                {
                    args[i] = classId;
                    continue;
                }
                if (t == typeof(Vector3))
                {
                    args[i] = position;
                    continue;
                }
                if (t == typeof(Quaternion))
                {
                    args[i] = Quaternion.identity;
                    continue;
                }
                if (t == typeof(bool))
                {
                    args[i] = false;
                    continue;
                }
                if (t.IsEnum)
                {
                    args[i] = Activator.CreateInstance(t);
                    continue;
                }
                if (string.Equals(t.Name, "Vector3i", StringComparison.OrdinalIgnoreCase))
                {
                    args[i] = CreateVector3i(position);
                    if (args[i] == null)
                    {
                        return false;
                    }
                    continue;
                }

                if (p.HasDefaultValue)
                {
                    args[i] = p.DefaultValue;
                    continue;
                }

                if (!t.IsValueType)
                {
                    args[i] = null;
                    continue;
                }

                args[i] = Activator.CreateInstance(t);
            }

            return true;
        }

        /// <summary>
        /// Uses the (int, int, int) constructor when one exists. Otherwise it creates a default
        /// instance and sets the x, y and z fields by reflection, skipping any field that is
        /// missing. The float-to-int casts truncate toward zero, so -1.7 becomes -1. Returns null
        /// when the type is missing or construction throws.
        /// </summary>
        private static object CreateVector3i(Vector3 position)
        {
            Type vector3iType = AccessTools.TypeByName("Vector3i");
            if (vector3iType == null)
            {
                return null;
            }

            ConstructorInfo ctor = vector3iType.GetConstructor(new[] { typeof(int), typeof(int), typeof(int) });
            if (ctor != null)
            {
                return ctor.Invoke(new object[] { (int)position.x, (int)position.y, (int)position.z });
            }

            try
            {
                object inst = Activator.CreateInstance(vector3iType);
                FieldInfo fx = vector3iType.GetField("x", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo fy = vector3iType.GetField("y", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo fz = vector3iType.GetField("z", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fx != null)
                {
                    fx.SetValue(inst, (int)position.x);
                }
                if (fy != null)
                {
                    fy.SetValue(inst, (int)position.y);
                }
                if (fz != null)
                {
                    fz.SetValue(inst, (int)position.z);
                }
                return inst;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses one uniform roll in [0, 1) to choose how far below the leader the follower sits. A
        /// roll under FollowerTierMinus1Chance keeps the leader's tier, and a roll under the sum of
        /// both chances drops one tier. Any higher roll drops two. The result is clamped at 1, so
        /// leader 6 in the last band gives tier 4 and leader 2 gives tier 1. Leaders at tier 1 or
        /// below return 0.
        /// </summary>
        private static int PickFollowerTier(int leaderTier)
        {
            if (leaderTier <= 1)
            {
                return 0;
            }

            double roll;
            lock (RandomSync)
            {
                roll = SharedRandom.NextDouble();
            }

            int drop = 2;
            if (roll < FollowerTierMinus1Chance)
            {
                drop = 0;
            }
            else if (roll < (FollowerTierMinus1Chance + FollowerTierMinus2Chance))
            {
                drop = 1;
            }

            int followerTier = leaderTier - drop;
            if (followerTier < 1)
            {
                followerTier = 1;
            }

            return followerTier;
        }

        /// <summary>
        /// A key logged within the last 1200 ms is dropped, not delayed. Suppressed calls leave the
        /// stored timestamp unchanged, so the window runs from the last message actually written.
        /// </summary>
        private static void ThrottledLog(string key, string message)
        {
            DateTime now = DateTime.UtcNow;
            DateTime previous;
            if (LastLogByMethod.TryGetValue(key, out previous))
            {
                if ((now - previous).TotalMilliseconds < 1200.0)
                {
                    return;
                }
            }

            LastLogByMethod[key] = now;

            // Prune stale entries after every N logs to prevent unbounded dictionary growth
            _throttledLogCallCount++;
            if (_throttledLogCallCount >= ThrottledLogPruneInterval)
            {
                _throttledLogCallCount = 0;
                // Keys whose last write is older than ten minutes are dropped; a later message
                // under such a key is logged at once.
                DateTime cutoff = now.AddMinutes(-10.0);
                List<string> staleKeys = new List<string>();
                foreach (KeyValuePair<string, DateTime> kvp in LastLogByMethod)
                {
                    if (kvp.Value < cutoff) staleKeys.Add(kvp.Key);
                }
                foreach (string k in staleKeys) LastLogByMethod.Remove(k);
            }

            LogPink(message);
        }

        // Pink log helper. Splits a "[GARDENIA-...] body" message so the prefix renders
        // pink and the body renders white. Falls back to all-pink when no bracket header is present.
        public static void LogPink(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            string richMessage;
            if (message.Length > 1 && message[0] == '[')
            {
                int closeIdx = message.IndexOf(']');
                // The bracket must close after index 0 and leave a body after it.
                // "[GARDENIA-SpawnDebug] text" splits into "[GARDENIA-SpawnDebug]" and " text", while
                // "[GARDENIA]" on its own stays entirely pink.
                if (closeIdx > 0 && closeIdx < message.Length - 1)
                {
                    string prefix = message.Substring(0, closeIdx + 1);
                    string body = message.Substring(closeIdx + 1);
                    richMessage = "<color=#FF66CC>" + prefix + "</color><color=white>" + body + "</color>";
                }
                else
                {
                    richMessage = "<color=#FF66CC>" + message + "</color>";
                }
            }
            else
            {
                richMessage = "<color=#FF66CC>" + message + "</color>";
            }
            UnityEngine.Debug.Log(richMessage);
        }

        /// <summary>
        /// Null gives an empty string, strings are cut to 100 characters, and primitives use
        /// ToString. Other objects are shown as "TypeName:value", where the value comes from the
        /// first property found among the listed names. Without such a property, ToString is used
        /// instead. Both of these forms are cut to 100 characters as well.
        /// </summary>
        private static string DescribeArgument(object arg)
        {
            if (arg == null)
            {
                return string.Empty;
            }

            if (arg is string text)
            {
                return Truncate(text, 100);
            }

            Type type = arg.GetType();
            if (type.IsPrimitive)
            {
                return arg.ToString();
            }

            // The property lookups are case-sensitive, so "name" and "Name" are separate probes
            // tried in this order.
            PropertyInfo p = type.GetProperty("name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                ?? type.GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                ?? type.GetProperty("EntityName", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                ?? type.GetProperty("EntityGroupName", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                ?? type.GetProperty("entityClass", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                ?? type.GetProperty("Class", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

            if (p != null)
            {
                object val = p.GetValue(arg, null);
                if (val != null)
                {
                    return type.Name + ":" + Truncate(val.ToString(), 100);
                }
            }

            return type.Name + ":" + Truncate(arg.ToString(), 100);
        }

        private static string Truncate(string value, int maxLen)
        {
            // Null, empty and short enough strings are returned unchanged. Longer ones are cut to
            // the first maxLen characters with no marker added.
            if (string.IsNullOrEmpty(value) || value.Length <= maxLen)
            {
                return value;
            }

            return value.Substring(0, maxLen);
        }

        /// <summary>
        /// When no controller is available, the label falls back to "Tier N", so a result is
        /// returned even before the first load.
        /// </summary>
        public static string GetTierLabel(int tierNumber)
        {
            ServerSpawnController c;
            if (!TryGetController(out c))
            {
                return "Tier " + tierNumber;
            }
            return c.GetTierLabel(tierNumber);
        }

        public static string GetControllerStatus()
        {
            // Both controller fields are read under ControllerSync, so the two status lines come
            // from a consistent pair and cannot see a reload halfway through.
            lock (ControllerSync)
            {
                if (_controller == null)
                {
                    return "[GARDENIA] Controller not loaded yet (no spawn has occurred).";
                }
                string mainLine = _controller.GetStatusString();
                string lowGsLine = _controllerLowGs != null
                    ? _controllerLowGs.GetStatusString()
                    : "[GARDENIA-LowGS] LowGS controller not loaded yet.";
                return mainLine + "\n" + lowGsLine;
            }
        }

        /// <summary>
        /// Both controllers are cleared under ControllerSync, and their last-attempt timestamps are
        /// reset to MinValue, which leaves no record of a recent load attempt.
        /// </summary>
        public static void ForceReloadController()
        {
            lock (ControllerSync)
            {
                _controller = null;
                _controllerLowGs = null;
                _lastControllerLoadAttempt = DateTime.MinValue;
                _lastControllerLowGsLoadAttempt = DateTime.MinValue;
            }
        }

        // Public wrapper for callers in other files.
        public static int PublicResolveEntityClassId(string className)
        {
            return ResolveEntityClassId(className);
        }

        // Resolves a wilderness target tier: weighted base tier for the game stage plus biome escalation.
        public static bool PublicTryResolveWildernessTargetTier(string biomeName, bool isNight, out int baseTier, out int hazardBoost, out int targetTier)
        {
            baseTier = 0;
            hazardBoost = 0;
            targetTier = 0;

            try
            {
                ServerSpawnController mainController;
                if (!TryGetController(out mainController) || mainController == null)
                {
                    return false;
                }

                // Start from main controller reference
                ServerSpawnController referenceController = mainController;

                string normalizedBiome = string.IsNullOrWhiteSpace(biomeName)
                    ? "pine_forest"
                    : biomeName.ToLowerInvariant();

                string referenceSlot;
                int gameStage = GetReferenceGameStage(out referenceSlot);
                if (gameStage < 0)
                {
                    return false;
                }

                // If player is in LowGS zone (< activation), base tier comes from LowGS controller
                bool usedLowGsController = false;
                // The LowGS controller is used only when it loads; if it does not, the main
                // controller picks the base tier even below activation.
                if (gameStage < referenceController.GetActivationGameStage())
                {
                    ServerSpawnController lowGs;
                    if (TryGetControllerLowGs(out lowGs) && lowGs != null)
                    {
                        referenceController = lowGs;
                        usedLowGsController = true;
                    }
                }

                // Weighted tier selection for the game stage, biome and time of day.
                lock (RandomSync)
                {
                    if (!referenceController.TrySelectEffectiveTierForGameStage(
                        gameStage,
                        normalizedBiome,
                        isNight,
                        SharedRandom,
                        out baseTier))
                    {
                        return false;
                    }
                }
                if (baseTier <= 0)
                {
                    return false;
                }

                // Additive escalation on top of weighted spawn zone tier.
                int escalationLevel;
                if (TryGetBiomeEscalationLevel(normalizedBiome, out escalationLevel))
                {
                    hazardBoost = Math.Max(0, escalationLevel);
                }

                targetTier = baseTier;
                // For example, base 3 on LowGS with boost 3: step one moves to 4; step two finds
                // nothing above 4, so the tier jumps to 5 on the main controller; step three takes
                // the main table's next tier above 5.
                for (int step = 0; step < hazardBoost; step++)
                {
                    int nextTier = referenceController.GetNextEntryTierAbove(targetTier, normalizedBiome);
                    // An unchanged tier means the current table has nothing higher. On the main
                    // controller, or on LowGS above tier 4, escalation stops there instead of
                    // looping.
                    if (nextTier == targetTier)
                    {
                        // LowGS limit reached: hand off to main controller
                        if (!usedLowGsController || targetTier > 4)
                        {
                            break;
                        }
                        targetTier = 5;
                        referenceController = mainController;
                        usedLowGsController = false;
                    }
                    else
                    {
                        targetTier = nextTier;
                        if (usedLowGsController && targetTier >= 5)
                        {
                            // Crossed LowGS ceiling: resume main controller progression
                            referenceController = mainController;
                            usedLowGsController = false;
                        }
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        // Picks the tier controller by GS zone.
        private static bool TryGetMasterAiControllerForTier(int mappedTier, out ServerSpawnController controller, out int minTier, out int maxTier)
        {
            controller = null;
            minTier = 5;
            maxTier = 15;

            ServerSpawnController primary;
            if (!TryGetController(out primary) || primary == null)
            {
                return false;
            }
            controller = primary;

            int gameStage = GetReferenceGameStage(out _);
            if (mappedTier <= 4 && gameStage >= 0 && gameStage < primary.GetActivationGameStage())
            {
                ServerSpawnController lowGs;
                if (TryGetControllerLowGs(out lowGs) && lowGs != null)
                {
                    controller = lowGs;
                    minTier = 0;
                    maxTier = 4;
                }
            }

            return true;
        }

        // Filtered minion selection with tier fallback order.
        private static bool TrySelectMergedMinionClassIdFiltered(
            string biomeName,
            int mappedTier,
            Func<SpawnEntry, bool> filter,
            out int classId,
            out string entityClass)
        {
            classId = 0;
            entityClass = string.Empty;
            try
            {
                ServerSpawnController controller;
                int minTier;
                int maxTier;
                if (!TryGetMasterAiControllerForTier(mappedTier, out controller, out minTier, out maxTier) || controller == null)
                {
                    return false;
                }

                string normalizedBiome = string.IsNullOrWhiteSpace(biomeName)
                    ? "pine_forest"
                    : biomeName.ToLowerInvariant();

                foreach (int tryTier in BuildTierFallbackOrder(mappedTier, minTier, maxTier))
                {
                    string selectedName;
                    bool ok;
                    lock (RandomSync)
                    {
                        ok = controller.TrySelectFromMergedPoolFiltered(
                            tryTier,
                            normalizedBiome,
                            SharedRandom,
                            false,
                            filter,
                            out selectedName);
                    }
                    if (ok && !string.IsNullOrWhiteSpace(selectedName))
                    {
                        int id = ResolveEntityClassId(selectedName);
                        if (id != 0)
                        {
                            entityClass = selectedName;
                            classId = id;
                            return true;
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        public static bool PublicTrySelectMergedDoomlordMinionClassId(
            string biomeName,
            int mappedTier,
            out int classId,
            out string entityClass)
        {
            // Passes IsDoomlordMinionEntry as the pool filter, so only entries that predicate
            // accepts can be chosen at each tier.
            return TrySelectMergedMinionClassIdFiltered(
                biomeName,
                mappedTier,
                IsDoomlordMinionEntry,
                out classId,
                out entityClass);
        }
    }
}
