/*
 * Callbacks of the sample mod's add-on documents (Package/Data/Addons): each type's full name is
 * its document's Id. They count their calls and keep the last event, for the tests to read.
 */
using CradleLoader.Addons.Runtime;

namespace SampleMod
{
    public static class Cake
    {
        public static int Eaten;
        public static IFoodEaten Last;

        public static void OnEat(IFoodEaten eaten)
        {
            Eaten++;
            Last = eaten;
        }
    }

    public static class Bomb
    {
        public static int Explosions;
        public static IGrenadeExplosion Last;

        public static void OnExplode(IGrenadeExplosion explosion)
        {
            Explosions++;
            Last = explosion;
        }
    }

    public static class Potion
    {
        public static int Used;
        public static IItemUsed Last;

        public static void OnUse(IItemUsed used)
        {
            Used++;
            Last = used;
        }
    }

    public static class Dash
    {
        public static int Enabled, Triggered;

        public static void OnEnable() => Enabled++;

        public static void OnTrigger() => Triggered++;
    }

    public static class Charm
    {
        public static int Enabled;

        public static void OnEnable() => Enabled++;
    }
}
