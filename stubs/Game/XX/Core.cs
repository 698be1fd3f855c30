/* Stand-in for the game's core XX types: text tables (TX), input (IN, KEY), sound state (SND, SndPlayer,
 * BGM), resources (MTRX), helpers (X, FEnum, NDic), script readers (CsvReader, StringHolder), the error
 * logger and shared enums. Plain state, no device. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace XX
{
    public enum ALIGN { LEFT, CENTER, RIGHT, NONE }
    public enum ALIGNY { TOP, MIDDLE, BOTTOM }
    public enum AIM { L, T, R, B }
    public enum MGATTR { NORMAL }
    public class TX { public class TXFamily { } }
    public static class IN { }
    public class KEY { }
    public static class X { }
    public static class MTRX { }
    public static class SND { }
    public class SndPlayer { public enum SNDTYPE { SE } }
    public static class BGM { public class BgmPlayer { } }
    public static class Logger { public enum ERRORFLAG { NONE } }
    public static class FEnum<T> where T : struct, Enum { }
    public class NDic<T> : Dictionary<string, T> { }
    public class CsvReader { }
    public class StringHolder { }
    public interface IRunAndDestroy { }
}
