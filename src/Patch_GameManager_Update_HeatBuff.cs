/*
 * Harmony runs Postfix after each GameManager.Update call, handing every frame to the heat-buff
 * loop.
 */
using HarmonyLib;

namespace GarroRel
{
    [HarmonyPatch(typeof(GameManager), "Update")]
    internal static class Patch_GameManager_Update_HeatBuff
    {
        internal static void Postfix()
        {
            SpawnDebugPatcher.GameManagerHeatBuffLoopPostfix();
        }
    }
}
