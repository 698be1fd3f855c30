/* Stand-in for the enhancer icons (nel.ENHA.SqImgIcon) and the skill pictures (the first sequence of nel.SkillManager.PPose)
 * as the game's assets give them: each one sequence whose frame shows an image cut from its own 128x128 RGBA32 atlas.
 * Plain data. */
namespace nel
{
    public partial class ENHA
    {
        static ENHA() => SqImgIcon = IconSheet.Sequence("enhancer_icons", "enhancer", "enhancer_hp", 16);
    }

    public partial class SkillManager
    {
        static SkillManager() => PPose = IconSheet.Sequence("skill_pictures", "skill", "skill_dash", 32).pPose;
    }
}
