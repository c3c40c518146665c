/*
 * Loads the mod's spawn settings from a JSON file and supplies announcement texts for events and
 * traders. `SylanoCustomZombieSettings.LoadOrDefault` searches the given directories for the
 * settings file and falls back to a fresh default object when the file is missing or cannot be
 * read. `SylanoEventsLocalization` keeps static message tables guarded by one lock. `SetContext`
 * points them at a mod root and loads a localization file, and `Get` and `Format` then resolve
 * keys against the selected language pack, the merged table and the caller's fallback, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace GarroRel
{
    /// <summary>
    /// Root of the settings file; each section is its own data contract, so a file may supply any
    /// subset of them.
    /// </summary>
    [DataContract]
    public sealed class SylanoCustomZombieSettings
    {
        /// <summary>
        /// Never throws and never returns null: a missing search list, no matching file or any read
        /// failure all yield an object built with default sections.
        /// </summary>
        public static SylanoCustomZombieSettings LoadOrDefault(params string[] directories)
        {
            // FindSettingsPath has already confirmed the file exists; the second check here and
            // the catch in LoadFromPathOrDefault cover the file disappearing in between.
            string fullPath = FindSettingsPath(directories);
            if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath))
            {
                return new SylanoCustomZombieSettings();
            }
            return LoadFromPathOrDefault(fullPath);
        }
        /// <summary>
        /// Returns the first directory, in argument order, that holds the settings file. For
        /// example, ("", "C:\\mods\\a", "C:\\mods\\b") skips the blank entry and returns the path
        /// under a if it exists there, even when b also has one. An empty string means no file was
        /// found.
        /// </summary>
        internal static string FindSettingsPath(params string[] directories)
        {
            if (directories == null || directories.Length == 0)
            {
                return string.Empty;
            }
            foreach (string directory in directories)
            {
                if (string.IsNullOrWhiteSpace(directory))
                {
                    continue;
                }
                string candidate;
                // On .NET Framework, Path.Combine throws for paths with invalid characters; such
                // an entry is skipped rather than ending the search.
                try
                {
                    candidate = Path.Combine(directory, "SylanoCustomZombieSettings.json");
                }
                catch
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// DataContract deserialization does not run constructors or property initializers, so a
        /// section missing from the JSON comes back null. The checks below replace each null
        /// section with its default so callers can read settings without null tests.
        /// </summary>
        private static SylanoCustomZombieSettings LoadFromPathOrDefault(string path)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    // The default JSON dictionary format is used here because no section of this
                    // contract holds a dictionary.
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SylanoCustomZombieSettings));
                    SylanoCustomZombieSettings settings = serializer.ReadObject(stream) as SylanoCustomZombieSettings;
                    if (settings == null)
                    {
                        return new SylanoCustomZombieSettings();
                    }
                    if (settings.Spawner == null)
                    {
                        settings.Spawner = new SpawnerSettings();
                    }
                    if (settings.FollowerAI == null)
                    {
                        settings.FollowerAI = new FollowerAISettings();
                    }
                    if (settings.HeatmapEvents == null)
                    {
                        settings.HeatmapEvents = new HeatmapSettings();
                    }
                    if (settings.StormEvents == null)
                    {
                        settings.StormEvents = new StormSettings();
                    }
                    if (settings.Compat == null)
                    {
                        settings.Compat = new CompatSettings();
                    }
                    return settings;
                }
            }
            catch
            {
                // Malformed JSON, an I/O error or a type mismatch all end here, silently yielding
                // full defaults.
                return new SylanoCustomZombieSettings();
            }
        }
        /// <summary>
        /// Values missing inside a present section get type defaults (false, 0, null) rather than
        /// the initializer values, for the same reason the sections themselves can come back null.
        /// </summary>
        [DataMember(Name = "spawner")]
        public SpawnerSettings Spawner { get; set; } = new SpawnerSettings();

        [DataMember(Name = "followerAI")]
        public FollowerAISettings FollowerAI { get; set; } = new FollowerAISettings();

        [DataMember(Name = "heatmapEvents")]
        public HeatmapSettings HeatmapEvents { get; set; } = new HeatmapSettings();

        [DataMember(Name = "stormEvents")]
        public StormSettings StormEvents { get; set; } = new StormSettings();

        [DataMember(Name = "compat")]
        public CompatSettings Compat { get; set; } = new CompatSettings();
    }

    /// <summary>
    /// Instances exist only as the deserialized shape of a localization file: top-level language
    /// and messages plus a list of per-language packs. All runtime state is static.
    /// </summary>
    [DataContract]
    public sealed class SylanoEventsLocalization
    {
        /// <summary>
        /// One language's overrides; Code may be a short code such as "de-DE" and is normalized
        /// before it is compared.
        /// </summary>
        [DataContract]
        public sealed class EventsLocalizationPack
        {
            [DataMember(Name = "code", EmitDefaultValue = false)]
            public string Code { get; set; }

            [DataMember(Name = "messages", EmitDefaultValue = false)]
            public Dictionary<string, string> Messages { get; set; }
        }

        /// <summary>
        /// Every read and write of the static fields below happens under this lock. TryLoadLocked
        /// expects the caller to hold it already.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Starts as the built-in defaults, so Get works before SetContext is ever called; in that
        /// state no file is read.
        /// </summary>
        private static Dictionary<string, string> _effectiveMessages = BuildDefaultMessages();
        /// <summary>
        /// Holds only the selected pack's non-blank entries, case-insensitive; stays empty when no
        /// pack was chosen.
        /// </summary>
        private static Dictionary<string, string> _selectedPackMessages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Describes the source of the current texts, used only in log lines.
        /// </summary>
        private static string _loadedFrom = "english-fallback";
        private static string _loadedLanguage = "english";
        /// <summary>
        /// Empty at start, so SetContext with a null or blank root normalizes to the same value and
        /// returns without loading anything.
        /// </summary>
        private static string _modRoot = string.Empty;

        [DataMember(Name = "language", EmitDefaultValue = false)]
        public string Language { get; set; }

        [DataMember(Name = "messages", EmitDefaultValue = false)]
        public Dictionary<string, string> Messages { get; set; }

        [DataMember(Name = "packs", EmitDefaultValue = false)]
        public List<EventsLocalizationPack> Packs { get; set; }

        /// <summary>
        /// Calling again with the same root (compared case-insensitively after normalization) does
        /// nothing. A new root resets all state to English defaults before trying the files, so a
        /// failed load leaves defaults rather than the previous root's texts.
        /// </summary>
        public static void SetContext(string modRoot)
        {
            string normalized = NormalizePath(modRoot);
            lock (Sync)
            {
                // Normalization makes "C:\\Mods\\X\\" and "c:\\mods\\x" count as the same root
                // here.
                if (string.Equals(_modRoot, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                _modRoot = normalized;
                _effectiveMessages = BuildDefaultMessages();
                _selectedPackMessages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _loadedFrom = "english-fallback";
                _loadedLanguage = "english";
                // Runs inside the lock so a concurrent Get cannot observe the half-reset tables.
                TryLoadLocked();
            }
        }

        /// <summary>
        /// Blank keys skip the lock entirely. The selected pack is consulted first, then the merged
        /// table, then the caller's fallback, and a null fallback becomes an empty string, so the
        /// result is never null.
        /// </summary>
        public static string Get(string key, string fallback)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return fallback ?? string.Empty;
            }

            lock (Sync)
            {
                // Recovers if the table was emptied by reloading from the current root. The
                // monitor is re-entrant, so calling TryLoadLocked while holding the lock is
                // allowed.
                if (_effectiveMessages == null || _effectiveMessages.Count == 0)
                {
                    _effectiveMessages = BuildDefaultMessages();
                    _selectedPackMessages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    _loadedLanguage = "english";
                    TryLoadLocked();
                }

                string packValue;
                // The merged table already contains every pack entry, so both branches return the
                // same text for pack keys; the order mainly decides which source label is logged.
                if (_selectedPackMessages != null && _selectedPackMessages.TryGetValue(key, out packValue) && !string.IsNullOrWhiteSpace(packValue))
                {
                    if (IsTrackedEventKey(key))
                    {
                        SpawnDebugPatcher.LogPink("[GARDENIA-EventsL10n] Get key='" + key + "' source=selected-pack lang=" + _loadedLanguage + " value='" + packValue + "'");
                    }
                    return packValue;
                }

                string mergedValue;
                // Whitespace-only entries are treated as absent here as well, falling through to
                // the fallback.
                if (_effectiveMessages.TryGetValue(key, out mergedValue) && !string.IsNullOrWhiteSpace(mergedValue))
                {
                    if (IsTrackedEventKey(key))
                    {
                        SpawnDebugPatcher.LogPink("[GARDENIA-EventsL10n] Get key='" + key + "' source=merged lang=" + _loadedLanguage + " value='" + mergedValue + "'");
                    }
                    return mergedValue;
                }

                if (IsTrackedEventKey(key))
                {
                    SpawnDebugPatcher.LogPink("[GARDENIA-EventsL10n] Get key='" + key + "' source=fallback lang=" + _loadedLanguage + " value='" + (fallback ?? string.Empty) + "'");
                }
                // Only the four tracked keys are logged; every other miss returns silently.
                return fallback ?? string.Empty;
            }
        }

        /// <summary>
        /// tokenPairs alternates name and value. For example, Format("event_detail.airdrop_signal",
        /// "", "x","10","y","5","z","3","count","2") yields "signal locked @ (10,5,3): 2 crate(s)
        /// inbound.".
        /// </summary>
        public static string Format(string key, string fallback, params string[] tokenPairs)
        {
            string formatted = Get(key, fallback);
            // With fewer than two entries there is no complete pair, so the text is returned as
            // is.
            if (tokenPairs == null || tokenPairs.Length < 2)
            {
                return formatted;
            }

            // Stepping by two while i + 1 is in range drops an odd trailing name without an error.
            for (int i = 0; i + 1 < tokenPairs.Length; i += 2)
            {
                string token = tokenPairs[i] ?? string.Empty;
                string value = tokenPairs[i + 1] ?? string.Empty;
                if (token.Length == 0)
                {
                    continue;
                }

                // The replacement is ordinal and case-sensitive and hits every occurrence. Pairs
                // apply in order, so a value that itself contains a later placeholder such as
                // "{y}" is replaced too. Placeholders with no matching pair stay in the text.
                formatted = formatted.Replace("{" + token + "}", value);
            }
            return formatted;
        }

        /// <summary>
        /// Tries candidate files in order and stops at the first one that opens and deserializes to
        /// a non-null model. A throwing file is logged and the next candidate is tried, and when
        /// none succeeds the state the caller reset stays in place.
        /// </summary>
        private static void TryLoadLocked()
        {
            // Candidate order: SylanoEventsLocalization.json, then EventsLocalization.json under
            // the root, then the bare file name relative to the process's current directory.
            string[] candidates = BuildCandidates(_modRoot);
            foreach (string candidate in candidates)
            {
                if (!File.Exists(candidate))
                {
                    continue;
                }

                try
                {
                    using (FileStream stream = File.OpenRead(candidate))
                    {
                        // UseSimpleDictionaryFormat lets a plain JSON object such as
                        // {"key":"text"} fill the Messages dictionaries.
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SylanoEventsLocalization), new DataContractJsonSerializerSettings
                        {
                            UseSimpleDictionaryFormat = true
                        });
                        SylanoEventsLocalization model = serializer.ReadObject(stream) as SylanoEventsLocalization;
                        if (model == null)
                        {
                            continue;
                        }

                        // Layering order: built-in defaults, then top-level messages, then the
                        // chosen pack, each later layer overwriting non-blank entries only.
                        Dictionary<string, string> merged = BuildDefaultMessages();
                        Merge(merged, model.Messages);

                        string requestedLanguage = NormalizeLanguageCode(model.Language);
                        // If the requested language has no pack, the English pack is used. A
                        // missing or blank "language" also normalizes to "english".
                        EventsLocalizationPack selectedPack = FindPack(model.Packs, requestedLanguage) ?? FindPack(model.Packs, "english");
                        if (selectedPack != null)
                        {
                            Merge(merged, selectedPack.Messages);
                            // Copied into a case-insensitive table; the deserialized dictionary
                            // uses the default case-sensitive comparer.
                            _selectedPackMessages = CopyMessages(selectedPack.Messages);
                            _loadedLanguage = NormalizeLanguageCode(selectedPack.Code);
                            _loadedFrom = candidate + " (lang=" + NormalizeLanguageCode(selectedPack.Code) + ")";
                        }
                        else
                        {
                            _selectedPackMessages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            _loadedLanguage = "english";
                            _loadedFrom = candidate + " (lang=english-fallback)";
                        }
                        // Assigned before the probe below, so those Get calls see a non-empty
                        // table and do not trigger another load.
                        _effectiveMessages = merged;
                        SpawnDebugPatcher.LogPink("[GARDENIA-EventsL10n] Loaded " + _loadedFrom);

                        // A diagnostic probe that logs how the mushroom-surge texts resolved after
                        // loading; it changes no state.
                        string mushroomNameValue = Get("event_name.mushroom_minion_surge", string.Empty);
                        if (mushroomNameValue != null)
                        {
                            string mushroomDetailValue = Get("event_detail.mushroom_surge", string.Empty);
                            if (mushroomDetailValue != null)
                            {
                                SpawnDebugPatcher.LogPink("[GARDENIA-EventsL10n] Probe mushroom: name='" + mushroomNameValue + "' detail='" + mushroomDetailValue + "'");
                            }
                        }
                    }
                    // Reached only after a model was applied; a null model continues to the next
                    // candidate instead.
                    break;
                }
                catch (Exception ex)
                {
                    SpawnDebugPatcher.LogPink("[GARDENIA-EventsL10n] Load error at " + candidate + ": " + ex.Message + " (fallback english)");
                }
            }
        }

        /// <summary>
        /// Returns a new dictionary on every call, so callers may mutate the result. Curly-brace
        /// names are placeholders that Format fills, and the square-bracket sequences are kept in
        /// the text as written. Keys are case-insensitive.
        /// </summary>
        private static Dictionary<string, string> BuildDefaultMessages()
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["event_name.mega_horde"] = "Mega-horde",
                ["event_name.kill_replacement"] = "Kill replacement",
                ["event_name.airdrop"] = "Airdrop",
                ["event_name.boss_incursion"] = "Boss incursion",
                ["event_name.ghost_on_kill"] = "Ghost on-kill",
                ["event_name.archer_minion_surge"] = "Archer minion surge",
                ["event_name.doomlord_minion_surge"] = "Doomlord minion surge",
                ["event_name.druid_minion_surge"] = "Druid minion surge",
                ["event_name.ghost_minion_surge"] = "Ghost minion surge",
                ["event_name.headless_minion_surge"] = "Headless minion surge",
                ["event_name.mushroom_minion_surge"] = "Mushroom minion surge",
                ["event_name.singerie_minion_surge"] = "Singerie minion surge",
                ["event_name.hazard_increase"] = "Hazard increase",
                ["event_name.hazard_decrease"] = "Hazard decrease",

                ["event_detail.mega_horde_reinforcements"] = "reinforcements detected near {pos}.",
                ["event_detail.mega_horde_appeared"] = "appeared at coordinates [00E5FF]{pos}[-] | [FFD24A]Hazard:{hazard} Size:{size}[-]",
                ["event_detail.kill_replacement"] = "[FF7A00]Huge army of zombies incoming - stay low for {minutes} min. [FF4444]Every kill you make will call more of them![-]",
                ["event_detail.airdrop_signal"] = "signal locked @ ({x},{y},{z}): {count} crate(s) inbound.",
                ["event_detail.ai05_armed"] = "armed at ({x},{z}). Loading trigger expires in 30 min.",
                ["event_detail.ai05_breach"] = "HAZARD ALERT // boss {star}★ breach at ({x},{z}).",
                ["event_detail.ghost_on_kill"] = "A ghostly shadow follows every kill - beware the dead rising twice for {minutes} min.",
                ["event_detail.archer_surge"] = "Arrows whistle through the wilderness - archer minions are hunting.",
                ["event_detail.surge_survive_hunt"] = "has begun in the wilderness. Survive the hunt.",
                ["event_detail.ghost_surge_light"] = "has begun in the wilderness. Stay in the light.",
                ["event_detail.headless_surge"] = "Something hunts without a head - the headless ones roam the wilderness.",
                ["event_detail.mushroom_surge"] = "A spore cloud drifts through the wilderness. The fungal minions are on the hunt.",
                ["event_detail.master_event_ended"] = "has ended. The threat has passed.",
                ["event_detail.master_event_migrate"] = "forces that ravaged [FF7A00]{fromBiome}[-] are now moving to [FF7A00]{toBiome}[-].",
                ["event_detail.hazard_increase"] = "survivors have raised the danger level from [FFAA00]{fromLevel}[-] to [FF0000]{toLevel}[-] by making too much noise. The area is unstable; waiting for danger to drop is the safest choice for everyone.",
                ["event_detail.hazard_decrease"] = "danger has decreased from [FFAA00]{fromLevel}[-] to [A5D6A7]{toLevel}[-]. The most dangerous zombies are leaving the area.",

                ["trader.name.rekt"] = "Rekt",
                ["trader.name.jen"] = "Jen",
                ["trader.name.bob"] = "Bob",
                ["trader.name.hugh"] = "Hugh",
                ["trader.name.joel"] = "Joel",
                ["trader.name.all_traders"] = "All Traders",

                ["event_template.event_in"] = "[{eventColor}]{eventLabel}[-] event in [{biomeColor}]{biomeLabel}[-]",
                ["trader.line.rekt"] = "Listen up, you useless stump. {eventText}:{detailText} Try not to embarrass yourself.",
                ["trader.line.jen"] = "Hey, quick heads-up. {eventText}:{detailText} Take it slow and stay safe out there.",
                ["trader.line.bob"] = "Report confirmed. {eventText}:{detailText} Check your gear and move when ready.",
                ["trader.line.hugh"] = "Hugh here. {eventText}:{detailText} Keep quiet. Nobody's coming to pull you out.",
                ["trader.line.joel"] = "Well now, partner. {eventText}:{detailText} Saddle your nerves and keep your boots under you.",
                ["trader.line.all_traders"] = "Open channel. {eventText}:{detailText} All traders are relaying the warning.",
                ["trader.line.default"] = "{eventText}:{detailText}"
            };
        }

        /// <summary>
        /// Returns the first pack whose normalized code equals the normalized request; null entries
        /// are skipped. A pack with a blank code normalizes to "english" and so matches English
        /// requests.
        /// </summary>
        private static EventsLocalizationPack FindPack(List<EventsLocalizationPack> packs, string language)
        {
            if (packs == null || packs.Count == 0)
            {
                return null;
            }

            string requested = NormalizeLanguageCode(language);
            for (int i = 0; i < packs.Count; i++)
            {
                EventsLocalizationPack pack = packs[i];
                if (pack == null)
                {
                    continue;
                }

                if (string.Equals(NormalizeLanguageCode(pack.Code), requested, StringComparison.OrdinalIgnoreCase))
                {
                    return pack;
                }
            }
            return null;
        }

        /// <summary>
        /// Blank keys or values in the source are skipped, so a blank translation keeps the earlier
        /// text. Two source keys that differ only by case land on one target key, and the later one
        /// in enumeration order wins.
        /// </summary>
        private static void Merge(Dictionary<string, string> target, Dictionary<string, string> source)
        {
            if (target == null || source == null)
            {
                return;
            }

            foreach (KeyValuePair<string, string> pair in source)
            {
                if (string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value))
                {
                    continue;
                }
                target[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Applies the same blank filtering as Merge; a null source gives an empty table.
        /// </summary>
        private static Dictionary<string, string> CopyMessages(Dictionary<string, string> source)
        {
            Dictionary<string, string> copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (source == null)
            {
                return copy;
            }

            foreach (KeyValuePair<string, string> pair in source)
            {
                if (string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value))
                {
                    continue;
                }

                copy[pair.Key] = pair.Value;
            }

            return copy;
        }

        /// <summary>
        /// Limits the diagnostic logging in Get to these four keys.
        /// </summary>
        private static bool IsTrackedEventKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            return string.Equals(key, "event_name.mushroom_minion_surge", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(key, "event_detail.mushroom_surge", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(key, "event_name.ghost_minion_surge", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(key, "event_detail.ghost_surge_light", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A blank root yields only the bare file name, which resolves against the current
        /// directory.
        /// </summary>
        private static string[] BuildCandidates(string modRoot)
        {
            List<string> candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(modRoot))
            {
                candidates.Add(Path.Combine(modRoot, "SylanoEventsLocalization.json"));
                candidates.Add(Path.Combine(modRoot, "EventsLocalization.json"));
            }

            candidates.Add("SylanoEventsLocalization.json");
            return candidates.ToArray();
        }

        /// <summary>
        /// Resolves relative paths against the current directory and strips trailing separators so
        /// equal roots compare equal. If GetFullPath throws, the input is returned unchanged.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// Trims and lowercases, then maps known short and regional codes to full names, e.g. "
        /// EN-us " becomes "english" and "pt-BR" becomes "brazilian". Blank input becomes
        /// "english".
        /// </summary>
        private static string NormalizeLanguageCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return "english";
            }

            string normalized = code.Trim().ToLowerInvariant();
            switch (normalized)
            {
                case "en":
                case "en-us":
                case "en-gb":
                    return "english";
                case "de":
                case "de-de":
                    return "german";
                case "es":
                case "es-es":
                case "es-mx":
                    return "spanish";
                case "fr":
                case "fr-fr":
                    return "french";
                case "it":
                case "it-it":
                    return "italian";
                case "ja":
                case "ja-jp":
                    return "japanese";
                case "ko":
                case "ko-kr":
                    return "koreana";
                case "pl":
                case "pl-pl":
                    return "polish";
                case "pt":
                case "pt-br":
                    return "brazilian";
                case "ru":
                case "ru-ru":
                    return "russian";
                case "tr":
                case "tr-tr":
                    return "turkish";
                case "zh":
                case "zh-cn":
                case "zh-hans":
                    return "schinese";
                case "zh-tw":
                case "zh-hant":
                    return "tchinese";
                // Unknown codes pass through lowercased, so a pack coded "German" matches a
                // request for "german" or "de".
                default:
                    return normalized;
            }
        }
    }

    [DataContract]
    public sealed class BiomeWeight
    {
        [DataMember(Name = "biome")]
        public string Biome { get; set; } = string.Empty;

        [DataMember(Name = "day")]
        public int Day { get; set; }

        [DataMember(Name = "night")]
        public int Night { get; set; }
    }

    /// <summary>
    /// Each flag is true by default only when this section is absent from the file; if the section
    /// is present but omits a flag, deserialization leaves it false and the delay 0.
    /// </summary>
    [DataContract]
    public sealed class CompatSettings
    {
        [DataMember(Name = "forcedModRoot")]
        public string ForcedModRoot { get; set; } = string.Empty;

        [DataMember(Name = "forcedAssemblyDirectory")]
        public string ForcedAssemblyDirectory { get; set; } = string.Empty;

        [DataMember(Name = "enableAssemblyResolver")]
        public bool EnableAssemblyResolver { get; set; } = true;

        [DataMember(Name = "enableDeferredCompanionRetry")]
        public bool EnableDeferredCompanionRetry { get; set; } = true;

        [DataMember(Name = "deferredRetryDelaySeconds")]
        public float DeferredRetryDelaySeconds { get; set; } = 15f;

        [DataMember(Name = "enableCompatibilityReport")]
        public bool EnableCompatibilityReport { get; set; } = true;
    }
}
