// Stand-in of the maker's SylanoCustomZombieAI01 module; not the module. A forced mega-horde spawns the mod's
// event boss and its escorts next to the player.
using CompanionStandIn;
using GarroRel;
using UnityEngine;

namespace SylanoCustomZombieAI01
{
    public static class MegaHordeRuntime
    {
        public static bool ForceMegaHordeNow(CommandSenderInfo sender, ref string message)
        {
            EntityPlayer player = ModuleEvents.FindPlayer(sender, null);
            if (player == null)
            {
                message = "no living player for the horde";
                return false;
            }
            Vector3 at = player.position + new Vector3(10f, 0f, 0f);
            int gameStage = SpawnDebugPatcher.GetHighestPlayerGsNearPosition(at, 50f);
            if (!SpawnDebugPatcher.TrySpawnEventBoss(at, gameStage, out string boss))
            {
                message = "no boss for game stage " + gameStage;
                return false;
            }
            SpawnDebugPatcher.SpawnHeatmapEscortZombies(at, gameStage, 1, SpawnDebugPatcher.Settings.HeatmapEvents.EscortZombieCount);
            message = "mega-horde #" + ModuleEvents.Record(ModuleEvents.BiomeOf(player)) + ": " + boss + " with escorts at gs " + gameStage;
            return true;
        }

        public static string GetEventStatusReport() => ModuleEvents.Report("MegaHorde");
    }
}
