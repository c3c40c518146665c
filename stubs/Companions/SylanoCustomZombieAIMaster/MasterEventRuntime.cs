// Stand-in of the maker's SylanoCustomZombieAIMaster module; not the module. It runs one event timer on a
// simulated clock that advances with real time times the simulation speed.
using System;
using System.Diagnostics;
using CompanionStandIn;

namespace SylanoCustomZombieAIMaster
{
    public static class MasterEventRuntime
    {
        private const double EventIntervalSeconds = 1800;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double _simulatedBefore;
        private static double _speed = 1;

        private static double Simulated => _simulatedBefore + Clock.Elapsed.TotalSeconds * _speed;

        public static string SetSimulationSpeed(double speed)
        {
            if (speed < 1 || speed > 1000)
                return "[GARDENIA-AIMaster] Speed must be 1-1000, got " + speed + ".";
            _simulatedBefore = Simulated;
            Clock.Restart();
            _speed = speed;
            return "[GARDENIA-AIMaster] Simulation speed x" + speed + ".";
        }

        public static string GetTimersReport()
        {
            double simulated = Simulated;
            return "speed x" + _speed + "\nnext master event in " + (int)(EventIntervalSeconds - simulated % EventIntervalSeconds) + "s (simulated " + (int)simulated + "s)";
        }

        public static string GetEventStatusReport() => ModuleEvents.Report("Master") + ", master events so far: " + (int)(Simulated / EventIntervalSeconds);
    }
}
