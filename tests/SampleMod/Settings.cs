/*
 * The sample mod's settings (tests of the loader UI): a [CLSettingGroup] class whose [CLSetting]
 * fields the loader turns into options stored in BepInEx/config/CradleLoader/sample.cfg. The hooks
 * count their calls so the tests can see them run.
 */
using CradleLoader.Settings;

namespace SampleMod
{
    public enum SampleSpeed { Slow, Normal, Fast }

    [CLSettingGroup("sample", "Sample settings", OnLoaded = nameof(Loaded))]
    public static class SampleSettings
    {
        public static int LoadedCalls, ChangedCalls;

        private static void Loaded() => LoadedCalls++;

        private static void Changed() => ChangedCalls++;

        [CLSetting("Glow", Description = "&&sample_glow_desc", Comment = "Whether the sample glows.", OnChanged = nameof(Changed))]
        public static bool Glow = true;

        [CLSetting("Volume", Min = 0, Max = 2, Step = 0.5)]
        public static float Volume = 1f;

        [CLSetting("Count", Min = 1, Max = 9)]
        public static int Count = 3;

        [CLSetting("Shape", Choices = new[] { "Round", "Square" })]
        public static int Shape = 0;

        [CLSetting("Speed")]
        public static SampleSpeed Speed = SampleSpeed.Normal;

        [CLSetting("Greeting", MaxLength = 5)]
        public static string Greeting = "hi";
    }
}
