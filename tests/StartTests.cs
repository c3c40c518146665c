/*
 * Checks that the server loaded one mod, patched the random-group lookup with its postfix, and
 * registered a gardenia command whose help mentions status.
 */
using HarmonyLib;
using Xunit;

namespace GarroRel.Tests
{
    public class StartTests
    {
        [Fact]
        public void ModStartsThroughServerAndAnswersHelp()
        {
            // TestServer's module initializer has already started the server from its Mods folder,
            // so the mod is loaded before this runs.
            Assert.Single(DedicatedServer.Mods);
            Patches patches = Harmony.GetPatchInfo(typeof(EntityGroups).GetMethod(nameof(EntityGroups.GetRandomFromGroup)));
            Assert.Contains(patches.Postfixes, p => p.PatchMethod.Name == "GetRandomFromGroupPostfix");
            Assert.True(SdtdConsole.Instance.Commands.ContainsKey("gardenia"));
            Assert.Contains("gardenia status", TestServer.Run("gardenia help"));
        }
    }
}
