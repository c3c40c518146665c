// Stand-in helper compiled into each companion-module stand-in; not the maker's code. It counts the events a
// module was asked to start, per biome, finds the player an event aims at, and starts a wilderness event by
// spawning the minions that the mod's own merged pools pick for the biome.
using System;
using System.Collections.Generic;
using System.Linq;
using GarroRel;
using UnityEngine;

namespace CompanionStandIn
{
    internal static class ModuleEvents
    {
        internal delegate bool MinionPicker(string biomeName, int mappedTier, out int classId, out string entityClass);

        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Records one event in the biome and returns how many this module has had there.
        internal static int Record(string biome)
        {
            lock (Counts)
            {
                Counts.TryGetValue(biome, out int n);
                Counts[biome] = ++n;
                return n;
            }
        }

        internal static string Report(string module)
        {
            lock (Counts)
                return module + " events: " + (Counts.Count == 0 ? "none yet" : string.Join(", ", Counts.Select(kv => kv.Key + "=" + kv.Value)));
        }

        internal static string BiomeOf(EntityPlayer player) =>
            SpawnDebugPatcher.GetBiomeNameAt(GameManager.Instance.World, (int)player.position.x, (int)player.position.z);

        // The sender's own player, else the first living player, in the biome when one is given.
        internal static EntityPlayer FindPlayer(CommandSenderInfo sender, string biome)
        {
            World world = GameManager.Instance?.World;
            if (world == null)
                return null;
            if (sender.RemoteClientInfo != null && world.GetEntity(sender.RemoteClientInfo.entityId) is EntityPlayer own)
                return own;
            return world.GetPlayers().FirstOrDefault(p => !p.IsDead() && (biome == null || string.Equals(BiomeOf(p), biome, StringComparison.OrdinalIgnoreCase)));
        }

        // Spawns three minions near the player at tier 5 plus the biome's hazard level.
        internal static bool StartWildernessEvent(string module, MinionPicker pick, EntityPlayer player, out string message)
        {
            if (player == null)
            {
                message = "no living player for the event";
                return false;
            }
            string biome = BiomeOf(player);
            SpawnDebugPatcher.BiomeEscalationLevels.TryGetValue(biome, out int hazard);
            int tier = 5 + hazard;
            if (!pick(biome, tier, out _, out string minion))
            {
                message = "no " + module + " minion at tier " + tier + " in " + biome;
                return false;
            }
            int spawned = 0;
            for (int i = 0; i < 3; i++)
                if (SpawnDebugPatcher.PublicTrySpawnEntityAtPosition(minion, player.position + new Vector3(6f, 0f, 2f * i), out _))
                    spawned++;
            message = module + " event #" + Record(biome) + " in " + biome + ": " + spawned + "x " + minion + " near player " + player.entityId;
            return spawned > 0;
        }
    }
}
