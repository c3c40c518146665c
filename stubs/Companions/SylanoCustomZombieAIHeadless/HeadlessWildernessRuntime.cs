// Stand-in of the maker's SylanoCustomZombieAIHeadless module; not the module. Its wilderness event spawns headless minions
// that the mod's merged pools pick for the player's biome.
using CompanionStandIn;
using GarroRel;

namespace SylanoCustomZombieAIHeadless
{
    public static class HeadlessWildernessRuntime
    {
        public static bool TriggerFromMaster(string biome, ref string message) =>
            ModuleEvents.StartWildernessEvent("Headless", SpawnDebugPatcher.PublicTrySelectMergedHeadlessMinionClassId, ModuleEvents.FindPlayer(default, biome), out message);

        public static bool ForceEventNow(CommandSenderInfo sender, ref string message) =>
            ModuleEvents.StartWildernessEvent("Headless", SpawnDebugPatcher.PublicTrySelectMergedHeadlessMinionClassId, ModuleEvents.FindPlayer(sender, null), out message);

        public static string GetEventStatusReport() => ModuleEvents.Report("Headless");
    }
}
