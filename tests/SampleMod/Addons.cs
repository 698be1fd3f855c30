/*
 * Callbacks of the sample mod's add-on documents (Package/Data/Addons): each type's full name is
 * its document's Id. They count their calls and keep the last event, for the tests to read.
 */
using CradleLoader.Addons.Runtime;

namespace SampleMod
{
    public class Cake
    {
        public static int Eaten;
        public static IFoodEaten Last;

        public static void OnEat(IFoodEaten eaten)
        {
            Eaten++;
            Last = eaten;
        }
    }

    public class Bomb
    {
        public static int Explosions;
        public static IGrenadeExplosion Last;

        public static void OnExplode(IGrenadeExplosion explosion)
        {
            Explosions++;
            Last = explosion;
        }
    }

    public class Dash
    {
        public static int Enabled, Triggered;

        public void OnEnable() => Enabled++;

        public void OnTrigger() => Triggered++;
    }
}
