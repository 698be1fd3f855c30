/*
 * The sample mod's custom magic: a spark whose script waits three frames and then hits the enemy
 * nearest its caster (the sample.spark behaviour casts it), a fizzle whose script throws as it
 * names an image its Res/ lacks, and one under an id the loader refuses.
 */
using System.Linq;
using System.Threading.Tasks;
using CradleLoader.Magic;
using CradleLoader.Magic.Runtime;
using m2d;
using nel;
using UnityEngine;

namespace SampleMod
{
    [CLMagic("sample.spark", Name = "Spark")]
    public static class Spark
    {
        public static async Task Cast(MagicCast cast)
        {
            await cast.Frames(3);
            Vector2 from = cast.Caster.getCenter();
            NelEnemy target = cast.World.Enemies.Where(e => (object)e != cast.Caster)
                .OrderBy(e => Vector2.Distance(e.getCenter(), from)).FirstOrDefault();
            HITTYPE hittype = HITTYPE.UNKNOWN;
            target?.applyDamage(new NelAttackInfo { AttackFrom = cast.Caster as M2Attackable, hpdmg0 = 5 }, ref hittype, false);
        }
    }

    [CLMagic("sample.fizzle", Name = "Fizzle")]
    public static class Fizzle
    {
        public static async Task Cast(MagicCast cast)
        {
            await cast.NextTick();
            using var texture = cast.Texture("magic/fizzle.png");
        }
    }

    [CLMagic("9 lives")]
    public static class BadMagic
    {
        public static Task Cast(MagicCast cast) => Task.CompletedTask;
    }
}
