/*
 * Provides entry points for commands and event code: picking minion or boss entity classes from
 * the merged spawn pool, listing each player's game stage, killing the custom tiered zombies, and
 * spawning an entity by class name at a position. The minion pickers pass a name-based filter to
 * TrySelectMergedMinionClassIdFiltered. The boss picker fetches the controller for a tier, draws
 * from its merged pool with IsBossEntry, and turns the chosen name into a class id with
 * ResolveEntityClassId. Every draw uses one System.Random, and RandomSync serializes access to it.
 * The class also holds the static caches, locks and per-player and per-biome tables that live for
 * the whole process.
 */
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace GarroRel
{
    public static partial class SpawnDebugPatcher
    {
        /// <summary>
        /// These six wrappers share one selection routine and differ only in the name filter they
        /// pass, so a new minion family needs one predicate below and one wrapper here.
        /// </summary>
        public static bool PublicTrySelectMergedDruidMinionClassId(string biomeName, int mappedTier, out int classId, out string entityClass)
            => TrySelectMergedMinionClassIdFiltered(biomeName, mappedTier, IsDruidMinionEntry, out classId, out entityClass);

        public static bool PublicTrySelectMergedSingerieMinionClassId(string biomeName, int mappedTier, out int classId, out string entityClass)
            => TrySelectMergedMinionClassIdFiltered(biomeName, mappedTier, IsSingerieMinionEntry, out classId, out entityClass);

        public static bool PublicTrySelectMergedGhostMinionClassId(string biomeName, int mappedTier, out int classId, out string entityClass)
            => TrySelectMergedMinionClassIdFiltered(biomeName, mappedTier, IsGhostMinionEntry, out classId, out entityClass);

        public static bool PublicTrySelectMergedMushroomMinionClassId(string biomeName, int mappedTier, out int classId, out string entityClass)
            => TrySelectMergedMinionClassIdFiltered(biomeName, mappedTier, IsMushroomMinionEntry, out classId, out entityClass);

        public static bool PublicTrySelectMergedHeadlessMinionClassId(string biomeName, int mappedTier, out int classId, out string entityClass)
            => TrySelectMergedMinionClassIdFiltered(biomeName, mappedTier, IsHeadlessMinionEntry, out classId, out entityClass);

        public static bool PublicTrySelectMergedArcherMinionClassId(string biomeName, int mappedTier, out int classId, out string entityClass)
            => TrySelectMergedMinionClassIdFiltered(biomeName, mappedTier, IsArcherMinionEntry, out classId, out entityClass);

        /// <summary>
        /// Unlike the minion wrappers, this uses the tier exactly as given, with no fallback to
        /// other tiers. A non-positive tier, a missing controller, an empty draw, a name that
        /// resolves to id 0 or any exception each return false, with classId 0 and an empty
        /// entityClass.
        /// </summary>
        public static bool PublicTrySelectMergedBossClassIdAtAbsoluteTier(string biomeName, int absoluteTier, out int classId, out string entityClass)
        {
            classId = 0;
            entityClass = string.Empty;
            try
            {
                if (absoluteTier <= 0)
                    return false;
                if (!TryGetMasterAiControllerForTier(absoluteTier, out ServerSpawnController controller, out _, out _))
                    return false;
                if (controller == null)
                    return false;
                // A blank biome counts as pine_forest, and any other name is lowercased, so
                // "Desert" becomes "desert".
                string normalizedBiome = string.IsNullOrWhiteSpace(biomeName) ? "pine_forest" : biomeName.ToLowerInvariant();
                bool found;
                string ec;
                // System.Random is not thread-safe, so every draw from SharedRandom goes through
                // RandomSync.
                lock (RandomSync)
                    found = controller.TrySelectFromMergedPoolFiltered(absoluteTier, normalizedBiome, SharedRandom, true, IsBossEntry, out ec);
                if (!found || string.IsNullOrWhiteSpace(ec))
                    return false;
                // The outputs are assigned only after the id resolves, so a failed resolution
                // never leaves entityClass set while classId is 0.
                int id = ResolveEntityClassId(ec);
                if (id == 0)
                    return false;
                entityClass = ec;
                classId = id;
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Accepts only non-boss minions. After the boss, loot and bag exclusions, the name must
        /// contain minion and also either doomlord or demolishmanminion, so "zombieDoomlordMinion"
        /// passes and "doomlordBoss" does not.
        /// </summary>
        private static bool IsDoomlordMinionEntry(SpawnEntry entry)
        {
            if (entry == null || entry.IsBoss || string.IsNullOrWhiteSpace(entry.EntityClass))
                return false;

            string ec = entry.EntityClass.ToLowerInvariant();
            if (ec.Contains("boss")) return false;
            if (ec.Contains("loot") || ec.Contains("bag")) return false;

            if (!ec.Contains("minion"))
                return false;

            if (ec.Contains("doomlord")) return true;
            return ec.Contains("demolishmanminion");
        }

        /// <summary>
        /// The test matches lowercased substrings, so "DruidMinionT07" passes, while "druidLootBag"
        /// or any druid entry with IsBoss set fails.
        /// </summary>
        private static bool IsDruidMinionEntry(SpawnEntry entry)
        {
            if (entry == null || entry.IsBoss || string.IsNullOrWhiteSpace(entry.EntityClass))
                return false;
            string ec = entry.EntityClass.ToLowerInvariant();
            if (ec.Contains("loot") || ec.Contains("bag")) return false;
            return ec.Contains("druid") && ec.Contains("minion");
        }

        private static bool IsSingerieMinionEntry(SpawnEntry entry)
        {
            if (entry == null || entry.IsBoss || string.IsNullOrWhiteSpace(entry.EntityClass))
                return false;
            string ec = entry.EntityClass.ToLowerInvariant();
            if (ec.Contains("loot") || ec.Contains("bag")) return false;
            if (!ec.Contains("minion")) return false;
            // Any name containing singe also covers the longer spellings, so "SingeMinion" and
            // "SingerieMinion" both pass as long as minion is present.
            if (ec.Contains("singerie") || ec.Contains("singer") || ec.Contains("singe")) return true;
            return false;
        }

        /// <summary>
        /// Unlike the druid and singerie tests, this test and the mushroom, headless and archer
        /// tests require no minion substring and reject on boss instead, so "ghostWalker" passes
        /// and "ghostBoss" fails.
        /// </summary>
        private static bool IsGhostMinionEntry(SpawnEntry entry)
        {
            if (entry == null || entry.IsBoss || string.IsNullOrWhiteSpace(entry.EntityClass))
                return false;
            string ec = entry.EntityClass.ToLowerInvariant();
            if (ec.Contains("loot") || ec.Contains("bag") || ec.Contains("boss")) return false;
            return ec.Contains("ghost");
        }

        private static bool IsMushroomMinionEntry(SpawnEntry entry)
        {
            if (entry == null || entry.IsBoss || string.IsNullOrWhiteSpace(entry.EntityClass))
                return false;
            string ec = entry.EntityClass.ToLowerInvariant();
            if (ec.Contains("loot") || ec.Contains("bag") || ec.Contains("boss")) return false;
            // Any one of the three stems qualifies, for example "sporeCrawler" or "fungalBrute".
            return ec.Contains("mushroom") || ec.Contains("spore") || ec.Contains("fung");
        }

        private static bool IsHeadlessMinionEntry(SpawnEntry entry)
        {
            if (entry == null || entry.IsBoss || string.IsNullOrWhiteSpace(entry.EntityClass))
                return false;
            string ec = entry.EntityClass.ToLowerInvariant();
            if (ec.Contains("loot") || ec.Contains("bag") || ec.Contains("boss")) return false;
            return ec.Contains("headless");
        }

        private static bool IsArcherMinionEntry(SpawnEntry entry)
        {
            if (entry == null || entry.IsBoss || string.IsNullOrWhiteSpace(entry.EntityClass))
                return false;
            string ec = entry.EntityClass.ToLowerInvariant();
            if (ec.Contains("loot") || ec.Contains("bag") || ec.Contains("boss")) return false;
            // Any one of the three stems qualifies, so "skeletonSniper" passes unless its name
            // also contains boss, loot or bag.
            return ec.Contains("archer") || ec.Contains("bowman") || ec.Contains("sniper");
        }

        /// <summary>
        /// Boss selection depends on the IsBoss flag and a non-blank class name, not on any word in
        /// the name.
        /// </summary>
        private static bool IsBossEntry(SpawnEntry entry)
            => entry != null && entry.IsBoss && !string.IsNullOrWhiteSpace(entry.EntityClass);

        /// <summary>
        /// The default range covers tiers 5 through 15.
        /// </summary>
        private static int[] BuildTierFallbackOrder(int mappedTier)
            => BuildTierFallbackOrder(mappedTier, 5, 15);

        /// <summary>
        /// Returns the tiers to try, from the clamped start down to minTier and never above the
        /// start. A mappedTier of 8 gives [8,7,6,5]. A value of 20 is clamped to 15 and gives 15
        /// down to 5. A value of 2 is raised to 5 and gives [5].
        /// </summary>
        private static int[] BuildTierFallbackOrder(int mappedTier, int minTier, int maxTier)
        {
            var ordered = new List<int>();
            int start = Math.Max(minTier, Math.Min(maxTier, mappedTier));
            for (int t = start; t >= minTier; t--)
            {
                if (!ordered.Contains(t)) ordered.Add(t);
            }
            return ordered.ToArray();
        }

        /// <summary>
        /// Builds one line per non-null player, joined by newlines with the trailing newline
        /// trimmed. If the world is not loaded or no players are connected, it returns a single
        /// status message instead.
        /// </summary>
        public static string GetAllPlayersGsString()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.World == null) return "[GARDENIA] World not loaded.";
            List<EntityPlayer> players = gm.World.GetPlayers();
            if (players == null || players.Count == 0) return "[GARDENIA] No players connected.";

            var sb = new StringBuilder();
            for (int i = 0; i < players.Count; i++)
            {
                EntityPlayer p = players[i];
                if (p == null) continue;
                // The success result is not checked, so gs prints whatever value TryGetGameStage
                // wrote.
                TryGetGameStage(p, out int gs);
                string name = null;
                // The display name is read by reflection, first from a PlayerName property and
                // then from an entityName field, and each attempt swallows its exceptions. If
                // neither gives a non-empty string, the line shows "Player".
                if (name == null)
                { try { var pi = p.GetType().GetProperty("PlayerName", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic); if (pi != null) name = pi.GetValue(p, null) as string; } catch { } }
                if (string.IsNullOrEmpty(name))
                { try { var fi = p.GetType().GetField("entityName", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic); if (fi != null) name = fi.GetValue(p) as string; } catch { } }
                if (string.IsNullOrEmpty(name)) name = "Player";
                // pid is printed whether or not the lookup succeeded.
                TryGetEntityId(p, out int pid);
                sb.AppendLine($"[GARDENIA] {name} (id={pid})  gs={gs}");
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Matches by class name alone: the name must start with GARDENIAZombie and contain Tier
        /// anywhere, ignoring case. So "aeczombieTier09" is killed, while "GARDENIAZombieBoss" and
        /// vanilla zombies are left alone.
        /// </summary>
        public static string PublicKillWildernessZombies()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.World == null) return "[GARDENIA] World not loaded.";
            World world = gm.World;

            // Targets are collected first and damaged afterwards, so no damage call runs while
            // world.Entities.list is being enumerated.
            var toKill = new List<EntityAlive>();
            try
            {
                foreach (Entity e in world.Entities.list)
                {
                    EntityAlive alive = e as EntityAlive;
                    if (alive == null || alive.IsDead()) continue;
                    string cn = string.Empty;
                    // If reading EntityClass fails, cn stays empty, and an empty name never
                    // matches.
                    try { EntityClass ec = alive.EntityClass; if (ec != null) cn = ec.entityClassName ?? string.Empty; } catch { }
                    if (cn.StartsWith("GARDENIAZombie", StringComparison.OrdinalIgnoreCase) &&
                        cn.IndexOf("Tier", StringComparison.OrdinalIgnoreCase) >= 0)
                        toKill.Add(alive);
                }
            }
            catch (Exception ex) { return "[GARDENIA] Error scanning entities: " + ex.Message; }

            int killed = 0, failed = 0;
            foreach (var z in toKill)
            {
                // A single Internal hit of 999999 is meant to kill outright. killed counts the
                // calls that did not throw, not confirmed deaths.
                try { z.DamageEntity(new DamageSource(EnumDamageSource.Internal, EnumDamageTypes.None), 999999, false, 1f); killed++; }
                catch { failed++; }
            }
            // The failed count appears only when it is nonzero, as in "12 GARDENIA zombie(s) killed (1
            // failed)".
            return $"[GARDENIA] killwild — {killed} GARDENIA zombie(s) killed{(failed > 0 ? $" ({failed} failed)" : string.Empty)}.";
        }

        /// <summary>
        /// Reports the two failures separately. A name that resolves to id 0 gives "Unknown
        /// entity", and a resolved id that does not spawn gives "Spawn failed". On success, method
        /// names the spawn path that worked.
        /// </summary>
        public static bool PublicTrySpawnEntityAtPosition(string entityClass, Vector3 position, out string message)
        {
            message = string.Empty;
            int classId = ResolveEntityClassId(entityClass);
            if (classId == 0) { message = $"Unknown entity: '{entityClass}'"; return false; }
            if (TrySpawnEntityByClassIdAtPosition(classId, position, out string method))
            { message = $"Spawned: {entityClass} (classId={classId}) via {method}"; return true; }
            message = $"Spawn failed for: {entityClass}";
            return false;
        }

        public static bool PublicTrySpawnEntityAtPositionWithEntityId(string entityClass, Vector3 position, out int spawnedEntityId, out string message)
        {
            spawnedEntityId = -1;
            message = string.Empty;
            // A cached 0 is removed first, so this call resolves the name again instead of reusing
            // an earlier failed lookup.
            if (EntityClassIdCache.TryGetValue(entityClass, out int cached) && cached == 0)
                EntityClassIdCache.Remove(entityClass);
            int classId = ResolveEntityClassId(entityClass);
            if (classId == 0) { message = $"Unknown entity: '{entityClass}'"; return false; }
            // Setting the capture flag and resetting the last id just before spawning keeps a
            // stale id from an earlier spawn from being returned. spawnedEntityId stays -1 if
            // nothing records an id. This method clears the flag only on failure.
            _captureEventBossNextSpawn = true;
            LastEventBossEntityId = -1;
            bool ok = TrySpawnEntityByClassIdAtPosition(classId, position, out string method);
            if (!ok) { _captureEventBossNextSpawn = false; message = $"Spawn failed for: {entityClass}"; return false; }
            spawnedEntityId = LastEventBossEntityId;
            message = $"Spawned: {entityClass} (classId={classId}, entityId={spawnedEntityId}) via {method}";
            return true;
        }

        private static readonly Dictionary<string, DateTime> LastLogByMethod = new Dictionary<string, DateTime>();
        /// <summary>
        /// Maps class names to ids, ignoring case, so "ZombieBoe" and "zombieboe" share one entry.
        /// A stored 0 is a name that did not resolve.
        /// </summary>
        private static readonly Dictionary<string, int> EntityClassIdCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Vector3> _traderPositions = new List<Vector3>();
        private static float _traderCacheExpiry = -1f;
        private static readonly DateTime StartupUtc = DateTime.UtcNow;
        /// <summary>
        /// Spawn group names that count as wilderness groups, compared without regard to case.
        /// </summary>
        private static readonly HashSet<string> WildernessGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ZombiesAll","ZombiesNight","ZombiesForestDowntown","ZombiesForestDowntownNight",
            "ZombiesBurntForest","ZombiesBurntForestNight","ZombiesDesert","ZombiesDesertNight",
            "ZombiesSnow","ZombiesSnowNight","ZombiesWasteland","ZombiesAllWasteland",
            "ZombiesWastelandNight","ZombiesWastelandDowntown","ZombiesDowntown"
        };
        public static SylanoCustomZombieSettings Settings { get; private set; } = new SylanoCustomZombieSettings();

        /// <summary>
        /// -1 means no id has been captured. It is reset before each capturing spawn.
        /// </summary>
        public static int LastEventBossEntityId { get; private set; } = -1;

        private static readonly object ControllerSync = new object();
        private static DateTime _lastControllerLoadAttempt = DateTime.MinValue;
        private static DateTime _lastControllerLowGsLoadAttempt = DateTime.MinValue;
        /// <summary>
        /// Shared by all weighted picks and used only while holding RandomSync.
        /// </summary>
        private static readonly System.Random SharedRandom = new System.Random();
        private static readonly object RandomSync = new object();
        private static readonly object BloodmoonApiSync = new object();
        private static readonly object SpawnContextSync = new object();
        private static int _lastSpawnPlayerId = -1;
        private static DateTime _lastSpawnContextUtc = DateTime.MinValue;

        private enum SpawnContextCategory
        {
            Unknown = 0,
            Poi = 1,
            Wilderness = 2,
            BloodMoon = 3
        }

        private sealed class FollowerSpawnEntry
        {
            public string EntityClass;
        }

        private static readonly object FollowerSync = new object();
        /// <summary>
        /// Pending follower classes, queued per key in first-in, first-out order, with keys
        /// compared without regard to case.
        /// </summary>
        private static readonly Dictionary<string, Queue<FollowerSpawnEntry>> PendingFollowersByKey
            = new Dictionary<string, Queue<FollowerSpawnEntry>>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, float> _leaderGroupCooldownExpiry = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        private static string _configuredModRoot = string.Empty;
        private static string _configuredDllDir = string.Empty;
        private static string _configuredModRootSource = "unresolved";
        private static string _configuredDllDirSource = "unresolved";
        private static string _loadedSettingsPath = string.Empty;

        public static readonly ConcurrentDictionary<int, List<int>> ActiveLeaderGroups = new ConcurrentDictionary<int, List<int>>();

        public static readonly ConcurrentDictionary<string, int> BiomeEscalationLevels = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static readonly ConcurrentDictionary<string, int> BiomeBossTiers = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static float HeatmapCellSize = 64f;

        public static readonly ConcurrentDictionary<int, int> PlayerQuestTierOverride
            = new ConcurrentDictionary<int, int>();
        private static readonly ConcurrentQueue<int> RecentQuestClassIds = new ConcurrentQueue<int>();

        public static readonly ConcurrentDictionary<int, Vector3> PlayerQuestRallyActive
            = new ConcurrentDictionary<int, Vector3>();

        /// <summary>
        /// Captures exactly two digits after T or t when no third digit follows. "Quest_T07" gives
        /// "07", and "T123" gives no match.
        /// </summary>
        private static readonly Regex GardeniaQuestIdRegex =
            new Regex(@"[Tt](\d{2})(?!\d)", RegexOptions.Compiled);

        private static volatile bool _questDiagDone = false;
        private static volatile bool _questStateDiagDone = false;
        private static volatile int _questNoMatchCount = 0;

        private static readonly object SpawnRateSync = new object();
        /// <summary>
        /// Starts at 1.0, with an expiry of DateTime.MinValue and an empty reason.
        /// </summary>
        private static double _temporarySpawnRateMultiplier = 1.0;
        private static DateTime _temporarySpawnRateUntilUtc = DateTime.MinValue;
        private static string _temporarySpawnRateReason = string.Empty;

        private static bool _killReplacementActive = false;
        private static DateTime _killReplacementUntilUtc = DateTime.MinValue;

        private static bool _ghostOnKillActive = false;

        private static readonly Dictionary<int, int>   _playerHeatBuffKey   = new Dictionary<int, int>();
        private static readonly Dictionary<int, float> _playerHeatBuffLastApplyTime = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> _playerNewbieProtectionBuffLastApplyTime = new Dictionary<int, float>();

        private static readonly Dictionary<string, (bool isActive, float expiry)> _stormCache
            = new Dictionary<string, (bool, float)>(StringComparer.OrdinalIgnoreCase);

        private static readonly HashSet<string> _stormEscalationAppliedBiomes
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<long, (int count, float expiry)> _cellZombieCountCache
            = new Dictionary<long, (int, float)>();
        private static volatile bool _aiEventMessagesEnabled = true;

        private sealed class CompanionAssemblyDescriptor
        {
            public string AssemblyName;
            public string MarkerTypeName;
            public string FeatureLabel;
            public bool Required;
        }
    }
}
