// Stand-in of the maker's SylanoCustomZombieAIDoomlord module; not the module. Its wilderness event spawns doomlord minions
// that the mod's merged pools pick for the player's biome.
using CompanionStandIn;
using GarroRel;

namespace SylanoCustomZombieAIDoomlord
{
    public static class DoomlordWildernessRuntime
    {
        public static bool TriggerFromMaster(string biome, ref string message) =>
            ModuleEvents.StartWildernessEvent("Doomlord", SpawnDebugPatcher.PublicTrySelectMergedDoomlordMinionClassId, ModuleEvents.FindPlayer(default, biome), out message);

        public static bool ForceEventNow(CommandSenderInfo sender, ref string message) =>
            ModuleEvents.StartWildernessEvent("Doomlord", SpawnDebugPatcher.PublicTrySelectMergedDoomlordMinionClassId, ModuleEvents.FindPlayer(sender, null), out message);

        public static string GetEventStatusReport() => ModuleEvents.Report("Doomlord");
    }
}
