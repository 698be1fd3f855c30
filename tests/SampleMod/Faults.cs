/*
 * Faults the error tests make the sample mod commit, each called from the developer console:
 * errors caught through CLAPI.Errors, errors written to the BepInEx log, and an exception no one
 * catches on a thread of its own.
 */
using System;
using System.Threading;
using BepInEx.Logging;
using CradleLoader;

namespace SampleMod
{
    public static class Faults
    {
        private static readonly ManualLogSource log = Logger.CreateLogSource("Sample faults");

        /// <summary>Throws the same fault inside CLAPI.Errors.Guard the given number of times.</summary>
        public static void Guarded(int times)
        {
            for (var i = 0; i < times; i++)
                CLAPI.Errors.Guard(() => throw new InvalidOperationException("sample fault"), "running the sample fault");
        }

        /// <summary>Reports a fault it caught itself.</summary>
        public static void Reported()
        {
            try { throw new FormatException("sample report"); }
            catch (FormatException e) { CLAPI.Errors.Report(e, "reading the sample"); }
        }

        /// <summary>Writes a logged exception, a fatal message and a plain error line to the BepInEx log.</summary>
        public static void Logged()
        {
            log.LogError(new ArgumentException("sample logged"));
            log.LogFatal("sample fatal");
            log.LogError("sample plain error");
        }

        /// <summary>Throws on a new thread that nothing catches.</summary>
        public static void Unhandled()
        {
            new Thread(() => throw new NotSupportedException("sample unhandled")).Start();
            Thread.Sleep(2000);
        }
    }
}
