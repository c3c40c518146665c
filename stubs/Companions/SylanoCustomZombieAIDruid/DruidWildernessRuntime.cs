// Stand-in of the maker's SylanoCustomZombieAIDruid module; not the module. Its wilderness event spawns druid minions
// that the mod's merged pools pick for the player's biome.
using CompanionStandIn;
using GarroRel;

namespace SylanoCustomZombieAIDruid
{
    public static class DruidWildernessRuntime
    {
        public static bool TriggerFromMaster(string biome, ref string message) =>
            ModuleEvents.StartWildernessEvent("Druid", SpawnDebugPatcher.PublicTrySelectMergedDruidMinionClassId, ModuleEvents.FindPlayer(default, biome), out message);

        public static bool ForceEventNow(CommandSenderInfo sender, ref string message) =>
            ModuleEvents.StartWildernessEvent("Druid", SpawnDebugPatcher.PublicTrySelectMergedDruidMinionClassId, ModuleEvents.FindPlayer(sender, null), out message);

        public static string GetEventStatusReport() => ModuleEvents.Report("Druid");
    }
}
