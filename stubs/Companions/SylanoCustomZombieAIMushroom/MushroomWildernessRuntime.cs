// Stand-in of the maker's SylanoCustomZombieAIMushroom module; not the module. Its wilderness event spawns mushroom minions
// that the mod's merged pools pick for the player's biome.
using CompanionStandIn;
using GarroRel;

namespace SylanoCustomZombieAIMushroom
{
    public static class MushroomWildernessRuntime
    {
        public static bool TriggerFromMaster(string biome, ref string message) =>
            ModuleEvents.StartWildernessEvent("Mushroom", SpawnDebugPatcher.PublicTrySelectMergedMushroomMinionClassId, ModuleEvents.FindPlayer(default, biome), out message);

        public static bool ForceEventNow(CommandSenderInfo sender, ref string message) =>
            ModuleEvents.StartWildernessEvent("Mushroom", SpawnDebugPatcher.PublicTrySelectMergedMushroomMinionClassId, ModuleEvents.FindPlayer(sender, null), out message);

        public static string GetEventStatusReport() => ModuleEvents.Report("Mushroom");
    }
}
