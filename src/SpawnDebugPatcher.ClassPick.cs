/*
 * Replaces the creature class id the game picks from a spawn group with a custom choice, and adds
 * extra nearby spawns when a spawn-rate multiplier above one is active. GetRandomFromGroupPostfix
 * takes the group name and the game's pick; it finds a reference game stage, chooses the main or
 * low-GS controller, then runs a fixed series of gates: land claim, injectable buff tier, safe
 * biome, POI quest override, group match, low-GS gate, wilderness crowd cap, follower queue,
 * leader selection, storm boost and heatmap escalation boost. Where a gate returns early, __result
 * and lastClassId keep the game's own pick. Random draws lock RandomSync around SharedRandom, so
 * all callers share one stream. TryApplySpawnRateBonus sets _suppressSpawnRateBonus around each
 * extra spawn, so those spawns add no further extras.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarroRel
{
    public static partial class SpawnDebugPatcher
    {
        /// <summary>
        /// For one freshly spawned enemy, spawns floor(multiplier) − 1 extra creatures near it.
        /// Where possible they are drawn from the source creature's absolute tier in the local
        /// biome, and otherwise they use the source class. The guards run from cheapest to most
        /// specific, and each one ends the method silently.
        /// </summary>
        private static void TryApplySpawnRateBonus(Entity spawnedEntity)
        {
            if (_suppressSpawnRateBonus) return; // extra spawns triggered by this bonus must not chain
            // Dead or null entities get no bonus, and neither do entities that are not EntityEnemy
            // or that are flagged isEntityRemote.
            if (spawnedEntity == null || spawnedEntity.IsDead()) return;
            if (!(spawnedEntity is EntityEnemy) || spawnedEntity.isEntityRemote) return;
            if (!PublicIsCurrentSpawnContextEligibleForAiEvent(100)) return;

            // A multiplier of exactly 1.0 or lower means no bonus is active.
            double mult = GetActiveSpawnRateMultiplier();
            if (mult <= 1.0) return;

            string entityClassName = string.Empty;
            // Reading the entity class is wrapped so that any exception leaves the name blank. A
            // blank name ends the method below, so a creature without a readable class never
            // triggers extras.
            try
            {
                EntityClass ec = spawnedEntity.EntityClass;
                if (ec != null) entityClassName = ec.entityClassName ?? string.Empty;
            }
            catch { }
            if (string.IsNullOrWhiteSpace(entityClassName)) return;

            // Only the whole part of the multiplier counts: ×2.9 still gives floor 2, minus 1, so
            // one extra spawn.
            int extraCount = (int)Math.Floor(mult) - 1; // ×1.5→0, ×2→1, ×3→2, ×5→4
            if (extraCount <= 0) return;
            if (!TryGetController(out ServerSpawnController controller)) return;

            // This fallback biome is used for tier selection and the log when there is no world or
            // the biome lookup fails or returns an empty name.
            string biome = "pine_forest";
            try
            {
                World w = GameManager.Instance != null ? GameManager.Instance.World : null;
                if (w != null)
                {
                    Vector3 pos = spawnedEntity.position;
                    // The position is cast to int, so fractions are dropped toward zero; the biome
                    // name is lowercased before use.
                    BiomeDefinition biomeDef = w.GetBiome((int)pos.x, (int)pos.z);
                    if (biomeDef != null && !string.IsNullOrEmpty(biomeDef.m_sBiomeName))
                        biome = biomeDef.m_sBiomeName.ToLowerInvariant();
                }
            }
            catch { }

            // A tier of zero marks a source class with no known tier. In that case every extra
            // spawn below reuses the source class instead of drawing from a tier pool.
            int tier = 0;
            if (!controller.TryGetEntityTierAny(entityClassName, out tier) || tier <= 0)
                tier = 0;

            Vector3 basePos = spawnedEntity.position;
            int totalSpawned = 0;

            // Each extra spawn is attempted on its own, so a class-id miss or a failed spawn skips
            // that one follower without stopping the rest.
            for (int si = 0; si < extraCount; si++)
            {
                string candidate = entityClassName;
                if (tier > 0)
                {
                    // Keep the same locked random stream as leader selection.
                    lock (RandomSync)
                    {
                        string sel;
                        // If the tier draw fails or returns a blank name, candidate keeps the
                        // source class name.
                        if (controller.TrySelectAnyAtAbsoluteTier(tier, biome, SharedRandom, out sel)
                            && !string.IsNullOrWhiteSpace(sel))
                            candidate = sel;
                    }
                }
                // A resolved id of 0 is treated as "no class".
                int followerClassId = ResolveEntityClassId(candidate);
                // Safety: never spawn 0 followers if candidate sanitization/idmap path misses.
                if (followerClassId == 0)
                    followerClassId = ResolveEntityClassId(entityClassName);
                // This is reached only when both the drawn class and the source class fail to
                // resolve.
                if (followerClassId == 0) continue;

                double angle;
                double dist;
                // The offset is uniform in angle over the full circle, and the distance is drawn
                // under the same lock. For example, angle π/2 and distance 2.0 give cos 0 and sin
                // 1, so the follower lands at x + 0, z + 2.0 and 0.1 above the source's height.
                lock (RandomSync)
                {
                    angle = SharedRandom.NextDouble() * Math.PI * 2.0;
                    dist = 1.5 + SharedRandom.NextDouble() * 2.0; // 1.5–3.5 m away
                }
                Vector3 followerPos = new Vector3(
                    basePos.x + (float)(Math.Cos(angle) * dist),
                    basePos.y + 0.1f,
                    basePos.z + (float)(Math.Sin(angle) * dist));

                // The flag is raised only for the duration of the spawn call. It is cleared in
                // finally, so an exception inside the spawn cannot leave the bonus switched off
                // for later spawns.
                _suppressSpawnRateBonus = true;
                try
                {
                    string injectError;
                    // The error text is not used; only successful spawns are counted toward the
                    // log.
                    if (TrySpawnEntityByClassIdAtPosition(followerClassId, followerPos, out injectError))
                        totalSpawned++;
                }
                finally
                {
                    _suppressSpawnRateBonus = false;
                }
            }

            // The log key includes the source class, so repeated bonuses for the same class are
            // throttled together.
            if (totalSpawned > 0)
                ThrottledLog("spawnrate-bonus-" + entityClassName,
                    "[GARDENIA-SpawnDebug] spawnrate bonus x" + mult.ToString("0.##") +
                    " src=" + entityClassName + " tier=" + tier +
                    " biome=" + biome + " extra=" + totalSpawned);
        }

        /// <summary>
        /// Called after the game has picked a class id from _sEntityGroupName. Assigning both
        /// __result and lastClassId swaps in the custom creature, and leaving them untouched keeps
        /// the game's pick. The whole body sits in one try, so an exception is logged and the spawn
        /// goes ahead with whatever __result holds at that moment.
        /// </summary>
        public static void GetRandomFromGroupPostfix(string _sEntityGroupName, ref int lastClassId, ref int __result)
        {
            try
            {
                ServerSpawnController controller;
                // Without the main controller nothing is configured, so the game's pick stands.
                if (!TryGetController(out controller))
                {
                    return;
                }

                string gsSource;
                // A result of -1 means there is no world, no usable player context, or the lookup
                // threw. Any of these leaves the game's pick untouched.
                int gameStage = GetReferenceGameStage(out gsSource);
                if (gameStage < 0)
                {
                    return;
                }
                // For example, with activation 600 and gs 450 the flag starts true. If the low-GS
                // controller is loaded, it replaces controller and the flag is cleared. If it is
                // not loaded, the flag stays true, and the method returns at the low-GS gate
                // further down, after the injectable, safe-biome and POI quest paths have had
                // their chance.
                int activationGS = controller.GetActivationGameStage();
                bool suppressCustomSpawnForLowGS = gameStage < activationGS;
                if (suppressCustomSpawnForLowGS)
                {
                    // Bridge: if the LowGS controller is loaded, use its cached config
                    // so that spawning at low-GS still gets biome-aware tier routing.
                    ServerSpawnController lowGsController;
                    if (TryGetControllerLowGs(out lowGsController))
                    {
                        controller = lowGsController;
                        suppressCustomSpawnForLowGS = false; // let normal GARDENIA path run with LowGS config
                    }
                }

                Vector3 spawnPos;
                // The land-claim check below needs a position. When the spawn context has none,
                // that check is skipped and spawning continues.
                bool hasSpawnPos = TryGetSpawnContextPosition(out spawnPos);

                // ----------------------------------------------------------------
                // LAND CLAIM BLOCK: never inject into active land-claim zones.
                // float-coordinate check with configurable exclusion radius.
                // ----------------------------------------------------------------
                if (hasSpawnPos && IsNearAnyLandClaim(spawnPos))
                {
                    // The throttle key uses the integer x|z pair, so repeated suppressions at the
                    // same spot log once per throttle window.
                    ThrottledLog(
                        "claim-block-" + (int)spawnPos.x + "|" + (int)spawnPos.z,
                        "[GARDENIA-SpawnDebug] 🏠 spawn suppressed — land claim within " +
                        (int)ClaimBlockExclusionRadius + "m @ (" + (int)spawnPos.x + "," + (int)spawnPos.z + ")");
                    return;
                }

                string biomeName;

                // The biome derived from the group name is the fallback used when there is no
                // position, no world, or a blank biome at the position.
                biomeName = ResolveBiomeFromGroup(_sEntityGroupName);

                // Exact spawn position override.
                Vector3 spawnPosForBiome;
                if (TryGetSpawnContextPosition(out spawnPosForBiome))
                {
                    World w = GameManager.Instance != null ? GameManager.Instance.World : null;
                    if (w != null)
                    {
                        string posBiome = GetBiomeNameAt(w, (int)spawnPosForBiome.x, (int)spawnPosForBiome.z);
                        if (!string.IsNullOrWhiteSpace(posBiome)) biomeName = posBiome;
                    }
                }

                // --- Injectable Random Boss ---------------------------------------
                // Runs before BiomeGuard: boss spawns intentionally bypass safe-biome guards.
                EntityPlayer injectableTarget;
                // This path needs both a target player and a buff tier override on that player.
                // Tiers 4 and below go to the low-GS controller when it is loaded, and tiers 5 and
                // above re-fetch the main controller, because controller may already have been
                // swapped to low-GS above. Example: tier 3 with low-GS loaded draws from low-GS;
                // tier 3 without it keeps the current controller.
                if (TryGetSpawnTargetPlayer(out injectableTarget) &&
                    TryGetPlayerBuffTierOverride(injectableTarget, out int injectableTier))
                {
                    ServerSpawnController injectableCtrl = controller;
                    if (injectableTier <= 4 && TryGetControllerLowGs(out ServerSpawnController lowInj))
                        injectableCtrl = lowInj;
                    else if (injectableTier >= 5 && TryGetController(out ServerSpawnController mainInj))
                        injectableCtrl = mainInj;

                    string injContext = string.Empty;
                    // The return value of the draw is not checked; whether the id resolves decides
                    // between override and fall-through.
                    lock (RandomSync)
                        injectableCtrl.TrySelectAnyAtAbsoluteTier(injectableTier, biomeName,
                                                                  SharedRandom, out injContext);
                    int injClassId = ResolveEntityClassId(injContext);
                    if (injClassId != 0)
                    {
                        __result = injClassId;
                        lastClassId = injClassId;
                        ThrottledLog(
                            "injectable-tier-" + injectableTarget.entityId + "-" + injectableTier,
                            "[GARDENIA-SpawnDebug][INJECTABLE] tier=" + injectableTier +
                            " player=" + injectableTarget.entityId +
                            " group=" + _sEntityGroupName + " -> " + injContext);
                        return;
                    }
                    else
                    {
                        // On a miss the method continues to the normal path below, so the
                        // safe-biome bypass can still keep vanilla spawns.
                        ThrottledLog(
                            "injectable-tier-miss-" + injectableTarget.entityId + "-" + injectableTier,
                            "[GARDENIA-SpawnDebug][INJECTABLE] no class for tier=" + injectableTier +
                            " player=" + injectableTarget.entityId + " biome=" + biomeName);
                    }
                }

                // --- Forest vanilla bypass ----------------------------------------
                // Safe biomes keep vanilla spawns.
                if (IsSafeBiomeByModule(biomeName))
                {
                    ThrottledLog(
                        "forest-vanilla-" + _sEntityGroupName,
                        "[GARDENIA-SpawnDebug] forest-vanilla bypass: group=" + _sEntityGroupName +
                        " biome=" + biomeName);
                    return;
                }

                // Spawn-context routing:
                // Poi / BloodMoon bypass leader-follower queueing.
                string normalizedBiome = ServerSpawnController.NormalizeBiomeName(biomeName);
                bool isNightChallenge   = _sEntityGroupName.IndexOf("Night",   StringComparison.OrdinalIgnoreCase) >= 0;
                SpawnContextCategory spawnContext = ClassifySpawnContext(_sEntityGroupName);
                // The key combines game stage, group, normalized biome, night flag and context.
                // Queued followers are therefore only handed to later spawns that match on all
                // five.
                string followerQueueKey = BuildFollowerQueueKey(
                    gameStage, _sEntityGroupName, normalizedBiome, isNightChallenge, spawnContext);

                // ----------------------------------------------------------------
                // POI PATH: quest override vs. zombie biome-map fallback
                //
                // Only an active GARDENIA quest tier overrides with quest entries.
                // ----------------------------------------------------------------
                string questOverrideReason = "not-evaluated";
                // The quest override runs only for POI spawns with a known position. Other POI
                // spawns go straight to the logged "not-evaluated" reason and the normal path.
                Vector3 questSpawnPos;
                bool hasQuestSpawnPos = TryGetSpawnContextPosition(out questSpawnPos);
                bool isPoiQuestPath = spawnContext == SpawnContextCategory.Poi && hasQuestSpawnPos;
                if (isPoiQuestPath)
                {
                    int pq_playerId = 0;
                    int pq_tier = 0;
                    bool pq_primaryAttempt = false;
                    bool pq_questActiveForSpawn = false;
                    // pq_primaryAttempt only shapes the logged reason. The tier actually used
                    // comes from TryGetPlayerGARDENIAQuestTier, which overwrites pq_tier.
                    if (TryGetSpawnContextPlayerId(out pq_playerId) && pq_playerId > 0)
                    {
                        pq_primaryAttempt = PlayerQuestTierOverride.TryGetValue(pq_playerId, out pq_tier)
                            && pq_tier >= 0
                            && IsQuestRallyActiveForSpawn(pq_playerId);
                        pq_questActiveForSpawn = TryGetPlayerGARDENIAQuestTier(pq_playerId, out pq_tier);
                        if (!pq_questActiveForSpawn)
                            questOverrideReason = pq_primaryAttempt ? "primary-blocked-by-poi-guard" : "no-active-gardenia-quest-tier";
                    }
                    else
                    {
                        questOverrideReason = "no-player-context";
                    }
                    // When the spawn's own player has no active quest tier, or there is no player
                    // id, a quest tier from any player accepted by
                    // TryGetAnyPlayerGARDENIAQuestTierForCurrentSpawn is used instead, and the reason
                    // records that fallback.
                    if (!pq_questActiveForSpawn && hasQuestSpawnPos &&
                        TryGetAnyPlayerGARDENIAQuestTierForCurrentSpawn(out pq_playerId, out pq_tier))
                    {
                        pq_questActiveForSpawn = true;
                        questOverrideReason = "fallback-any-player";
                    }
                    if (pq_questActiveForSpawn)
                    {
                        int qClassId = 0;
                        string qEntity = string.Empty;
                        string qReason = "quest-pending";
                        // The loop stops at the first resolved id. Tries 0 to 7 draw fresh
                        // candidates, and tries 8 and 9 only sample the recent-id cache, then
                        // continue without drawing.
                        for (int qtry = 0; qtry < 10 && qClassId == 0; qtry++)
                        {
                            // After 8 misses lean on a random id judged valid earlier this session.
                            if (qtry >= 8)
                            {
                                int[] cached = RecentQuestClassIds.ToArray();
                                if (cached.Length > 0)
                                {
                                    int rid;
                                    // The cache is copied to an array first, so the random index
                                    // is taken against a fixed length.
                                    lock (RandomSync) { rid = cached[SharedRandom.Next(cached.Length)]; }
                                    if (rid != 0) { qClassId = rid; qEntity = "cached#" + rid; qReason = "recent-cache"; }
                                }
                                continue;
                            }
                            string candidate;
                            bool ok;
                            lock (RandomSync)
                            {
                                // For quest tier 4 or lower with low-GS loaded, low-GS is tried
                                // first and main is the fallback. Otherwise main goes first and
                                // low-GS is the fallback. Example: tier 6 tries main, and if that
                                // fails with low-GS loaded, the reason becomes "lowgs-fallback". A
                                // first-try success on main leaves qReason as "quest-pending".
                                bool triedLowGs = false;
                                if (pq_tier <= 4 && TryGetControllerLowGs(out ServerSpawnController qLow))
                                {
                                    ok = qLow.TrySelectQuestTier(pq_tier, normalizedBiome, isNightChallenge,
                                                                  SharedRandom, out candidate);
                                    triedLowGs = true;
                                    if (ok) qReason = "lowgs-direct";
                                }
                                else
                                {
                                    ok = controller.TrySelectQuestTier(pq_tier, normalizedBiome, isNightChallenge,
                                                                        SharedRandom, out candidate);
                                }
                                if (!ok)
                                {
                                    if (!triedLowGs && TryGetControllerLowGs(out ServerSpawnController qLow2))
                                    {
                                        ok = qLow2.TrySelectQuestTier(pq_tier, normalizedBiome, isNightChallenge,
                                                                       SharedRandom, out candidate);
                                        if (ok) qReason = "lowgs-fallback";
                                    }
                                    else if (triedLowGs)
                                    {
                                        ok = controller.TrySelectQuestTier(pq_tier, normalizedBiome, isNightChallenge,
                                                                            SharedRandom, out candidate);
                                        if (ok) qReason = "main-fallback";
                                    }
                                }
                            }
                            if (ok && !string.IsNullOrWhiteSpace(candidate))
                            {
                                int rid = ResolveEntityClassId(candidate);
                                if (rid != 0)
                                {
                                    qClassId = rid;
                                    qEntity = candidate;
                                    // Each new id is added at the tail, and the oldest entries are
                                    // dropped until the count is at most RecentQuestClassIdsMax.
                                    // Tries 8 and 9 sample from this cache.
                                    RecentQuestClassIds.Enqueue(rid);
                                    while (RecentQuestClassIds.Count > RecentQuestClassIdsMax)
                                        RecentQuestClassIds.TryDequeue(out _);
                                }
                            }
                        }
                        // On success, the quest class replaces the pick and the method returns. On
                        // failure the reason is recorded and the POI spawn continues down the
                        // normal path.
                        if (qClassId != 0)
                        {
                            LogPink("[GARDENIA-Quest] tier-override=" + pq_tier + " player=" + pq_playerId +
                                " gs=" + gameStage + " group=" + _sEntityGroupName + " → " + qEntity);
                            LogPink("[GARDENIA-Quest][POI] override=YES player=" + pq_playerId +
                                    " tier=" + pq_tier + " group=" + _sEntityGroupName +
                                    " class=" + qEntity + " ctx=" + spawnContext + " reason=" + qReason);
                            __result = qClassId;
                            lastClassId = qClassId;
                            return;
                        }
                        questOverrideReason = "quest-tier-select-failed";
                    }
                }
                // Every POI spawn that reaches here logs why no quest override applied.
                if (spawnContext == SpawnContextCategory.Poi)
                {
                    LogPink("[GARDENIA-Quest][POI] override=NO reason=" + questOverrideReason +
                            " gs=" + gameStage + " group=" + _sEntityGroupName);
                }

                // Groups that the controller does not recognise keep the game's pick.
                if (!IsSimilarGardeniaGroup(_sEntityGroupName, controller, out int patternLength))
                {
                    // Skip non-Sylano spawns silently to avoid noisy unknown-group warnings.
                    return;
                }

                // This gate is reached only when the game stage is below activation and no low-GS
                // controller could take over.
                if (suppressCustomSpawnForLowGS)
                {
                    ThrottledLog("gs-floor-" + _sEntityGroupName,
                        "[GARDENIA-SpawnDebug] low-GS gate: gs=" + gameStage + " < activationGS=" + activationGS +
                        " — LowGS controller not loaded, vanilla fallback");
                    return;
                }

                // ----------------------------------------------------------------
                // POI x BLOODMOON x BOSS ROLL
                // Flag resolved before selection so boss candidates are only eligible
                // when the dedicated bloodmoon rarity roll succeeds.
                // ----------------------------------------------------------------
                bool bmBossFlag = spawnContext != SpawnContextCategory.Poi;
                bool bmBossRollHit = false;
                double bmBossChancePct = 0.0;
                if (spawnContext == SpawnContextCategory.BloodMoon)
                {
                    bmBossChancePct = ResolveBloodMoonBossChancePercent(gameStage);
                    lock (RandomSync) { bmBossRollHit = SharedRandom.NextDouble() * 100.0 < bmBossChancePct; }
                    bmBossFlag = bmBossRollHit;
                }

                // A radius of 1 counts the 3×3 block of heatmap cells around the spawn cell. A
                // count of 16 or more returns here with the game's pick unchanged; a count of
                // exactly 15 passes.
                if (spawnContext == SpawnContextCategory.Wilderness)
                {
                    if (TryGetSpawnContextPosition(out Vector3 wildPos))
                    {
                        int wCellX = (int)Math.Floor(wildPos.x / HeatmapCellSize);
                        int wCellZ = (int)Math.Floor(wildPos.z / HeatmapCellSize);
                        int total = CountZombiesInCell(wCellX, wCellZ, 1);
                        if (total > 15)
                        {
                            ThrottledLog("wild-cap-" + wCellX + "_" + wCellZ,
                                "[GARDENIA-SpawnDebug] wilderness spawn blocked — 3×3 cell (" +
                                wCellX + "," + wCellZ + ") has " + total + " zombies (cap=15)");
                            return;
                        }
                    }
                }

                // ----------------------------------------------------------------
                // FOLLOWER QUEUE + SPAWN
                // Newbie protection: no followers or tier boosts up to the newbie game stage cap (inclusive).

                string entityClass        = string.Empty;
                int    forcedSpawnClassId = 0;
                bool useFollower = false;
                // Heatmap pressure: followers are skipped in overcrowded cells.
                bool allowFollowerDequeue = spawnContext != SpawnContextCategory.BloodMoon &&
                                            spawnContext != SpawnContextCategory.Poi;
                // The comparison is inclusive: a game stage equal to NewbieProtectionMaxGameStage
                // is still protected.
                bool newbieProtectionGsGate = gameStage <= NewbieProtectionMaxGameStage;
                bool followerOvercrowdSkip = false;
                // The crowd test uses the configured neighbourhood radius and is strictly greater
                // than the configured per-cell maximum.
                if (allowFollowerDequeue && TryGetSpawnContextPosition(out Vector3 capPos))
                {
                    int capCellX = (int)Math.Floor(capPos.x / HeatmapCellSize);
                    int capCellZ = (int)Math.Floor(capPos.z / HeatmapCellSize);
                    if (CountZombiesInCell(capCellX, capCellZ, Settings.HeatmapEvents.NeighborhoodRadius) > Settings.HeatmapEvents.FollowerMaxZombiesPerCell)
                    {
                        followerOvercrowdSkip = true;
                        ThrottledLog("follower-overcrowd-" + followerQueueKey, "[GARDENIA-SpawnDebug] follower skipped — cell (" + capCellX + "," + capCellZ + ") has >" + Settings.HeatmapEvents.FollowerMaxZombiesPerCell + " zombies");
                    }
                }
                // A follower is taken from the queue only when dequeuing is allowed, the newbie
                // gate is off and the area is not overcrowded. A dequeued follower whose class
                // fails to resolve has still been removed, and leader selection runs in its place.
                if (allowFollowerDequeue && !newbieProtectionGsGate && !followerOvercrowdSkip && TryDequeueFollower(followerQueueKey, out FollowerSpawnEntry queuedFollower) &&
                    !string.IsNullOrWhiteSpace(queuedFollower.EntityClass))
                {
                    entityClass = queuedFollower.EntityClass;
                    forcedSpawnClassId = ResolveEntityClassId(entityClass);
                    if (forcedSpawnClassId != 0) useFollower = true;
                    else entityClass = string.Empty;
                }

                // Leader selection from the normal pool applies outside blood moon and POI
                // whenever no follower was used; blood moon and POI use TrySelectEntityClass below
                // instead.
                bool useLeaderNormalPool = allowFollowerDequeue && !useFollower;

                bool usePoolWildernessTier = spawnContext == SpawnContextCategory.Wilderness && useLeaderNormalPool;
                int poolWildernessSourceTier = 0;
                int poolWildernessTargetTier = 0;
                int hazardBoostSteps = 0;
                int stormBoostSteps  = 0;
                // For wilderness leaders, an effective tier is first chosen for the game stage. It
                // is then raised by the biome escalation steps and the storm steps, and the class
                // is drawn from that tier's pool.
                if (usePoolWildernessTier)
                {
                    lock (RandomSync)
                        usePoolWildernessTier = controller.TrySelectEffectiveTierForGameStage(
                            gameStage, normalizedBiome, isNightChallenge, SharedRandom, out poolWildernessSourceTier);
                    if (usePoolWildernessTier && poolWildernessSourceTier > 0)
                    {
                        // The hazard steps come from the biome's escalation level. They are forced
                        // to zero under newbie protection, when the lookup fails, or when the
                        // level is negative.
                        if (!newbieProtectionGsGate && !TryGetBiomeEscalationLevel(normalizedBiome, out hazardBoostSteps))
                            hazardBoostSteps = 0;
                        hazardBoostSteps = newbieProtectionGsGate ? 0 : Math.Max(0, hazardBoostSteps);

                        // Storm steps apply only when storm events and the tier boost are enabled
                        // with a positive boost, and a storm is active at the spawn position.
                        StormSettings storm = Settings?.StormEvents;
                        if (!newbieProtectionGsGate
                            && storm != null
                            && storm.Enabled
                            && storm.SpawnTierBoostEnabled
                            && storm.SpawnTierBoost > 0
                            && TryGetSpawnContextPosition(out Vector3 stormPos)
                            && IsStormActive(stormPos))
                        {
                            stormBoostSteps = Math.Max(0, storm.SpawnTierBoost);
                        }

                        // Each step moves up to the next tier that has entries in this biome, and
                        // stepping stops early at the highest one. Example: base 7 with hazard 1
                        // and storm 2 allows three steps, 7→8→9→10; if 9 is the top tier, the
                        // target stays 9.
                        poolWildernessTargetTier = poolWildernessSourceTier;
                        int totalBoost = hazardBoostSteps + stormBoostSteps;
                        for (int i = 0; i < totalBoost; i++)
                        {
                            int next = controller.GetNextEntryTierAbove(poolWildernessTargetTier, normalizedBiome);
                            if (next == poolWildernessTargetTier) break;
                            poolWildernessTargetTier = next;
                        }
                        if (poolWildernessTargetTier <= 0) poolWildernessTargetTier = poolWildernessSourceTier;

                        ThrottledLog(
                            "wild-tier-route-" + _sEntityGroupName + "-" + poolWildernessSourceTier + "-" + poolWildernessTargetTier,
                            "[GARDENIA-SpawnDebug][WILDERNESS] tier-route gs=" + gameStage +
                            " biome=" + normalizedBiome +
                            " baseTier=" + poolWildernessSourceTier +
                            " hazardBoost=" + hazardBoostSteps +
                            " stormBoost=" + stormBoostSteps +
                            " targetTier=" + poolWildernessTargetTier +
                            " mode=tier-pool");
                    }
                    else
                    {
                        // When no effective tier is found, wilderness leaders fall back to the
                        // normal leader pool.
                        usePoolWildernessTier = false;
                    }
                }

                // A follower's id is already in forcedSpawnClassId, so the loop below is skipped
                // for followers.
                int leaderId = forcedSpawnClassId;
                int leaderAttempts = 0;
                // Up to 8 attempts are made. Only a class that fails to resolve to an id leads to
                // another try, because a failed selection returns from the method below.
                while (!useFollower && leaderAttempts < 8 && leaderId == 0)
                {
                    leaderAttempts++;
                    lock (RandomSync)
                    {
                        // There are three selection modes: wilderness tier-pool leaders draw at
                        // the boosted target tier, other non-blood-moon non-POI leaders use the
                        // leader pool, and blood moon and POI use the full pool. POI leaves out
                        // NoPoi entries.
                        bool success = usePoolWildernessTier
                            ? controller.TrySelectQuestTier(
                                poolWildernessTargetTier,
                                normalizedBiome,
                                isNightChallenge,
                                SharedRandom,
                                out entityClass)
                            : useLeaderNormalPool
                            ? controller.TrySelectLeaderEntityClass(
                                gameStage,
                                normalizedBiome,
                                isNightChallenge,
                                SharedRandom,
                                bmBossFlag,
                                bmBossRollHit,
                                out entityClass)
                            : controller.TrySelectEntityClass(
                                gameStage,
                                normalizedBiome,
                                isNightChallenge,
                                SharedRandom,
                                bmBossFlag,
                                bmBossRollHit,
                                out entityClass,
                                forPoi: spawnContext == SpawnContextCategory.Poi);

                        // BloodMoon boss roll: if the configured biome has no boss entries,
                        // retry with fixed fallback biomes.
                        if (!success && bmBossRollHit)
                        {
                            // The first fallback biome that yields a class wins, in list order.
                            // The spawn's own biome is skipped because it has just failed.
                            string[] bmFallbackBiomes = { "burnt_forest", "wasteland", "pine_forest", "desert", "snow" };
                            for (int fbi = 0; fbi < bmFallbackBiomes.Length; fbi++)
                            {
                                string fb = bmFallbackBiomes[fbi];
                                if (string.Equals(fb, normalizedBiome, StringComparison.OrdinalIgnoreCase)) continue;
                                if (controller.TrySelectEntityClass(gameStage, fb, isNightChallenge, SharedRandom,
                                                                    bmBossFlag, bmBossRollHit, out entityClass, forPoi: false)
                                    && !string.IsNullOrWhiteSpace(entityClass))
                                {
                                    success = true;
                                    break;
                                }
                            }
                        }

                        // A failed selection returns at once and keeps the game's pick. If the
                        // boss roll had hit, the miss is logged with the chance.
                        if (!success)
                        {
                            if (bmBossRollHit)
                            {
                                ThrottledLog("bm-boss-miss-" + _sEntityGroupName,
                                    "[GARDENIA-SpawnDebug] bloodmoon boss roll hit but no boss candidate (gs=" + gameStage + ", chance=" + bmBossChancePct.ToString("0.00") + "%)");
                            }
                            return;
                        }
                    }

                    leaderId = ResolveEntityClassId(entityClass);
                    if (leaderId != 0) break;
                }

                // All 8 drawn classes failed to resolve to ids, so the game's pick stands.
                if (leaderId == 0)
                {
                    return;
                }

                // Followers are queued only behind a freshly chosen leader outside blood moon and
                // POI; a spawn that was itself a dequeued follower queues none. The queue key
                // matches the one used for dequeuing above.
                if (!useFollower && allowFollowerDequeue)
                {
                    Vector3 leaderPos;
                    bool hasLeaderPos = TryGetSpawnContextPosition(out leaderPos);
                    EnqueueFollowersFromLeader(controller, gameStage, normalizedBiome, isNightChallenge, entityClass,
                        followerQueueKey, hasLeaderPos, leaderPos, spawnContext, _sEntityGroupName);
                }

                // Boss status is tested against the final class. It is updated below whenever the
                // storm boost swaps the class, and it decides whether the escalation boost
                // applies.
                bool isBossEntity = controller.IsBossEntityClass(gameStage, entityClass);
                if (isBossEntity)
                {
                    LogPink("[GARDENIA-SpawnDebug][BOSS_SPAWN] gs=" + gameStage +
                            " ctx=" + spawnContext +
                            " group=" + _sEntityGroupName +
                            " class=" + entityClass +
                            (useFollower ? " source=follower" : " source=normal"));
                }

                if (spawnContext == SpawnContextCategory.BloodMoon && isBossEntity)
                {
                    LogPink("[GARDENIA-SpawnDebug] ★ bloodmoon boss roll SUCCESS — " + entityClass
                        + " (gs=" + gameStage + ", chance=" + bmBossChancePct.ToString("0.00") + "%)");
                }

                // ----------------------------------------------------------------
                // STORM EVENT: outside BloodMoon and Wilderness and above the newbie game stage
                //   cap, raise the spawn tier while a storm is active at the spawn position
                //   (StormEvents.Enabled && SpawnTierBoostEnabled && SpawnTierBoost > 0).
                // ----------------------------------------------------------------
                if (spawnContext != SpawnContextCategory.BloodMoon
                    && spawnContext != SpawnContextCategory.Wilderness
                    && !newbieProtectionGsGate)
                {
                    // Wilderness is excluded here because its tier-pool path has already added
                    // storm steps before selection.
                    StormSettings stormHook = Settings?.StormEvents;
                    if (stormHook != null && stormHook.Enabled && stormHook.SpawnTierBoostEnabled && stormHook.SpawnTierBoost > 0
                        && TryGetSpawnContextPosition(out Vector3 stormPlayerPos)
                        && IsStormActive(stormPlayerPos))
                    {
                        // The current tier is looked up for this game stage first and then for any
                        // stage. An unknown tier or tier 0 leaves the class unchanged.
                        if (controller.TryGetEntityTier(gameStage, entityClass, out int curTier)
                            || controller.TryGetEntityTierAny(entityClass, out curTier))
                        {
                            if (curTier > 0)
                            {
                                int boostedTier = curTier;
                                // The next-tier stepping works as in the wilderness path, capped
                                // at SpawnTierBoost steps.
                                for (int bi = 0; bi < stormHook.SpawnTierBoost; bi++)
                                {
                                    int nextTier = controller.GetNextEntryTierAbove(boostedTier, normalizedBiome);
                                    if (nextTier == boostedTier) break; // 天井到達
                                    boostedTier = nextTier;
                                }
                                if (boostedTier != curTier)
                                {
                                    string boostedCandidate = string.Empty;
                                    if (isBossEntity)
                                    {
                                        lock (RandomSync)
                                            controller.TrySelectBossAtAbsoluteTier(
                                                boostedTier, normalizedBiome, SharedRandom, out boostedCandidate);
                                        if (!string.IsNullOrWhiteSpace(boostedCandidate))
                                        {
                                            int bossId = ResolveEntityClassId(boostedCandidate);
                                            if (bossId != 0)
                                            {
                                                LogPink("[GARDENIA-SpawnDebug][STORM] tier " + curTier + "→" + boostedTier +
                                                        " " + entityClass + "→" + boostedCandidate +
                                                        " gs=" + gameStage + " biome=" + normalizedBiome);
                                                entityClass = boostedCandidate;
                                                leaderId    = bossId;
                                                isBossEntity = controller.IsBossEntityClass(gameStage, entityClass);
                                            }
                                            else
                                            {
                                                ThrottledLog("storm-boost-id-miss-" + entityClass + "-" + boostedTier,
                                                             "[GARDENIA-SpawnDebug][STORM] boss boost candidate has no classId: "
                                                             + boostedCandidate + " targetTier=" + boostedTier + " src=" + entityClass + " biome=" + normalizedBiome);
                                            }
                                        }
                                        else
                                        {
                                            ThrottledLog("storm-boost-no-candidate-" + entityClass + "-" + boostedTier,
                                                         "[GARDENIA-SpawnDebug][STORM] no valid boss boosted candidate targetTier=" + boostedTier + " src=" + entityClass + " biome=" + normalizedBiome);
                                        }
                                    }
                                    else
                                    {
                                        // The boosted class is drawn from the target tier,
                                        // preferring the source's family. If no boosted class
                                        // resolves, the original leader and id are kept, and only
                                        // the log differs by fail reason.
                                        string eqClass;
                                        int eqClassId;
                                        string eqFailReason;
                                        // Prefer same GARDENIA-family after tier shift.
                                        if (TrySelectBoostedEquivalentWithClassId(controller, entityClass, boostedTier, normalizedBiome,
                                                out eqClass, out eqClassId, out eqFailReason))
                                        {
                                            LogPink("[GARDENIA-SpawnDebug][STORM] tier " + curTier + "→" + boostedTier +
                                                    " " + entityClass + "→" + eqClass +
                                                    " gs=" + gameStage + " biome=" + normalizedBiome +
                                                    " mode=pool-equivalent");
                                            entityClass = eqClass;
                                            leaderId    = eqClassId;
                                            isBossEntity = controller.IsBossEntityClass(gameStage, entityClass);
                                        }
                                        else
                                        {
                                            if (string.Equals(eqFailReason, "no-classid", StringComparison.Ordinal))
                                            {
                                                ThrottledLog("storm-boost-id-miss-" + entityClass + "-" + boostedTier,
                                                             "[GARDENIA-SpawnDebug][STORM] equivalent boosted candidate(s) found but no classId targetTier="
                                                             + boostedTier + " src=" + entityClass + " biome=" + normalizedBiome);
                                            }
                                            else
                                            {
                                                ThrottledLog("storm-boost-no-candidate-" + entityClass + "-" + boostedTier,
                                                             "[GARDENIA-SpawnDebug][STORM] no equivalent boosted candidate in tier pool targetTier=" + boostedTier + " src=" + entityClass + " biome=" + normalizedBiome);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The escalation boost skips blood moon, bosses, safe biomes, wilderness tier-pool
                // spawns, newbie-protected game stages and spawns covered by the heatmap immunity
                // buff. The escalation level is used as a step count: level 2 on a tier-8 class can
                // reach tier 10 if both higher tiers have entries.
                if (spawnContext != SpawnContextCategory.BloodMoon
                    && !isBossEntity
                    && !IsSafeBiomeByModule(normalizedBiome)
                    && !usePoolWildernessTier
                    && !newbieProtectionGsGate
                    && !HasHeatmapImmunityBuffForCurrentSpawn())
                {
                    if (!TryGetBiomeEscalationLevel(normalizedBiome, out int biomeTierCap))
                        biomeTierCap = 0;
                    if (biomeTierCap > 0)
                    {
                        int postEscTier;
                        if (controller.TryGetEntityTier(gameStage, entityClass, out postEscTier) ||
                            controller.TryGetEntityTierAny(entityClass, out postEscTier))
                        {
                            if (postEscTier > 0)
                            {
                                int boostedTier = postEscTier;
                                for (int ei = 0; ei < biomeTierCap; ei++)
                                {
                                    int nt = controller.GetNextEntryTierAbove(boostedTier, normalizedBiome);
                                    if (nt == boostedTier) break;
                                    boostedTier = nt;
                                }

                                // No step taken means there is no higher tier in this biome, so
                                // the current class stays.
                                if (boostedTier != postEscTier)
                                {
                                    string hmBoostClass;
                                    int hmBoostClassId;
                                    string hmBoostFail;
                                    if (TrySelectBoostedEquivalentWithClassId(controller, entityClass, boostedTier, normalizedBiome,
                                            out hmBoostClass, out hmBoostClassId, out hmBoostFail))
                                    {
                                        ThrottledLog("hm-boost-" + entityClass + "-" + boostedTier + "-" + hmBoostClass,
                                                     "[GARDENIA-SpawnDebug][HM_BOOST] tier " + postEscTier + "→" + boostedTier +
                                                     " " + entityClass + "→" + hmBoostClass + " (escBoost=" + biomeTierCap + " steps) gs=" + gameStage +
                                                     " biome=" + normalizedBiome + " mode=pool-equivalent");
                                        // isBossEntity is not recomputed here because it is not
                                        // read again after this block.
                                        entityClass = hmBoostClass;
                                        leaderId    = hmBoostClassId;
                                    }
                                    else if (string.Equals(hmBoostFail, "no-classid", StringComparison.Ordinal))
                                    {
                                        ThrottledLog("hm-boost-id-miss-" + entityClass + "-" + boostedTier,
                                                     "[GARDENIA-SpawnDebug][HM_BOOST] equivalent boosted candidate(s) found but no classId targetTier=" + boostedTier +
                                                     " src=" + entityClass + " biome=" + normalizedBiome);
                                    }
                                    else
                                    {
                                        ThrottledLog("hm-boost-no-candidate-" + entityClass + "-" + boostedTier,
                                                     "[GARDENIA-SpawnDebug][HM_BOOST] no equivalent boosted candidate in tier pool targetTier=" + boostedTier + " src=" + entityClass +
                                                     " (escBoost=" + biomeTierCap + ") gs=" + gameStage + " biome=" + normalizedBiome);
                                    }
                                }
                            }
                        }
                    }
                }

                // Both the result and lastClassId get the final id, whether it came from a
                // follower, a leader, or a storm or escalation swap.
                __result = leaderId;
                lastClassId = leaderId;
                ThrottledLog(
                    "hook-ok-" + _sEntityGroupName,
                    "[GARDENIA-SpawnDebug] gs=" + gameStage +
                    " src=" + gsSource +
                    " ctx=" + spawnContext +
                    (spawnContext == SpawnContextCategory.BloodMoon ? " bmRoll=" + (bmBossRollHit ? "boss" : "normal") + " p=" + bmBossChancePct.ToString("0.00") + "%" : "") +
                    (useFollower ? " [follower]" : "") +
                    " -> " + entityClass);
            }
            catch (Exception ex)
            {
                // All exceptions share one throttle key, so a repeating failure logs once per
                // throttle window.
                ThrottledLog("hook-ex", "[GARDENIA-SpawnDebug] exception in hook: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Draws up to 12 candidates at the target tier, preferring the source class's family, and
        /// returns the first one whose class id resolves. It stops early when the controller has no
        /// entry at that tier. Candidates already seen, compared case-insensitively, are skipped
        /// but still use up an attempt. Once any new candidate fails to resolve, failReason changes
        /// from "no-candidate" to "no-classid" and stays that way.
        /// </summary>
        private static bool TrySelectBoostedEquivalentWithClassId(
            ServerSpawnController controller,
            string sourceEntityClass,
            int targetTier,
            string biome,
            out string entityClass,
            out int classId,
            out string failReason)
        {
            entityClass = string.Empty;
            classId = 0;
            failReason = "no-candidate";
            // A null controller or a target tier of zero or below returns false with reason
            // "no-candidate".
            if (controller == null || targetTier <= 0) return false;

            var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int attempt = 0; attempt < 12; attempt++)
            {
                string candidate;
                lock (RandomSync)
                {
                    if (!controller.TrySelectAnyAtAbsoluteTierPreferFamily(
                            sourceEntityClass, targetTier, biome, SharedRandom, out candidate))
                        break; // no more entries at this tier
                }

                if (string.IsNullOrWhiteSpace(candidate) || !tried.Add(candidate)) continue;
                int id = ResolveEntityClassId(candidate);
                if (id != 0)
                {
                    entityClass = candidate;
                    classId = id;
                    return true;
                }
                failReason = "no-classid";
            }

            return false;
        }

        /// <summary>
        /// Maps a game stage to a display label by inclusive upper bounds. For example, 599 gives
        /// the first band, 600 the second, and 1199 still the second. Negative stages give
        /// "unknown", and anything at 25000 or above, including values above 30000, gives the last
        /// label.
        /// </summary>
        private static string ResolveGsBand(int gs)
        {
            if (gs < 0) return "unknown";
            if (gs < 600) return "GS0-599(VanillaFallback)";
            if (gs <= 1199) return "GS600-1199(Tier05)";
            if (gs <= 1999) return "GS1200-1999(Tier05-06)";
            if (gs <= 3199) return "GS2000-3199(Tier06-07)";
            if (gs <= 4999) return "GS3200-4999(Tier07-08)";
            if (gs <= 7499) return "GS5000-7499(Tier08-09)";
            if (gs <= 10499) return "GS7500-10499(Tier09-10)";
            if (gs <= 13999) return "GS10500-13999(Tier10-11)";
            if (gs <= 17999) return "GS14000-17999(Tier11-12)";
            if (gs <= 21999) return "GS18000-21999(Tier12-13)";
            if (gs <= 24999) return "GS22000-24999(Tier13-14)";
            return "GS25000-30000(Tier15/Mythic)";
        }

        /// <summary>
        /// Returns true when any non-null argument's description contains "zombie" in any letter
        /// case. The summary joins at most the first six non-empty descriptions with " | ", but
        /// every argument is still scanned for the flag.
        /// </summary>
        private static bool ShouldLog(object[] args, out string argsSummary)
        {
            bool looksZombieSpawn = false;
            List<string> parts = new List<string>();

            if (args != null)
            {
                foreach (var arg in args)
                {
                    if (arg == null) continue;

                    string value = DescribeArgument(arg);
                    if (string.IsNullOrEmpty(value)) continue;

                    if (value.IndexOf("zombie", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        value.IndexOf("GARDENIAZombie", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        value.IndexOf("Zombies", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        looksZombieSpawn = true;
                    }

                    if (parts.Count < 6)
                    {
                        parts.Add(value);
                    }
                }
            }

            argsSummary = string.Join(" | ", parts.ToArray());
            return looksZombieSpawn;
        }

        /// <summary>
        /// Chooses the game stage for the current spawn in priority order: the context player's
        /// party average, that player's own stage, the nearest player's party average, then the
        /// nearest player's own stage. The source string records which rule applied and, for party
        /// averages, the two counts those lookups return. It returns -1 when there is no world, no
        /// usable context, or any exception.
        /// </summary>
        private static int GetReferenceGameStage(out string source)
        {
            source = "none";
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null || gm.World == null)
                    return -1;

                int personalId;
                Vector3 posLocal;
                int gs;
                int pid;
                // If the context player exists but neither lookup succeeds, the method falls
                // through to the nearest-player rule instead of giving up.
                if (TryGetSpawnContextPlayerId(out personalId))
                {
                    int partyAvg;
                    int partyId;
                    int memberCount;
                    if (TryGetPartyAverageGameStageByPlayerId(personalId, out partyAvg, out partyId, out memberCount))
                    {
                        source = "owner-partyavg:" + partyId + ":" + memberCount;
                        return partyAvg;
                    }
                    if (TryGetPlayerGameStageById(personalId, out int personalGs))
                    {
                        source = "owner:" + personalId;
                        return personalGs;
                    }
                }
                if (TryGetSpawnContextPosition(out posLocal) &&
                    TryGetNearestPlayerGameStage(posLocal, out gs, out pid))
                {
                    int partyAvg;
                    int partyId;
                    int memberCount;
                    if (TryGetPartyAverageGameStageByPlayerId(pid, out partyAvg, out partyId, out memberCount))
                    {
                        source = "nearest-partyavg:" + partyId + ":" + memberCount;
                        return partyAvg;
                    }
                    source = "nearest:" + pid;
                    return gs;
                }
                else
                {
                    // Reached when there is no spawn position or no nearest player, so -1 is
                    // returned with this label.
                    source = "no-local-context";
                }
            }
            catch
            {
            }
            return -1;
        }
    }
}
