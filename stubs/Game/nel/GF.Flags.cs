/* Stand-in for the game's named progress flags and counters (GF): a new game defines them, all
 * cleared, and GF counts as initialized from then on. */
namespace nel
{
    public partial class GF
    {
        private static readonly string[] Anamed_b = { "intro_seen", "shop_open" };
        private static readonly string[] Anamed_c = { "enemies_defeated" };

        internal static void initNamed()
        {
            Onamed_b.Clear();
            Onamed_c.Clear();
            foreach (string key in Anamed_b) Onamed_b[key] = false;
            foreach (string key in Anamed_c) Onamed_c[key] = 0u;
            initted = true;
        }
    }
}
