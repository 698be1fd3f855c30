/*
 * Stand-in for the game's flag store (GF): its dictionaries exist from the start, so it counts as
 * initialized from the start.
 */
namespace nel
{
    public partial class GF
    {
        static GF() { initted = true; }
    }
}
