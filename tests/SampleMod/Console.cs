/*
 * The sample mod's console commands: [CLCommand] methods the loader finds by its scan, and one
 * command that uses the CLAPI.DevConsole calls a mod has (Print, Warn, Error, Execute, Register).
 */
using System.Collections;
using CradleLoader;
using CradleLoader.DevConsole;

namespace SampleMod
{
    public static class SampleCommands
    {
        [CLCommand("sample_add", Description = "Adds two numbers.")]
        private static int Add(int a, int b = 1) => a + b;

        [CLCommand("sample_dup", Description = "An attribute command a code command of the same name replaces.")]
        private static string Dup() => "from attribute";

        /// <summary>Uses the mod API of the console, registering "sample_dup" in code.</summary>
        [CLCommand("sample_api", Description = "Prints through CLAPI.DevConsole and registers sample_dup.")]
        private static void Api()
        {
            CLAPI.DevConsole.Print("printed");
            CLAPI.DevConsole.Warn("warned");
            CLAPI.DevConsole.Error("failed");
            CLAPI.DevConsole.Execute("echo executed");
            CLAPI.DevConsole.Register("sample_dup", "Registered in code.", args => "from code " + string.Join(",", args), "[words...]");
        }
    }
}
