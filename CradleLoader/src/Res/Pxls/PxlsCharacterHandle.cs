/*
 * A Pxls character that may still be loading. Its owner settles it once: Complete writes the
 * character's frames into the game's frame table through PxlsRegistration and raises Ready; Fail
 * keeps the error and raises Faulted. A handler added after the handle has settled is called at
 * once, so a subscriber that arrives late still hears of it. Dispose, the mod's release, takes the
 * frames back out, and a handle disposed while still loading writes none.
 */
using System;
using System.Collections.Generic;
using PixelLiner;

namespace CradleLoader.Res.Pxls
{
    public sealed class PxlsCharacterHandle : IDisposable
    {
        private Action<PxlsCharacterHandle> ready;
        private Action<PxlsCharacterHandle> faulted;
        private bool failed;
        private bool released;
        private PxlCharacter character;
        private List<FrameWrite> writes;

        internal PxlsCharacterHandle(ResourceId id)
        {
            Id = id;
        }

        internal ResourceId Id { get; }

        public string Title => Id.ToString();

        public bool IsReady { get; private set; }

        /// <summary>The cause of a fault, when the owner gave one.</summary>
        public Exception Error { get; private set; }

        /// <summary>The character's image; null until ready.</summary>
        public XX.MImage Image { get; private set; }

        /// <summary>Raised once when the character is ready; at once for a late handler.</summary>
        public event Action<PxlsCharacterHandle> Ready
        {
            add { if (IsReady) value?.Invoke(this); else ready += value; }
            remove { ready -= value; }
        }

        /// <summary>Raised once when loading failed; at once for a late handler.</summary>
        public event Action<PxlsCharacterHandle> Faulted
        {
            add { if (failed) value?.Invoke(this); else faulted += value; }
            remove { faulted -= value; }
        }

        /// <summary>The pose whose title is <paramref name="title"/>, or null.</summary>
        public PxlPose GetPose(string title)
        {
            if (!IsReady) return null;
            int count = character.countPoses();
            for (int i = 0; i < count; i++)
            {
                PxlPose pose = character.getPose(i);
                if (pose != null && pose.title == title) return pose;
            }
            return null;
        }

        internal void Complete(PxlCharacter loaded, XX.MImage image, FrameNamePolicy policy, string prefix)
        {
            if (IsReady || failed || released) return;
            writes = PxlsRegistration.Register(loaded, policy, prefix);
            PxlsRegistration.WarnIfOverwritten(writes, Id);
            character = loaded;
            Image = image;
            IsReady = true;
            Action<PxlsCharacterHandle> handlers = ready;
            ready = null;
            faulted = null;
            handlers?.Invoke(this);
        }

        internal void Fail(Exception error)
        {
            if (IsReady || failed) return;
            failed = true;
            Error = error;
            Action<PxlsCharacterHandle> handlers = faulted;
            ready = null;
            faulted = null;
            handlers?.Invoke(this);
        }

        /// <summary>Puts back the frames this character replaced in the game's frame table.</summary>
        public void Dispose()
        {
            released = true;
            PxlsRegistration.Unregister(writes);
            writes = null;
        }
    }
}
