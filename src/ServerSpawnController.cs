/*
 * Builds one spawn-rule set from JSON rule files and answers enemy-type queries against it at
 * runtime. The mod-scanning factories load a main file and merge same-named addon files found
 * higher up in the mods tree. They then add classes from entitygroups.xml groups whose
 * gamestages.xml group name carries a GS number equal to a block's minimum game stage. Stage-based
 * pickers find the block whose range contains a game stage, filter its entries by boss flag, tier
 * and role flags, weight each by biome and day or night, and draw one with a cumulative roll.
 * Other pickers pool entries from all blocks by absolute tier instead. Log lines go through the
 * shared static Logger delegate.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GarroRel
{
    /// <summary>
    /// Holds one rule set for its lifetime. Stage-based queries take the first block in
    /// _rules.Tiers whose range holds the stage, so list order decides precedence when ranges
    /// overlap.
    /// </summary>
    public sealed class ServerSpawnController
    {
        // ------------------------------------------------------------------ //
        //  Fields & constructors
        // ------------------------------------------------------------------ //

        private readonly SpawnRules _rules;

        /// <summary>
        /// One delegate is shared by all instances and by the static factories. Each call site uses
        /// ?.Invoke, so leaving it null drops all log lines without error. Set it before calling a
        /// factory to capture the compilation report.
        /// </summary>
        public static Action<string> Logger;

        /// <summary>
        /// CreateFromMods searches for this exact file name, and for LegacyRuleFileName, anywhere
        /// below the mods directory.
        /// </summary>
        private const string ModRuleFileName = "SylanoCustomZombieSpawnRules.json";
        private const string LegacyRuleFileName = "spawn_rules.json";
        /// <summary>
        /// CreateFromModsLowGs searches only for this name. Because the names differ exactly, LowGS
        /// addons are not merged into the normal rule set, and normal addons are not merged into
        /// the LowGS set.
        /// </summary>
        private const string ModRuleFileNameLowGs = "SylanoCustomZombieSpawnRulesLowGS.json";

        public ServerSpawnController(SpawnRules rules)
        {
            _rules = rules;
        }

        /// <summary>
        /// Loads a single rules file.
        /// </summary>
        public static ServerSpawnController CreateFromFile(string rulesPath)
        {
            // Checking first gives callers a FileNotFoundException that carries the path, before
            // SpawnRules.Load runs.
            if (!File.Exists(rulesPath))
                throw new FileNotFoundException("Missing spawn rules file", rulesPath);

            return new ServerSpawnController(SpawnRules.Load(rulesPath));
        }

        /// <summary>
        /// Loads the main rules file, then scans the Mods directory for every other rules file
        /// (both the mod-named and the spawn_rules.json file name) and merges each on top via
        /// SpawnRules.MergeFrom, so other mods can add their own entries.
        /// </summary>
        public static ServerSpawnController CreateFromMods(string mainRulesPath)
        {
            // Unlike addon files, the main file is not guarded by try/catch. A missing file throws
            // here, and any exception from loading it on the next line reaches the caller.
            if (!File.Exists(mainRulesPath))
                throw new FileNotFoundException("Missing spawn rules file", mainRulesPath);

            var rules = SpawnRules.Load(mainRulesPath);

            // The list starts with the main file and gains only addons that loaded and merged
            // without throwing. It later drives the XML pass, so a failed addon contributes no XML
            // classes either.
            var loadedFiles = new List<string>  { mainRulesPath };
            var failedFiles = new List<string>();

            Logger?.Invoke("[GARDENIA-SpawnCtrl] ---- spawn_rules compilation START ----");
            // The "x" in the label is printed literally. The running counter that precedes it
            // starts at 1 for the main file.
            Logger?.Invoke($"[GARDENIA-SpawnCtrl] [1/x] main  -> {mainRulesPath}  ({rules.Tiers.Count} tiers, {rules.Tiers.Sum(t => t.Entries.Count)} entries)");

            string modsDir = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(mainRulesPath)) ?? string.Empty) ?? string.Empty) ?? string.Empty;
            if (!string.IsNullOrEmpty(modsDir) && Directory.Exists(modsDir))
            {
                string normalizedMain = Path.GetFullPath(mainRulesPath);
                // Both name patterns are searched recursively, so an addon nested at any depth
                // counts. Distinct drops a path listed twice, comparing case-insensitively.
                string[] diskRuleFiles = Directory
                    .GetFiles(modsDir, ModRuleFileName, SearchOption.AllDirectories)
                    .Concat(Directory.GetFiles(modsDir, LegacyRuleFileName, SearchOption.AllDirectories))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Addons are numbered from 2 because slot 1 in the log belongs to the main file.
                int addonIdx = 2;
                foreach (string spawnRulesFile in diskRuleFiles)
                {
                    // If the main file's own name matches a pattern, the scan finds it again.
                    // Comparing full paths case-insensitively skips it, so it is not merged onto
                    // itself.
                    if (!string.Equals(Path.GetFullPath(spawnRulesFile), normalizedMain, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            var addon = SpawnRules.Load(spawnRulesFile);
                            // The reported +N is the difference in total entry count across all
                            // blocks, measured around the MergeFrom call, whatever that call does
                            // to individual entries.
                            int entriesBefore = rules.Tiers.Sum(t => t.Entries.Count);
                            rules.MergeFrom(addon);
                            int entriesAfter  = rules.Tiers.Sum(t => t.Entries.Count);
                            loadedFiles.Add(spawnRulesFile);
                            Logger?.Invoke($"[GARDENIA-SpawnCtrl] [{addonIdx}/x] addon  -> {spawnRulesFile}  (+{entriesAfter - entriesBefore} entries merged)");
                            addonIdx++;
                        }
                        catch (Exception ex)
                        {
                            // A file that fails to load or merge is counted and logged, and the
                            // loop moves on to the next file. Rules merged from earlier files are
                            // kept.
                            failedFiles.Add(spawnRulesFile);
                            Logger?.Invoke($"[GARDENIA-SpawnCtrl] [ERR] failed -> {spawnRulesFile} : {ex.Message}");
                        }
                    }
                }
            }
            else
            {
                Logger?.Invoke($"[GARDENIA-SpawnCtrl] No additional Mods dir found (modsDir={modsDir}), using main only.");
            }

            // Runs after all JSON merges, so blocks added by addons already exist when group GS
            // tokens are matched against block minimums. A failure for one file is logged and the
            // remaining files still run.
            int xmlAdded = 0;
            foreach (string modFile in loadedFiles)
            {
                try { xmlAdded += MergeAdjacentXmlForSpawnRule(rules, modFile); }
                catch (Exception ex) { Logger?.Invoke($"[GARDENIA-SpawnCtrl] [ERR] XML augment failed for {modFile} : {ex.Message}"); }
            }

            Logger?.Invoke("[GARDENIA-SpawnCtrl] ---- spawn_rules compilation DONE ----");
            // The failed count is appended only when at least one addon failed.
            Logger?.Invoke($"[GARDENIA-SpawnCtrl] Files loaded : {loadedFiles.Count}" + (failedFiles.Count > 0 ? $"  |  failed: {failedFiles.Count}" : ""));
            Logger?.Invoke($"[GARDENIA-SpawnCtrl] XML-adjacent entities added: {xmlAdded}");
            Logger?.Invoke($"[GARDENIA-SpawnCtrl] activationGS : {rules.ActivationGameStage}");
            Logger?.Invoke($"[GARDENIA-SpawnCtrl] Tiers merged : {rules.Tiers.Count}  |  total entries: {rules.Tiers.Sum(t => t.Entries.Count)}");
            // Sorting applies only to this report. OrderBy leaves the stored block order, which
            // decides lookup precedence, unchanged.
            foreach (var tier in rules.Tiers.OrderBy(t => t.MinGameStage))
                Logger?.Invoke($"[GARDENIA-SpawnCtrl]   GS {tier.MinGameStage}-{tier.MaxGameStage} -> {tier.Entries.Count} entries");
            Logger?.Invoke("[GARDENIA-SpawnCtrl] ------------------------------------------");

            return new ServerSpawnController(rules);
        }

        /// <summary>
        /// LowGS variant: loads the primary LowGS spawn-rules file and merges every
        /// LowGS addon file found in the Mods tree.
        /// </summary>
        public static ServerSpawnController CreateFromModsLowGs(string mainRulesPath)
        {
            // Mirrors CreateFromMods step for step, with a single search pattern and its own log
            // prefix. The XML augment pass is shared, so its per-file line still carries the
            // normal prefix.
            if (!File.Exists(mainRulesPath))
                throw new FileNotFoundException("Missing LowGS spawn rules file", mainRulesPath);

            var rules = SpawnRules.Load(mainRulesPath);

            var loadedFiles = new List<string>  { mainRulesPath };
            var failedFiles = new List<string>();

            Logger?.Invoke("[GARDENIA-SpawnCtrl-LowGS] ---- spawn_rules_lowgs compilation START ----");
            Logger?.Invoke($"[GARDENIA-SpawnCtrl-LowGS] [1/x] main  -> {mainRulesPath}  ({rules.Tiers.Count} tiers, {rules.Tiers.Sum(t => t.Entries.Count)} entries)");

            // The same three-level climb as in CreateFromMods locates the directory to scan.
            string modsDir = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(mainRulesPath)) ?? string.Empty) ?? string.Empty) ?? string.Empty;
            if (!string.IsNullOrEmpty(modsDir) && Directory.Exists(modsDir))
            {
                string normalizedMain = Path.GetFullPath(mainRulesPath);
                string[] diskRuleFiles = Directory
                    .GetFiles(modsDir, ModRuleFileNameLowGs, SearchOption.AllDirectories)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                int addonIdx = 2;
                foreach (string spawnRulesFile in diskRuleFiles)
                {
                    // Skips the main file when its own name matches the LowGS pattern, so it is
                    // not merged twice.
                    if (!string.Equals(Path.GetFullPath(spawnRulesFile), normalizedMain, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            var addon = SpawnRules.Load(spawnRulesFile);
                            int entriesBefore = rules.Tiers.Sum(t => t.Entries.Count);
                            rules.MergeFrom(addon);
                            int entriesAfter  = rules.Tiers.Sum(t => t.Entries.Count);
                            loadedFiles.Add(spawnRulesFile);
                            Logger?.Invoke($"[GARDENIA-SpawnCtrl-LowGS] [{addonIdx}/x] addon  -> {spawnRulesFile}  (+{entriesAfter - entriesBefore} entries merged)");
                            addonIdx++;
                        }
                        catch (Exception ex)
                        {
                            failedFiles.Add(spawnRulesFile);
                            Logger?.Invoke($"[GARDENIA-SpawnCtrl-LowGS] [ERR] failed -> {spawnRulesFile} : {ex.Message}");
                        }
                    }
                }
            }
            else
            {
                Logger?.Invoke($"[GARDENIA-SpawnCtrl-LowGS] No additional Mods dir found (modsDir={modsDir}), using main only.");
            }

            int xmlAdded = 0;
            foreach (string modFile in loadedFiles)
            {
                try { xmlAdded += MergeAdjacentXmlForSpawnRule(rules, modFile); }
                catch (Exception ex) { Logger?.Invoke($"[GARDENIA-SpawnCtrl-LowGS] [ERR] XML augment failed for {modFile} : {ex.Message}"); }
            }

            Logger?.Invoke("[GARDENIA-SpawnCtrl-LowGS] ---- spawn_rules_lowgs compilation DONE ----");
            Logger?.Invoke($"[GARDENIA-SpawnCtrl-LowGS] Files loaded : {loadedFiles.Count}" + (failedFiles.Count > 0 ? $"  |  failed: {failedFiles.Count}" : ""));
            Logger?.Invoke($"[GARDENIA-SpawnCtrl-LowGS] XML-adjacent entities added: {xmlAdded}");
            Logger?.Invoke($"[GARDENIA-SpawnCtrl-LowGS] activationGS : {rules.ActivationGameStage}");
            Logger?.Invoke($"[GARDENIA-SpawnCtrl-LowGS] Tiers merged : {rules.Tiers.Count}  |  total entries: {rules.Tiers.Sum(t => t.Entries.Count)}");
            foreach (var tier in rules.Tiers.OrderBy(t => t.MinGameStage))
                Logger?.Invoke($"[GARDENIA-SpawnCtrl-LowGS]   GS {tier.MinGameStage}-{tier.MaxGameStage} -> {tier.Entries.Count} entries");
            Logger?.Invoke("[GARDENIA-SpawnCtrl-LowGS] ------------------------------------------");

            return new ServerSpawnController(rules);
        }

        /// <summary>
        /// Reads the group= names from gamestages.xml files next to the given rules file,
        /// keeps the groups whose name carries a GS token matching a tier's MinGameStage,
        /// then loads entitygroups.xml and appends the classes of those groups to that tier.
        /// </summary>
        private static int MergeAdjacentXmlForSpawnRule(SpawnRules rules, string spawnRulesPath)
        {
            // Returns how many entries were added. A result of 0 also covers no XML files found,
            // no groups listed, and no group whose GS token matches a block.
            if (rules == null || string.IsNullOrEmpty(spawnRulesPath)) return 0;

            var gamestageCandidates = GetAdjacentXmlCandidates(spawnRulesPath, "gamestages.xml");
            var entityGroupCandidates = GetAdjacentXmlCandidates(spawnRulesPath, "entitygroups.xml");

            // Group names from every gamestages file found are pooled case-insensitively, so a
            // group listed in two files counts once.
            var allowedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string gamestagesPath in gamestageCandidates)
            {
                foreach (string g in ParseGroupsFromGamestages(gamestagesPath))
                    allowedGroups.Add(g);
            }
            if (allowedGroups.Count == 0) return 0;

            // group name -> minGS taken from the GS token in the group name, only when a tier
            // with that MinGameStage exists.
            var groupToDefaultMinGs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string g in allowedGroups)
            {
                // A group named "HordeGS250" yields 250 and is kept only if some block has
                // MinGameStage 250. "HordeGS25" (two digits) and names without a token are
                // dropped.
                if (TryExtractGsToken(g, out int gsValue)
                    && rules.Tiers.Any(t => t.MinGameStage == gsValue)
                    && !groupToDefaultMinGs.ContainsKey(g))
                {
                    groupToDefaultMinGs[g] = gsValue;
                }
            }
            if (groupToDefaultMinGs.Count == 0) return 0;

            // Accumulate classes from entitygroups.xml matching the allowed names.
            var groupToClasses = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // Classes from several entitygroups files are unioned per group, case-insensitively,
            // before any block is touched.
            foreach (string entityGroupPath in entityGroupCandidates)
            {
                var parsed = ParseEntityGroupClasses(entityGroupPath, groupToDefaultMinGs.Keys);
                foreach (var par in parsed)
                {
                    if (!groupToClasses.TryGetValue(par.Key, out var lines))
                    {
                        lines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        groupToClasses[par.Key] = lines;
                    }
                    foreach (var line in par.Value)
                        lines.Add(line);
                }
            }

            int added = 0;
            foreach (var kvp in groupToDefaultMinGs)
            {
                string group       = kvp.Key;
                int    targetMinGs = kvp.Value;

                // A group listed in gamestages.xml but missing from every entitygroups file, or
                // defined with no class lines, adds nothing.
                if (!groupToClasses.TryGetValue(group, out var groupClasses) || groupClasses.Count == 0) continue;

                // Takes the first block with exactly that MinGameStage. If several blocks share
                // it, only the first one receives the classes.
                var targetTier = rules.Tiers.FirstOrDefault(t => t.MinGameStage == targetMinGs);
                if (targetTier == null) continue;

                foreach (var className in groupClasses)
                {
                    if (string.IsNullOrWhiteSpace(className)) continue;
                    // A class already in the target block, whether from JSON or from an earlier
                    // XML pass, is skipped. Repeated passes over the same XML therefore add
                    // nothing twice.
                    if (targetTier.Entries.Any(e => string.Equals(e.EntityClass, className, StringComparison.OrdinalIgnoreCase))) continue;

                    // New entries get weight 1 by day and by night in the five listed biomes only.
                    // A request naming any other biome gives them weight 0, so they are never
                    // drawn there. Properties not set here, including Tier, keep SpawnEntry's
                    // defaults.
                    targetTier.Entries.Add(new SpawnEntry
                    {
                        EntityClass = className,
                        Weights     = CreateDefaultBiomeWeights(1)
                    });
                    added++;
                }
            }

            if (added > 0)
                Logger?.Invoke($"[GARDENIA-SpawnCtrl] XML augment <- {spawnRulesPath}  (+{added} classes)");
            return added;
        }

        private static List<string> GetAdjacentXmlCandidates(string spawnRulesPath, string fileName)
        {
            var candidates = new List<string>();
            if (string.IsNullOrEmpty(spawnRulesPath) || string.IsNullOrEmpty(fileName)) return candidates;

            // modsDir here is one level above the rules file's folder, not the three-level climb
            // used by the factories.
            string mainDir = Path.GetDirectoryName(Path.GetFullPath(spawnRulesPath)) ?? string.Empty;
            string modsDir = Path.GetDirectoryName(mainDir) ?? string.Empty;

            // Three fixed spots are probed. For Mods/A/rules.json they are Mods/A/x,
            // Mods/A/Config/x and Mods/Config/x. For Mods/A/Config/rules.json the first and third
            // spots are both Mods/A/Config/x, and the Contains check keeps that path once.
            string[] paths =
            {
                Path.Combine(mainDir, fileName),
                Path.Combine(mainDir, "Config", fileName),
                Path.Combine(modsDir, "Config", fileName)
            };
            foreach (string p in paths)
            {
                if (File.Exists(p) && !candidates.Contains(p, StringComparer.OrdinalIgnoreCase))
                    candidates.Add(p);
            }
            return candidates;
        }

        /// <summary>
        /// Collects the trimmed group attribute of every spawn element in gamestages.xml.
        /// </summary>
        private static IEnumerable<string> ParseGroupsFromGamestages(string path)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return result;

            // Counts every spawn element at any depth. XDocument.Load throws on malformed XML, and
            // the factory's try/catch around the augment pass logs that exception.
            var doc = XDocument.Load(path, LoadOptions.None);
            foreach (var spawn in doc.Descendants("spawn"))
            {
                string group = (string)spawn.Attribute("group");
                if (!string.IsNullOrWhiteSpace(group))
                    result.Add(group.Trim());
            }
            return result;
        }

        /// <summary>
        /// Parses entitygroups.xml and returns each allowed group's class names
        /// (the text before the first comma on each line).
        /// </summary>
        private static Dictionary<string, HashSet<string>> ParseEntityGroupClasses(
            string path,
            IEnumerable<string> allowedGroupNames)
        {
            var result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return result;

            // Null allowed names are treated as an empty set. An empty set returns before the file
            // is parsed.
            var allowed = new HashSet<string>(allowedGroupNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (allowed.Count == 0) return result;

            var doc = XDocument.Load(path, LoadOptions.None);
            foreach (var eg in doc.Descendants("entitygroup"))
            {
                // Names are trimmed before lookup. An allowed group defined in several entitygroup
                // elements collects all of their class lines into one set.
                string name = ((string)eg.Attribute("name") ?? string.Empty).Trim();
                if (name.Length == 0 || !allowed.Contains(name)) continue;

                if (!result.TryGetValue(name, out var list))
                {
                    list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    result[name] = list;
                }

                // Value joins all text inside the element, so each non-empty line is treated as
                // one class record.
                string raw = eg.Value ?? string.Empty;
                foreach (var line in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string trimmed = line.Trim();
                    if (trimmed.Length == 0) continue;
                    if (trimmed.StartsWith("<!--", StringComparison.Ordinal)) continue;

                    // "  zombieRunner, 0.4 " gives "zombieRunner". A line with no comma is taken
                    // whole after trimming. ",0.4" gives an empty head and is skipped.
                    int commaIdx = trimmed.IndexOf(',');
                    string head = commaIdx >= 0 ? trimmed.Substring(0, commaIdx) : trimmed;
                    head = head.Trim();
                    if (head.Length == 0) continue;

                    list.Add(head);
                }
            }
            return result;
        }

        /// <summary>
        /// Finds a "GS" token (any case) followed by 3 to 6 digits anywhere in the string
        /// and returns those digits as the minimum game stage.
        /// </summary>
        private static bool TryExtractGsToken(string value, out int minGs)
        {
            // minGs is -1 on every false return.
            minGs = -1;
            if (string.IsNullOrEmpty(value)) return false;

            // The bound stops at Length-2, so value[i+1] stays in range and at least one character
            // follows a candidate "GS".
            for (int i = 0; i < value.Length - 2; i++)
            {
                if (value[i] != 'G' && value[i] != 'g') continue;
                if (value[i + 1] != 'S' && value[i + 1] != 's') continue;

                int digitStart = i + 2;
                int j = digitStart;
                while (j < value.Length && char.IsDigit(value[j])) j++;
                int digits = j - digitStart;
                // A run of 3 to 6 digits is required: "gs0100" gives 100, while "GS99" and
                // "GS1234567" are skipped and scanning continues. "GS99_GS300" therefore still
                // yields 300. Six digits always fit in an int, so the parse succeeds.
                if (digits < 3 || digits > 6) continue;
                if (int.TryParse(value.Substring(digitStart, digits), out int parsed))
                {
                    minGs = parsed;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Normaliza o nome do bioma para o formato usado internamente.
        /// Converte variações legadas para o nome canônico:
        ///   pine_forest → forest (legado de rules antigas)
        /// </summary>
        internal static string NormalizeBiomeName(string biome)
        {
            if (string.IsNullOrEmpty(biome)) return biome;
            if (string.Equals(biome, "pine_forest", StringComparison.OrdinalIgnoreCase))
                return "forest";
            // Any other name is only lowercased, so "Snow" becomes "snow". Null and empty input
            // come back unchanged.
            return biome.ToLowerInvariant();
        }

        /// <summary>
        /// A fresh list is built on each call, so no two XML-added entries share one weight list.
        /// </summary>
        private static List<BiomeWeight> CreateDefaultBiomeWeights(int value)
        {
            return new List<BiomeWeight>
            {
                new BiomeWeight { Biome = "forest",        Day = value, Night = value },
                new BiomeWeight { Biome = "desert",        Day = value, Night = value },
                new BiomeWeight { Biome = "burnt_forest",  Day = value, Night = value },
                new BiomeWeight { Biome = "snow",          Day = value, Night = value },
                new BiomeWeight { Biome = "wasteland",     Day = value, Night = value }
            };
        }

        public static void MarkInvalid(string entityClass) { }

        // ------------------------------------------------------------------ //
        //  EntitySpawner logic
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Weighted pick among the entries of the tier whose GS range contains gameStage.
        /// For POI hordes, entries flagged NoPoi are excluded.
        /// </summary>
        public bool TrySelectEntityClass(int gameStage, string biome, bool isNight, Random random,
            bool includeBosses, bool onlyBosses, out string entityClass,
            bool forPoi = false)
        {
            entityClass = string.Empty;

            // Range bounds are inclusive at both ends. With blocks 0-99 and 100-199, stage 100
            // falls in the second block. A stage outside every range returns false.
            var activeTier = _rules.Tiers
                .FirstOrDefault(t => gameStage >= t.MinGameStage && gameStage <= t.MaxGameStage);

            if (activeTier == null || activeTier.Entries.Count == 0)
                return false;

            // A null filter means only the internal picker's own class, boss and weight checks
            // apply.
            Func<SpawnEntry, bool> filter = forPoi
                ? (Func<SpawnEntry, bool>)(e => !e.NoPoi)
                : null;

            return TrySelectEntityClassInternal(activeTier, biome, isNight, random,
                includeBosses, onlyBosses, filter, out entityClass);
        }

        /// <summary>
        /// Leader pick: prefers the highest non-boss entry tier in the active GS range,
        /// excluding <see cref="SpawnEntry.NoLeader"/> entries; falls back to any leader-capable entry.
        /// </summary>
        public bool TrySelectLeaderEntityClass(int gameStage, string biome, bool isNight, Random random,
            bool includeBosses, bool onlyBosses, out string entityClass)
        {
            entityClass = string.Empty;

            var activeTier = _rules.Tiers
                .FirstOrDefault(t => gameStage >= t.MinGameStage && gameStage <= t.MaxGameStage);

            if (activeTier?.Entries == null || activeTier.Entries.Count == 0)
                return false;

            // Highest non-boss entry tier in the active GS range.
            int primaryTier = 0;
            // Bosses are skipped here and weights are ignored. primaryTier can therefore be a tier
            // whose entries are all NoLeader or weigh zero in this biome, and the fallback call
            // below covers that case. Non-boss tiers 1, 2 and 3 plus a boss at 5 give primaryTier
            // 3.
            foreach (var entry in activeTier.Entries)
            {
                if (entry.IsBoss)
                    continue;
                int t = ResolveEntryTier(entry);
                if (t > primaryTier)
                    primaryTier = t;
            }

            if (primaryTier > 0)
            {
                int capturedPrimary = primaryTier;
                // The first pick is limited to leader-capable entries at primaryTier.
                // includeBosses and onlyBosses still apply inside the internal picker.
                if (TrySelectEntityClassInternal(activeTier, biome, isNight, random,
                        includeBosses, onlyBosses,
                        e => !e.NoLeader && ResolveEntryTier(e) == capturedPrimary,
                        out entityClass))
                {
                    return true;
                }
            }

            // No match at the highest tier: any leader-capable entry in the range.
            return TrySelectEntityClassInternal(activeTier, biome, isNight, random,
                includeBosses, onlyBosses, e => !e.NoLeader, out entityClass);
        }

        /// <summary>
        /// Weighted pick among entries with the given absolute tier (1…N) in the rules
        /// whose GS range contains gameStage. Followers exclude NoFollower entries.
        /// </summary>
        public bool TrySelectEntityClassForExplicitTier(int gameStage, int targetTier,
            string biome, bool isNight, Random random,
            bool includeBosses, bool onlyBosses,
            bool forFollower,
            out string entityClass)
        {
            entityClass = string.Empty;
            // A targetTier of 0 or below returns false at once, so entries whose resolved tier is
            // 0 can't be chosen through this method.
            if (targetTier <= 0) return false;

            var activeTier = _rules.Tiers
                .FirstOrDefault(t => gameStage >= t.MinGameStage && gameStage <= t.MaxGameStage);
            if (activeTier?.Entries == null || activeTier.Entries.Count == 0)
                return false;

            // When forFollower is false, NoFollower entries are allowed. Boss and weight checks
            // still happen in the internal picker.
            return TrySelectEntityClassInternal(activeTier, biome, isNight, random,
                includeBosses, onlyBosses,
                e => (!forFollower || !e.NoFollower) && ResolveEntryTier(e) == targetTier,
                out entityClass);
        }

        /// <summary>
        /// Returns the explicit tier of a class inside the GS range of the given gameStage.
        /// </summary>
        public bool TryGetEntityTier(int gameStage, string entityClass, out int entityTier)
        {
            entityTier = 0;
            if (string.IsNullOrWhiteSpace(entityClass)) return false;

            var activeTier = _rules.Tiers
                .FirstOrDefault(t => gameStage >= t.MinGameStage && gameStage <= t.MaxGameStage);
            if (activeTier?.Entries == null) return false;

            // Only the block containing gameStage is searched. The first case-insensitive class
            // match decides, and a resolved tier of 0 reports false.
            var entry = activeTier.Entries
                .FirstOrDefault(e => string.Equals(e.EntityClass, entityClass, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return false;

            entityTier = ResolveEntryTier(entry);
            return entityTier > 0;
        }

        public bool TryGetEntityTierAny(string entityClass, out int entityTier)
        {
            entityTier = 0;
            if (string.IsNullOrWhiteSpace(entityClass) || _rules.Tiers == null)
                return false;

            // Blocks are scanned in list order. An entry with tier 0 does not end the search, so a
            // later block's positive tier for the same class can still be returned.
            foreach (var tier in _rules.Tiers)
            {
                if (tier?.Entries == null)
                    continue;

                var entry = tier.Entries.FirstOrDefault(e =>
                    string.Equals(e.EntityClass, entityClass, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                    continue;

                entityTier = ResolveEntryTier(entry);
                if (entityTier > 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The shared draw for stage-based pickers. It keeps the entries that pass the class,
        /// filter, boss and weight checks, then rolls once over their combined weight.
        /// </summary>
        private bool TrySelectEntityClassInternal(SpawnTier activeTier, string biome, bool isNight, Random random,
            bool includeBosses, bool onlyBosses, Func<SpawnEntry, bool> entryFilter, out string entityClass)
        {
            entityClass = string.Empty;

            var weightedEntries = new List<(SpawnEntry entry, int weight)>();
            // A null or empty biome makes GetEffectiveWeight sum each entry's weight over all of
            // its biome rows.
            bool anyBiome = string.IsNullOrEmpty(biome);

            foreach (var entry in activeTier.Entries)
            {
                if (entry == null) continue;
                if (string.IsNullOrWhiteSpace(entry.EntityClass)) continue;
                if (entryFilter != null && !entryFilter(entry)) continue;
                // includeBosses false drops bosses, and onlyBosses true drops non-bosses. With
                // includeBosses false and onlyBosses true nothing remains, and the call returns
                // false.
                if (!includeBosses && entry.IsBoss) continue;
                if (onlyBosses && !entry.IsBoss) continue;

                int weight = GetEffectiveWeight(entry, biome, isNight, anyBiome);
                // An entry with zero or negative weight is removed from the draw entirely.
                if (weight <= 0) continue;

                weightedEntries.Add((entry, weight));
            }

            if (weightedEntries.Count == 0)
                return false;

            // Enumerable.Sum over ints is checked, so weights whose total exceeds int range throw
            // OverflowException.
            int totalWeight = weightedEntries.Sum(x => x.weight);
            // roll is uniform in 1..totalWeight. Weights 3, 1 and 2 (total 6) give cumulative
            // bounds 3, 4 and 6. Roll 4 picks the second entry, and roll 5 or 6 the third, so each
            // entry wins weight/total of the rolls.
            int roll = random.Next(1, totalWeight + 1);

            int cursor = 0;
            foreach (var candidate in weightedEntries)
            {
                cursor += candidate.weight;
                if (roll <= cursor)
                {
                    entityClass = candidate.entry.EntityClass;
                    return true;
                }
            }

            // Reached only if no cumulative bound covers roll. That can't happen while the last
            // bound equals totalWeight.
            return false;
        }

        /// <summary>
        /// Weights forest 2/5 and desert 3/1 (day/night): any biome at night gives 5+1=6, and any
        /// biome by day gives 2+3=5. "Desert" by day gives 3, and "snow" gives 0 because it has no
        /// row. Only the first row matching the biome is read.
        /// </summary>
        private static int GetEffectiveWeight(SpawnEntry entry, string biome, bool isNight, bool anyBiome)
        {
            int weight = 0;
            string normBiome = NormalizeBiomeName(biome);
            if (entry.Weights != null && entry.Weights.Count > 0)
            {
                if (anyBiome)
                {
                    weight = entry.Weights.Sum(w => isNight ? w.Night : w.Day);
                }
                else
                {
                    var biomeWeight = entry.Weights.FirstOrDefault(w =>
                        string.Equals(w.Biome, normBiome, StringComparison.OrdinalIgnoreCase));
                    if (biomeWeight != null)
                        weight = isNight ? biomeWeight.Night : biomeWeight.Day;
                }
            }
            return weight;
        }

        /// <summary>
        /// Entry tier: the entry's explicit <see cref="SpawnEntry.Tier"/>, never below zero.
        /// </summary>
        private static int ResolveEntryTier(SpawnEntry entry)
        {
            // A negative Tier counts as 0, so it matches an absoluteTier of 0 in
            // TrySelectQuestTier and TrySelectAnyAtAbsoluteTier.
            if (entry == null) return 0;
            return Math.Max(0, entry.Tier);
        }

        /// <summary>
        /// Returns true if the entityClass exists in the active tier's pool and is marked IsBoss=true.
        /// </summary>
        public bool IsBossEntityClass(int gameStage, string entityClass)
        {
            if (string.IsNullOrWhiteSpace(entityClass)) return false;

            var activeTier = _rules.Tiers
                .FirstOrDefault(t => gameStage >= t.MinGameStage && gameStage <= t.MaxGameStage);

            if (activeTier?.Entries == null) return false;

            // Only the active block is searched, so a class that is a boss in another range
            // returns false here. The first matching entry decides.
            var entry = activeTier.Entries
                .FirstOrDefault(e => string.Equals(e.EntityClass, entityClass, StringComparison.OrdinalIgnoreCase));

            return entry?.IsBoss == true;
        }

        /// <summary>
        /// Picks one non-boss entry from every tier with the given absolute tier, merged,
        /// weighted by biome/day-night, without gameStage filtering.
        /// </summary>
        public bool TrySelectQuestTier(int absoluteTier, string biome, bool isNight, Random random,
            out string entityClass)
        {
            entityClass = string.Empty;
            // absoluteTier 0 is accepted and matches entries whose resolved tier is 0.
            if (absoluteTier < 0 || random == null) return false;
            bool anyBiome = string.IsNullOrEmpty(biome);
            var weightedEntries = new List<(SpawnEntry entry, int weight)>();

            // Every block is pooled regardless of game stage. A class listed in several blocks is
            // added once per listing, and its chance grows with each listing.
            foreach (var tier in _rules.Tiers)
            {
                if (tier.Entries == null) continue;
                foreach (var entry in tier.Entries)
                {
                    if (entry.IsBoss) continue;
                    if (ResolveEntryTier(entry) != absoluteTier)
                        continue;

                    // At night the night weight is tried first. By day the night lookup is skipped
                    // and weight starts at 0, so the day weight is used.
                    int weight = isNight
                        ? GetEffectiveWeight(entry, biome, true, anyBiome)
                        : 0;
                    if (weight <= 0)
                        weight = GetEffectiveWeight(entry, biome, false, anyBiome); // fallback: day weight

                    if (weight <= 0) continue;
                    weightedEntries.Add((entry, weight));
                }
            }

            if (weightedEntries.Count == 0)
                return false;

            int totalWeight = weightedEntries.Sum(x => x.weight);
            int roll = random.Next(1, totalWeight + 1);
            int cursor = 0;
            foreach (var candidate in weightedEntries)
            {
                cursor += candidate.weight;
                if (roll <= cursor)
                {
                    entityClass = candidate.entry.EntityClass;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Weighted-picks one non-boss entry in the SpawnTier whose GS range contains
        /// gameStage, returning its explicit absolute Tier. At night a zero night weight
        /// falls back to the day weight.
        /// </summary>
        public bool TrySelectEffectiveTierForGameStage(int gameStage, string biome, bool isNight,
            Random random, out int absoluteTier)
        {
            absoluteTier = 0;
            if (random == null) return false;

            var activeTier = _rules.Tiers
                .FirstOrDefault(t => gameStage >= t.MinGameStage && gameStage <= t.MaxGameStage);
            if (activeTier?.Entries == null) return false;

            bool anyBiome = string.IsNullOrEmpty(biome);
            // Each entry adds its own weight under its tier, so a tier's chance is the sum of its
            // entries' weights. Two tier-2 entries of weight 1 and one tier-3 entry of weight 2
            // give each tier a 2/4 chance.
            var weightedTiers = new List<(int tier, int weight)>();

            foreach (var entry in activeTier.Entries)
            {
                if (entry == null || entry.IsBoss) continue;
                int tier = ResolveEntryTier(entry);
                // Untiered entries are skipped, so a successful call always returns a positive
                // tier.
                if (tier <= 0) continue;
                int w = GetEffectiveWeight(entry, biome, isNight, anyBiome);
                if (w <= 0 && isNight)
                    w = GetEffectiveWeight(entry, biome, isNight: false, anyBiome: anyBiome);
                if (w <= 0) continue;
                weightedTiers.Add((tier, w));
            }

            if (weightedTiers.Count == 0) return false;

            int totalWeight = weightedTiers.Sum(x => x.weight);
            int roll = random.Next(1, totalWeight + 1);
            int cursor = 0;
            foreach (var candidate in weightedTiers)
            {
                cursor += candidate.weight;
                if (roll <= cursor)
                {
                    absoluteTier = candidate.tier;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Any non-boss entry at exactly the requested absoluteTier, across all tiers, is eligible.
        /// Weighted by the biome's night weight, falling back to the day weight when that is zero.
        /// </summary>
        public bool TrySelectAnyAtAbsoluteTier(int absoluteTier, string biome, Random random, out string entityClass)
        {
            entityClass = string.Empty;
            if (absoluteTier < 0 || random == null) return false;

            bool anyBiome = string.IsNullOrEmpty(biome);
            var weightedEntries = new List<(SpawnEntry entry, int weight)>();

            foreach (var tier in _rules.Tiers)
            {
                if (tier.Entries == null) continue;
                foreach (var entry in tier.Entries)
                {
                    if (entry.IsBoss) continue;
                    if (ResolveEntryTier(entry) != absoluteTier) continue;

                    // The night weight is tried first even though no time of day is passed. The
                    // day weight only fills in where the night weight is zero.
                    int weight = GetEffectiveWeight(entry, biome, isNight: true, anyBiome: anyBiome);
                    if (weight <= 0)
                        weight = GetEffectiveWeight(entry, biome, isNight: false, anyBiome: anyBiome);

                    if (weight <= 0) continue;
                    weightedEntries.Add((entry, weight));
                }
            }

            if (weightedEntries.Count == 0)
                return false;

            int totalWeight = weightedEntries.Sum(x => x.weight);
            int roll = random.Next(1, totalWeight + 1);
            int cursor = 0;
            foreach (var candidate in weightedEntries)
            {
                cursor += candidate.weight;
                if (roll <= cursor)
                {
                    entityClass = candidate.entry.EntityClass;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks one entry at an exact absolute tier while preferring enemy classes that belong
        /// to the same "family" as the source class. Returns false when the preferred family is
        /// unavailable at that tier, so callers can fall back to the generic tier picker.
        /// </summary>
        public bool TrySelectAnyAtAbsoluteTierPreferFamily(string sourceEntityClass, int absoluteTier,
            string biome, Random random, out string entityClass)
        {
            entityClass = string.Empty;
            // Unlike TrySelectAnyAtAbsoluteTier, tier 0 is rejected here.
            if (absoluteTier <= 0 || random == null)
                return false;

            var weightedEntries = CollectWeightedEntriesForAbsoluteTier(absoluteTier, biome, includeBosses: false);
            if (weightedEntries.Count <= 0)
                return false;

            // With no source class the family preference is dropped, and the draw uses the whole
            // tier pool.
            if (string.IsNullOrWhiteSpace(sourceEntityClass))
                return TryPickWeightedEntry(weightedEntries, random, out entityClass);

            // A source that reduces to an empty key returns false instead of drawing from the full
            // pool. For example, "Tier3" becomes "tier3" and is then removed entirely.
            string targetFamilyKey = NormalizeEntityEquivalenceKey(sourceEntityClass);
            if (string.IsNullOrWhiteSpace(targetFamilyKey))
                return false;

            // Families compare by normalized key. "zombieSoldierT2" and "zombie_soldier_tier4"
            // both reduce to "zombiesoldier" and so count as one family.
            var familyEntries = weightedEntries
                .Where(candidate => string.Equals(NormalizeEntityEquivalenceKey(candidate.entry.EntityClass), targetFamilyKey,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (familyEntries.Count <= 0)
                return false;

            return TryPickWeightedEntry(familyEntries, random, out entityClass);
        }

        /// <summary>
        /// Uses the same pool rules as TrySelectAnyAtAbsoluteTier but also skips null and
        /// blank-class entries. Bosses join only when includeBosses is true.
        /// </summary>
        private List<(SpawnEntry entry, int weight)> CollectWeightedEntriesForAbsoluteTier(int absoluteTier,
            string biome, bool includeBosses)
        {
            var weightedEntries = new List<(SpawnEntry entry, int weight)>();
            bool anyBiome = string.IsNullOrEmpty(biome);

            foreach (var tier in _rules.Tiers)
            {
                if (tier?.Entries == null)
                    continue;

                foreach (var entry in tier.Entries)
                {
                    if (entry == null || string.IsNullOrWhiteSpace(entry.EntityClass))
                        continue;
                    if (!includeBosses && entry.IsBoss)
                        continue;
                    if (ResolveEntryTier(entry) != absoluteTier)
                        continue;

                    int weight = GetEffectiveWeight(entry, biome, isNight: true, anyBiome: anyBiome);
                    if (weight <= 0)
                        weight = GetEffectiveWeight(entry, biome, isNight: false, anyBiome: anyBiome);
                    if (weight <= 0)
                        continue;

                    weightedEntries.Add((entry, weight));
                }
            }

            return weightedEntries;
        }

        /// <summary>
        /// The family picker's draw. Unlike the inline copies, it also returns false for a
        /// non-positive total or a blank chosen class.
        /// </summary>
        private static bool TryPickWeightedEntry(List<(SpawnEntry entry, int weight)> weightedEntries,
            Random random, out string entityClass)
        {
            entityClass = string.Empty;
            if (weightedEntries == null || weightedEntries.Count <= 0 || random == null)
                return false;

            int totalWeight = weightedEntries.Sum(x => x.weight);
            if (totalWeight <= 0)
                return false;

            int roll = random.Next(1, totalWeight + 1);
            int cursor = 0;
            foreach (var candidate in weightedEntries)
            {
                cursor += candidate.weight;
                if (roll <= cursor)
                {
                    entityClass = candidate.entry.EntityClass;
                    return !string.IsNullOrWhiteSpace(entityClass);
                }
            }

            return false;
        }

        private static string NormalizeEntityEquivalenceKey(string entityClass)
        {
            if (string.IsNullOrWhiteSpace(entityClass))
                return string.Empty;

            // Camel splitting must run before lowercasing because it depends on letter case.
            // "BrutalRunner-T03" becomes "brutal runner-t03", then "brutal runner-" with the short
            // tier removed, then " runner-" with the flavour word removed, and finally "runner"
            // once separators are gone.
            string normalized = CamelCaseSplitRegex.Replace(entityClass.Trim(), "$1 $2").ToLowerInvariant();
            normalized = TierRegex.Replace(normalized, string.Empty);
            normalized = ShortTierRegex.Replace(normalized, string.Empty);
            normalized = FlavorTokenRegex.Replace(normalized, string.Empty);
            normalized = SeparatorRegex.Replace(normalized, string.Empty);
            normalized = TrailingDigitsRegex.Replace(normalized, string.Empty);
            return normalized.Trim();
        }

        /// <summary>
        /// Matches "Tier" with optional spaces and zero padding, such as "Tier 07" or "tier7".
        /// Group 1 holds the number without its leading zeros.
        /// </summary>
        private static readonly Regex TierRegex = new Regex(
            @"Tier\s*0*([0-9]{1,2})",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches "T" followed by optional zeros and one or two digits that no further digit
        /// follows, such as "T3" or "T03". In "T123" no part starting at the T matches.
        /// </summary>
        private static readonly Regex ShortTierRegex = new Regex(
            @"T0*([0-9]{1,2})(?![0-9])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Removes one or two digits at the very end: "runner12" becomes "runner", and "runner123"
        /// becomes "runner1".
        /// </summary>
        private static readonly Regex TrailingDigitsRegex = new Regex(
            @"[0-9]{1,2}$",
            RegexOptions.Compiled);

        /// <summary>
        /// Runs of underscores, hyphens and whitespace are all removed, so "zombie_soldier" and
        /// "zombie soldier" give the same key.
        /// </summary>
        private static readonly Regex SeparatorRegex = new Regex(
            @"[_\-\s]+",
            RegexOptions.Compiled);

        /// <summary>
        /// A space goes only between a lowercase letter and the uppercase letter right after it, so
        /// a run of capitals such as "ABCd" stays together.
        /// </summary>
        private static readonly Regex CamelCaseSplitRegex = new Regex(
            @"([a-z])([A-Z])",
            RegexOptions.Compiled);

        /// <summary>
        /// Removes the listed words only when they stand as whole words. This runs before
        /// separators are stripped, and \b treats underscore as a word character, so "brutal
        /// runner" loses "brutal" while "brutal_runner" keeps it.
        /// </summary>
        private static readonly Regex FlavorTokenRegex = new Regex(
            @"\b(?:veteran|brutal|savage|ravager|dread|nightmare|apex|overlord|titan|cataclysm|mythic)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static string ExtractFamilyPrefix(string entityClass)
        {
            return NormalizeEntityEquivalenceKey(entityClass);
        }

        private static int ExtractClassTierMarker(string entityClass)
        {
            if (string.IsNullOrWhiteSpace(entityClass))
                return 0;

            var longMatch = TierRegex.Match(entityClass);
            if (longMatch.Success && int.TryParse(longMatch.Groups[1].Value, out int longValue) && longValue > 0)
                return longValue;

            var shortMatch = ShortTierRegex.Match(entityClass);
            if (shortMatch.Success && int.TryParse(shortMatch.Groups[1].Value, out int shortValue) && shortValue > 0)
                return shortValue;

            return 0;
        }

        public bool TrySelectBossAtAbsoluteTier(int absoluteBossTier, string biome, Random random, out string entityClass)
        {
            entityClass = string.Empty;
            // Pools IsBoss entries at this exact tier from every block, with no game-stage check.
            // A tier of 0 or below returns false.
            if (absoluteBossTier <= 0 || random == null) return false;

            bool anyBiome = string.IsNullOrEmpty(biome);
            var weightedEntries = new List<(SpawnEntry entry, int weight)>();

            foreach (var tier in _rules.Tiers)
            {
                if (tier.Entries == null) continue;
                foreach (var entry in tier.Entries)
                {
                    if (!entry.IsBoss) continue;
                    if (ResolveEntryTier(entry) != absoluteBossTier) continue;

                    int weight = GetEffectiveWeight(entry, biome, isNight: true, anyBiome: anyBiome);
                    if (weight <= 0)
                        weight = GetEffectiveWeight(entry, biome, isNight: false, anyBiome: anyBiome);

                    if (weight <= 0) continue;
                    weightedEntries.Add((entry, weight));
                }
            }

            if (weightedEntries.Count == 0) return false;

            int totalWeight = weightedEntries.Sum(x => x.weight);
            int roll = random.Next(1, totalWeight + 1);
            int cursor = 0;
            foreach (var candidate in weightedEntries)
            {
                cursor += candidate.weight;
                if (roll <= cursor)
                {
                    entityClass = candidate.entry.EntityClass;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Merged pool across every SpawnTier block: all entries at absoluteTier that pass
        /// entryFilter (bosses only when includeBosses), then a weighted pick.
        /// When absoluteTier is not positive, the lowest tier present in the filtered pool is used.
        /// </summary>
        public bool TrySelectFromMergedPoolFiltered(int absoluteTier, string biome, Random random,
            bool includeBosses, Func<SpawnEntry, bool> entryFilter, out string entityClass)
        {
            entityClass = string.Empty;
            // entryFilter is required. Pass a filter that always returns true to select by tier
            // alone.
            if (random == null || entryFilter == null) return false;

            bool anyBiome = string.IsNullOrEmpty(biome);
            var weightedEntries = new List<(SpawnEntry entry, int weight)>();

            int resolvedTier = absoluteTier;
            // With filtered entries at tiers 0, 3 and 2, the inferred tier is 2, and tier 0 is
            // ignored. Weight is not checked while inferring, so if every tier-2 entry weighs zero
            // in this biome the call returns false rather than moving on to tier 3.
            if (resolvedTier <= 0)
            {
                int inferredTier = 0;
                foreach (var t in _rules.Tiers)
                {
                    if (t.Entries == null) continue;
                    foreach (var e in t.Entries)
                    {
                        if (e == null || string.IsNullOrWhiteSpace(e.EntityClass)) continue;
                        if (!includeBosses && e.IsBoss) continue;
                        if (!entryFilter(e)) continue;
                        int tier = ResolveEntryTier(e);
                        if (tier <= 0) continue;
                        if (inferredTier == 0 || tier < inferredTier)
                            inferredTier = tier;
                    }
                }
                if (inferredTier <= 0) return false;
                resolvedTier = inferredTier;
            }

            foreach (var tier in _rules.Tiers)
            {
                if (tier.Entries == null) continue;
                foreach (var entry in tier.Entries)
                {
                    if (entry == null || string.IsNullOrWhiteSpace(entry.EntityClass)) continue;
                    if (!includeBosses && entry.IsBoss) continue;
                    if (!entryFilter(entry)) continue;
                    if (ResolveEntryTier(entry) != resolvedTier) continue;

                    int weight = GetEffectiveWeight(entry, biome, isNight: true, anyBiome: anyBiome);
                    if (weight <= 0)
                        weight = GetEffectiveWeight(entry, biome, isNight: false, anyBiome: anyBiome);
                    if (weight <= 0) continue;

                    weightedEntries.Add((entry, weight));
                }
            }

            if (weightedEntries.Count == 0) return false;

            int totalWeight = weightedEntries.Sum(x => x.weight);
            int roll = random.Next(1, totalWeight + 1);
            int cursor = 0;
            foreach (var candidate in weightedEntries)
            {
                cursor += candidate.weight;
                if (roll <= cursor)
                {
                    entityClass = candidate.entry.EntityClass;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the maximum tier number that has at least one boss entry with
        /// weight >= 1 in the given biome (evaluated at night, falling back to day weight).
        /// Returns 0 when no boss entries are available at all.
        /// </summary>
        public int GetMaxAvailableBossTier(string biome)
        {
            bool anyBiome = string.IsNullOrEmpty(biome);
            int maxTier = 0;
            // Scans all blocks regardless of game stage. A boss with zero weight both night and
            // day in this biome does not count, and tier-0 bosses never raise the result above 0.
            foreach (var tier in _rules.Tiers)
            {
                if (tier.Entries == null) continue;
                foreach (var entry in tier.Entries)
                {
                    if (!entry.IsBoss) continue;
                    int weight = GetEffectiveWeight(entry, biome, isNight: true, anyBiome: anyBiome);
                    if (weight <= 0)
                        weight = GetEffectiveWeight(entry, biome, isNight: false, anyBiome: anyBiome);
                    if (weight <= 0) continue;
                    int t = ResolveEntryTier(entry);
                    if (t > maxTier) maxTier = t;
                }
            }
            return maxTier;
        }

        /// <summary>
        /// Returned as stored in the rules. No picker in this class uses it, and GetStatusString
        /// only reports it.
        /// </summary>
        public string GetFallbackGroup() => _rules.FallbackGroup;

        /// <summary>
        /// Returns the label of the first tier holding an entry with the given tier number,
        /// keeping only the text after a " - ", "–" or "—" separator
        /// (e.g. "Tier 7 – Apex" → "Apex"). Falls back to "Tier N" if not found.
        /// </summary>
        public string GetTierLabel(int tierNumber)
        {
            foreach (var tier in _rules.Tiers)
            {
                // Match by any entry with the requested Tier value.
                if (tier.Entries == null) continue;
                foreach (var entry in tier.Entries)
                {
                    // The first block in list order holding an entry with this Tier supplies the
                    // label, even if other blocks also hold such entries.
                    if (entry.Tier == tierNumber)
                    {
                        string label = tier.Label ?? string.Empty;
                        // "Low GS - Shamblers" splits at " - " to give "Shamblers". A bare hyphen,
                        // as in "Low-GS", is not a separator, so the whole label is returned. If
                        // nothing follows the separator, the trimmed full label is used, and a
                        // null or empty label yields an empty string rather than "Tier N".
                        int separatorIdx = label.IndexOf(" - ", StringComparison.Ordinal);
                        if (separatorIdx < 0)
                            separatorIdx = label.IndexOf('–');
                        if (separatorIdx < 0)
                            separatorIdx = label.IndexOf('—');
                        if (separatorIdx >= 0)
                        {
                            string flavour = label.Substring(separatorIdx).TrimStart(' ', '-', '–', '—').Trim();
                            if (!string.IsNullOrEmpty(flavour)) return flavour;
                        }
                        return label.Trim();
                    }
                }
            }
            return "Tier " + tierNumber;
        }

        /// <summary>
        /// Finds the smallest entry tier above currentTier that has a positive night or day weight
        /// in the biome, across all blocks and including bosses. It returns currentTier when there
        /// is none. With currentTier 2 and entries at tiers 3 (zero weight), 5 and 4, the result is
        /// 4.
        /// </summary>
        public int GetNextEntryTierAbove(int currentTier, string biome)
        {
            bool anyBiome = string.IsNullOrEmpty(biome);
            int nextTier = currentTier;

            foreach (var tier in _rules.Tiers)
            {
                if (tier.Entries == null) continue;
                foreach (var entry in tier.Entries)
                {
                    int entryTier = ResolveEntryTier(entry);
                    if (entryTier <= currentTier) continue;
                    // Once a candidate is held, entries at or above it are skipped before any
                    // weight lookup.
                    if (nextTier != currentTier && entryTier >= nextTier) continue;

                    int weight = GetEffectiveWeight(entry, biome, isNight: true, anyBiome: anyBiome);
                    if (weight <= 0)
                        weight = GetEffectiveWeight(entry, biome, isNight: false, anyBiome: anyBiome);
                    if (weight <= 0) continue;

                    if (nextTier == currentTier || entryTier < nextTier)
                        nextTier = entryTier;
                }
            }

            return nextTier;
        }

        public int GetActivationGameStage() => _rules.ActivationGameStage;

        /// <summary>
        /// True if any tier's MinGameStage equals the argument.
        /// </summary>
        public bool HasTierWithMinGameStage(int minGameStage) =>
            _rules.Tiers.Any(t => t.MinGameStage == minGameStage);

        public bool HasTierForGameStage(int gameStage)
        {
            // Uses the same inclusive range test as the stage-based pickers. A true result means
            // those pickers have a block to read, though it may hold no usable entries.
            return _rules.Tiers.Any(t => gameStage >= t.MinGameStage && gameStage <= t.MaxGameStage);
        }

        public string GetStatusString()
        {
            var sb = new System.Text.StringBuilder();
            // Counts treat null tier or entry lists as empty, so the report can be built for
            // partly filled rules.
            int tierCount = _rules.Tiers != null ? _rules.Tiers.Count : 0;
            int totalEntryCount = _rules.Tiers != null
                ? _rules.Tiers.Sum(t => t.Entries != null ? t.Entries.Count : 0)
                : 0;

            sb.AppendLine("[GARDENIA] Controller status:");
            sb.AppendLine("  fallback group  = " + _rules.FallbackGroup);
            sb.AppendLine("  activation GS   = " + _rules.ActivationGameStage);
            sb.AppendLine("  tiers           = " + tierCount);
            sb.AppendLine("  total entries   = " + totalEntryCount);

            if (_rules.Tiers != null)
            {
                foreach (var tier in _rules.Tiers)
                {
                    int bossCount = tier.Entries != null
                        ? tier.Entries.Count(e => e.IsBoss)
                        : 0;
                    // Normal entries are the block's total minus its bosses.
                    int normalCount = (tier.Entries != null ? tier.Entries.Count : 0) - bossCount;
                    sb.AppendLine(string.Format(
                        "  GS {0,5}-{1,5}  {2} entries ({3} boss / {4} normal)  [{5}]",
                        tier.MinGameStage, tier.MaxGameStage,
                        tier.Entries != null ? tier.Entries.Count : 0,
                        bossCount, normalCount,
                        tier.Label ?? string.Empty));
                }
            }

            // TrimEnd drops the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }
}
