/*
 * Wraps a scripted event character whose movement comes from move patterns. Taking control stores
 * the current MPat and installs an AiNpcMovePat. Releasing control restores the stored pattern and
 * then re-issues any pattern recorded through RememberNativePattern. Recorded patterns live in a
 * weak table keyed by the event and shared by all bodies. Health, mana and damage are inert stubs.
 */
using System.Runtime.CompilerServices;
using m2d;
using XX;

namespace CradleLoader.AI
{
    /// <summary>
    /// A body over an <see cref="M2EventItem"/>. Events are not combat characters: controlling
    /// one replaces its movement pattern, and that pattern is restored or re-issued when the
    /// body is released.
    /// </summary>
    internal sealed class EventItemBody : MoverBody
    {
        /// <summary>
        /// ConditionalWeakTable holds no strong reference to the event, so an entry goes away when
        /// its event is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<M2EventItem, BlockedMovePat> blockedPatterns =
            new ConditionalWeakTable<M2EventItem, BlockedMovePat>();

        private readonly M2EventItem item;
        private M2MovePat nativePattern;
        private bool controlled;

        internal EventItemBody(M2EventItem item, Map2d map) : base(item, map)
        {
            this.item = item;
        }

        internal static bool IsTakenOver(M2EventItem item)
        {
            // True while the event's pattern is an AiNpcMovePat, as installed by
            // SetMovementControlled.
            return item.MPat is AiNpcMovePat;
        }

        /// <summary>
        /// Records the movement pattern issued to the event, to be re-issued when control is
        /// released.
        /// </summary>
        internal static void RememberNativePattern(M2EventItem item, string key, StringHolder line)
        {
            // The old entry is removed first because Add throws on an existing key. A null or
            // empty key therefore just clears the record, and a non-null line is stored wrapped in
            // a new StringHolder.
            blockedPatterns.Remove(item);
            if (!string.IsNullOrEmpty(key))
            {
                blockedPatterns.Add(item, new BlockedMovePat(key, line == null
                    ? null : new StringHolder(line, null)));
            }
        }

        public override M2Attackable Attackable => null;
        public override bool IsAlive => true;
        public override int Hp => 0;
        public override int MaxHp => 0;
        public override int Mana => 0;
        public override int MaxMana => 0;

        public override void CureHp(int amount)
        {
        }

        public override void CureMp(int amount)
        {
        }

        public override int ApplyHpDamage(int amount, bool force)
        {
            return 0;
        }

        public override int ApplyMpDamage(int amount, bool force)
        {
            return 0;
        }

        public override bool IsInEvent
        {
            // Also counts as being in an event while this item is M2EventCommand.Ev0.
            get { return M2EventCommand.Ev0 == item || base.IsInEvent; }
        }

        private sealed class BlockedMovePat
        {
            internal BlockedMovePat(string key, StringHolder line)
            {
                Key = key;
                Line = line;
            }
            internal string Key { get; }
            internal StringHolder Line { get; }
        }

        public override void SetMovementControlled(bool on)
        {
            // Repeated calls with the same value return early, so nativePattern is captured only
            // once per takeover.
            if (on == controlled)
            {
                return;
            }
            controlled = on;

            if (on)
            {
                nativePattern = item.MPat;
                item.MPat = new AiNpcMovePat(item);
                return;
            }

            // Restore the pattern the event had before control was taken.
            if (item.MPat is AiNpcMovePat)
            {
                // This replacement happens only if the AiNpcMovePat is still installed, so a
                // pattern assigned by other code in the meantime is kept.
                item.MPat = nativePattern;
            }
            nativePattern = null;

            // The recorded pattern is used once and removed. It is re-issued after the restore,
            // with the saved line preferred over the key, and it is skipped for a destructed
            // event.
            if (blockedPatterns.TryGetValue(item, out var blocked))
            {
                blockedPatterns.Remove(item);
                if (!item.destructed)
                {
                    if (blocked.Line != null)
                    {
                        item.setMovePattern(blocked.Line);
                    }
                    else
                    {
                        item.setMovePattern(blocked.Key);
                    }
                }
            }
        }
    }
}
