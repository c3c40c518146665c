// The spawn hooks as the server stand-in's world drives them, and the rule picks they rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace GarroRel.Tests
{
    /// <summary>
    /// The world, the controller, the event states and the ticking are all shared and static, so
    /// each case snapshots ids or state first and puts back what it changed in a finally block.
    /// </summary>
    public class SpawnTests
    {
        /// <summary>
        /// These are the four classes the main rules' GS 100 block lists, the only ones a stage-150
        /// player may draw.
        /// </summary>
        private static readonly string[] MainGs100Classes =
        {
            "GARDENIAZombieRunnerTier1", "GARDENIAZombieBruteTier2", "GARDENIAZombieBossTier2", "GARDENIAZombieCrawlerTier1"
        };

        [Fact]
        public void BiomeSpawnerSpawnsRuleClassesForEachPlayersStageAndBiome()
        {
            World world = DedicatedServer.GameManager.World;
            TestServer.ClearCreatures();
            var before = new HashSet<int>(world.Entities.list.Select(e => e.entityId));
            // 20 * 12 frames read as twelve seconds at 20 frames a second.
            TestServer.Frames(20 * 12);

            // Counts only creatures new since the snapshot and within 100 m of the player, so the
            // other player's spawns, 400 m away, stay out.
            List<string> ClassesNear(int playerId)
            {
                Vector3 at = world.GetEntity(playerId).position;
                return world.Entities.list
                    .Where(e => !before.Contains(e.entityId) && Vector3.Distance(e.position, at) < 100f)
                    .Select(e => e.EntityClass.entityClassName).ToList();
            }

            // Player 171 (gs 150) stands in the wasteland and draws from the main rules' GS 100 block.
            List<string> near171 = ClassesNear(171);
            Assert.NotEmpty(near171);
            Assert.All(near171, c => Assert.Contains(c, MainGs100Classes));
            // Player 172 (gs 20) is below activation; the low-GS rules take over.
            List<string> near172 = ClassesNear(172);
            Assert.NotEmpty(near172);
            Assert.All(near172, c => Assert.Equal("GARDENIAZombieCrawlerTier1", c));
        }

        [Fact]
        public void TierTwoLeaderBringsRegisteredFollowersFromItsBlock()
        {
            World world = DedicatedServer.GameManager.World;
            ulong time = world.worldTime;
            // Groups that already exist are remembered so the loop can wait for a new one.
            var before = SpawnDebugPatcher.ActiveLeaderGroups.Keys.ToList();
            // At night the spawner uses the night group, whose leader cooldown no other test has started.
            world.worldTime = time - time % 24000 + 23000;
            try
            {
                // Up to 60 tries, each on a cleared world, run the biome spawner directly beside
                // player 171 until a leader group appears whose key was not there before.
                for (int i = 0; i < 60 && SpawnDebugPatcher.ActiveLeaderGroups.Keys.All(before.Contains); i++)
                {
                    TestServer.ClearCreatures();
                    TestServer.Capture(() => DedicatedServer.GameManager.spawnManagerBiomes.Update("test", true, new Vector3(1120f, 40f, 100f)));
                }
            }
            finally { world.worldTime = time; }

            // Single fails if no new group formed or if more than one did.
            var group = SpawnDebugPatcher.ActiveLeaderGroups.Single(g => !before.Contains(g.Key));
            // The key is the leader's entity id; it must be a tier-2 brute or boss, and every
            // follower id must be one of the GS 100 classes.
            Assert.Contains(world.GetEntity(group.Key).EntityClass.entityClassName, new[] { "GARDENIAZombieBruteTier2", "GARDENIAZombieBossTier2" });
            Assert.NotEmpty(group.Value);
            Assert.All(group.Value, id => Assert.Contains(world.GetEntity(id).EntityClass.entityClassName, MainGs100Classes));
        }

        [Fact]
        public void StormRaisesTheWildernessTierWhenStormEventsAreOn()
        {
            TestServer.ClearCreatures();
            // The settings object is changed in place, so the finally must switch storms off again
            // for the other cases.
            StormSettings storm = SpawnDebugPatcher.Settings.StormEvents;
            storm.Enabled = true;
            WeatherManager.Instance.stormStrength = 1f;
            string log;
            // 120 frames, six seconds, give the spawner time to log a pick under the storm.
            try { log = TestServer.Frames(20 * 6); }
            finally
            {
                storm.Enabled = false;
                WeatherManager.Instance.stormStrength = 0f;
                // Escalation is cleared too, so later cases start with no hazard in any biome.
                SpawnDebugPatcher.BiomeEscalationLevels.Clear();
            }
            // With no hazard set, the whole boost in the log must come from the storm.
            Assert.Contains("hazardBoost=0 stormBoost=1", log);
        }

        // A parent quest stays at phase 0; an active rally at its POI lets it through all the same.
        [Theory]
        [InlineData(1, false)]
        [InlineData(0, true)]
        public void QuestPoiSleepersTakeTheActiveQuestsTier(byte phase, bool rally)
        {
            TestServer.ClearCreatures();
            World world = DedicatedServer.GameManager.World;
            var player = (EntityPlayer)world.GetEntity(171);
            // The POI box runs from x 1130 to 1150 and z 90 to 110, so the sleeper point (1140,
            // 40, 100) and the rally point lie inside it.
            var poi = new PrefabInstance { name = "gardeniaPoi", boundingBoxPosition = new Vector3i(1130, 40, 90), boundingBoxSize = new Vector3i(20, 10, 20) };
            var quest = new Quest { ID = "gardenia_clear_T02", QuestPrefab = poi, CurrentState = Quest.QuestState.InProgress, CurrentPhase = phase };
            if (rally)
                SpawnDebugPatcher.PlayerQuestRallyActive[171] = new Vector3(1140f, 40f, 100f);
            var volume = new SleeperVolume { PrefabInstance = poi, spawnPosition = new Vector3(1140f, 40f, 100f) };
            // The group gets zombieBoe so the game has a class to pick before any override.
            EntityGroups.Add("GARDENIAZombieExtremePOIGS100", "zombieBoe", 1f);
            volume.SleeperClasses.AddRange(Enumerable.Repeat("GARDENIAZombieExtremePOIGS100", 4));
            player.QuestJournal.ActiveQuests.Add(quest);
            DedicatedServer.GameManager.sleeperVolumes.Add(volume);
            string log;
            try { log = TestServer.Frames(6); }
            finally
            {
                // Volume, quest and rally are removed whatever the outcome, since they live on the
                // shared player and game manager.
                DedicatedServer.GameManager.sleeperVolumes.Remove(volume);
                player.QuestJournal.ActiveQuests.Remove(quest);
                SpawnDebugPatcher.PlayerQuestRallyActive.Clear();
            }
            // Sleepers after the first find a fresh spawn context and take the tier of the quest's holder.
            Assert.Contains(" tier-override=2 player=171 ", log);
            // A tier-2 creature must stand at the volume's spawn x of 1140.
            Assert.Contains(world.Entities.list, e => e.position.x == 1140f && e.EntityClass.entityClassName.EndsWith("Tier2"));
        }

        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 1)]
        public void NewbiePoiSpawnsGetNeitherStormNorEscalationBoost(bool storm, int escalation)
        {
            // An addon gives the low-GS desert crawler a night-only second tier, which only a boost reaches by day.
            string addon = Path.Combine(AppContext.BaseDirectory, "Mods", "NewbieAddon");
            Directory.CreateDirectory(addon);
            // The addon's crawler tier 2 weighs 1 only at night in the desert and 0 by day.
            File.WriteAllText(Path.Combine(addon, "SylanoCustomZombieSpawnRulesLowGS.json"), @"{ ""activationGameStage"": 0, ""tiers"": [ { ""minGameStage"": 0, ""maxGameStage"": 99, ""entries"": [
                { ""tier"": 2, ""entityClass"": ""GARDENIAZombieCrawlerTier2"", ""weights"": [ { ""biome"": ""desert"", ""day"": 0, ""night"": 1 } ] } ] } ] }");
            // The check keeps the class from being registered twice, since both data rows run in
            // one process.
            if (EntityClass.GetId("GARDENIAZombieCrawlerTier2") < 0)
                EntityClass.Register("GARDENIAZombieCrawlerTier2");
            TestServer.Run("gardenia reload");
            TestServer.ClearCreatures();
            World world = DedicatedServer.GameManager.World;
            // Sleepers beside player 172 (gs 20) in the desert, during a storm or with the desert escalated.
            var volume = new SleeperVolume { PrefabInstance = new PrefabInstance { name = "newbiePoi" }, spawnPosition = new Vector3(720f, 40f, 100f) };
            EntityGroups.Add("GARDENIAZombieExtremePOIGS050", "zombieBoe", 1f);
            volume.SleeperClasses.AddRange(Enumerable.Repeat("GARDENIAZombieExtremePOIGS050", 8));
            DedicatedServer.GameManager.sleeperVolumes.Add(volume);
            // The first row turns storms on with no escalation; the second leaves storms off and
            // escalates the desert to 1; storm strength is 1 in both.
            SpawnDebugPatcher.Settings.StormEvents.Enabled = storm;
            WeatherManager.Instance.stormStrength = 1f;
            SpawnDebugPatcher.BiomeEscalationLevels["desert"] = escalation;
            try { TestServer.Frames(10); }
            finally
            {
                DedicatedServer.GameManager.sleeperVolumes.Remove(volume);
                SpawnDebugPatcher.Settings.StormEvents.Enabled = false;
                WeatherManager.Instance.stormStrength = 0f;
                SpawnDebugPatcher.BiomeEscalationLevels.Clear();
                // Deleting the addon and reloading again leaves the rules as they were for later
                // cases.
                Directory.Delete(addon, true);
                TestServer.Run("gardenia reload");
            }
            // The first sleeper has no spawn context yet and keeps the game's pick.
            List<string> sleepers = world.Entities.list.Where(e => e.position.x == 720f).Select(e => e.EntityClass.entityClassName)
                .Where(c => c.StartsWith("GARDENIA")).ToList();
            Assert.NotEmpty(sleepers);
            // All must stay tier 1: neither the storm nor escalation may lift a newbie POI sleeper
            // to the night-only tier.
            Assert.All(sleepers, c => Assert.Equal("GARDENIAZombieCrawlerTier1", c));
        }

        [Fact]
        public void StatusShowsTheLoadedRules()
        {
            // One second of frames lets the spawner build the controller if a reload dropped it.
            TestServer.Frames(20);
            string status = TestServer.Run("gardenia status");
            Assert.Contains("activation GS   = 100", status);
            Assert.Contains("[Tier 1-2]", status);
        }

        [Fact]
        public void GameManagerLoopAppliesNewbieProtectionAndHeatToLivePlayers()
        {
            World world = DedicatedServer.GameManager.World;
            var low = (EntityPlayer)world.GetEntity(172);
            // Player 172 has gs 20 and player 171 gs 150, so only the first qualifies for newbie
            // protection.
            var high = (EntityPlayer)world.GetEntity(171);
            // 40 kills in the first player's cell make 20 % heat, read back through the Events module.
            TestServer.Run("gardenia hm set 40");
            try
            {
                // The loop runs at most every 5 s of real time.
                for (int i = 0; i < 40 && !(high.Buffs.CustomVars.TryGetValue("gardeniaHeatPct", out float heat) && heat == 20f); i++)
                {
                    // Each round runs one frame then waits 200 ms, so 40 rounds span about 8 s,
                    // past the 5 s gap.
                    TestServer.Frames(1);
                    System.Threading.Thread.Sleep(200);
                }
            }
            finally { TestServer.Run("gardenia hm reset"); }
            Assert.Equal(20f, high.Buffs.CustomVars["gardeniaHeatPct"]);
            Assert.True(high.Buffs.HasBuff("buffGARDENIAHeatL0"));
            Assert.True(low.Buffs.HasBuff("buffGARDENIANewbieProtection"));
            Assert.False(high.Buffs.HasBuff("buffGARDENIANewbieProtection"));
        }

        [Fact]
        public void SpawnRateBoostAddsSameTierExtrasNearEachSpawn()
        {
            World world = DedicatedServer.GameManager.World;
            int before = world.Entities.list.Max(e => e.entityId);
            // A x3 rate applies to this one spawn; the finally sets x1 again.
            SpawnDebugPatcher.SetTemporarySpawnRateMultiplier(3, 1, "test", out _);
            try { TestServer.Run("gardenia spawn GARDENIAZombieBruteTier2"); }
            finally { SpawnDebugPatcher.SetTemporarySpawnRateMultiplier(1, 1, "test", out _); }

            // x3 gives the spawn itself and two tier-2 extras of the forest.
            List<Entity> added = world.Entities.list.Where(e => e.entityId > before).ToList();
            // Counting ids above the earlier maximum catches the spawn and its extras and nothing
            // older.
            Assert.Equal(3, added.Count);
            Assert.All(added, e => Assert.Contains(e.EntityClass.entityClassName, new[] { "GARDENIAZombieBruteTier2", "GARDENIAZombieBossTier2" }));
        }

        [Fact]
        public void KillReplacementEventSpawnsASameTierCreature()
        {
            World world = DedicatedServer.GameManager.World;
            TestServer.Run("gardenia spawn GARDENIAZombieRunnerTier1");
            Entity victim = world.Entities.list.Last();
            // The replacement event is switched on for this kill; EndKillReplacement turns it off
            // again.
            SpawnDebugPatcher.SetKillReplacementEvent(1, "test", out _);
            try { TestServer.Capture(() => ((EntityAlive)victim).Kill(null)); }
            finally
            {
                TestServer.EndKillReplacement();
            }

            Entity replacement = world.Entities.list.Last();
            Assert.True(replacement.entityId > victim.entityId);
            Assert.Contains(replacement.EntityClass.entityClassName, new[] { "GARDENIAZombieRunnerTier1", "GARDENIAZombieCrawlerTier1" });
            float distance = Vector3.Distance(replacement.position, victim.position);
            // The range allows a replacement placed about 8 to 24 m from the victim, with a little
            // slack for rounding.
            Assert.InRange(distance, 7.9f, 24.2f);
        }

        /// <summary>
        /// Each call writes the rules to a new uniquely named temp file and builds a controller
        /// from that file alone.
        /// </summary>
        private static ServerSpawnController Controller(string json)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, json);
            return ServerSpawnController.CreateFromFile(path);
        }

        /// <summary>
        /// One stage block, 100 to 199, with forest weights that make dayOne day-only, nightOne
        /// night-only and the tier-2 boss weigh 5 both ways.
        /// </summary>
        private const string DayNightRules = @"{ ""activationGameStage"": -1, ""tiers"": [ { ""minGameStage"": 100, ""maxGameStage"": 199, ""entries"": [
            { ""tier"": 1, ""entityClass"": ""dayOne"", ""weights"": [ { ""biome"": ""forest"", ""day"": 1, ""night"": 0 } ] },
            { ""tier"": 1, ""entityClass"": ""nightOne"", ""weights"": [ { ""biome"": ""forest"", ""day"": 0, ""night"": 1 } ] },
            { ""tier"": 2, ""isBoss"": true, ""entityClass"": ""bossTwo"", ""weights"": [ { ""biome"": ""forest"", ""day"": 5, ""night"": 5 } ] } ] } ] }";

        [Fact]
        public void PicksFollowStageBiomeNightAndBossFlags()
        {
            ServerSpawnController c = Controller(DayNightRules);
            // A fixed seed makes the draws repeat from run to run.
            var random = new Random(3);
            // A negative activation becomes the lowest block minimum.
            Assert.Equal(100, c.GetActivationGameStage());
            // Twenty rounds check that a weight of 0 is never drawn, by day or by night.
            for (int i = 0; i < 20; i++)
            {
                Assert.True(c.TrySelectEntityClass(150, "forest", false, random, false, false, out string day));
                Assert.Equal("dayOne", day);
                Assert.True(c.TrySelectEntityClass(150, "forest", true, random, false, false, out string night));
                Assert.Equal("nightOne", night);
            }
            // With the last two flags set the pick lands on the boss entry even by day.
            Assert.True(c.TrySelectEntityClass(150, "forest", false, random, true, true, out string boss));
            Assert.Equal("bossTwo", boss);
            Assert.True(c.IsBossEntityClass(150, "bossTwo"));
            // A stage outside every block and a biome without weights pick nothing.
            Assert.False(c.TrySelectEntityClass(250, "forest", false, random, false, false, out _));
            Assert.False(c.TrySelectEntityClass(150, "desert", false, random, false, false, out _));
        }

        [Fact]
        public void MergeAppendsSameRangeAddsNewRangeAndLowersActivation()
        {
            // A fresh temp tree imitates the Mods layout: the main file sits in A/Config and the
            // addon directly in mod B.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string main = Path.Combine(dir, "Mods", "A", "Config", "SylanoCustomZombieSpawnRules.json");
            string addon = Path.Combine(dir, "Mods", "B", "SylanoCustomZombieSpawnRules.json");
            Directory.CreateDirectory(Path.GetDirectoryName(main));
            Directory.CreateDirectory(Path.GetDirectoryName(addon));
            File.WriteAllText(main, DayNightRules);
            // The addon repeats the 100-199 range with addonOne, adds a 50-99 range and asks for
            // activation at 50.
            File.WriteAllText(addon, @"{ ""activationGameStage"": 50, ""tiers"": [
                { ""minGameStage"": 100, ""maxGameStage"": 199, ""entries"": [ { ""tier"": 1, ""entityClass"": ""addonOne"", ""weights"": [] } ] },
                { ""minGameStage"": 50, ""maxGameStage"": 99, ""entries"": [ { ""tier"": 1, ""entityClass"": ""lowOne"", ""weights"": [ { ""biome"": ""desert"", ""day"": 1, ""night"": 1 } ] } ] } ] }");
            // A group whose name carries GS100 adds its classes to the GS 100 block; GS12 has too few digits.
            File.WriteAllText(Path.Combine(dir, "Mods", "A", "Config", "gamestages.xml"),
                "<gamestages><spawn group=\"hordeGS100\"/><spawn group=\"hordeGS12\"/></gamestages>");
            // Group lines are a class and an optional weight separated by a comma, one per line,
            // the same form LoadGroups in the server reads.
            File.WriteAllText(Path.Combine(dir, "Mods", "A", "Config", "entitygroups.xml"),
                "<entitygroups><entitygroup name=\"hordeGS100\">\n xmlOne, 0.5\n dayOne, 1\n</entitygroup><entitygroup name=\"hordeGS12\">xmlTwo</entitygroup></entitygroups>");

            // Only the main file's path is given; the addon and the XML files are found from
            // there.
            ServerSpawnController c = ServerSpawnController.CreateFromMods(main);

            Assert.Equal(50, c.GetActivationGameStage());
            // Stage 60 falls in the new 50-99 block, whose only desert class is lowOne.
            Assert.True(c.TrySelectEntityClass(60, "desert", false, new Random(1), false, false, out string low));
            Assert.Equal("lowOne", low);
            string status = c.GetStatusString();
            // The two same-range blocks count as one tier block, so only the 100-199 and 50-99
            // ranges remain.
            Assert.Contains("tiers           = 2", status);
            // 3 main, 2 addon, and xmlOne (dayOne is already there; xmlTwo's group matches no block).
            Assert.Contains("total entries   = 6", status);
            // XML classes weigh 1 in the five biomes, so xmlOne is the only snow pick.
            Assert.True(c.TrySelectEntityClass(150, "snow", true, new Random(1), false, false, out string snow));
            Assert.Equal("xmlOne", snow);
        }
    }
}
