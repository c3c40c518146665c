// Stand-in of the maker's SylanoCustomZombieForestSafe module; not the module. The pine forest is the safe
// biome, where the mod keeps the game's own spawns.
using System;

namespace SylanoCustomZombieForestSafe
{
    public static class ForestSafeZoneRuntime
    {
        public static bool IsSafeBiome(string biome) =>
            string.Equals(biome, "pine_forest", StringComparison.OrdinalIgnoreCase) || string.Equals(biome, "forest", StringComparison.OrdinalIgnoreCase);
    }
}
