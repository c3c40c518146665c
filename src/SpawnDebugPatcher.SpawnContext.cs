/*
 * Works out which player, progression level and quest tier apply to a zombie spawn. It relies on a
 * shared spawn context of player id, position and timestamp that is read under SpawnContextSync
 * and goes stale after two seconds. The stage helpers look players up in the world player list and
 * return one player's gameStage, the rounded average over that player's party, or the stage of the
 * player nearest the spawn. The quest helpers read each player's quest journal by reflection and
 * accept a running quest whose id matches GardeniaQuestIdRegex with a tier from 0 to 15, keeping it
 * only when the spawn lies in or near that quest's POI. When several players match, the one
 * closest to the spawn supplies the tier. Engine objects are read through name-list getters such
 * as TryGetObjectMember, so a member missing on a runtime type makes the lookup report false
 * instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

namespace GarroRel
{
    public static partial class SpawnDebugPatcher
    {
        // ──────────────────────────────────────────────────────────────────────
        // Helpers spawn context
        // ──────────────────────────────────────────────────────────────────────
        private static bool TryGetSpawnContextPlayerId(out int playerId)
        {
            // Set to -1 before any check, so every false return leaves a value that no valid
            // player has; ids at or below zero are rejected below.
            playerId = -1;

            // The freshness check can clear the cached id and position, so it runs inside the same
            // lock as the read that follows it.
            lock (SpawnContextSync)
            {
                if (!IsSpawnContextFresh())
                    return false;
                // A fresh context may still carry no player: an id of zero or less counts as
                // absent.
                if (_lastSpawnPlayerId <= 0)
                    return false;

                playerId = _lastSpawnPlayerId;
                return true;
            }
        }

        private static bool TryGetSpawnContextPosition(out Vector3 spawnPos)
        {
            spawnPos = Vector3.zero;

            lock (SpawnContextSync)
            {
                if (!IsSpawnContextFresh())
                    return false;
                // A separate flag marks whether a position was recorded, because Vector3.zero is
                // itself a legal coordinate and cannot serve as "none".
                if (!_hasLastSpawnPosition)
                    return false;

                spawnPos = _lastSpawnPosition;
                return true;
            }
        }

        /// <summary>
        /// Must be called while holding SpawnContextSync, because an expired context is also
        /// cleared here as a side effect. Example: a context stamped 1500 ms ago is fresh; at 2500
        /// ms the player id becomes -1 and the position flag false, so both context readers return
        /// false until the context is set again.
        /// </summary>
        private static bool IsSpawnContextFresh()
        {
            // DateTime.MinValue marks that no spawn context has been recorded yet.
            if (_lastSpawnContextUtc == DateTime.MinValue)
                return false;
            // Exactly 2000 ms still counts as fresh. Only the id and position are reset when
            // stale; the timestamp is left as it was.
            if ((DateTime.UtcNow - _lastSpawnContextUtc).TotalMilliseconds <= SpawnContextMaxAgeMs)
                return true;

            _lastSpawnPlayerId = -1;
            _hasLastSpawnPosition = false;
            return false;
        }

        /// <summary>
        /// Linear search of the world player list by entity id. It stops at the first player whose
        /// id matches and returns true only when that player's gameStage can be read and is zero or
        /// more.
        /// </summary>
        private static bool TryGetPlayerGameStageById(int playerId, out int gameStage)
        {
            gameStage = -1;
            if (playerId <= 0)
                return false;

            GameManager gm = GameManager.Instance;
            if (gm == null || gm.World == null)
                return false;

            List<EntityPlayer> players = gm.World.GetPlayers();
            if (players == null || players.Count == 0)
                return false;

            for (int i = 0; i < players.Count; i++)
            {
                EntityPlayer candidate = players[i];
                if (candidate == null)
                    continue;

                int entityId;
                if (!TryGetEntityId(candidate, out entityId) || entityId != playerId)
                    continue;

                if (!TryGetGameStage(candidate, out gameStage))
                    return false;

                return gameStage >= 0;
            }

            return false;
        }

        /// <summary>
        /// Finds the player with the given id and reads its party id. It then averages the
        /// gameStage of every listed player in that party, that player included. Members whose
        /// stage is missing or negative are left out of both sum and count, and memberCount reports
        /// how many were averaged.
        /// </summary>
        private static bool TryGetPartyAverageGameStageByPlayerId(int playerId, out int averageGameStage, out int partyId, out int memberCount)
        {
            averageGameStage = -1;
            partyId = -1;
            memberCount = 0;

            if (playerId <= 0)
                return false;

            GameManager gm = GameManager.Instance;
            if (gm == null || gm.World == null)
                return false;

            List<EntityPlayer> players = gm.World.GetPlayers();
            if (players == null || players.Count == 0)
                return false;

            object playerObject = null;
            int candidatePlayerId;
            // The first pass only locates the requesting player; the loop breaks at the first
            // matching id.
            for (int i = 0; i < players.Count; i++)
            {
                EntityPlayer candidate = players[i];
                if (candidate == null)
                    continue;

                if (TryGetEntityId(candidate, out candidatePlayerId) && candidatePlayerId == playerId)
                {
                    playerObject = candidate;
                    break;
                }
            }

            // A player that is not in the list, has no readable party or has a negative party id
            // yields false, so a player with no party gets no average.
            if (playerObject == null || !TryGetPartyId(playerObject, out partyId) || partyId < 0)
                return false;

            int sum = 0;
            int count = 0;
            int candidateParty;
            int candidateStage;

            // Second pass over the same list: membership is decided only by equal party id.
            for (int i = 0; i < players.Count; i++)
            {
                EntityPlayer candidate = players[i];
                if (candidate == null)
                    continue;

                if (!TryGetPartyId(candidate, out candidateParty) || candidateParty != partyId)
                    continue;

                if (TryGetGameStage(candidate, out candidateStage) && candidateStage >= 0)
                {
                    sum += candidateStage;
                    count++;
                }
            }

            if (count <= 0)
                return false;

            // Rounds half away from zero. Stages 10 and 15 give 25 / 2 = 12.5, stored as 13;
            // stages 10, 11 and 13 give 34 / 3 ≈ 11.33, stored as 11.
            averageGameStage = (int)Math.Round((double)sum / count, MidpointRounding.AwayFromZero);
            memberCount = count;
            return true;
        }

        /// <summary>
        /// Picks the player with the smallest squared 3D distance to spawnPos. Players without a
        /// readable position, or with a missing or negative stage, are skipped before any distance
        /// is computed.
        /// </summary>
        private static bool TryGetNearestPlayerGameStage(Vector3 spawnPos, out int gameStage, out int playerId)
        {
            gameStage = -1;
            playerId = -1;

            GameManager gm = GameManager.Instance;
            if (gm == null || gm.World == null)
                return false;

            List<EntityPlayer> players = gm.World.GetPlayers();
            if (players == null || players.Count == 0)
                return false;

            bool found = false;
            float bestDistanceSq = float.MaxValue;
            int bestStage = -1;
            int bestPlayerId = -1;

            for (int i = 0; i < players.Count; i++)
            {
                EntityPlayer candidate = players[i];
                if (candidate == null)
                    continue;

                Vector3 candidatePos;
                int candidateStage;
                if (!TryGetEntityPosition(candidate, out candidatePos) || !TryGetGameStage(candidate, out candidateStage) || candidateStage < 0)
                    continue;

                Vector3 delta = candidatePos - spawnPos;
                float sqrMag = delta.sqrMagnitude;
                // The strict comparison keeps the earlier player in list order when two are at
                // exactly the same distance.
                if (sqrMag >= bestDistanceSq)
                    continue;

                bestDistanceSq = sqrMag;
                bestStage = candidateStage;
                int candidatePlayerId;
                TryGetEntityId(candidate, out candidatePlayerId);

                bestPlayerId = candidatePlayerId;
                found = true;
            }

            // With no qualifying player, both outputs stay at -1.
            if (!found)
                return false;

            gameStage = bestStage;
            playerId = bestPlayerId;
            return true;
        }

        /// <summary>
        /// Scans the call arguments in order and stops at the first one that yields a position.
        /// Each argument is tried as a direct Vector3 conversion, then through a named Vector3
        /// member, then through the centre of a Rect field.
        /// </summary>
        private static bool TryExtractSpawnPosition(object[] args, out Vector3 spawnPos)
        {
            spawnPos = Vector3.zero;
            if (args == null)
                return false;

            for (int i = 0; i < args.Length; i++)
            {
                object source = args[i];
                if (source == null)
                    continue;

                if (TryConvertToVector3(source, out spawnPos))
                    return true;

                if (TryGetVector3Member(source, out spawnPos, "position", "Position", "pos", "Pos", "spawnPos", "spawnPosition", "worldPos", "WorldPos"))
                    return true;

                if (TryExtractPositionFromRect(source, out spawnPos))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reflects over the public and private instance fields of source and uses the first field
        /// whose type is named Rect and whose centre has readable x and y. The Rect centre is 2D,
        /// so its x maps to world x, its y to world z, and height is set to 0: a centre of (120,
        /// -40) gives (120, 0, -40).
        /// </summary>
        private static bool TryExtractPositionFromRect(object source, out Vector3 spawnPos)
        {
            spawnPos = Vector3.zero;
            if (source == null)
                return false;

            try
            {
                FieldInfo[] fields = source.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    if (!string.Equals(field.FieldType.Name, "Rect", StringComparison.Ordinal))
                        continue;

                    object rectValue;
                    // A getter failure on one field skips only that field; the outer catch turns
                    // any other reflection failure into a false result.
                    try
                    {
                        rectValue = field.GetValue(source);
                    }
                    catch
                    {
                        continue;
                    }

                    if (rectValue == null)
                        continue;

                    var centerProp = rectValue.GetType().GetProperty("center", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (centerProp == null)
                        continue;

                    object centerValue;
                    try
                    {
                        centerValue = centerProp.GetValue(rectValue, null);
                    }
                    catch
                    {
                        continue;
                    }

                    if (centerValue == null)
                        continue;

                    float x;
                    float y;
                    if (!TryGetFloatMember(centerValue, out x, "x", "X"))
                        continue;
                    if (!TryGetFloatMember(centerValue, out y, "y", "Y"))
                        continue;

                    spawnPos = new Vector3(x, 0f, y);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns the first positive id found in the arguments. Each argument is checked in this
        /// order: an object exposing both a gameStage and an entity id, then an object with one of
        /// the listed id members, then the argument itself as a boxed int.
        /// </summary>
        private static bool TryExtractRelatedPlayerId(object[] args, out int playerId)
        {
            playerId = -1;
            if (args == null)
                return false;

            for (int i = 0; i < args.Length; i++)
            {
                object source = args[i];
                if (source == null)
                    continue;

                int gameStage;
                // Requiring a readable gameStage as well as an id limits this first test to
                // player-like objects; the stage value itself is discarded.
                if (TryGetGameStage(source, out gameStage) && TryGetEntityId(source, out playerId) && playerId > 0)
                    return true;

                if (TryGetIntMember(source, out playerId, "playerId", "PlayerId", "ownerPlayerId", "OwnerPlayerId", "ownerEntityId", "OwnerEntityId", "entityId", "EntityId") && playerId > 0)
                    return true;

                // At this point any positive int argument is accepted as the player id.
                if (source is int intValue && intValue > 0)
                {
                    playerId = intValue;
                    return true;
                }
            }

            return false;
        }

        // ──────────────────────────────────────────────────────────────────────
        // ─────────────── Quest Integration Helpers ───────────────
        // ──────────────────────────────────────────────────────────────────────

        // Extrait la position d'une entite.
        private static bool TryGetEntityPosition(object entity, out Vector3 position)
        {
            return TryGetVector3Member(entity, out position,
                "position", "Position", "pos", "Pos");
        }

        // Quest rally actif ET le spawn est suffisamment proche du POI.
        private static bool IsQuestRallyActiveForSpawn(int playerId)
        {
            // PlayerQuestRallyActive maps a player id to that player's rally point; no entry means
            // no rally, so the phase check in TryGetPlayerGARDENIAQuestTier is not waived.
            Vector3 rallyPos;
            if (!PlayerQuestRallyActive.TryGetValue(playerId, out rallyPos))
                return false;

            Vector3 spawnPos;
            if (!TryGetSpawnContextPosition(out spawnPos))
                return true; // pas de contexte de position → on autorise (retro-compat)

            // Only the horizontal X/Z distance counts and height is ignored. Squared values are
            // compared against QuestOverrideRadiusSq, so no square root is needed for the test.
            float dx = spawnPos.x - rallyPos.x;
            float dz = spawnPos.z - rallyPos.z;
            if ((dx * dx) + (dz * dz) > QuestOverrideRadiusSq)
            {
                LogPink("[GARDENIA-Quest] rally-dist: player=" + playerId +
                        " spawn (" + (int)spawnPos.x + "," + (int)spawnPos.z +
                        ") hors du rayon " + QuestOverrideRadiusMeters + "m du POI (" + (int)rallyPos.x + "," + (int)rallyPos.z +
                        ") — override ignoré");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decides whether the current spawn belongs to the quest's POI, trying the strongest
        /// evidence first. A match holds when the sleeper volume's prefab is the quest prefab
        /// itself, or else when the two bounding boxes agree. When no sleeper volume or POI data is
        /// available, it falls back to the legacy radius test around the quest position.
        /// </summary>
        private static bool IsSpawnInsideActiveQuestPoi(object questObject)
        {
            Quest quest = questObject as Quest;
            // Only a Quest in InProgress can pass; any other object, including a wrapper that is
            // not a Quest, fails here. The phase is left to the caller, which waives it during a
            // rally.
            if (quest == null || quest.CurrentState != Quest.QuestState.InProgress)
                return false;

            // _currentSleeperVolume supplies the prefab the spawn is attributed to; without it
            // there is no POI to compare, so the radius fallback decides.
            PrefabInstance sleeperPrefab = (_currentSleeperVolume != null) ? _currentSleeperVolume.PrefabInstance : null;
            if (sleeperPrefab == null)
                return IsSpawnWithinLegacyQuestRadius(quest, "no-sleeper-context");

            // Reference equality on the prefab instance settles the match without comparing any
            // coordinates.
            if (quest.QuestPrefab != null && quest.QuestPrefab == sleeperPrefab)
                return true;

            Vector3 questPosition;
            Vector3 questSize;
            if (!quest.GetPositionData(out questPosition, Quest.PositionDataTypes.POIPosition) ||
                !quest.GetPositionData(out questSize, Quest.PositionDataTypes.POISize))
            {
                return IsSpawnWithinLegacyQuestRadius(quest, "missing-poi-metadata");
            }

            Vector3i sleeperPos = sleeperPrefab.boundingBoxPosition;
            Vector3i sleeperSize = sleeperPrefab.boundingBoxSize;

            // Allows 3 units of tolerance on X/Z position and size, with height ignored. Example:
            // a sleeper at (100, 200) with size (30, 40) against a quest at (102, 199) with size
            // (31, 38) differs by at most 2 and matches; a quest at (104, 200) does not.
            bool samePoi =
                Math.Abs(sleeperPos.x - questPosition.x) <= QuestPoiPadding &&
                Math.Abs(sleeperPos.z - questPosition.z) <= QuestPoiPadding &&
                Math.Abs(sleeperSize.x - questSize.x) <= QuestPoiPadding &&
                Math.Abs(sleeperSize.z - questSize.z) <= QuestPoiPadding;

            // The mismatch log key contains the sleeper's X/Z, so repeated spawns from the same
            // POI share one key.
            if (!samePoi)
            {
                ThrottledLog(
                    "quest-poi-guard-mismatch-" + sleeperPos.x + "-" + sleeperPos.z,
                    "[GARDENIA-Quest][POI_GUARD] override blocked: sleeper POI (" + sleeperPos.x + "," + sleeperPos.z + ") size=(" + sleeperSize.x + "," + sleeperSize.z + ") does not match quest POI (" + (int)questPosition.x + "," + (int)questPosition.z + ") size=(" + (int)questSize.x + "," + (int)questSize.z + ")");
            }

            return samePoi;
        }

        /// <summary>
        /// Fallback used when no sleeper POI can be compared. It allows the override only when the
        /// spawn context has a position within QuestOverrideRadiusSq of the quest position on X/Z.
        /// Without a spawn position it blocks, whereas IsQuestRallyActiveForSpawn allows in that
        /// case.
        /// </summary>
        private static bool IsSpawnWithinLegacyQuestRadius(Quest quest, string reason)
        {
            Vector3 spawnPos;
            if (quest == null || !TryGetSpawnContextPosition(out spawnPos))
            {
                ThrottledLog("quest-poi-legacy-no-context", "[GARDENIA-Quest][POI_GUARD] legacy-radius fallback blocked: missing spawn context");
                return false;
            }

            Vector3 questPosition;
            // If the quest reports no POI position, the listed members are tried in order. The
            // first non-null one found must be a boxed Vector3, or the check blocks.
            if (!quest.GetPositionData(out questPosition, Quest.PositionDataTypes.POIPosition))
            {
                object fallbackPosition;
                if (!TryGetObjectMember(quest,
                        out fallbackPosition,
                        "POIPosition", "poiPosition", "TargetPosition", "targetPosition", "Position", "position", "StartPosition", "startPosition", "m_poiPosition", "m_position") ||
                    !(fallbackPosition is Vector3))
                {
                    ThrottledLog("quest-poi-legacy-no-position", "[GARDENIA-Quest][POI_GUARD] legacy-radius fallback blocked: missing quest position");
                    return false;
                }

                questPosition = (Vector3)fallbackPosition;
            }

            float dx = spawnPos.x - questPosition.x;
            float dz = spawnPos.z - questPosition.z;
            bool allowed = (dx * dx + dz * dz) <= QuestOverrideRadiusSq;
            // The log key includes both the reason and the outcome, so each reason/result pair
            // gets its own key.
            ThrottledLog(
                "quest-poi-legacy-" + reason + "-" + (allowed ? "allow" : "block"),
                "[GARDENIA-Quest][POI_GUARD] mode=legacy-radius reason=" + reason + " result=" + (allowed ? "ALLOW" : "BLOCK") +
                " distance=" + (int)Math.Sqrt(dx * dx + dz * dz) + "m max=" + QuestOverrideRadiusMeters + "m");
            return allowed;
        }

        /// <summary>
        /// Returns a player and a tier for the spawn by calling TryGetPlayerGARDENIAQuestTier once for
        /// each listed player with a positive id. With no spawn position, or when a matching
        /// player's position cannot be read, that first matching player is returned at once.
        /// Otherwise the match with the smallest squared 3D distance to the spawn is kept, and ties
        /// go to the earlier player.
        /// </summary>
        private static bool TryGetAnyPlayerGARDENIAQuestTierForCurrentSpawn(out int playerId, out int tier)
        {
            // Both outputs start at 0, which the final check reads as "no match" because it
            // requires a positive player id.
            playerId = 0;
            tier = 0;

            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null || gm.World == null)
                    return false;

                List<EntityPlayer> players = gm.World.GetPlayers();
                if (players == null || players.Count == 0)
                    return false;

                Vector3 spawnPos;
                bool hasSpawnPos = TryGetSpawnContextPosition(out spawnPos);
                float bestDistanceSq = float.MaxValue;

                for (int i = 0; i < players.Count; i++)
                {
                    EntityPlayer candidate = players[i];
                    if (candidate == null)
                        continue;

                    int candidatePlayerId;
                    if (!TryGetEntityId(candidate, out candidatePlayerId) || candidatePlayerId <= 0)
                        continue;

                    int candidateTier;
                    if (!TryGetPlayerGARDENIAQuestTier(candidatePlayerId, out candidateTier) || candidateTier < 0)
                        continue;

                    // Without a spawn position there is nothing to measure against, so list order
                    // decides.
                    if (!hasSpawnPos)
                    {
                        playerId = candidatePlayerId;
                        tier = candidateTier;
                        return true;
                    }

                    Vector3 candidatePos;
                    if (!TryGetEntityPosition(candidate, out candidatePos))
                    {
                        playerId = candidatePlayerId;
                        tier = candidateTier;
                        return true;
                    }

                    Vector3 delta = candidatePos - spawnPos;
                    float sqrMag = delta.sqrMagnitude;
                    if (sqrMag >= bestDistanceSq)
                        continue;

                    bestDistanceSq = sqrMag;
                    playerId = candidatePlayerId;
                    tier = candidateTier;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown; any player and tier stored before it
                // are still returned by the check below.
                LogPink("[GARDENIA-Quest] TryGetAnyPlayerGARDENIAQuestTierForCurrentSpawn exception: " + ex.Message);
            }

            // The result is judged from the stored values rather than from a flag: with the
            // defaults of 0, it is true only once some player id has been recorded.
            return tier >= 0 && playerId > 0;
        }

        // Lit le QuestJournal des joueurs et retourne le tier de la premiere
        // quest GARDENIA en cours dont le POI correspond au spawn.
        private static bool TryGetPlayerGARDENIAQuestTier(int playerId, out int tier)
        {
            // Walks the world list for the player with this id. It reads that player's journal's
            // quest collections by reflection and takes the first quest that passes the id, tier,
            // state, phase, POI and distance checks. A match with no spawn position, or in a world
            // with a single player, returns at once; otherwise it is returned after the scan.
            // Choosing among several players' quests is left to
            // TryGetAnyPlayerGARDENIAQuestTierForCurrentSpawn.
            tier = 0;
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null || gm.World == null)
                {
                    // _questDiagDone gates the one-time diagnostic dumps. It is set after the
                    // first journal is examined, when a journal is missing, or on an exception,
                    // and nothing here clears it.
                    if (!_questDiagDone) LogPink("[GARDENIA-Quest] diag: gm or world null");
                    return false;
                }

                List<EntityPlayer> players = gm.World.GetPlayers();
                if (players == null || players.Count == 0)
                {
                    if (!_questDiagDone) LogPink("[GARDENIA-Quest] diag: no players");
                    return false;
                }

                // Compute spawn position once for the POI distance check. Only the asked player's
                // quests count: the spawn near players with NO GARDENIA quest must NOT be boosted
                // by another player's quest token (multi-joueur, allies en quest).
                Vector3 spawnPos;
                bool hasSpawnPos = TryGetSpawnContextPosition(out spawnPos);
                EntityAlive bestMatchEntity = null;
                int bestMatchTier = -1;
                float bestMatchDistSq = float.MaxValue;

                for (int i = 0; i < players.Count; i++)
                {
                    EntityPlayer candidate = players[i];
                    if (candidate == null) continue;

                    int candidatePlayerId;
                    if (!TryGetEntityId(candidate, out candidatePlayerId) || candidatePlayerId != playerId) continue;

                    // One-time dump of the candidate's property and field names containing
                    // "quest", matched case-insensitively, to show which members the runtime type
                    // offers.
                    if (!_questDiagDone)
                    {
                        Type pType = candidate.GetType();
                        List<string> members = new List<string>();
                        foreach (PropertyInfo p in pType.GetProperties(
                            BindingFlags.Instance | BindingFlags.Public |
                            BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
                        {
                            if (p.Name.ToLowerInvariant().Contains("quest"))
                                members.Add("P:" + p.Name);
                        }
                        foreach (FieldInfo f in pType.GetFields(
                            BindingFlags.Instance | BindingFlags.Public |
                            BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
                        {
                            if (f.Name.ToLowerInvariant().Contains("quest"))
                                members.Add("F:" + f.Name);
                        }
                        LogPink("[GARDENIA-Quest] diag: player eid=" + candidatePlayerId + " type=" + pType.FullName);
                        LogPink("[GARDENIA-Quest] diag: player quest-members: " + string.Join(", ", members));
                    }

                    object questJournal;
                    // The first listed member with a non-null value is taken as the journal.
                    if (!TryGetObjectMember(candidate, out questJournal,
                        "QuestJournal", "questJournal",
                        "quests", "QuestManager", "questManager"))
                    {
                        if (!_questDiagDone) LogPink("[GARDENIA-Quest] diag: QuestJournal not found on eid=" + candidatePlayerId);
                        // A player without a journal also ends the diagnostic phase, so the dumps
                        // are not repeated for each such player.
                        _questDiagDone = true;
                        continue;
                    }
                    if (questJournal == null) continue;

                    if (!_questDiagDone)
                    {
                        Type jType = questJournal.GetType();
                        List<string> members = new List<string>();
                        foreach (PropertyInfo p in jType.GetProperties(
                            BindingFlags.Instance | BindingFlags.Public |
                            BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
                        {
                            members.Add("P:" + p.Name + "(" + p.PropertyType.Name + ")");
                        }
                        foreach (FieldInfo f in jType.GetFields(
                            BindingFlags.Instance | BindingFlags.Public |
                            BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
                        {
                            members.Add("F:" + f.Name + "(" + f.FieldType.Name + ")");
                        }
                        LogPink("[GARDENIA-Quest] diag: questJournal type=" + jType.FullName);
                        LogPink("[GARDENIA-Quest] diag: questJournal members: " + string.Join(", ", members));
                    }

                    // 7DTD 2.x QuestJournal: ActiveQuests property + sharedQuestEntries field.
                    // ActiveQuests = List<Quest> (base journal quests).
                    // sharedQuestEntries = Dictionary<string, Quest> (shared/parent quests).
                    List<IEnumerable> questCollections = new List<IEnumerable>();
                    {
                        object questsValue;
                        // The journal's quest list and its shared entries are both collected when
                        // present and searched in that order; either one alone is enough.
                        if (TryGetObjectMember(questJournal, out questsValue,
                                "ActiveQuests", "activeQuests",
                                "Quests", "quests", "currentQuests", "CurrentQuests",
                                "m_quests", "m_Quests")
                            && questsValue is IEnumerable)
                        {
                            questCollections.Add((IEnumerable)questsValue);
                            if (!_questDiagDone)
                                LogPink("[GARDENIA-Quest] diag: questsList type=" + questsValue.GetType().FullName);
                        }

                        object sharedValue;
                        if (TryGetObjectMember(questJournal, out sharedValue,
                                "sharedQuestEntries", "SharedQuestEntries",
                                "m_sharedQuestEntries")
                            && sharedValue is IEnumerable)
                        {
                            questCollections.Add((IEnumerable)sharedValue);
                            if (!_questDiagDone)
                                LogPink("[GARDENIA-Quest] diag: sharedQuestEntries type=" + sharedValue.GetType().FullName);
                        }
                    }
                    // A journal with neither collection ends diagnostics and moves on to the next
                    // player.
                    if (questCollections.Count == 0)
                    {
                        if (!_questDiagDone)
                            LogPink("[GARDENIA-Quest] diag: no quest list found on journal");
                        _questDiagDone = true;
                        continue;
                    }

                    // This is set before the quest loop, so the journal dumps above appear only
                    // for the first journal that reaches this point.
                    _questDiagDone = true;
                    int matchedTier = -1;
                    // questCount counts every non-null entry seen, including skipped ones, and is
                    // used only in the no-match log.
                    int questCount = 0;

                    foreach (IEnumerable collection in questCollections)
                    {
                    foreach (object q in collection)
                    {
                        if (q == null) continue;
                        questCount++;
                        object questObj = q;
                        Type qType = q.GetType();

                        // Dictionary entries are KeyValuePair<string,Quest>.
                        // Extract Value for the actual Quest object.
                        if (qType.IsGenericType &&
                            qType.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
                        {
                            // Pre-filter: only process entries whose Key is an GARDENIA quest ID.
                            PropertyInfo keyProp = qType.GetProperty("Key");
                            // Only a non-empty string key that fails GardeniaQuestIdRegex skips the
                            // entry; a missing, empty or non-string key lets it through to the id
                            // check below.
                            if (keyProp != null)
                            {
                                string entryKey = keyProp.GetValue(q, null) as string;
                                if (!string.IsNullOrEmpty(entryKey) && !GardeniaQuestIdRegex.IsMatch(entryKey))
                                    continue; // Skip non-GARDENIA quests entirely
                            }

                            PropertyInfo valProp = qType.GetProperty("Value");
                            if (valProp != null)
                            {
                                object v = valProp.GetValue(q, null);
                                // A null Value skips the entry, since there is no quest to
                                // inspect.
                                if (v == null) continue;
                                questObj = v;
                            }
                        }

                        object questId;
                        // An object without an id member is treated as a wrapper. The first
                        // non-null inner member listed replaces questObj, and the id is read again
                        // below.
                        if (!TryGetObjectMember(questObj, out questId,
                            "ID", "Id", "id", "QuestID", "questID"))
                        {
                            // Wrapper structure: try common inner names.
                            object wrapperInner;
                            if (TryGetObjectMember(questObj, out wrapperInner,
                                "Quest", "quest", "SharedQuest", "sharedQuest",
                                "QuestData", "questData", "Value")
                                && wrapperInner != null)
                            {
                                questObj = wrapperInner;
                            }
                        }

                        if (!TryGetObjectMember(questObj, out questId,
                            "ID", "Id", "id", "QuestID", "questID"))
                            continue;

                        // Only string ids are used; an id of any other type skips the quest.
                        string idStr = questId as string;
                        if (string.IsNullOrEmpty(idStr)) continue;

                        Match m = GardeniaQuestIdRegex.Match(idStr);
                        if (!m.Success) continue;

                        int parsed;
                        // The first capture group of GardeniaQuestIdRegex holds the tier. Only values
                        // from 0 to 15 are accepted, so a parsed 16, or digits too long for an
                        // int, skip the quest.
                        if (!int.TryParse(m.Groups[1].Value, out parsed) || parsed < 0 || parsed > 15) continue;

                        // Un rally actif pres du spawn dispense du controle de phase.
                        bool rallyActive = IsQuestRallyActiveForSpawn(candidatePlayerId);

                        object questState;
                        // A state member, when found, must turn into text containing InProgress or
                        // Active, ignoring case, or into "1"; a null state skips the quest. With
                        // no state member at all the quest is not filtered here, though
                        // IsSpawnInsideActiveQuestPoi later still requires a Quest in InProgress.
                        if (TryGetObjectMember(questObj, out questState,
                            "CurrentState", "currentState",
                            "State", "state", "Status", "status",
                            "QuestState", "questState"))
                        {
                            if (questState == null) continue;
                            string stateStr = questState.ToString();
                            if (!_questStateDiagDone)
                            {
                                LogPink("[GARDENIA-Quest] diag: quest='" + idStr + "' state=" + stateStr + " stateType=" + questState.GetType().Name);
                                _questStateDiagDone = true;
                            }
                            bool isInProgress = stateStr.IndexOf("InProgress", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                stateStr.IndexOf("Active", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                stateStr == "1";
                            if (!isInProgress) continue;
                        }
                        else
                        {
                            // One-time dump of all member names on the quest object when no state
                            // member matched the listed names.
                            if (!_questStateDiagDone)
                            {
                                List<string> stateMembers = new List<string>();
                                foreach (PropertyInfo p in questObj.GetType().GetProperties(
                                    BindingFlags.Instance | BindingFlags.Public |
                                    BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
                                {
                                    stateMembers.Add("P:" + p.Name);
                                }
                                foreach (FieldInfo f in questObj.GetType().GetFields(
                                    BindingFlags.Instance | BindingFlags.Public |
                                    BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
                                {
                                    stateMembers.Add("F:" + f.Name);
                                }
                                LogPink("[GARDENIA-Quest] diag: quest members: " + string.Join(", ", stateMembers));
                                _questStateDiagDone = true;
                            }
                        }

                        // Phase-based check: quests that never progress internally
                        // (parent quests, CurrentPhase=0) are valid if RallyPosition is set.
                        // Allies escorted join the parent quest (InProgress, Phase=0) but
                        // never enter a phase — gating by phase prevents them from being boosted.
                        if (!rallyActive)
                        {
                            // Without an active rally, the quest must expose a phase member or it
                            // is skipped. A phase that parses to 0 or less skips it, while a phase
                            // value that does not parse as an int lets it through.
                            object questPhase;
                            if (!TryGetObjectMember(questObj, out questPhase,
                                "<CurrentPhase>k__BackingField", "CurrentPhase", "currentPhase", "m_statePhase", "statePhase", "QuestPhase", "questPhase"))
                                continue;
                            int phaseInt;
                            if (questPhase != null && int.TryParse(questPhase.ToString(), out phaseInt) && phaseInt < 1)
                            {
                                LogPink("[GARDENIA-Quest] phase-check: quest '" + idStr + "' skipped — phase=" + phaseInt + " (need >= 1)");
                                continue;
                            }
                        }

                        // The POI guard runs after the cheaper id, state and phase checks, and a
                        // failure moves on to the next quest.
                        if (!IsSpawnInsideActiveQuestPoi(questObj)) continue;

                        // Distance check: reject if spawn is far from the quest POI.
                        // Without this, ANY zombie from a player with an GARDENIA quest anywhere on the map
                        // would be boosted, regardless of where it actually spawned.
                        // withinPoi starts true, so a quest with no readable Vector3 position, or
                        // a spawn with no position, passes the distance test.
                        bool withinPoi = true;
                        if (hasSpawnPos)
                        {
                            Vector3 poiPos;
                            object poiPosition;
                            if (TryGetObjectMember(questObj, out poiPosition,
                                "POIPosition", "poiPosition", "TargetPosition", "targetPosition",
                                "Position", "position", "StartPosition", "startPosition",
                                "m_poiPosition", "m_position")
                                && poiPosition is Vector3)
                            {
                                poiPos = (Vector3)poiPosition;
                                // A position with X and Z both 0 is treated as unset and skips the
                                // distance test.
                                if (poiPos.x != 0f || poiPos.z != 0f)
                                {
                                    float dx = spawnPos.x - poiPos.x;
                                    float dz = spawnPos.z - poiPos.z;
                                    if ((dx * dx) + (dz * dz) > QuestOverrideRadiusSq)
                                    {
                                        LogPink("[GARDENIA-Quest] poi-dist: quest '" + idStr +
                                            "' skipped — spawn (" + (int)spawnPos.x + "," + (int)spawnPos.z +
                                            ") trop loin du POI (" + (int)poiPos.x + "," + (int)poiPos.z +
                                            ") [>" + (int)Math.Sqrt((dx * dx) + (dz * dz)) + "m / max=" + QuestOverrideRadiusMeters + "m]");
                                        withinPoi = false;
                                    }
                                }
                            }
                        }

                        // The first quest that reaches here within the POI ends the inner loop,
                        // and the check below ends the outer one, so the result is the first
                        // match in collection order.
                        if (withinPoi)
                        {
                            matchedTier = parsed;
                            break;
                        }
                    }

                    // Stops scanning further collections once a tier has been set.
                    if (matchedTier >= 0) break;
                    }

                    EntityAlive candidateAlive;
                    if (matchedTier < 0)
                    {
                        // Interlocked.Increment keeps the counter exact under concurrent calls.
                        // The message is logged on the 1st no-match and then every 30th, for
                        // example calls 1, 30 and 60.
                        int count = Interlocked.Increment(ref _questNoMatchCount);
                        if (count == 1 || count % 30 == 0)
                            LogPink("[GARDENIA-Quest] diag: no GARDENIA quest in " + questCount + " quests (eid=" + candidatePlayerId + " call#" + count + ")");
                        continue;
                    }

                    // With a single player in the world there is nobody to compare against, so
                    // that player's tier is returned directly.
                    if (!hasSpawnPos || players.Count == 1)
                    {
                        LogPink("[GARDENIA-Quest] fallback-scan: eid=" + candidatePlayerId + " → tier=" + matchedTier);
                        tier = matchedTier;
                        return true;
                    }

                    // Distance uses EntityAlive.position. A candidate that is not an EntityAlive
                    // gets float.MaxValue, which never passes the strict comparison below, so it
                    // is never chosen.
                    candidateAlive = candidate as EntityAlive;
                    float candidateDist = (candidateAlive != null)
                        ? (candidateAlive.position - spawnPos).sqrMagnitude
                        : float.MaxValue;

                    if (candidateDist < bestMatchDistSq)
                    {
                        bestMatchDistSq = candidateDist;
                        bestMatchTier = matchedTier;
                        bestMatchEntity = candidateAlive;
                    }
                }

                // After all players are checked, the nearest matching player's tier is returned;
                // its id is looked up only for the log and stays 0 if it cannot be read.
                if (bestMatchTier >= 0)
                {
                    int bestEid = 0;
                    if (bestMatchEntity != null)
                        TryGetEntityId(bestMatchEntity, out bestEid);

                    LogPink("[GARDENIA-Quest] fallback-scan: eid=" + bestEid + " → tier=" + bestMatchTier + " (nearest to spawn)");
                    tier = bestMatchTier;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack trace and diagnostics are switched off.
                // The method then falls through to false, even if a nearer match had already been
                // stored.
                LogPink("[GARDENIA-Quest] TryGetPlayerGARDENIAQuestTier exception: " + ex.Message + " | " + ex.StackTrace);
                _questDiagDone = true;
            }
            return false;
        }

        // ──────────────────────────────────────────────────────────────────────
        // Generic member getters
        // ──────────────────────────────────────────────────────────────────────
        private static bool TryGetGameStage(object value, out int gameStage)
        {
            // The stage is read from an int member named gameStage or GameStage, in that order.
            return TryGetIntMember(value, out gameStage, "gameStage", "GameStage");
        }

        /// <summary>
        /// Besides entityId and EntityId, the generic names Id and id are accepted, so any object
        /// with such a member yields an id.
        /// </summary>
        private static bool TryGetEntityId(object value, out int entityId)
        {
            return TryGetIntMember(value, out entityId, "entityId", "EntityId", "Id", "id");
        }

        /// <summary>
        /// Reads a party id directly from the object, or else from a nested party object. A
        /// negative id counts as no party. A direct id that is negative returns false without
        /// trying the nested object.
        /// </summary>
        private static bool TryGetPartyId(object value, out int partyId)
        {
            partyId = -1;
            if (value == null)
                return false;

            if (TryGetIntMember(value, out partyId, "partyId", "PartyId", "partyID", "PartyID", "PartyIDInternal", "PartyIDInternal"))
                return partyId >= 0;

            object partyObject;
            if (TryGetObjectMember(value, out partyObject, "party", "Party", "playerParty", "PlayerParty", "currentParty", "CurrentParty"))
            {
                if (TryGetIntMember(partyObject, out partyId, "partyId", "PartyId", "id", "Id", "partyID", "PartyID"))
                    return partyId >= 0;
            }

            return false;
        }

        /// <summary>
        /// For each name in order, a property and then a field with that exact name, public or
        /// private instance, is read, and the first non-null value wins. A getter that throws or
        /// returns null moves on to the field of the same name and then to the next name, so
        /// callers see a null member and a missing member alike. Example: with names QuestJournal
        /// and questJournal, if the QuestJournal property returns null, a questJournal field that
        /// holds a journal is returned.
        /// </summary>
        private static bool TryGetObjectMember(object source, out object memberValue, params string[] memberNames)
        {
            memberValue = null;
            // An empty or null name list or a null source returns false with memberValue left
            // null.
            if (source == null || memberNames == null || memberNames.Length == 0)
                return false;

            Type sourceType = source.GetType();
            for (int i = 0; i < memberNames.Length; i++)
            {
                string memberName = memberNames[i];
                // Null or empty names in the list are skipped rather than looked up.
                if (string.IsNullOrEmpty(memberName))
                    continue;

                PropertyInfo property = sourceType.GetProperty(memberName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (property != null)
                {
                    try
                    {
                        memberValue = property.GetValue(source, null);
                    }
                    catch
                    {
                        memberValue = null;
                    }
                    if (memberValue != null)
                        return true;
                }

                FieldInfo field = sourceType.GetField(memberName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    try
                    {
                        memberValue = field.GetValue(source);
                    }
                    catch
                    {
                        memberValue = null;
                    }
                    if (memberValue != null)
                        return true;
                }
            }

            return false;
        }
    }
}
