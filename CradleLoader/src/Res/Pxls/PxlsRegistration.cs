/*
 * Records each frame a sprite character writes into the game's frame table so the exact previous
 * occupant can be put back later. RegisterFrames reads a key's current frame with getPF before
 * overwriting it and appends the FrameWrite both to the returned log and to that key's chain in
 * liveWrites. Unregister walks the log and uses the chain to see whether a later write sits on
 * top.
 */
using System.Collections.Generic;
using PixelLiner;

namespace CradleLoader.Res.Pxls
{
    /// <summary>
    /// Writes a character's frames into the game's frame table through
    /// <c>XX.MTRX.assignPxlImages</c>. A registered frame is placed under its policy key
    /// (raw frame name, or <c>prefix + frame name</c>, for <see cref="FrameNamePolicy.Raw"/>
    /// and <see cref="FrameNamePolicy.Prefixed"/> respectively; nothing at all for
    /// <see cref="FrameNamePolicy.None"/>). The returned write log remembers what was there
    /// before, and <see cref="Unregister"/> puts the table back as it was.
    /// </summary>
    internal static class PxlsRegistration
    {
        /// <summary>
        /// Every live write in the table, newest last, per key.
        /// When a later write sits above ours we splice, so that later write is not wiped out.
        /// </summary>
        private static readonly Dictionary<string, List<FrameWrite>> liveWrites =
            new Dictionary<string, List<FrameWrite>>();

        internal static List<FrameWrite> Register(PxlCharacter pc, FrameNamePolicy policy, string prefix)
        {
            // Raw registers with an empty prefix, so keys are bare frame names, and Prefixed and
            // any other value use the prefix. None writes nothing and returns null, which
            // Unregister and WarnIfOverwritten both accept.
            switch (policy)
            {
                case FrameNamePolicy.None:
                    return null;
                case FrameNamePolicy.Raw:
                    return RegisterFrames(pc, "");
                case FrameNamePolicy.Prefixed:
                default:
                    return RegisterFrames(pc, prefix);
            }
        }

        internal static void Unregister(List<FrameWrite> writes)
        {
            if (writes == null) return;
            foreach (FrameWrite w in writes)
            {
                // A write missing from its key's chain has already been released, so releasing the
                // same log twice leaves the table alone.
                if (!liveWrites.TryGetValue(w.Key, out List<FrameWrite> chain)) continue;
                int i = chain.IndexOf(w);
                if (i < 0) continue;
                // Example: A writes key k over original O, then B writes k over A, so the chain is
                // [A, B]. Releasing A splices B.Previous to O, and releasing B later finds B last
                // and restores O. Because the assignment is made through a list indexer,
                // FrameWrite is a reference type, so the splice also changes the entry in B's own
                // log.
                if (i < chain.Count - 1)
                {
                    // Something else wrote the key after us. Our predecessor becomes the
                    // predecessor of that later write instead of clobbering it; otherwise
                    // the later writer would silently lose its own frames.
                    chain[i + 1].Previous = w.Previous;
                }
                else if (XX.MTRX.getPF(w.Key) == w.Frame)
                {
                    // This restore happens only when we are the newest write and the table still
                    // holds our frame. If getPF returns anything else, the key was changed outside
                    // this log and is left alone.
                    XX.MTRX.assignPxlImages(w.Key, w.Previous);
                }
                chain.RemoveAt(i);
                if (chain.Count == 0) liveWrites.Remove(w.Key);
            }
        }

        /// <summary>
        /// Warn once per resource when a registration replaced frames that were not its own.
        /// The replacement is recoverable (the write log restores it on release) but it should
        /// not happen silently.
        /// </summary>
        internal static void WarnIfOverwritten(List<FrameWrite> writes, ResourceId id)
        {
            if (writes == null) return;

            // A key may have been written twice by one registration (two animations sharing a
            // frame name under a single pose title); a prior is the genuine original only
            // if it is not ours.
            var ours = new HashSet<PxlFrame>();
            foreach (FrameWrite w in writes) ours.Add(w.Frame);

            int count = 0;
            var sample = new List<string>();
            foreach (FrameWrite w in writes)
            {
                // Example: if 7 writes replaced foreign frames, count is 7, sample keeps the first
                // 5 keys and the message ends with ", ...". A null prior means the key was empty
                // and is not counted.
                if (w.Previous != null && !ours.Contains(w.Previous))
                {
                    count++;
                    if (sample.Count < 5) sample.Add(w.Key);
                }
            }
            if (count == 0) return;

            string more = count > sample.Count ? ", ..." : "";
            Plugin.Logger.LogWarning($"[CradleLoader.Res] {id} (mod \"{id.ModId}\", path \"{id.Path}\") overwrote " +
                $"{count} existing frame(s) with Raw frame names; first keys: " +
                $"{string.Join(", ", sample)}{more}. The previous frames are restored when this resource is released.");
        }

        /// <summary>
        /// Frames are written in pose order, then aim 0 to 7, then frame order, so when two frames
        /// share a key the later one wins.
        /// </summary>
        private static List<FrameWrite> RegisterFrames(PxlCharacter pc, string prefix)
        {
            var writes = new List<FrameWrite>();
            int poseCount = pc.countPoses();
            for (int i = 0; i < poseCount; i++)
            {
                PxlPose pose = pc.getPose(i);
                for (int j = 0; j < 8; j++)
                {
                    if (pose.isValidAim(j) && !pose.isFlipped(j))
                    {
                        PxlSequence seq = pose.getSequence(j);
                        int frameCount = seq.countFrames();
                        for (int k = 0; k < frameCount; k++)
                        {
                            PxlFrame frame = seq.getFrame(k);
                            // An unnamed frame is named by pose title and index, so frame 3 of
                            // pose walk with prefix m_ becomes key m_walk.3.
                            string frameName = string.IsNullOrEmpty(frame.name)
                                ? pose.title + "." + k
                                : frame.name;
                            string key = prefix + frameName;
                            // Record the table's current occupant BEFORE assigning, so the
                            // write log carries it and Unregister can restore it verbatim.
                            PxlFrame previous = XX.MTRX.getPF(key);
                            XX.MTRX.assignPxlImages(key, frame);
                            var fw = new FrameWrite(key, frame, previous);
                            writes.Add(fw);
                            if (!liveWrites.TryGetValue(key, out List<FrameWrite> chain))
                            {
                                chain = new List<FrameWrite>(1);
                                liveWrites.Add(key, chain);
                            }
                            // Appending keeps each chain newest last, which is how Unregister
                            // tells whether a later write sits above.
                            chain.Add(fw);
                        }
                    }
                }
            }
            return writes;
        }
    }
}
