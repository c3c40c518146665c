// Stand-in of the maker's SylanoCustomZombieEvents module; not the module. It keeps a kill count per heatmap
// cell (the mod's cell size); a cell's heat is its kills times the configured gain, capped at 100 %.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GarroRel;
using UnityEngine;

namespace SylanoCustomZombieEvents
{
    public static class HeatmapConfig
    {
        public static float WarnHeatPercent;
        public static float KillHeatGainPercent;
        public static float HeatDecayPerMinute;
        public static float CooldownSeconds;
        public static float NotifyRadiusMeters;
        public static float TickIntervalSeconds;
        public static float DecayDelaySeconds;
        public static int EscortZombieCount;
        public static bool StormEnabled;
        public static bool StormHeatmapEnabled;
        public static int StormHeatmapEscalationLevel;
    }

    public static class HeatmapGrid
    {
        internal static readonly Dictionary<(int x, int z), int> Kills = new Dictionary<(int x, int z), int>();

        internal static (int x, int z) CellOf(Vector3 pos) =>
            ((int)Math.Floor(pos.x / SpawnDebugPatcher.HeatmapCellSize), (int)Math.Floor(pos.z / SpawnDebugPatcher.HeatmapCellSize));

        internal static float HeatOf(int kills) => Math.Min(100f, kills * HeatmapConfig.KillHeatGainPercent);

        public static float GetBiomeHeatPercent(string biome)
        {
            float size = SpawnDebugPatcher.HeatmapCellSize;
            return Kills.Where(c => string.Equals(SpawnDebugPatcher.GetBiomeNameAt(GameManager.Instance.World, (int)((c.Key.x + 0.5f) * size), (int)((c.Key.z + 0.5f) * size)), biome, StringComparison.OrdinalIgnoreCase))
                .Select(c => HeatOf(c.Value)).DefaultIfEmpty(0f).Max();
        }
    }

    public static class HeatmapConsoleApi
    {
        public static string GetStatus(Vector3 pos, int radius)
        {
            var (cx, cz) = HeatmapGrid.CellOf(pos);
            HeatmapGrid.Kills.TryGetValue((cx, cz), out int kills);
            var sb = new StringBuilder("[Heatmap] cell (" + cx + "," + cz + ") kills=" + kills + " heat=" + HeatmapGrid.HeatOf(kills) + "% warn at " + HeatmapConfig.WarnHeatPercent + "%");
            foreach (var c in HeatmapGrid.Kills.Where(c => c.Key != (cx, cz) && Math.Abs(c.Key.x - cx) <= radius && Math.Abs(c.Key.z - cz) <= radius))
                sb.Append("\n[Heatmap] cell (" + c.Key.x + "," + c.Key.z + ") kills=" + c.Value + " heat=" + HeatmapGrid.HeatOf(c.Value) + "%");
            return sb.ToString();
        }

        public static string SetKills(Vector3 pos, int kills)
        {
            var cell = HeatmapGrid.CellOf(pos);
            HeatmapGrid.Kills[cell] = Math.Max(0, kills);
            return "[Heatmap] cell (" + cell.x + "," + cell.z + ") kills set to " + HeatmapGrid.Kills[cell];
        }

        public static string Reset(Vector3 pos)
        {
            var cell = HeatmapGrid.CellOf(pos);
            return "[Heatmap] cell (" + cell.x + "," + cell.z + ") " + (HeatmapGrid.Kills.Remove(cell) ? "reset" : "had no kills");
        }
    }
}
