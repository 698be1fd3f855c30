/*
 * Base class that mods subclass to give a label point custom behaviour. A MapElementLp attaches
 * itself and calls the protected hooks through the internal Invoke wrappers. Host properties read
 * through that point and fall back to "", 0, false or null while detached. Appearance calls go to
 * a MapElementAppearance, which waits for its Pxls handle, resolves a pose into frame timings, and
 * advances and draws the current frame. Story flags and Run need the element to be on a map.
 */
using System;
using CradleLoader.Res.Pxls;
using m2d;
using nel;
using UnityEngine;
using XX;

namespace CradleLoader.Map.Elements
{
    /// <summary>
    /// Adds behaviour to one element — a label point placed on a map.
    /// </summary>
    public abstract class MapElement
    {
        // ---- Host --------------------------------------------------------------

        /// <summary>The point's key.</summary>
        public string Key => lp?.key ?? "";

        /// <summary>The name of the layer the point belongs to.</summary>
        public string LayerName => lp?.Lay?.name ?? "";

        /// <summary>The map the element is on, or <c>null</c> when it is not on one.</summary>
        public Map2d Map => lp?.Mp;

        /// <summary>X position on the map.</summary>
        public float X => lp?.mapx ?? 0;
        /// <summary>Y position on the map.</summary>
        public float Y => lp?.mapy ?? 0;
        /// <summary>Width of the point.</summary>
        public float Width => lp?.mapw ?? 0;
        /// <summary>Height of the point.</summary>
        public float Height => lp?.maph ?? 0;
        /// <summary>The point's focus, horizontally.</summary>
        public float FocusX => lp?.mapfocx ?? 0;
        /// <summary>The point's focus, vertically.</summary>
        public float FocusY => lp?.mapfocy ?? 0;

        /// <summary>Whether the player currently stands on the element.</summary>
        public bool IsPlayerInside => lp?.IsPlayerInside() ?? false;

        // ---- Parameters --------------------------------------------------------

        /// <summary>The first value of a map parameter, or <c>null</c>.</summary>
        public string Param(string key)
        {
            // An absent parameter yields an empty array, so Param returns null rather than
            // throwing.
            string[] values = ParamValues(key);
            return values.Length == 0 ? null : values[0];
        }

        /// <summary>
        /// Every value of a map parameter.
        /// </summary>
        public string[] ParamValues(string key)
            => lp?.ParamValues(key) ?? Array.Empty<string>();

        // ---- Appearance --------------------------------------------------------

        /// <summary>
        /// Shows one pose of a Pxls. The pose is looked up once the handle is ready.
        /// </summary>
        protected void SetAppearance(PxlsCharacterHandle pxls, string pose, bool loop = true)
            => look.Set(pxls, pose, loop);

        /// <summary>
        /// Switches the pose being played on the Pxls named by the last
        /// <see cref="SetAppearance"/>.
        /// </summary>
        protected void PlayPose(string pose, bool loop = true)
            => look.Play(pose, loop);

        /// <summary>Whether a non-looping appearance has played its last frame.</summary>
        public bool IsPoseFinished => look.IsFinished;
        /// <summary>
        /// Removes the appearance.
        /// </summary>
        protected void ClearAppearance() => look.Clear();

        /// <summary>Offset of the appearance from the element's own position.</summary>
        protected Vector2 AppearanceOffset
        {
            // Read by Draw as the mesh position on every draw.
            get => look.Offset;
            set => look.Offset = value;
        }

        /// <summary>Whether the appearance is mirrored horizontally.</summary>
        protected bool Flip
        {
            // Passed to RotaPF as the horizontal flip at every draw.
            get => look.Flip;
            set => look.Flip = value;
        }

        // ---- Flags -------------------------------------------------------------

        /// <summary>
        /// A story flag private to this element instance, stored as
        /// <c>CLE_{Prefix}_{map}_{key}_{name}</c>.
        /// </summary>
        protected int GetStoryFlag(string name)
            => COOK.getSF(FlagKey(name));

        /// <param name="value">0 to 255.</param>
        protected void SetStoryFlag(string name, int value)
        {
            // The key is built before the range check, so an empty name or an element off a map
            // throws before a bad value is reported; 255 is accepted and 256 throws.
            string key = FlagKey(name);
            if (value < 0 || value > byte.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    "Story flags are stored as bytes; the value must be 0 to 255.");
            COOK.setSF(key, value);
        }

        // ---- Hooks -------------------------------------------------------------

