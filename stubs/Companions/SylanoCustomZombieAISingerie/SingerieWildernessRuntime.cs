// Stand-in of the maker's SylanoCustomZombieAISingerie module; not the module. Its wilderness event spawns singerie minions
// that the mod's merged pools pick for the player's biome.
using CompanionStandIn;
using GarroRel;

namespace SylanoCustomZombieAISingerie
{
    public static class SingerieWildernessRuntime
    {
        public static bool TriggerFromMaster(string biome, ref string message) =>
            ModuleEvents.StartWildernessEvent("Singerie", SpawnDebugPatcher.PublicTrySelectMergedSingerieMinionClassId, ModuleEvents.FindPlayer(default, biome), out message);

        public static bool ForceEventNow(CommandSenderInfo sender, ref string message) =>
            ModuleEvents.StartWildernessEvent("Singerie", SpawnDebugPatcher.PublicTrySelectMergedSingerieMinionClassId, ModuleEvents.FindPlayer(sender, null), out message);

        public static string GetEventStatusReport() => ModuleEvents.Report("Singerie");
    }
}
