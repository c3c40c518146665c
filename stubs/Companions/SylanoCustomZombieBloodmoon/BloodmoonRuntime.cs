// Stand-in of the maker's SylanoCustomZombieBloodmoon module; not the module. The blood-moon boss chance
// grows by one percent per 20 game stages above 100, up to 50 %.
using System;

namespace SylanoCustomZombieBloodmoon
{
    public static class BloodmoonRuntime
    {
        public static double GetBloodMoonBossChancePercent(int gameStage) => Math.Max(0, Math.Min(50, (gameStage - 100) / 20.0));
    }
}
