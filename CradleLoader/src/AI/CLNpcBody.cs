/*
 * The loader's plain custom NPC body for "custom.basic": a caster with fixed stats. A body offered
 * for reuse passes on its key, position and remaining health. BuildFailed stays false for this
 * body; CLCnpcBody sets it when a declaration's data is unusable.
 */
namespace CradleLoader.AI
{
    internal class CLNpcBody : CLCasterBody
    {
        private const int BasicHp = 100;
        private const int BasicMp = 100;
        private static int count;

        protected bool BuildFailed;

        internal CLNpcBody(CLNpcBody reuse) : this(reuse, BuiltInNpcIds.CustomBasic, BasicHp, BasicMp)
        {
        }

        protected CLNpcBody(CLNpcBody reuse, string id, int maxHp, int maxMp)
        {
            // A fresh body waits off screen at (-150, -150), as the scripted heroine does.
            key = reuse?.key ?? id + "_" + ++count;
            maxhp = maxHp;
            maxmp = maxMp;
            hp = reuse != null ? System.Math.Min(reuse.hp, maxhp) : maxhp;
            mp = reuse != null ? System.Math.Min(reuse.mp, maxmp) : maxmp;
            setTo(reuse?.x ?? -150f, reuse?.y ?? -150f);
        }

        internal bool BuildFailedPublic => BuildFailed;
    }
}
