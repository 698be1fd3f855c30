/*
 * The small records of Pxls frame registration: one write into the game's frame table with the
 * frame it replaced, the naming policy of a registration, and the id of a mod resource.
 */
using PixelLiner;

namespace CradleLoader.Res.Pxls
{
    /// <summary>
    /// A reference type, so that splicing Previous through one list also changes the same write
    /// in its owner's log.
    /// </summary>
    internal sealed class FrameWrite
    {
        internal FrameWrite(string key, PxlFrame frame, PxlFrame previous)
        {
            Key = key;
            Frame = frame;
            Previous = previous;
        }

        internal string Key { get; }

        internal PxlFrame Frame { get; }

        /// <summary>The table's occupant before this write; null when the key was empty.</summary>
        internal PxlFrame Previous { get; set; }
    }

    /// <summary>How a character's frames are named in the game's frame table.</summary>
    public enum FrameNamePolicy
    {
        /// <summary>Frames are not written into the table.</summary>
        None,
        /// <summary>Under their own frame names.</summary>
        Raw,
        /// <summary>Under a prefix plus their frame names.</summary>
        Prefixed,
    }

    /// <summary>A resource path as seen by one mod.</summary>
    public readonly struct ResourceId
    {
        public ResourceId(string modId, string path)
        {
            ModId = modId;
            Path = path;
        }

        public string ModId { get; }

        public string Path { get; }

        /// <summary>For example "mymod:chars/noel.pxls".</summary>
        public override string ToString() { return ModId + ":" + Path; }
    }
}
