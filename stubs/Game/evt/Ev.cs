/* Stand-in for the game's event system (namespace evt): the event runner EV with its stack of readers,
 * the script reader EvReader and the wait-listener interface. Events are plain data; nothing plays. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using XX;

namespace evt
{
    public interface IEventWaitListener { bool EvtWait(bool is_first = false); }

    public partial class EvReader : CsvReader
    {
        public string name;
        public EvReader Parent;
        public EvReader(string name, int load_flag = 0, string[] Avariables = null, EvReader Parent = null) { this.name = name; this.Parent = Parent; }
        public bool isActive() => EV.curEv == this || EV.isStacked(this);
    }

    public static partial class EV
    {
        public static EvReader curEv;
        private static readonly List<EvReader> AStack = new List<EvReader>();
        public static EvReader stack(string name, int load_flag = 0, int insert_at = -1, string[] Avariables = null, EvReader Parent = null)
        {
            EvReader R = new EvReader(name, load_flag, Avariables, Parent);
            stackReader(R, insert_at);
            return R;
        }
        public static void stackReader(EvReader R, int insert_at = -1)
        {
            if (insert_at < 0 || insert_at > AStack.Count) AStack.Add(R); else AStack.Insert(insert_at, R);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool listenerOpen()
        {
            if (curEv != null || AStack.Count == 0) return false;
            curEv = AStack[0]; AStack.RemoveAt(0);
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool evEnd(bool force = false) { curEv = null; return true; }
        public static void evStart() => listenerOpen();
        public static bool isActive(bool including_stack = false) => curEv != null || (including_stack && AStack.Count > 0);
        public static bool isStacked(EvReader R) => AStack.Contains(R);
        public static bool isStoppingGameHandle() => curEv != null;
        private static IEventWaitListener WaitFn;
        /// <summary>The listener holds the current event while it answers true: asked at once, then once a frame (pollWait).</summary>
        public static void initWaitFn(IEventWaitListener L, int t = 0) => WaitFn = L != null && L.EvtWait(true) ? L : null;
        internal static bool isWaiting => WaitFn != null;
        /// <summary>The frame's poll of the wait listener; true while it still holds the event.</summary>
        internal static bool pollWait() { if (WaitFn != null && !WaitFn.EvtWait(false)) WaitFn = null; return WaitFn != null; }
    }
}
