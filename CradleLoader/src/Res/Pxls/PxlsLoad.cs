/*
 * One .pxls character being read for its handle, a step each time ResRuntime's pump calls Step:
 * the first step finds the file through the owner's mounts and hands its bytes to the game's own
 * loader, each later step reads one record through it, and the last settles the handle, with
 * Complete and the character's atlas image, or with Fail and the cause.
 */
using System;
using System.IO;
using PixelLiner;

namespace CradleLoader.Res.Pxls
{
    internal sealed class PxlsLoad
    {
        private readonly ModResources resources;
        private readonly PxlsCharacterHandle handle;
        private readonly FrameNamePolicy policy;
        private readonly string prefix;
        private PxlCharacter character;

        internal PxlsLoad(ModResources resources, PxlsCharacterHandle handle, FrameNamePolicy policy, string prefix)
        {
            this.resources = resources;
            this.handle = handle;
            this.policy = policy;
            this.prefix = prefix;
        }

        /// <summary>Whether more steps are to come.</summary>
        internal bool Step()
        {
            try
            {
                if (character == null)
                {
                    string full = resources.Locate(handle.Id);
                    character = new PxlCharacter(handle.Title);
                    character.loadPxls(File.ReadAllBytes(full));
                    return true;
                }
                if (character.progressLoad()) return true;
                if (character.errorOccured())
                    throw new InvalidDataException(handle.Title + ": the file does not parse (" + character.load_error + ").");
            }
            catch (Exception e)
            {
                handle.Fail(e);
                return false;
            }
            // Outside the try: a Ready handler that throws is the pump's to report, not a fault
            // of the load.
            handle.Complete(character, character.AtlasI == null ? null : new XX.MImage(character.AtlasI.Image), policy, prefix);
            return false;
        }
    }
}
