// Stand-in of the maker's SylanoCustomZombieAI03 module; not the module. Its event turns on the mod's
// kill-replacement for ten minutes.
using CompanionStandIn;
using GarroRel;

namespace SylanoCustomZombieAI03
{
    public static class SpawnReplaceOnKillEvent
    {
        public static bool TriggerFromMaster(string biome, ref string message)
        {
            ModuleEvents.Record(biome);
            return SpawnDebugPatcher.SetKillReplacementEvent(10, "AI03 in " + biome, out message);
        }
    }
}
