/*
 * The body of a mod-declared custom NPC. It takes its stats from the declaration and its
 * character resource from the declaration's factory; a declaration with no health, negative mana,
 * or a factory that gives nothing or throws leaves the build failed.
 */
using CradleLoader.Res.Pxls;

namespace CradleLoader.AI
{
    internal sealed class CLCnpcBody : CLNpcBody
    {
        internal CLCnpcBody(CnpcRegistry.Entry entry, CLCnpcBody reuse)
            : base(reuse, entry.Declaration.Id, entry.Declaration.MaxHp, System.Math.Max(0, entry.Declaration.MaxMp))
        {
            if (entry.Declaration.MaxHp <= 0 || entry.Declaration.MaxMp < 0)
            {
                BuildFailed = true;
                return;
            }
            try
            {
                CharacterResource = entry.Resource();
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogWarning($"[NPC] CNPC {entry.Declaration.Id} character resource failed: {ex.Message}");
            }
            BuildFailed = CharacterResource == null;
        }

        /// <summary>The character resource the declaration supplied.</summary>
        internal PxlsCharacterHandle CharacterResource { get; }

        internal void SetVisible(bool visible) => NpcBodyVisibility.Set(this, visible);
    }
}
