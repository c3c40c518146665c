// Stand-in of the maker's SylanoCustomZombieQuests module; not the module. The mod only checks that this
// type is present.
namespace SylanoCustomZombieQuests
{
    public static class QuestTierMod
    {
    }
}
