/* Stand-in for the game's enemies (nel): each step an enemy lets its native AI (NAI) think, as the game's own
 * enemies do from their runPre. */
using System.Runtime.CompilerServices;

namespace nel
{
    public partial class NelEnemy
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void runPre()
        {
            base.runPre();
            getAI().consider(1f, TS);
        }
    }
}
