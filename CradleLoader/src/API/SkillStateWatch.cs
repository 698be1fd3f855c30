/*
 * Tracks each skill's obtained flag, enabled flag and manip_bits between observations and
 * publishes one SkillChanged event per skill whose values changed. Every pass stores the current
 * values of each non-null skill in last. The publish flag only decides whether differences are
 * reported. Nothing is kept while there is no dictionary or no subscriber, so the first pass after
 * that only records a baseline.
 */
using System.Collections.Generic;
using nel;

namespace CradleLoader.API
{
    internal sealed class SkillStateWatch : GameStateWatch
    {
        internal static readonly SkillStateWatch Instance = new SkillStateWatch();
        private readonly Dictionary<PrSkill, (bool Obtained, bool Enabled, byte Manipulations)> last = new Dictionary<PrSkill, (bool Obtained, bool Enabled, byte Manipulations)>();

        private SkillStateWatch() : base("Skill state changed") { }

        protected override bool Observe(bool publish)
        {
            var dictionary = SkillManager.getSkillDictionary();
            if (dictionary == null || !GameCallbackChannels.SkillChanged.HasSubscribers)
            {
                // Dropping the baseline means changes made while nobody listened are never
                // reported: a skill obtained with no subscriber is just recorded as obtained on
                // the next pass.
                last.Clear();
                return false;
            }
            // XX.NDic<TValue> : Dictionary<string, TValue>でIEnumerable<KeyValuePair>なのでそのまま回す
            List<SkillChangedEventArgs> changes = null;
            foreach (var pair in dictionary)
            {
                var skill = pair.Value;
                if (skill == null) continue;
                bool obtained = CLAPI.Game.Skills.IsObtained(skill);
                bool enabled = skill.enabled;
                byte manipulations = skill.manip_bits;
                var seen = last.TryGetValue(skill, out var former);
                // The snapshot is updated before the checks below, so a pass with publish false
                // still moves the baseline forward.
                last[skill] = (obtained, enabled, manipulations);
                if (!publish || !seen) continue;
                if (former.Obtained == obtained && former.Enabled == enabled && former.Manipulations == manipulations) continue;
                (changes ?? (changes = new List<SkillChangedEventArgs>()))
                    .Add(new SkillChangedEventArgs(skill, former.Obtained, obtained, former.Enabled, enabled, former.Manipulations, manipulations));
            }
            // Events go out only after the loop, when every entry in last is current; each lambda
            // captures its own change because a foreach variable is new on every iteration.
            if (changes != null)
                foreach (var change in changes)
                    GameCallbackChannels.SkillChanged.Publish(() => change);
            return true;
        }
    }
}
