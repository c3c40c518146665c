// Stand-in of the maker's SylanoCustomZombieAIGhost module; not the module. Its wilderness event spawns ghost minions
// that the mod's merged pools pick for the player's biome.
using CompanionStandIn;
using GarroRel;

namespace SylanoCustomZombieAIGhost
{
    public static class GhostWildernessRuntime
    {
        public static bool TriggerFromMaster(string biome, ref string message) =>
            ModuleEvents.StartWildernessEvent("Ghost", SpawnDebugPatcher.PublicTrySelectMergedGhostMinionClassId, ModuleEvents.FindPlayer(default, biome), out message);

        public static bool ForceEventNow(CommandSenderInfo sender, ref string message) =>
            ModuleEvents.StartWildernessEvent("Ghost", SpawnDebugPatcher.PublicTrySelectMergedGhostMinionClassId, ModuleEvents.FindPlayer(sender, null), out message);

        public static string GetEventStatusReport() => ModuleEvents.Report("Ghost");
    }
}
