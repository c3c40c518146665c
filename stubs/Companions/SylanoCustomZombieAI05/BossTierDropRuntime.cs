// Stand-in of the maker's SylanoCustomZombieAI05 module; not the module. Each event raises the biome's boss
// tier in the mod's BiomeBossTiers by one, up to 5.
using System;
using CompanionStandIn;
using GarroRel;

namespace SylanoCustomZombieAI05
{
    public static class BossTierDropRuntime
    {
        public static bool TriggerFromMaster(string biome, ref string message)
        {
            int tier = SpawnDebugPatcher.BiomeBossTiers.AddOrUpdate(biome, 1, (_, t) => Math.Min(5, t + 1));
            message = "boss tier in " + biome + " is now " + tier + " (event #" + ModuleEvents.Record(biome) + ")";
            return true;
        }

        public static string GetEventStatusReport() => ModuleEvents.Report("BossTierDrop");
    }
}
