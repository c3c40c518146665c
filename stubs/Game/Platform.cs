// Stand-in of the game's Platform namespace: the mod imports it but calls nothing in it.
namespace Platform
{
    public enum EPlatformIdentifier
    {
        None
    }
}
