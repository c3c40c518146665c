// Stand-in of the maker's SylanoCustomZombieAIArcher module; not the module. Its wilderness event spawns archer minions
// that the mod's merged pools pick for the player's biome.
using CompanionStandIn;
using GarroRel;

namespace SylanoCustomZombieAIArcher
{
    public static class ArcherWildernessRuntime
    {
        public static bool TriggerFromMaster(string biome, ref string message) =>
            ModuleEvents.StartWildernessEvent("Archer", SpawnDebugPatcher.PublicTrySelectMergedArcherMinionClassId, ModuleEvents.FindPlayer(default, biome), out message);

        public static bool ForceEventNow(CommandSenderInfo sender, ref string message) =>
            ModuleEvents.StartWildernessEvent("Archer", SpawnDebugPatcher.PublicTrySelectMergedArcherMinionClassId, ModuleEvents.FindPlayer(sender, null), out message);

        public static string GetEventStatusReport() => ModuleEvents.Report("Archer");
    }
}
