// Stand-in of the maker's SylanoCustomZombieAI00 module; not the module. It holds the follower settings
// that the mod pushes into it at start and on `gardenia settings`.
namespace SylanoCustomZombieAI
{
    public static class FollowerTick
    {
        public static float FollowRadiusMeters;
        public static float DetachPlayerRadiusMeters;
        public static float TickIntervalSeconds;
        public static float GroupExpirySeconds;
    }
}
