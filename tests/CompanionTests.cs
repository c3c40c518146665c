// The sub-commands that reach the companion-module stand-ins, and the answer when a module is absent.
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace GarroRel.Tests
{
    /// <summary>
    /// Each sub-command here is answered through a companion dll that Start copied beside the mod,
    /// and several checks read the modules' static state back to see that the command reached it.
    /// </summary>
    public class CompanionTests
    {
        [Fact]
        public void CompatAndSettingsShowModulesAndPushSettingsIntoThem()
        {
            Assert.Contains("SylanoCustomZombieAI00: loaded | marker-ok", TestServer.Run("gardenia compat"));
            Assert.Contains("FollowerAI: followR=50m  detachR=80m", TestServer.Run("gardenia settings"));
            // AccessTools finds the module's type and static field by name at run time, so this
            // proves the settings command wrote the 50 m follow radius into the module itself, not
            // only into the printed line.
            Assert.Equal(50f, AccessTools.Field(AccessTools.TypeByName("SylanoCustomZombieAI.FollowerTick"), "FollowRadiusMeters").GetValue(null));
            // The heatmap cooldown arrives the same way, as 3600 seconds.
            Assert.Equal(3600f, AccessTools.Field(AccessTools.TypeByName("SylanoCustomZombieEvents.HeatmapConfig"), "CooldownSeconds").GetValue(null));
        }

        [Fact]
        public void HeatmapSetShowAndResetTheCallersCell()
        {
            Assert.Contains("kills set to 40", TestServer.Run("gardenia hm set 40"));
            // 40 kills at 0.5 % a kill.
            Assert.Contains("kills=40 heat=20%", TestServer.Run("gardenia hm show 1"));
            Assert.Contains("reset", TestServer.Run("gardenia hm reset"));
            // After the reset a bare hm shows the cell again, back at zero kills and zero heat.
            Assert.Contains("kills=0 heat=0%", TestServer.Run("gardenia hm"));
            Assert.Contains("Usage: gardenia hm set <kills>", TestServer.Run("gardenia hm set"));
        }

        [Fact]
        public void Ai01ForcesABossWithEscortsThroughTheModule()
        {
            int before = DedicatedServer.GameManager.World.Entities.list.Count;
            // The reply carries a running event number after the hash sign.
            Assert.Contains("[GARDENIA-AI01] mega-horde #", TestServer.Run("gardenia ai01 force"));
            // The boss and four escorts.
            Assert.Equal(before + 5, DedicatedServer.GameManager.World.Entities.list.Count);
        }

        [Fact]
        public void Ai02MovesTheBiomeHazardWithinItsRange()
        {
            // The levels live in a static map shared by every test, so the finally clears them
            // whatever fails.
            try
            {
                Assert.Contains("hazard in desert is now 3", TestServer.Run("gardenia ai02 set desert 3"));
                Assert.Equal(3, SpawnDebugPatcher.BiomeEscalationLevels["desert"]);
                // A level of 9 lies outside 0 to 5 and is refused.
                Assert.Contains("Set failed: hazard level must be 0-5", TestServer.Run("gardenia ai02 set desert 9"));
                // The first player stands in the wasteland.
                TestServer.Run("gardenia ai02 up");
                // Wasteland starts with no level here, so two ups make 2 and the down leaves 1.
                TestServer.Run("gardenia ai02 up");
                Assert.Contains("hazard in wasteland is now 1", TestServer.Run("gardenia ai02 down"));
            }
            finally { SpawnDebugPatcher.BiomeEscalationLevels.Clear(); }
        }

        [Fact]
        public void Ai03To06TurnOnTheModsEventStates()
        {
            try
            {
                Assert.Contains("Kill-replacement event active", TestServer.Run("gardenia ai03 kill"));
                Assert.True(SpawnDebugPatcher.GetKillReplacementActive());
                Assert.Contains("x4 for 10 minute(s)", TestServer.Run("gardenia ai04 x4"));
                Assert.Equal(4d, SpawnDebugPatcher.GetActiveSpawnRateMultiplier());
                // A plain ai05 runs first; the forced call's report of tier 2 counts on it.
                TestServer.Run("gardenia ai05");
                Assert.Contains("boss tier in wasteland is now 2", TestServer.Run("gardenia ai05 force"));
                Assert.Contains("ghost minions on kill active in wasteland", TestServer.Run("gardenia ai06"));
                // Only x2, x4 and x6 are accepted, so x3 gives the usage line.
                Assert.Contains("Usage: gardenia ai04 x2|x4|x6", TestServer.Run("gardenia ai04 x3"));
            }
            finally
            {
                // Each event state is put back by hand, since later spawn tests read the same
                // static flags, multiplier and tier map.
                TestServer.EndKillReplacement();
                SpawnDebugPatcher.SetTemporarySpawnRateMultiplier(1, 1, "test", out _);
                SpawnDebugPatcher.SetGhostOnKillActive(false);
                SpawnDebugPatcher.BiomeBossTiers.Clear();
            }
        }

        [Fact]
        public void WildernessEventsSpawnTheirMinionsAndEventsReportsThem()
        {
            World world = DedicatedServer.GameManager.World;
            // Each module's command is its name in lower case.
            foreach (string module in new[] { "Doomlord", "Druid", "Singerie", "Ghost", "Mushroom", "Headless", "Archer" })
            {
                int before = world.Entities.list.Max(e => e.entityId);
                Assert.Contains(module + " event #", TestServer.Run("gardenia " + module.ToLowerInvariant() + " force"));
                // Three new creatures whose class names contain the module's name count as that
                // event's minions.
                Assert.Equal(3, world.Entities.list.Count(e => e.entityId > before && e.EntityClass.entityClassName.Contains(module)));
            }
            Assert.Contains("Usage: gardenia druid force", TestServer.Run("gardenia druid now"));
            Assert.Contains("Druid events: wasteland=", TestServer.Run("gardenia events"));
        }

        [Fact]
        public void NemesisSpawnsAndTracksANamedCreature()
        {
            Assert.Contains("Bob spawned as entity", TestServer.Run("gardenia nemesis spawn Bob"));
            Assert.Contains("Bob (entity", TestServer.Run("gardenia nemesis list"));
            Assert.Contains("owner 171", TestServer.Run("gardenia nemesis who"));
            Assert.Contains("struggle forced for", TestServer.Run("gardenia nemesis struggle"));
            // Bob stands 8 m along z from player 171, who was placed at (1100, 40, 100).
            Assert.Contains("Bob at (1100, 40, 108)", TestServer.Run("gardenia nemesis where Bob"));
            // The speed is minutes between struggles, and status repeats it.
            Assert.Contains("struggle every 5 min", TestServer.Run("gardenia nemesis speed 5"));
            Assert.Contains("alive, struggle every 5 min", TestServer.Run("gardenia nemesis status"));
            Assert.Contains("Usage: gardenia nemesis where <name>", TestServer.Run("gardenia nemesis where"));
        }

        [Fact]
        public void MasterSpeedDrivesItsTimers()
        {
            Assert.Contains("Simulation speed x100", TestServer.Run("gardenia master speed x100"));
            Assert.Contains("speed x100", TestServer.Run("gardenia master timers"));
            Assert.Contains("Speed must be 1-1000", TestServer.Run("gardenia master speed 5000"));
            Assert.Contains("Invalid AIMaster speed: 'fast'", TestServer.Run("gardenia master speed fast"));
        }

        [Fact]
        public void AbsentModuleGivesTheNotLoadedAnswer()
        {
            // A random temp folder keeps runs apart; it receives every laid-out GarroRel file
            // except the Nemesis dll.
            string mods = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Mods");
            string source = Path.Combine(System.AppContext.BaseDirectory, "Mods", "GarroRel");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith("SylanoCustomZombieNemesis.dll")))
            {
                string dest = Path.Combine(mods, "GarroRel", Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest);
            }

            // Passing the folder makes Main call Start without lay-out, which would otherwise copy
            // every Sylano dll, the Nemesis one included, back into place.
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(System.AppContext.BaseDirectory, "DedicatedServer.dll") + "\" \"" + mods + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using Process server = Process.Start(start);
            server.StandardInput.WriteLine("gardenia nemesis list");
            server.StandardInput.WriteLine("gardenia master timers");
            // Closing standard input makes Console.ReadLine return null, so the command loop ends
            // and Main returns; the ticker is a background thread and does not keep the process
            // alive.
            server.StandardInput.Close();
            // Reading to the end waits for the process to close its output, before the exit wait.
            string output = server.StandardOutput.ReadToEnd();
            Assert.True(server.WaitForExit(60000));

            Assert.Contains("SylanoCustomZombieNemesis.dll not loaded.", output);
            // AIMaster still answers, so one absent module does not stop the others.
            Assert.Contains("next master event in", output);
        }
    }
}