        /// <summary>The element came into play.</summary>
        protected virtual void OnEnter() { }
        /// <summary>Every frame the element is in play.</summary>
        /// <param name="ts">Frame delta.</param>
        protected virtual void OnUpdate(float ts) { }
        /// <summary>The element left play.</summary>
        protected virtual void OnLeave() { }
        /// <summary>The player walked onto the element.</summary>
        protected virtual void OnPlayerEnter() { }
        /// <summary>The complement of <see cref="OnPlayerEnter"/>.</summary>
        protected virtual void OnPlayerExit() { }

        /// <summary>Whether the player may check the element.</summary>
        protected virtual bool Checkable => false;
        /// <summary>The text shown for the check, or <c>null</c> for the default.</summary>
        protected virtual string CheckDescription => null;
        /// <summary>The player checked the element.</summary>
        protected virtual void OnCheck() { }

        /// <summary>The element was activated.</summary>
        protected virtual void OnActivate() { }

        /// <summary>The element was deactivated.</summary>
        protected virtual void OnDeactivate() { }

        /// <summary>
        /// Runs EV script from this element's point.
        /// </summary>
        protected void Run(string script)
        {
            // Both checks come before the script is handed to the label point.
            if (script == null) throw new ArgumentNullException(nameof(script));
            if (lp == null) throw new InvalidOperationException("The element is not on a map.");
            lp.RunScript(script);
        }

        /// <summary>
        /// Until Attach runs, Key is "", Map is null, coordinates are 0, and flag calls and Run
        /// throw.
        /// </summary>
        internal void Attach(MapElementLp lp) { this.lp = lp; }
        internal MapElementAppearance Look => look;
        /// <summary>
        /// These wrappers give the host access to the protected hooks without making them public.
        /// </summary>
        internal void InvokeEnter() => OnEnter();
        internal void InvokeUpdate(float ts) => OnUpdate(ts);
        internal void InvokeLeave() => OnLeave();
        internal void InvokePlayerEnter() => OnPlayerEnter();
        internal void InvokePlayerExit() => OnPlayerExit();

        /// <summary>
        /// Checkable and CheckDescription are read through these calls rather than cached, so an
        /// override may change its answer between checks.
        /// </summary>
        internal bool InvokeCheckable() => Checkable;
        internal string InvokeCheckDescription() => CheckDescription;
        internal void InvokeCheck() => OnCheck();
        internal void InvokeActivate() => OnActivate();
        internal void InvokeDeactivate() => OnDeactivate();

        /// <summary>
        /// Prefix "Door", map "town", key "lp1" and name "opened" give "CLE_Door_town_lp1_opened".
        /// </summary>
        private string FlagKey(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Flag name cannot be empty.", nameof(name));
            if (lp == null || lp.Mp == null) throw new InvalidOperationException("The element is not on a map.");
            return "CLE_" + lp.Prefix + "_" + lp.Mp.key + "_" + Key + "_" + name;
        }

        // ---- State -------------------------------------------------------------
        private MapElementLp lp;
        /// <summary>
        /// Each element owns one appearance for its whole life; Clear empties it but never replaces
        /// it.
        /// </summary>
        private readonly MapElementAppearance look = new MapElementAppearance();
    }

    /// <summary>One pose of a Pxls being shown by an element, with its own frame timing.</summary>
    internal sealed class MapElementAppearance
    {
        private PxlsCharacterHandle handle;
        private string poseName;
        private bool loop;
        private PixelLiner.PxlSequence sequence;
        /// <summary>
        /// endAt[i] is the cumulative tick at which frame i ends; it stays empty until a pose
        /// resolves.
        /// </summary>
        private int[] endAt = Array.Empty<int>();
        private int loopTo;
        /// <summary>
        /// Length of the span from loopTo to the end, subtracted from keika when the sequence
        /// wraps.
        /// </summary>
        private int loopShift;
        private int cframe;
        /// <summary>
        /// Ticks accumulated since the pose started, counted against endAt.
        /// </summary>
        private float keika;
        private bool finished;
        private bool warnedMissingPose;

        /// <summary>Whether the appearance is mirrored horizontally.</summary>
        internal bool Flip;

        /// <summary>Offset from the element's own position.</summary>
        internal Vector2 Offset;

        /// <summary>Whether a non-looping appearance has played its last frame.</summary>
        internal bool IsFinished => finished;

        /// <summary>
        /// Calling Set again with the same handle, pose and loop does nothing, so it may run every
        /// frame without restarting. Otherwise the old handle's events are released and timing is
        /// reset. sequence stays null until Ready triggers Resolve.
        /// </summary>
        internal void Set(PxlsCharacterHandle pxls, string pose, bool loop)
        {
            if (pxls == null) throw new ArgumentNullException(nameof(pxls));
            if (pose == null) throw new ArgumentNullException(nameof(pose));

            if (ReferenceEquals(handle, pxls) && poseName == pose && this.loop == loop) return;

            Detach();
            handle = pxls;
            poseName = pose;
            this.loop = loop;
            sequence = null;
            cframe = 0;
            keika = 0;
            finished = false;
            warnedMissingPose = false;
            pxls.Ready += OnReady;
            pxls.Faulted += OnFaulted;
        }

