// Stand-in of the maker's SylanoCustomZombieNemesis module; not the module. A nemesis is a named creature
// spawned for a player; the manager keeps each one's entity, owner and struggle count.
using System.Collections.Generic;
using System.Linq;
using GarroRel;
using UnityEngine;

namespace SylanoCustomZombieNemesis
{
    public static class NemesisManager
    {
        private const string NemesisClass = "GARDENIAZombieBossTier2";

        private sealed class Nemesis
        {
            public string Name;
            public string OwnerId;
            public int EntityId;
            public int Struggles;
        }

        private static readonly List<Nemesis> Nemeses = new List<Nemesis>();
        private static int _speedMinutes = 30;

        private static Entity EntityOf(Nemesis n) => GameManager.Instance.World.GetEntity(n.EntityId);

        private static string Line(Nemesis n) =>
            n.Name + " (entity " + n.EntityId + ", owner " + n.OwnerId + ", struggles " + n.Struggles + (EntityOf(n) == null ? ", dead)" : ", alive)");

        public static string CmdList() =>
            Nemeses.Count == 0 ? "[Nemesis] none" : string.Join("\n", Nemeses.Select(n => "[Nemesis] " + Line(n)));

        public static string CmdStatus() =>
            "[Nemesis] " + Nemeses.Count + " nemeses, " + Nemeses.Count(n => EntityOf(n) != null) + " alive, struggle every " + _speedMinutes + " min";

        public static string CmdWho(string ownerId)
        {
            List<Nemesis> own = Nemeses.Where(n => n.OwnerId == ownerId).ToList();
            return own.Count == 0 ? "[Nemesis] no nemesis hunts " + ownerId : string.Join("\n", own.Select(n => "[Nemesis] " + Line(n)));
        }

        public static string CmdForceStruggle()
        {
            List<Nemesis> alive = Nemeses.Where(n => EntityOf(n) != null).ToList();
            alive.ForEach(n => n.Struggles++);
            return "[Nemesis] struggle forced for " + alive.Count + " nemeses";
        }

        public static string CmdForceSpawn(string name, EntityPlayer player)
        {
            if (!SpawnDebugPatcher.PublicTrySpawnEntityAtPositionWithEntityId(NemesisClass, player.position + new Vector3(0f, 0f, 8f), out int entityId, out string message))
                return "[Nemesis] spawn failed: " + message;
            Nemeses.RemoveAll(n => n.Name == name);
            Nemeses.Add(new Nemesis { Name = name, OwnerId = player.entityId.ToString(), EntityId = entityId });
            return "[Nemesis] " + name + " spawned as entity " + entityId + " for player " + player.entityId;
        }

        public static string CmdWhere(string name)
        {
            Nemesis n = Nemeses.FirstOrDefault(x => x.Name == name);
            Entity e = n == null ? null : EntityOf(n);
            if (e == null)
                return "[Nemesis] " + name + (n == null ? " is unknown" : " is dead");
            return "[Nemesis] " + name + " at (" + (int)e.position.x + ", " + (int)e.position.y + ", " + (int)e.position.z + ")";
        }

        public static string CmdSpeed(int minutes)
        {
            if (minutes > 0)
                _speedMinutes = minutes;
            return "[Nemesis] struggle every " + _speedMinutes + " min";
        }
    }
}
