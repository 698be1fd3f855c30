/*
 * Handles PIC_LOAD <picture key> <frame key>: puts the image frame found under the frame key (a
 * mod's frame, registered with its PXLS) into the game's image table under the picture key, so the
 * event's picture commands show it. It runs in the cache pass too, so the picture is in place
 * before the lines that show it are read.
 */
namespace CradleLoader.Events;

using System;
using CradleLoader;
using PixelLiner;
using XX;

internal static class PicLoadCommand
{
    internal static void Handle(StringHolder r)
    {
        if (r == null) return;
        string where = EventLine.At(EventLine.Where(r));
        try { Run(r, where); }
        catch (Exception e) { CLAPI.Errors.Report(e, "PIC_LOAD" + where); }
    }

    private static void Run(StringHolder r, string where)
    {
        string[] args = EventLine.SplitArgs(r);
        if (args.Length < 2 || string.IsNullOrEmpty(args[0]) || string.IsNullOrEmpty(args[1]))
        {
            EventLog.Warn("PIC_LOAD needs: PIC_LOAD <picture key> <frame key>" + where);
            return;
        }
        PxlFrame frame = MTRX.getPF(args[1]);
        if (frame == null)
        {
            EventLog.Warn($"PIC_LOAD: no image frame '{args[1]}' is loaded" + where + ".");
            return;
        }
        MTRX.assignPxlImages(args[0], frame);
    }
}
