/*
 * Creates a spell for an AI caster through the game's MGC and decides which sides it can hit. If
 * the caster is not a live M2MagicCaster, the id has no non-zero numeric id, or the NelM2DBase
 * core or its MGC is missing, it returns null.
 */
namespace CradleLoader.AI;

/// Shared native MagicCircle creation for AI tree casters.
internal static class AiMagic
{
    internal static nel.MagicItem Cast(m2d.M2Attackable caster, string magicId)
    {
        var magicCaster = caster as nel.M2MagicCaster;
        if (magicCaster == null || caster.destructed || !caster.is_alive) { return null; }
        if (string.IsNullOrEmpty(magicId)) { return null; }

        int numericId = CradleLoader.Magic.MagicAPI.GetNumericId(magicId);
        if (numericId == 0) { return null; }
        if (!(m2d.M2DBase.Instance is nel.NelM2DBase core) || core.MGC == null) { return null; }

        // An explicit faction decides the side bits. Otherwise a NelEnemy keeps its own mg_hit, an
        // M2AttackableP gets HIT_PLAYER, and anything else gets HIT_ENEMY.
        nel.MGHIT side;
        if (HasExplicitFaction(caster)) { side = (nel.MGHIT)AiFactions.SideBits(AiFactions.Of(caster)); }
        else
        {
            side = caster is nel.NelEnemy enemy ? enemy.mg_hit
                : caster is m2d.M2AttackableP ? nel.MGHIT.HIT_PLAYER
                : nel.MGHIT.HIT_ENEMY;
        }
        // CRADLE_TARGETED is always added to the chosen side.
        return core.MGC.setMagic(magicCaster, (nel.MGKIND)numericId, side | nel.MGHIT.CRADLE_TARGETED);
    }
    private static bool HasExplicitFaction(m2d.M2Attackable caster)
    {
        if (AiFactions.TryGetFaction(caster, out _)) { return true; }
        // A registered NPC counts only when it has a DefaultFaction set.
        return AIActorRegistry.Find(caster) is AINpc { DefaultFaction: not null };
    }
}