        internal void Play(string pose, bool loop)
        {
            // Does nothing until SetAppearance has supplied a handle.
            if (handle == null) return;
            Set(handle, pose, loop);
        }

        internal void Clear()
        {
            // Releases the handle's events; emptying endAt and sequence makes Advance and Draw do
            // nothing.
            Detach();
            handle = null;
            poseName = null;
            sequence = null;
            endAt = Array.Empty<int>();
            finished = false;
        }

        /// <summary>
        /// With endAt [5, 8, 12], loopTo 1 and loopShift 7, keika 13 on frame 2 wraps to keika 6 on
        /// frame 1. Without looping it stops, marks finished and pins keika at 12.
        /// </summary>
        internal void Advance(float ts)
        {
            if (sequence == null || finished || ts <= 0 || endAt.Length == 0) return;

            keika += ts;
            int last = endAt.Length - 1;
            // The loop lets one large ts step past several frames in a single call.
            while (keika >= endAt[cframe])
            {
                if (cframe >= last)
                {
                    if (!loop)
                    {
                        finished = true;
                        keika = endAt[last];
                        return;
                    }
                    // The overshoot past the span's end is kept, so frame timing does not drift
                    // across loops.
                    keika -= loopShift != 0 ? loopShift : endAt[last];
                    cframe = loopTo;
                }
                else cframe++;
            }
        }

        internal void Draw(EffectItem Ef, Map2d Mp)
        {
            // Nothing is drawn before a pose resolves or while the handle has no image.
            if (sequence == null || handle?.Image == null) return;

            PixelLiner.PxlFrame frame = sequence.getFrame(cframe);
            Ef.GetMesh("", Mp.Dgn.getWithLightTextureMaterial(handle.Image),
                false).RotaPF(Offset.x, Offset.y, 1f, 1f, 0f, frame, Flip, false, false, uint.MaxValue);
        }

        private void OnReady(PxlsCharacterHandle a) { Resolve(); }

        /// <summary>
        /// A fault is reported only when the handle carries an Error.
        /// </summary>
        private void OnFaulted(PxlsCharacterHandle pxls)
        {
            if (pxls.Error != null)
                CLAPI.Errors.Report(pxls.Error, "map element pxls " + pxls.Title);
        }

        private void Resolve()
        {
            // Does nothing while the handle is not ready, so the Ready event is what finally
            // resolves the pose.
            if (handle == null || poseName == null || !handle.IsReady) return;

            PixelLiner.PxlPose pose = handle.GetPose(poseName);
            if (pose == null)
            {
                // Warns once per Set, not on every Ready.
                if (!warnedMissingPose)
                {
                    warnedMissingPose = true;
                    Plugin.Logger.LogWarning($"[CradleLoader.Map.Elements] " +
                        $"Pose '{poseName}' is not in {handle.Title}.");
                }
                return;
            }

            // A pose's first playable sequence.
            PixelLiner.PxlSequence sq = pose.getSequence(0);
            // Falls back to the first non-null sequence in ASq when sequence 0 is missing.
            if (sq == null)
            {
                foreach (PixelLiner.PxlSequence a in pose.ASq) { if (a != null) { sq = a; break; } }
            }
            // A pose with no frames leaves sequence null, so nothing plays or draws.
            if (sq == null || sq.countFrames() == 0) return;

            // The frame timing below is kept by this appearance itself.
            int n = sq.countFrames();
            endAt = new int[n];
            int total = 0;
            for (int i = 0; i < n; i++)
            {
                // Every frame lasts at least one tick.
                total += Math.Max(1, sq.getFrame(i).crf60);
                endAt[i] = total;
            }

            // Clamping loop_to keeps the loop target inside the frame range.
            loopTo = Math.Max(0, Math.Min(n - 1, sq.loop_to));
            // With endAt [5, 8, 12] and loopTo 1, loopShift is 12 - 5 = 7; with loopTo 0 it is the
            // whole 12.
            loopShift = endAt[n - 1] - (loopTo > 0 ? endAt[loopTo - 1] : 0);
            sequence = sq;
            // Resolving always restarts playback from frame 0.
            cframe = 0;
            keika = 0;
            finished = false;
        }

        /// <summary>
        /// Only unsubscribes; callers reset the fields themselves.
        /// </summary>
        private void Detach()
        {
            if (handle == null) return;
            handle.Ready -= OnReady;
            handle.Faulted -= OnFaulted;
        }
    }
}
