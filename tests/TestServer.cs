// Starts the server stand-in once for all tests and runs console lines on it, returning what they printed.
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarroRel.Tests
{
    internal static class TestServer
    {
        private static readonly object StartLock = new object();
        private static bool _started;

        public static void EnsureStarted()
        {
            lock (StartLock)
            {
                if (_started)
                    return;
                Capture(() => DedicatedServer.Start(Path.Combine(AppContext.BaseDirectory, "Mods")));
                _started = true;
            }
        }

        public static string Run(string line)
        {
            EnsureStarted();
            return Capture(() => SdtdConsole.Instance.ExecuteLine(line, new CommandSenderInfo()));
        }

        public static string Frames(int count)
        {
            EnsureStarted();
            return Capture(() =>
            {
                for (int i = 0; i < count; i++)
                    DedicatedServer.GameManager.Update();
            });
        }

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
