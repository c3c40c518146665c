// Starts the server stand-in once for all tests and runs console lines on it, returning what they printed.
using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarroRel.Tests
{
    internal static class TestServer
    {
        // Starts the server before any test touches the mod's types, so the mod is the copy the server loads
        // from its Mods folder, as in the game, and not the one beside the tests.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void StartBeforeTests() =>
            Capture(() => DedicatedServer.Start(Path.Combine(AppContext.BaseDirectory, "Mods")));

        public static string Run(string line)
        {
            return Capture(() => SdtdConsole.Instance.ExecuteLine(line, new CommandSenderInfo()));
        }

        public static string Frames(int count)
        {
            return Capture(() =>
            {
                for (int i = 0; i < count; i++)
                    DedicatedServer.GameManager.Update();
            });
        }

        // Removes every creature but the players, leaving the biome spawner room under its cap.
        public static void ClearCreatures()
        {
            World world = DedicatedServer.GameManager.World;
            Capture(() => world.Entities.list.Where(e => !(e is EntityPlayer)).ToList().ForEach(world.RemoveEntity));
        }

        // Ends the mod's kill-replacement event, which has no switch of its own and lasts at least a minute.
        public static void EndKillReplacement() =>
            typeof(SpawnDebugPatcher).GetField("_killReplacementActive", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);

        public static string Capture(Action action)
        {
            lock (DedicatedServer.Lock)
            {
                TextWriter old = Console.Out;
                var writer = new StringWriter();
                Console.SetOut(writer);
                try { action(); }
                finally { Console.SetOut(old); }
                return writer.ToString();
            }
        }
    }
}
