// Stand-in of the maker's SylanoCustomZombieAI04 module; not the module. Its x2, x4 and x6 events set the
// mod's spawn-rate multiplier for ten minutes.
using CompanionStandIn;
using GarroRel;

namespace SylanoCustomZombieAI04
{
    internal static class Airdrop
    {
        internal static bool Start(int multiplier, string biome, out string message)
        {
            ModuleEvents.Record(biome);
            return SpawnDebugPatcher.SetTemporarySpawnRateMultiplier(multiplier, 10, "AI04 x" + multiplier + " in " + biome, out message);
        }
    }

    public static class AirdropEventX2
    {
        public static bool TriggerFromMaster(string biome, ref string message) => Airdrop.Start(2, biome, out message);
    }

    public static class AirdropEventX4
    {
        public static bool TriggerFromMaster(string biome, ref string message) => Airdrop.Start(4, biome, out message);
    }

    public static class AirdropEventX6
    {
        public static bool TriggerFromMaster(string biome, ref string message) => Airdrop.Start(6, biome, out message);
    }
}
