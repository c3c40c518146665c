/*
 * Defines the JSON shapes for spawn rules, spawner settings and storm settings, read by
 * DataContractJsonSerializer under the camel-case names given in each DataMember. SpawnRules.Load
 * parses one rules file and fills the gaps the serializer leaves. MergeFrom then folds add-on
 * rules into an existing rule set tier by tier. The result is one list of game-stage tiers, each
 * holding entries with per-biome weights.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace GarroRel
{
    [DataContract]
    public sealed class SpawnRules
    {
        [DataMember(Name = "fallbackGroup")]
        public string FallbackGroup { get; set; } = "ZombiesAll";

        [DataMember(Name = "activationGameStage")]
        public int ActivationGameStage { get; set; } = -1;

        [DataMember(Name = "tiers")]
        public List<SpawnTier> Tiers { get; set; } = new List<SpawnTier>();

        /// <summary>
        /// Throws if the file cannot be read, if the JSON is malformed, or if the result is not a
        /// SpawnRules. The serializer builds objects without running constructors or property
        /// initializers, so members missing from the JSON arrive as null or 0 instead of the
        /// defaults declared above, and the checks below restore the ones this class relies on.
        /// </summary>
        public static SpawnRules Load(string filePath)
        {
            using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8, true))
            {
                string json = reader.ReadToEnd();
                // The text is re-encoded as UTF-8 bytes, so a file in another encoding marked by a
                // byte order mark still reaches the serializer as UTF-8.
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SpawnRules));
                    SpawnRules parsed = serializer.ReadObject(stream) as SpawnRules;
                    if (parsed == null) throw new InvalidOperationException("spawn_rules.json is invalid.");
                    if (string.IsNullOrWhiteSpace(parsed.FallbackGroup)) parsed.FallbackGroup = "ZombiesAll";
                    if (parsed.Tiers == null) parsed.Tiers = new List<SpawnTier>();
                    // Only a negative value triggers this step, and an omitted field reads as 0
                    // and is kept. With tiers starting at 300 and 600, the stage becomes 300; with
                    // no tiers, it becomes 600.
                    if (parsed.ActivationGameStage < 0 && parsed.Tiers.Count > 0)
                    {
                        int minStage = int.MaxValue;
                        foreach (SpawnTier t in parsed.Tiers) { if (t.MinGameStage < minStage) minStage = t.MinGameStage; }
                        parsed.ActivationGameStage = minStage == int.MaxValue ? 600 : minStage;
                    }
                    else if (parsed.ActivationGameStage < 0) { parsed.ActivationGameStage = 600; }
                    // Every tier's entries and every entry's weights are made non-null so they can
                    // be iterated without null checks.
                    foreach (SpawnTier tier in parsed.Tiers)
                    {
                        if (tier.Entries == null) tier.Entries = new List<SpawnEntry>();
                        foreach (SpawnEntry entry in tier.Entries)
                        {
                            if (entry.EntityClass == null) entry.EntityClass = string.Empty;
                            if (entry.Weights == null) entry.Weights = new List<BiomeWeight>();
                        }
                    }
                    return parsed;
                }
            }
        }

        /// <summary>
        /// A tier matches only when both MinGameStage and MaxGameStage are equal. A matching tier
        /// gets the add-on entries appended, duplicates included, and an unmatched add-on tier is
        /// added as the same object, not a copy. Overlapping ranges such as 300-599 and 400-699
        /// therefore remain separate tiers.
        /// </summary>
        public void MergeFrom(SpawnRules addon)
        {
            if (addon == null) return;
            foreach (SpawnTier addonTier in addon.Tiers)
            {
                SpawnTier existing = Tiers.FirstOrDefault(t => t.MinGameStage == addonTier.MinGameStage && t.MaxGameStage == addonTier.MaxGameStage);
                if (existing != null) { if (addonTier.Entries != null) { existing.Entries.AddRange(addonTier.Entries); } }
                else { Tiers.Add(addonTier); }
            }
            // The lower non-negative activation stage wins: a base of 600 and an add-on of 400
            // give 400, while an add-on of -1 leaves 600.
            if (addon.ActivationGameStage >= 0 && addon.ActivationGameStage < ActivationGameStage) ActivationGameStage = addon.ActivationGameStage;
        }
    }

    [DataContract]
    public sealed class SpawnTier
    {
        [DataMember(Name = "minGameStage")]
        public int MinGameStage { get; set; }

        [DataMember(Name = "maxGameStage")]
        public int MaxGameStage { get; set; }

        [DataMember(Name = "label")]
        public string Label { get; set; } = string.Empty;

        [DataMember(Name = "entries")]
        public List<SpawnEntry> Entries { get; set; } = new List<SpawnEntry>();
    }

    [DataContract]
    public sealed class SpawnEntry
    {
        /// <summary>
        /// EmitDefaultValue false omits 0 and false when writing, so these flags appear in the
        /// output only when set.
        /// </summary>
        [DataMember(Name = "tier", IsRequired = false, EmitDefaultValue = false)]
        public int Tier { get; set; }

        [DataMember(Name = "isBoss", IsRequired = false, EmitDefaultValue = false)]
        public bool IsBoss { get; set; }

        [DataMember(Name = "noLeader", IsRequired = false, EmitDefaultValue = false)]
        public bool NoLeader { get; set; }

        [DataMember(Name = "noFollower", IsRequired = false, EmitDefaultValue = false)]
        public bool NoFollower { get; set; }

        [DataMember(Name = "noPoi", IsRequired = false, EmitDefaultValue = false)]
        public bool NoPoi { get; set; }

        [DataMember(Name = "entityClass")]
        public string EntityClass { get; set; } = string.Empty;

        [DataMember(Name = "weights")]
        public List<BiomeWeight> Weights { get; set; } = new List<BiomeWeight>();
    }

    /// <summary>
    /// These defaults hold only when the object is built in code. When it is deserialized, missing
    /// fields read as 0 instead.
    /// </summary>
    [DataContract]
    public sealed class SpawnerSettings
    {
        [DataMember(Name = "claimBlockExclusionRadius")]
        public float ClaimBlockExclusionRadius { get; set; } = 100.0f;

        [DataMember(Name = "leaderZoneExclusionRadius")]
        public float LeaderZoneExclusionRadius { get; set; } = 50.0f;

        [DataMember(Name = "followerTierMinus1Chance")]
        public double FollowerTierMinus1Chance { get; set; } = 0.20;

        [DataMember(Name = "followerTierMinus2Chance")]
        public double FollowerTierMinus2Chance { get; set; } = 0.30;

        [DataMember(Name = "followerCountMultiplier")]
        public float FollowerCountMultiplier { get; set; } = 1.0f;
    }

    /// <summary>
    /// Storm features stay off unless the JSON sets enabled to true, because both the declared
    /// default and a missing field are false.
    /// </summary>
    [DataContract]
    public sealed class StormSettings
    {
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; } = false;

        [DataMember(Name = "heatmapEnabled")]
        public bool HeatmapEnabled { get; set; } = true;

        [DataMember(Name = "heatmapEscalationLevel")]
        public int HeatmapEscalationLevel { get; set; } = 0;

        [DataMember(Name = "spawnTierBoostEnabled")]
        public bool SpawnTierBoostEnabled { get; set; } = true;

        [DataMember(Name = "spawnTierBoost")]
        public int SpawnTierBoost { get; set; } = 1;

        [DataMember(Name = "minStormIntensity")]
        public float MinStormIntensity { get; set; } = 0.3f;
    }
}
