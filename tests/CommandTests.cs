// The gardenia sub-commands typed on the server stand-in, each with its error path where the code has one.
using System.Linq;
using Xunit;

namespace GarroRel.Tests
{
    /// <summary>
    /// Every case drives the one static server world, so checks count only entities whose id is
    /// above one taken beforehand instead of assuming an empty world.
    /// </summary>
    public class CommandTests
    {
        [Fact]
        public void CompatReportsThePathsInUse()
        {
            string report = TestServer.Run("gardenia compat");
            Assert.Contains("Compatibility report", report);
            // Mods[0] is the first mod LoadMod added, and the report must name its folder path as
            // the root in use.
            Assert.Contains("modRoot=" + DedicatedServer.Mods[0].Path, report);
        }

        [Fact]
        public void SettingsReloadsTheFileValues()
        {
            string output = TestServer.Run("gardenia settings");
            Assert.Contains("Settings reloaded", output);
            // The expected numbers come from the settings as loaded, printed with two spaces
            // between fields, so any change in format breaks the match.
            Assert.Contains("claimExcl=100m  leaderExcl=50m  followerMult=1  t-1=0.20  t-2=0.30", output);
        }

        [Fact]
        public void ReloadResetsControllerWhichTheNextUseRebuilds()
        {
            Assert.Contains("Controller reset", TestServer.Run("gardenia reload"));
            // Until something asks for the controller again, status reports it as not loaded.
            Assert.Contains("Controller not loaded yet", TestServer.Run("gardenia status"));
            // The biome spawner's next pick loads the rules again.
            TestServer.ClearCreatures();
            // Sixty frames, three seconds at the server's pace of one frame every 50 ms, give the
            // biome spawner room to pick and so rebuild the controller.
            Assert.Contains("Controller ready", TestServer.Frames(20 * 3));
        }

        [Fact]
        public void GsListsEachPlayersGameStage()
        {
            string output = TestServer.Run("gardenia gs");
            // These are the game stages AddPlayer gave players 171 and 172 when the world was
            // built.
            Assert.Contains("(id=171)  gs=150", output);
            Assert.Contains("(id=172)  gs=20", output);
        }

        [Fact]
        public void SpawnPlacesTheClassNearTheFirstPlayer()
        {
            World world = DedicatedServer.GameManager.World;
            int before = world.Entities.list.Max(e => e.entityId);
            Assert.Contains("Spawned: zombieJoe", TestServer.Run("gardenia spawn zombieJoe"));
            // Single fails unless exactly one new zombieJoe appeared.
            Entity spawned = world.Entities.list.Single(e => e.entityId > before && e.EntityClass.entityClassName == "zombieJoe");
            // The 3.01 bound allows a spawn up to 3 m from the first player plus float rounding.
            Assert.True(UnityEngine.Vector3.Distance(spawned.position, world.GetPlayers()[0].position) <= 3.01f);

            Assert.Contains("Usage: gardenia spawn <entityClass>", TestServer.Run("gardenia spawn"));
            Assert.Contains("Unknown entity: 'nosuch'", TestServer.Run("gardenia spawn nosuch"));
        }

        [Fact]
        public void ClassIdResolvesRegisteredClasses()
        {
            Assert.Contains("= " + EntityClass.GetId("GARDENIAZombieBruteTier3"), TestServer.Run("gardenia classid GARDENIAZombieBruteTier3"));
            Assert.Contains("Unknown entity: 'nosuch'", TestServer.Run("gardenia classid nosuch"));
            Assert.Contains("Usage: gardenia classid", TestServer.Run("gardenia classid"));
        }

        [Fact]
        public void KillWildKillsOnlyTieredCustomZombies()
        {
            TestServer.Run("gardenia spawn GARDENIAZombieRunnerTier1");
            TestServer.Run("gardenia spawn zombieBoe");
            World world = DedicatedServer.GameManager.World;
            // Tiered means a class starting with GARDENIAZombie and containing Tier; zombieBoe is
            // neither, so it must outlive the command.
            int tiered = world.Entities.list.Count(e => e.EntityClass.entityClassName.StartsWith("GARDENIAZombie") && e.EntityClass.entityClassName.Contains("Tier"));
            int others = world.Entities.list.Count - tiered;

            Assert.Contains("killwild — " + tiered + " GARDENIA zombie(s) killed.", TestServer.Run("gardenia killwild"));
            Assert.Equal(others, world.Entities.list.Count);
        }

        [Fact]
        public void UnknownSubCommandAndWrongAi01ArgumentGiveUsage()
        {
            Assert.Contains("Unknown sub-command: 'bogus'", TestServer.Run("gardenia bogus"));
            Assert.Contains("Usage: gardenia ai01 force", TestServer.Run("gardenia ai01 now"));
        }
    }
}
