/*
 * A heroine body driven by script instead of player keys. newGame sets fixed stats and builds its
 * managers, and createAnimator installs an NPC animator. Every input query answers false, so base
 * movement code reading them sees no keys held, pressed or released. Movement intent instead comes
 * from Skill.runPre on each refine step. A static counter records whether any instance is
 * currently inside appear.
 */
using m2d;
using XX;
using nel;

namespace CradleLoader.AI
{
    public partial class ScriptedNoel : PRMain
    {
        public const string DefinitionId = "noel.scripted";
        /// <summary>
        /// Shared by all instances and incremented per nested appear call. IsAppearing is true
        /// while any call is running.
        /// </summary>
        private static int appearing;
        public ScriptedNoelInput HeldInput { get; set; }
        public ScriptedNoelInput PressedInput { get; set; }
        public ScriptedNoelInput ReleasedInput { get; set; }
        internal static bool IsAppearing => appearing > 0;

        public override void newGame()
        {
            // Stats are set before base.newGame runs, each also becoming its maximum.
            hp = maxhp = 150;
            mp = maxmp = 200;
            // EpCon and VO are created only when absent, so a repeated newGame keeps them. BetoMng
            // is made only together with the first VO.
            if (EpCon == null)
                EpCon = new EpManager(this);
            if (VO == null)
            {
                VO = new PrVoiceController(this, MTR.VcNoelSource, snd_key + ".voice");
                BetoMng = new BetobetoManager("noel");
            }
            // Base setup runs once stats and managers exist, and the resets follow it. AbsorbCon
            // is replaced with a new container of 5 on every call.
            base.newGame();
            Ser.clear();
            EpCon.newGame();
            EggCon.newGame(false);
            GaugeBrk.reset();
            AbsorbCon = new AbsorbManagerContainer(5, this);
        }

        public override void createAnimator(ref PrAnimator animator)
        {
            var core = Mp.M2D.createBasicPxlAnimatorForRenderTicket(this, "noel", "stand", false, DRAW_ORDER.CHARACTER);
            // The animator core is rebuilt on every call. The pose shuffler and NPC animator are
            // only created when no animator was passed in.
            if (animator == null)
            {
                SfPose = new AnimationShuffler(this);
                animator = CreateNoelAnimator(core, MTR.PConNoelAnim);
            }
            animator.initS(core);
        }

        protected PrAnimator CreateNoelAnimator(M2PxlAnimatorRT animator, PrPoseContainer poses)
        {
            return new NpcAnimator(this, animator, poses);
        }

        public override void appear(Map2d map)
        {
            appearing++;
            // The decrement sits in finally, so a throwing base.appear cannot leave IsAppearing
            // stuck true. UP is then destructed and cleared.
            try { base.appear(map); }
            finally { appearing--; }
            UP?.destruct();
            UP = null;
        }

        /// <summary>
        /// Ignores the flag and takes manip from Skill.runPre rather than from key state.
        /// </summary>
        public override void refineMoveKey(bool ignore_keypushdown = false) => manip = Skill.runPre();

        /// <summary>
        /// All direction, jump, run and targeting queries report nothing, whatever press or frame
        /// window is asked.
        /// </summary>
        public override bool isRO(int press = 0, bool ignore_lockmove = false) => false;
        public override bool isLO(int press = 0, bool ignore_lockmove = false) => false;
        public override bool isTO(int press = 0) => false;
        public override bool isBO(int press = 0) => false;
        public override bool isJumpO(int press = 0) => false;
        public override bool isRunO() => false;
        public override bool isRU() => false;
        public override bool isLU() => false;
        public override bool isRU(int holded_alloc, bool kill_flag = true) => false;
        public override bool isLU(int holded_alloc, bool kill_flag = true) => false;
        public override bool isTU() => false;
        public override bool isBU() => false;
        public override bool isJumpU() => false;
        public override bool isRP(int press_max = 1, bool ignore_lockmove = false) => false;
        public override bool isLP(int press_max = 1, bool ignore_lockmove = false) => false;
        public override bool isTP(int press_max = 1) => false;
        public override bool isBP(int press_max = 1) => false;
        public override bool isTargettingU(int alloc_frame = 1) => false;
        public override bool isJumpPD(int alloc_frame = 1) => false;
        public override bool isRunningRO(out bool stick_over) { stick_over = false; return false; }
        public override bool isRunningLO(out bool stick_over) { stick_over = false; return false; }
        public override bool isRunningPD(int alloc_frame = 1) => false;
        public override bool isRunningU(int alloc_frame = 1) => false;
        /// <summary>
        /// Vibration and UI handling do nothing.
        /// </summary>
        public override void PadVib(string vib_key, float level = 1f) { }
        public override bool runUi() => false;
        /// <summary>
        /// Reports HITTYPE.ALL for every ray.
        /// </summary>
        public override HITTYPE getHitType(M2Ray ray) => HITTYPE.ALL;
    }
}
