// Stand-in of the maker's SylanoCustomZombieAI02 module; not the module. It keeps each biome's hazard level
// (0-5) in the mod's BiomeEscalationLevels, which the spawn hooks read.
using System;
using CompanionStandIn;
using GarroRel;

namespace SylanoCustomZombieAI02
{
    public static class HeatmapHazardEventsRuntime
    {
        public static bool SetHazardLevel(string biome, int level, ref string message)
        {
            if (level < 0 || level > 5)
            {
                message = "hazard level must be 0-5, got " + level;
                return false;
            }
            SpawnDebugPatcher.BiomeEscalationLevels[biome] = level;
            message = "hazard in " + biome + " is now " + level + " (change #" + ModuleEvents.Record(biome) + ")";
            return true;
        }

        internal static bool Step(string biome, int delta, ref string message)
        {
            SpawnDebugPatcher.BiomeEscalationLevels.TryGetValue(biome, out int level);
            return SetHazardLevel(biome, Math.Max(0, Math.Min(5, level + delta)), ref message);
        }
    }

    public static class HeatmapHazardIncreaseEvent
    {
        public static bool TriggerFromMaster(string biome, ref string message) => HeatmapHazardEventsRuntime.Step(biome, 1, ref message);
    }

    public static class HeatmapHazardDecreaseEvent
    {
        public static bool TriggerFromMaster(string biome, ref string message) => HeatmapHazardEventsRuntime.Step(biome, -1, ref message);
    }
}
