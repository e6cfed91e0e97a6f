// Stand-in for MelonLoader's mod base class.
namespace MelonLoader
{
    public abstract class MelonMod
    {
    }
}
