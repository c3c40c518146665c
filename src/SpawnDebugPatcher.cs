/*
 * Works out the mod root and DLL folder, loads settings, preloads and reports the companion DLLs,
 * and pushes settings into them through reflection. It also holds a time-limited spawn-rate boost
 * and kill-replacement event, and caches trader positions for distance checks.
 * InitializeModContext picks each folder from a priority chain of existing directories.
 * GetAssemblySearchDirectories combines those folders with the forced settings paths and the
 * running assembly's folder; preloading, file lookup and the compatibility report all search that
 * list. ReloadSettingsAndApply runs the steps in order: load settings, resolve paths again,
 * preload, then apply. The boost and event state is read and written only under the SpawnRateSync
 * lock.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GarroRel
{
    public static partial class SpawnDebugPatcher
    {
        private static bool _applied;
        private const int MissingClassBlacklistDelaySeconds = 120;
        private static ServerSpawnController _controller;
        private static ServerSpawnController _controllerLowGs;
        private static UnityEngine.Vector3 _lastSpawnPosition;
        private static bool _hasLastSpawnPosition;
        private const int SpawnContextMaxAgeMs = 2000;
        private const float QuestOverrideRadiusMeters = 250f;
        /// <summary>
        /// Equals QuestOverrideRadiusMeters squared (250 × 250), so the two constants must be
        /// changed together to stay consistent.
        /// </summary>
        private const float QuestOverrideRadiusSq = 62500f;
        private const float QuestPoiPadding = 3f;
        /// <summary>
        /// [ThreadStatic] gives each thread its own copy of this field, starting at null on every
        /// thread, so a value set on one thread is never seen by another.
        /// </summary>
        [ThreadStatic] private static SleeperVolume _currentSleeperVolume;
        private const float LeaderGroupCooldownSeconds = 300f;
        private static bool _deferredCompanionRetryCompleted;
        private static bool _deferredRetryLogged;
        private const int RecentQuestClassIdsMax = 20;
        /// <summary>
        /// Thread-local like the fields below it: each thread starts with a null list, false flags
        /// and a zero id of its own.
        /// </summary>
        [ThreadStatic] private static List<int> _activeFollowerCapture;
        [ThreadStatic] private static bool _captureLeaderNextSpawn;
        [ThreadStatic] private static int _lastCapturedSpawnEntityId;
        [ThreadStatic] private static bool _captureEventBossNextSpawn;
        private const float HeatBuffRefreshIntervalSeconds = 8f;
        private const int HeatBuffAppliedDurationSeconds = 30;
        private const int NewbieProtectionMaxGameStage = 99;
        private const string NewbieProtectionBuffName = "buffGARDENIANewbieProtection";
        private static MethodInfo _heatmapGetBiomeHeatPercentMethod;
        private static bool _heatmapGetBiomeHeatPercentMethodResolved;
        private static MethodInfo _forestSafeIsSafeBiomeMethod;
        private static bool _forestSafeIsSafeBiomeMethodResolved;
        private static bool _forestSafeModuleMissingLogged;
        internal const float HeatBuffUpdateInterval = 5f;
        private const float StormCacheTtl = 30f;
        private const int MaxHazardLevel = 5;
        private const float CellZombieCountCacheTtl = 3f;
        private static float _gmHeatBuffLastTick;
        private static bool _entityClassListDiagDone;

        /// <summary>
        /// Looks up the trimmed, lowercased biome name in BiomeEscalationLevels, then tries once
        /// more under the forest/pine_forest alias. A blank name returns false with level 0.
        /// Example: " Forest " becomes "forest"; if the table has no "forest" key but has
        /// "pine_forest", that entry's level is returned with true.
        /// </summary>
        private static bool TryGetBiomeEscalationLevel(string biomeName, out int level)
        {
            level = 0;
            if (string.IsNullOrWhiteSpace(biomeName))
                return false;

            string normalized = biomeName.Trim().ToLowerInvariant();
            if (BiomeEscalationLevels.TryGetValue(normalized, out level))
                return true;

            // Modded biomes can report slightly different aliases for the same vanilla/burnt
            // forest region. Treat "forest" and "pine_forest" as the same escalation bucket.
            string alias = string.Equals(normalized, "forest", StringComparison.OrdinalIgnoreCase)
                ? "pine_forest"
                : string.Equals(normalized, "pine_forest", StringComparison.OrdinalIgnoreCase)
                    ? "forest"
                    : string.Empty;

            // Any name other than the two aliased ones gets an empty alias, which short-circuits
            // to false without a second lookup.
            return !string.IsNullOrEmpty(alias) && BiomeEscalationLevels.TryGetValue(alias, out level);
        }

        // --- Follower upgrade chances (loaded from settings) ---
        private static double FollowerTierMinus1Chance => Settings.Spawner.FollowerTierMinus1Chance;
        private static double FollowerTierMinus2Chance => Settings.Spawner.FollowerTierMinus2Chance;

        /// <summary>
        /// These properties read Settings on every access, so values from a new settings object
        /// assigned by LoadSettings apply at once without re-caching.
        /// </summary>
        private static float LeaderZoneExclusionRadius => Settings.Spawner.LeaderZoneExclusionRadius;
        private static float ClaimBlockExclusionRadius => Settings.Spawner.ClaimBlockExclusionRadius;

        /// <summary>
        /// Replaces any running boost rather than stacking with it. A multiplier below 1 is raised
        /// to 1, and the duration is at least one minute. Example: (0.5, 0) stores x1 for 1 minute;
        /// (1.5, 10) stores x1.5 until ten minutes from now and reports "x1.5 for 10 minute(s)".
        /// Always returns true.
        /// </summary>
        public static bool SetTemporarySpawnRateMultiplier(double multiplier, int durationMinutes, string reason, out string message)
        {
            message = string.Empty;
            if (multiplier < 1d) multiplier = 1d;
            durationMinutes = Math.Max(1, durationMinutes);

            // The multiplier, expiry and reason are written together under the lock, so
            // GetActiveSpawnRateMultiplier never sees a new multiplier paired with an old expiry.
            lock (SpawnRateSync)
            {
                _temporarySpawnRateMultiplier = multiplier;
                // The expiry is stored in UTC because the getter compares it against
                // DateTime.UtcNow.
                _temporarySpawnRateUntilUtc = DateTime.UtcNow.AddMinutes(durationMinutes);
                _temporarySpawnRateReason = reason ?? string.Empty;
            }

            // "0.##" drops trailing zeros: 2.0 prints as "x2" and 1.25 as "x1.25".
            message = "Spawnrate multiplier set to x" + multiplier.ToString("0.##")
                      + " for " + durationMinutes + " minute(s).";
            LogPink("[GARDENIA-SpawnDebug] " + message + (string.IsNullOrWhiteSpace(reason) ? "" : " reason=" + reason));
            return true;
        }

        /// <summary>
        /// Expiry is checked lazily: a boost is cleared only when this method is called at or after
        /// its end time. On that call the state is reset to x1 with no end time, and the expiry
        /// message is logged once. The reset multiplier is 1, so later calls skip the log.
        /// </summary>
        public static double GetActiveSpawnRateMultiplier()
        {
            lock (SpawnRateSync)
            {
                if (_temporarySpawnRateUntilUtc == DateTime.MinValue || DateTime.UtcNow >= _temporarySpawnRateUntilUtc)
                {
                    if (_temporarySpawnRateMultiplier > 1d)
                        LogPink("[GARDENIA-SpawnDebug] Spawnrate boost expired; back to vanilla x1.00.");
                    _temporarySpawnRateMultiplier = 1d;
                    _temporarySpawnRateUntilUtc = DateTime.MinValue;
                    _temporarySpawnRateReason = string.Empty;
                    return 1d;
                }
                // The Math.Max keeps the result at 1 or above, matching the clamp in the setter.
                return Math.Max(1d, _temporarySpawnRateMultiplier);
            }
        }

        /// <summary>
        /// Only stores the flag, under the same lock the boost and event use.
        /// </summary>
        public static void SetGhostOnKillActive(bool active)
        {
            lock (SpawnRateSync) { _ghostOnKillActive = active; }
        }

        /// <summary>
        /// Turns the event on and replaces any earlier end time with now plus at least one minute.
        /// The reason is only logged, not stored. Always returns true.
        /// </summary>
        public static bool SetKillReplacementEvent(int durationMinutes, string reason, out string message)
        {
            durationMinutes = Math.Max(1, durationMinutes);
            lock (SpawnRateSync)
            {
                _killReplacementActive = true;
                _killReplacementUntilUtc = DateTime.UtcNow.AddMinutes(durationMinutes);
            }

            message = "Kill-replacement event active for " + durationMinutes + " minute(s).";
            LogPink("[GARDENIA-SpawnDebug] " + message + (string.IsNullOrWhiteSpace(reason) ? "" : " reason=" + reason));
            return true;
        }

        /// <summary>
        /// Like the spawn-rate getter, this expires the event lazily. The first call at or after
        /// the end time clears the flag and logs, so the expiry message appears once.
        /// </summary>
        public static bool GetKillReplacementActive()
        {
            lock (SpawnRateSync)
            {
                if (!_killReplacementActive) return false;
                if (DateTime.UtcNow >= _killReplacementUntilUtc)
                {
                    _killReplacementActive = false;
                    LogPink("[GARDENIA-SpawnDebug] Kill-replacement event expired.");
                    return false;
                }
                return true;
            }
        }

        // --- Trader safety: avoid spawning near trader positions ---
        private const float TraderExclusionRadius = 80f;
        private const float TraderCacheTTL = 300f;
        /// <summary>
        /// Does nothing until the cache time has passed. It then empties the list and walks the
        /// world's "Entities" container through its non-public "dict" field. Every value that is an
        /// EntityTrader instance adds its position to the list.
        /// </summary>
        private static void RefreshTraderCacheIfNeeded()
        {
            // realtimeSinceStartup keeps counting while the game is paused, so the refresh
            // interval follows wall time, not game time.
            if (Time.realtimeSinceStartup < _traderCacheExpiry) return;
            // The list is cleared before anything can fail, so an exception or early return leaves
            // fewer traders, or none, in the cache.
            _traderPositions.Clear();
            try
            {
                World world = GameManager.Instance != null ? GameManager.Instance.World : null;
                if (world == null) return;
                Type traderType = AccessTools.TypeByName("EntityTrader");
                if (traderType == null) return;
                world.GetPlayers();
                FieldInfo entitiesField = AccessTools.Field(world.GetType(), "Entities");
                if (entitiesField == null) return;
                object entitiesContainer = entitiesField.GetValue(world);
                if (entitiesContainer == null) return;
                FieldInfo dictFieldInfo = AccessTools.Field(entitiesContainer.GetType(), "dict");
                IDictionary dictValue = (dictFieldInfo != null) ? (dictFieldInfo.GetValue(entitiesContainer) as IDictionary) : null;
                if (dictValue == null) return;
                foreach (DictionaryEntry kv in dictValue)
                {
                    object entityValue = kv.Value;
                    if (entityValue == null || !traderType.IsInstanceOfType(entityValue)) continue;
                    FieldInfo posField = AccessTools.Field(entityValue.GetType(), "position");
                    // Position is read as a field first, with a property of the same name as
                    // fallback. An entity with neither is skipped.
                    if (posField == null)
                    {
                        PropertyInfo posProp = AccessTools.Property(entityValue.GetType(), "position");
                        if (posProp != null) _traderPositions.Add((UnityEngine.Vector3)posProp.GetValue(entityValue, null));
                        continue;
                    }
                    _traderPositions.Add((UnityEngine.Vector3)posField.GetValue(entityValue));
                }
            }
            catch { }
            finally { _traderCacheExpiry = Time.realtimeSinceStartup + TraderCacheTTL; }
            // Skipped on the early-return paths above, so only a completed walk with at least one
            // trader logs.
            if (_traderPositions.Count > 0)
                LogPink(string.Format("[GARDENIA-SpawnDebug] Trader cache refreshed: {0} trader(s) found.", _traderPositions.Count));
        }
        /// <summary>
        /// Compares horizontal distance only (x and z; height is ignored) against the squared
        /// radius, and the boundary counts as near. Example with the default 80 m: the squared
        /// radius is 6400, and a trader at dx=60, dz=50 gives 3600+2500=6100, so the position is
        /// near.
        /// </summary>
        private static bool IsNearTrader(UnityEngine.Vector3 pos, float radius = TraderExclusionRadius)
        {
            RefreshTraderCacheIfNeeded();
            float sqR = radius * radius;
            foreach (var tp in _traderPositions)
            {
                float dx = pos.x - tp.x, dz = pos.z - tp.z;
                if (dx * dx + dz * dz <= sqR) return true;
            }
            return false;
        }
        /// <summary>
        /// Picks the mod root from the first available of: forced setting, mod.Path, this
        /// assembly's folder, the settings file's folder, the previous value. The DLL folder then
        /// comes from: forced setting, assembly folder, the root just chosen, the settings folder,
        /// the previous value. Each candidate must resolve to an existing directory, so a stale
        /// forced path falls through. Every choice records a source label for the logs and the
        /// compatibility report.
        /// </summary>
        internal static void InitializeModContext(Mod modInstance)
        {
            Assembly asm = Assembly.GetExecutingAssembly();

            // A null mod, as passed on reload, yields an empty path, so that source is skipped.
            string modPath = TryNormalizeDirectoryPath(TryGetModPath(modInstance));
            string asmDir = TryResolveAssemblyDirectory(asm);
            // _loadedSettingsPath holds a file path; the normalizer turns an existing file into
            // its containing folder.
            string settingsDir = TryNormalizeDirectoryPath(_loadedSettingsPath);

            // Settings may still be null before the first load; the null-conditionals then give
            // null, which normalizes to empty.
            string forcedModRoot = TryNormalizeDirectoryPath(Settings?.Compat?.ForcedModRoot);
            string forcedAsmDir  = TryNormalizeDirectoryPath(Settings?.Compat?.ForcedAssemblyDirectory);

            if (!string.IsNullOrEmpty(forcedModRoot))
            {
                _configuredModRoot = forcedModRoot;
                _configuredModRootSource = "settings.forcedModRoot";
            }
            else if (!string.IsNullOrEmpty(modPath))
            {
                _configuredModRoot = modPath;
                _configuredModRootSource = "mod.Path";
            }
            else if (!string.IsNullOrEmpty(asmDir))
            {
                _configuredModRoot = asmDir;
                _configuredModRootSource = "assembly";
            }
            else if (!string.IsNullOrEmpty(settingsDir))
            {
                _configuredModRoot = settingsDir;
                _configuredModRootSource = "settingsPath";
            }
            else if (!string.IsNullOrEmpty(_configuredModRoot))
            {
                _configuredModRootSource = "cached";
            }
            else
            {
                _configuredModRoot = string.Empty;
                _configuredModRootSource = "unresolved";
            }

            if (!string.IsNullOrEmpty(forcedAsmDir))
            {
                _configuredDllDir = forcedAsmDir;
                _configuredDllDirSource = "settings.forcedAssemblyDirectory";
            }
            else if (!string.IsNullOrEmpty(asmDir))
            {
                _configuredDllDir = asmDir;
                _configuredDllDirSource = "assembly";
            }
            else if (!string.IsNullOrEmpty(_configuredModRoot))
            {
                _configuredDllDir = _configuredModRoot;
                _configuredDllDirSource = "modRoot";
            }
            else if (!string.IsNullOrEmpty(settingsDir))
            {
                _configuredDllDir = settingsDir;
                _configuredDllDirSource = "settingsPath";
            }
            else if (!string.IsNullOrEmpty(_configuredDllDir))
            {
                _configuredDllDirSource = "cached";
            }
            else
            {
                _configuredDllDir = string.Empty;
                _configuredDllDirSource = "unresolved";
            }

            LogPink(string.Format(
                "[GARDENIA-SpawnDebug] Path context: modRoot={0} [source={1}] | dllDir={2} [source={3}]",
                string.IsNullOrEmpty(_configuredModRoot) ? "<unresolved>" : _configuredModRoot,
                _configuredModRootSource,
                string.IsNullOrEmpty(_configuredDllDir) ? "<unresolved>" : _configuredDllDir,
                _configuredDllDirSource));

            // Passes the root on even when it is empty.
            SylanoEventsLocalization.SetContext(_configuredModRoot);
        }

        /// <summary>
        /// Never returns null; callers get an empty string when the root is unresolved.
        /// </summary>
        internal static string GetConfiguredModRoot()
        {
            return _configuredModRoot ?? string.Empty;
        }

        internal static string GetConfiguredDllDir()
        {
            return _configuredDllDir ?? string.Empty;
        }

        /// <summary>
        /// Scans each search folder (top level only) for Sylano*.dll and loads any file whose name
        /// is not already loaded. Files are sorted case-insensitively, which gives a fixed load
        /// order. Load failures are logged inside TryLoadCompanionAssembly, so one bad file does
        /// not stop the rest.
        /// </summary>
        internal static void EnsureCompanionAssembliesLoaded()
        {
            foreach (string dir in GetAssemblySearchDirectories())
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    continue;

                foreach (string dllPath in Directory
                    .GetFiles(dir, "Sylano*.dll", SearchOption.TopDirectoryOnly)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
                {
                    string assemblyName = Path.GetFileNameWithoutExtension(dllPath);
                    // Matching is by file name, not by the identity inside the DLL. A file named
                    // GarroRel is skipped along with any name already in the AppDomain.
                    if (string.IsNullOrEmpty(assemblyName) ||
                        string.Equals(assemblyName, "GarroRel", StringComparison.OrdinalIgnoreCase) ||
                        IsAssemblyLoaded(assemblyName))
                        continue;

                    TryLoadCompanionAssembly(dllPath, "preload");
                }
            }
        }

        /// <summary>
        /// Order matters: the forced DLL folder, the configured DLL folder, the forced mod root,
        /// the configured root, then this assembly's folder. Blank entries are dropped, and
        /// Distinct keeps the first of any case-insensitive duplicates. FindCompanionAssemblyFile
        /// returns the first folder that has the file, so earlier entries win.
        /// </summary>
        private static string[] GetAssemblySearchDirectories()
        {
            return new[]
            {
                TryNormalizeDirectoryPath(Settings?.Compat?.ForcedAssemblyDirectory),
                GetConfiguredDllDir(),
                TryNormalizeDirectoryPath(Settings?.Compat?.ForcedModRoot),
                GetConfiguredModRoot(),
                TryResolveAssemblyDirectory(Assembly.GetExecutingAssembly())
            }
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        }

        /// <summary>
        /// Returns an assembly already loaded under the file's name instead of loading it a second
        /// time. Otherwise it uses Assembly.LoadFrom and returns null after logging on any
        /// exception.
        /// </summary>
        private static Assembly TryLoadCompanionAssembly(string dllPath, string reason)
        {
            try
            {
                string assemblyName = Path.GetFileNameWithoutExtension(dllPath);
                Assembly loaded = GetLoadedAssembly(assemblyName);
                if (loaded != null)
                    return loaded;

                Assembly result = Assembly.LoadFrom(dllPath);
                LogPink("[GARDENIA-SpawnDebug] Loaded companion assembly via " + reason + ": " + assemblyName);
                return result;
            }
            catch (Exception ex)
            {
                LogPink("[GARDENIA-SpawnDebug] Companion preload failed via " + reason + " for " + dllPath + ": " + ex.Message);
                return null;
            }
        }

        private static bool IsAssemblyLoaded(string assemblyName)
        {
            return GetLoadedAssembly(assemblyName) != null;
        }

        /// <summary>
        /// Linear case-insensitive search of the simple names in the current AppDomain; the first
        /// match wins.
        /// </summary>
        private static Assembly GetLoadedAssembly(string assemblyName)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    if (string.Equals(asm.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase))
                        return asm;
                }
                catch
                {
                    // dynamic assemblies can throw on GetName(); ignore them.
                }
            }

            return null;
        }

        /// <summary>
        /// Reads Path directly first. If that throws or is blank, it reflects on the runtime type
        /// for any public or non-public instance Path property. A null mod or a failed lookup
        /// returns an empty string.
        /// </summary>
        private static string TryGetModPath(Mod modInstance)
        {
            try
            {
                if (modInstance != null && !string.IsNullOrWhiteSpace(modInstance.Path))
                    return modInstance.Path;
            }
            catch
            {
                // fall through to reflection
            }

            if (modInstance == null)
                return string.Empty;

            try
            {
                var pathProp = modInstance.GetType().GetProperty(
                    "Path",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var value = pathProp != null ? pathProp.GetValue(modInstance, null) as string : null;
                return value ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Tries Location, then CodeBase, then the first module's path, and stops at the first that
        /// normalizes to an existing file (its folder is returned) or an existing directory.
        /// Location is empty for assemblies loaded from a byte array, so the later candidates act
        /// as fallbacks.
        /// </summary>
        private static string TryResolveAssemblyDirectory(Assembly assembly)
        {
            if (assembly == null)
                return string.Empty;

            foreach (string candidate in new[]
            {
                SafeGetAssemblyPath(() => assembly.Location),
                SafeGetAssemblyPath(() => assembly.CodeBase),
                SafeGetAssemblyPath(() => assembly.GetModules(false)[0].FullyQualifiedName)
            })
            {
                string normalized = TryNormalizePath(candidate);
                if (string.IsNullOrEmpty(normalized))
                    continue;

                if (File.Exists(normalized))
                    return Path.GetDirectoryName(normalized) ?? string.Empty;

                if (Directory.Exists(normalized))
                    return normalized;
            }

            return string.Empty;
        }

        /// <summary>
        /// Turns any exception or a null result from the getter into an empty string, so the
        /// candidate array above can always be built.
        /// </summary>
        private static string SafeGetAssemblyPath(System.Func<string> getter)
        {
            try
            {
                return getter() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns an existing directory unchanged, or an existing file's folder; any path that
        /// does not exist becomes empty. This is how missing paths drop out of every priority
        /// chain.
        /// </summary>
        private static string TryNormalizeDirectoryPath(string rawPath)
        {
            string normalized = TryNormalizePath(rawPath);
            if (string.IsNullOrEmpty(normalized))
                return string.Empty;

            if (Directory.Exists(normalized))
                return normalized;

            if (File.Exists(normalized))
                return Path.GetDirectoryName(normalized) ?? string.Empty;

            return string.Empty;
        }

        /// <summary>
        /// Trims whitespace and surrounding double quotes, and converts file: URIs (such as
        /// CodeBase values) to local paths. It then makes the result absolute; relative paths
        /// resolve against the process's current directory. Malformed input returns an empty string
        /// instead of throwing.
        /// </summary>
        private static string TryNormalizePath(string rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
                return string.Empty;

            try
            {
                string pathValue = rawPath.Trim().Trim('"');

                if (pathValue.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    Uri fileUri;
                    if (Uri.TryCreate(pathValue, UriKind.Absolute, out fileUri) && fileUri.IsFile)
                        pathValue = fileUri.LocalPath;
                }

                return Path.GetFullPath(pathValue);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds one de-duplicated list of folders: the given DLL folder and mod root, then forced
        /// folders from the settings object currently in memory, then this assembly's folder.
        /// Forced folders are taken from the previous settings, so a forced path changed in the
        /// file is searched only on the next reload.
        /// </summary>
        internal static void LoadSettings(string dllDir, string modRoot)
        {
            string[] candidateDirs = new[]
            {
                dllDir,
                modRoot,
                TryNormalizeDirectoryPath(Settings?.Compat?.ForcedAssemblyDirectory),
                TryNormalizeDirectoryPath(Settings?.Compat?.ForcedModRoot),
                TryResolveAssemblyDirectory(Assembly.GetExecutingAssembly())
            }
            .Where(directory => !string.IsNullOrWhiteSpace(directory))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

            // Both calls get the same folder list; the path is kept for the logs, the report and
            // InitializeModContext's settings-folder fallback.
            _loadedSettingsPath = SylanoCustomZombieSettings.FindSettingsPath(candidateDirs);
            Settings = SylanoCustomZombieSettings.LoadOrDefault(candidateDirs);
            // The log checks that the file exists, not that LoadOrDefault actually read it.
            LogPink("[GARDENIA-SpawnDebug] ⚙ Settings: " +
                    ((!string.IsNullOrEmpty(_loadedSettingsPath) && File.Exists(_loadedSettingsPath))
                        ? "loaded from " + _loadedSettingsPath
                        : "using defaults (no SylanoCustomZombieSettings.json found)"));
        }

        /// <summary>
        /// Builds a new array on every call. Each entry pairs a DLL name with a type that must
        /// exist in it for the feature to count as present; all four are marked not required.
        /// </summary>
        private static CompanionAssemblyDescriptor[] GetCompanionAssemblyDescriptors()
        {
            return new[]
            {
                new CompanionAssemblyDescriptor { AssemblyName = "SylanoCustomZombieAI00", MarkerTypeName = "SylanoCustomZombieAI.FollowerTick", FeatureLabel = "follower AI", Required = false },
                new CompanionAssemblyDescriptor { AssemblyName = "SylanoCustomZombieEvents", MarkerTypeName = "SylanoCustomZombieEvents.HeatmapConsoleApi", FeatureLabel = "heatmap events", Required = false },
                new CompanionAssemblyDescriptor { AssemblyName = "SylanoCustomZombieQuests", MarkerTypeName = "SylanoCustomZombieQuests.QuestTierMod", FeatureLabel = "quest fixed-tier system", Required = false },
                new CompanionAssemblyDescriptor { AssemblyName = "SylanoCustomZombieForestSafe", MarkerTypeName = "SylanoCustomZombieForestSafe.ForestSafeZoneRuntime", FeatureLabel = "forest safe-zone bypass", Required = false }
            };
        }

        /// <summary>
        /// Returns the first search folder, in GetAssemblySearchDirectories order, that holds the
        /// exact file name. A folder that makes Path.Combine throw is skipped; an empty string
        /// means the file was not found.
        /// </summary>
        private static string FindCompanionAssemblyFile(string assemblyName)
        {
            foreach (string dir in GetAssemblySearchDirectories())
            {
                string candidate;
                try
                {
                    candidate = Path.Combine(dir, assemblyName + ".dll");
                }
                catch
                {
                    continue;
                }

                if (File.Exists(candidate))
                    return candidate;
            }

            return string.Empty;
        }

        /// <summary>
        /// GetType with throwOnError false returns null for an unknown name; the catch covers other
        /// load errors from the assembly.
        /// </summary>
        private static bool HasMarkerType(Assembly assembly, string markerTypeName)
        {
            if (assembly == null || string.IsNullOrWhiteSpace(markerTypeName))
                return false;

            try
            {
                return assembly.GetType(markerTypeName, false) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// State ranks loaded above file-only above missing. The marker is checked only on a loaded
        /// assembly, so a file-only or missing DLL always shows marker-missing. The trailing
        /// newline is trimmed.
        /// </summary>
        public static string GetCompatibilityReport()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[GARDENIA] Compatibility report");
            sb.AppendLine("  settingsPath=" + (string.IsNullOrEmpty(_loadedSettingsPath) ? "<not found>" : _loadedSettingsPath));
            sb.AppendLine("  modRoot=" + (string.IsNullOrEmpty(_configuredModRoot) ? "<unresolved>" : _configuredModRoot) + " [source=" + _configuredModRootSource + "]");
            sb.AppendLine("  dllDir=" + (string.IsNullOrEmpty(_configuredDllDir) ? "<unresolved>" : _configuredDllDir) + " [source=" + _configuredDllDirSource + "]");
            sb.AppendLine("  searchDirs=" + string.Join(" | ", GetAssemblySearchDirectories()));
            foreach (CompanionAssemblyDescriptor descriptor in GetCompanionAssemblyDescriptors())
            {
                Assembly loaded = GetLoadedAssembly(descriptor.AssemblyName);
                string filePath = FindCompanionAssemblyFile(descriptor.AssemblyName);
                string state = loaded != null ? "loaded" : !string.IsNullOrEmpty(filePath) ? "file-only" : "missing";
                string marker = HasMarkerType(loaded, descriptor.MarkerTypeName) ? "marker-ok" : "marker-missing";
                sb.AppendLine("  " + descriptor.AssemblyName + ": " + state + " | " + marker + " | feature=" + descriptor.FeatureLabel);
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Skipped only when Compat exists and turns the report off; with no settings or no Compat
        /// section it still logs. A DLL counts as active only when it is loaded and its marker type
        /// is present.
        /// </summary>
        internal static void LogCompatibilityReport(string phase)
        {
            if (Settings?.Compat != null && !Settings.Compat.EnableCompatibilityReport)
                return;

            LogPink("[GARDENIA-SpawnDebug] Compatibility report phase=" + phase);
            // The report is split into single lines, and empty lines are dropped, so each line
            // goes to LogPink separately.
            foreach (string line in GetCompatibilityReport().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                LogPink(line);

            foreach (CompanionAssemblyDescriptor descriptor in GetCompanionAssemblyDescriptors())
            {
                Assembly loaded = GetLoadedAssembly(descriptor.AssemblyName);
                if (loaded != null && HasMarkerType(loaded, descriptor.MarkerTypeName))
                    LogPink("[GARDENIA-SpawnDebug] ✔ " + descriptor.AssemblyName + " detected — " + descriptor.FeatureLabel + " is active.");
                else
                    LogPink("[GARDENIA-SpawnDebug] ⚠ " + descriptor.AssemblyName + " not fully detected — " + descriptor.FeatureLabel + " is disabled.");
            }
        }

        private static MethodInfo _bloodmoonBossChanceMethod;
        private static bool _bloodmoonApiResolved;
        private static bool _bloodmoonApiMissingLogged;

        [ThreadStatic] private static bool _suppressSpawnRateBonus;

        /// <summary>
        /// Two independent try blocks, so an error in the FollowerAI part does not stop the heatmap
        /// part; each error is written to the report instead of thrown. In the FollowerAI block the
        /// first failing field stops the fields after it, because SetValue is called on each lookup
        /// result directly.
        /// </summary>
        private static void ApplyCompanionSettings(StringBuilder report)
        {
            // A null report is replaced with a local builder, so callers may pass null, but that
            // output is then discarded.
            if (report == null) report = new StringBuilder();

            // FollowerAI (SylanoCustomZombieAI00)
            try
            {
                Type followerType = AccessTools.TypeByName("SylanoCustomZombieAI.FollowerTick");
                if (followerType != null)
                {
                    FollowerAISettings fs = Settings.FollowerAI;
                    AccessTools.Field(followerType, "FollowRadiusMeters")
                        .SetValue(null, fs.FollowRadiusMeters);
                    AccessTools.Field(followerType, "DetachPlayerRadiusMeters")
                        .SetValue(null, fs.DetachPlayerRadiusMeters);
                    AccessTools.Field(followerType, "TickIntervalSeconds")
                        .SetValue(null, fs.TickIntervalSeconds);
                    AccessTools.Field(followerType, "GroupExpirySeconds")
                        .SetValue(null, fs.GroupExpirySeconds);
                    report.AppendLine("  FollowerAI: followR=" + fs.FollowRadiusMeters + "m  detachR=" + fs.DetachPlayerRadiusMeters + "m  tick=" + fs.TickIntervalSeconds + "s  expiry=" + fs.GroupExpirySeconds + "s");
                }
                else
                {
                    report.AppendLine("  FollowerAI: not loaded (SylanoCustomZombieAI00 not found).");
                }
            }
            catch (Exception ex)
            {
                report.AppendLine("  FollowerAI: apply error — " + ex.Message);
            }

            // HeatmapEvents (SylanoCustomZombieEvents)
            try
            {
                HeatmapSettings hs = Settings.HeatmapEvents;
                StormSettings storm = Settings.StormEvents;
                // Set before the events type is checked, so the spawner's cell size applies even
                // without the events DLL. Values below 1 become 1: a CellSize of 0.5 gives 1.
                HeatmapCellSize = Math.Max(1f, hs.CellSize);
                Type heatCfgType = AccessTools.TypeByName("SylanoCustomZombieEvents.HeatmapConfig");
                if (heatCfgType != null)
                {
                    // Counts how many of the eleven TrySetStaticField calls below return true; the
                    // report shows the total.
                    int appliedFields = 0;
                    if (TrySetStaticField(heatCfgType, hs.WarnHeatPercent, report, "HeatmapEvents", "WarnHeatPercent")) appliedFields++;
                    if (TrySetStaticField(heatCfgType, hs.KillHeatGainPercent, report, "HeatmapEvents", "KillHeatGainPercent")) appliedFields++;
                    if (TrySetStaticField(heatCfgType, hs.HeatDecayPerMinute, report, "HeatmapEvents", "HeatDecayPerMinute")) appliedFields++;
                    // The setting is in minutes and the target field is in seconds: 5 becomes 300.
                    if (TrySetStaticField(heatCfgType, hs.CooldownMinutes * 60f, report, "HeatmapEvents", "CooldownSeconds")) appliedFields++;
                    if (TrySetStaticField(heatCfgType, hs.NotifyRadiusMeters, report, "HeatmapEvents", "NotifyRadiusMeters")) appliedFields++;
                    if (TrySetStaticField(heatCfgType, hs.TickIntervalSeconds, report, "HeatmapEvents", "TickIntervalSeconds")) appliedFields++;
                    if (TrySetStaticField(heatCfgType, hs.DecayDelaySeconds, report, "HeatmapEvents", "DecayDelaySeconds")) appliedFields++;
                    if (TrySetStaticField(heatCfgType, hs.EscortZombieCount, report, "HeatmapEvents", "EscortZombieCount")) appliedFields++;
                    if (TrySetStaticField(heatCfgType, storm.Enabled, report, "StormEvents", "StormEnabled")) appliedFields++;
                    if (TrySetStaticField(heatCfgType, storm.HeatmapEnabled, report, "StormEvents", "StormHeatmapEnabled")) appliedFields++;
                    // Negative escalation levels are raised to 0, here and in the report line.
                    if (TrySetStaticField(heatCfgType, Math.Max(0, storm.HeatmapEscalationLevel), report, "StormEvents", "StormHeatmapEscalationLevel")) appliedFields++;
                    report.AppendLine("  HeatmapEvents: localCell=" + hs.CellSize + "m  gain=" + hs.KillHeatGainPercent
                        + "%/kill  decay=" + hs.HeatDecayPerMinute + "%/min  warn=" + hs.WarnHeatPercent
                        + "%  cooldown=" + hs.CooldownMinutes + "min  notify=" + hs.NotifyRadiusMeters
                        + "m  localNeighborhood=" + Math.Max(0, hs.NeighborhoodRadius)
                        + "  delay=" + hs.DecayDelaySeconds + "s  appliedFields=" + appliedFields);
                    report.AppendLine("  StormEvents: enabled=" + storm.Enabled
                        + "  heatmap=" + storm.HeatmapEnabled
                        + "  escalationLevel=" + Math.Max(0, storm.HeatmapEscalationLevel)
                        + "  spawnTierBoostEnabled=" + storm.SpawnTierBoostEnabled
                        + "  spawnTierBoost=" + storm.SpawnTierBoost
                        + "  minStormIntensity=" + storm.MinStormIntensity.ToString("0.##"));
                }
                else
                {
                    report.AppendLine("  HeatmapEvents: events DLL not loaded; spawner-only values applied (localCell=" + hs.CellSize + "m, localNeighborhood=" + Math.Max(0, hs.NeighborhoodRadius) + ").");
                }
            }
            catch (Exception ex)
            {
                report.AppendLine("  HeatmapEvents: apply error — " + ex.Message);
            }
        }

        // Called at startup to push spawner-side settings into sibling DLLs.
        internal static void ApplyCompanionSettingsAtStartup()
        {
            // The startup path adds a header, collects the apply report and logs it line by line
            // instead of returning it.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[GARDENIA-SpawnDebug] Applying companion settings at startup.");
            ApplyCompanionSettings(sb);
            foreach (string line in sb.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                LogPink(line);
        }

        /// <summary>
        /// If no DLL folder is known yet, it resolves paths first so settings can be searched. It
        /// then loads settings and resolves paths again, so forced folders and the settings path
        /// from the new file take effect. After that it preloads companion DLLs from the updated
        /// folders and pushes the values into them. The context is rebuilt without a mod object, so
        /// mod.Path is not a source on reload. Returns the report text.
        /// </summary>
        public static string ReloadSettingsAndApply()
        {
            string modDir = GetConfiguredDllDir();
            if (string.IsNullOrEmpty(modDir))
            {
                // If no DLL dir has been seen yet (very early), make one more attempt
                // through the shared path resolver so reload still works in odd startup orders.
                InitializeModContext(null);
                modDir = GetConfiguredDllDir();
            }
            LoadSettings(modDir ?? "", GetConfiguredModRoot());
            InitializeModContext(null);
            EnsureCompanionAssembliesLoaded();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[GARDENIA] ⚙ Settings reloaded.");
            SpawnerSettings cur = Settings.Spawner;
            // Tier chances print with two decimals: 0.125 becomes "0.13".
            sb.AppendLine("  Spawner: claimExcl=" + cur.ClaimBlockExclusionRadius + "m  leaderExcl=" + cur.LeaderZoneExclusionRadius + "m  followerMult=" + cur.FollowerCountMultiplier + "  t-1=" + cur.FollowerTierMinus1Chance.ToString("0.00") + "  t-2=" + cur.FollowerTierMinus2Chance.ToString("0.00"));
            ApplyCompanionSettings(sb);
            return sb.ToString().TrimEnd();
        }
        private static MethodInfo[] _cachedEntityFactoryCreateMethods;
        private static MethodInfo[] _cachedGameMgrSpawnMethods;
        private static MethodInfo[] _cachedWorldSpawnMethods;
        private static int _throttledLogCallCount;

        private static float _lastVanillaSpawnBoostLogAt;

        private const int ThrottledLogPruneInterval = 500;
    }
}
