// Stand-in of the maker's SylanoCustomZombieAI06 module; not the module. Its event turns on the mod's
// ghost-on-kill lock.
using CompanionStandIn;
using GarroRel;

namespace SylanoCustomZombieAI06
{
    public static class GhostMinionOnKillEvent
    {
        public static bool TriggerFromMaster(string biome, ref string message)
        {
            SpawnDebugPatcher.SetGhostOnKillActive(true);
            message = "ghost minions on kill active in " + biome + " (event #" + ModuleEvents.Record(biome) + ")";
            return true;
        }

        public static string GetEventStatusReport() => ModuleEvents.Report("GhostMinionOnKill");
    }
}
