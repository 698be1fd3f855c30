/*
 * Declares the loader's own options as one settings group. Each public static field is a typed
 * option, and its attribute supplies the localized label, description, config-file comment and
 * limits. The group's Order of -100 puts it ahead of groups with higher Order values. ApplyConsole
 * runs once the values are loaded and again whenever a console option changes, so the console
 * follows the stored values.
 */
using CradleLoader.DevConsole;

namespace CradleLoader.Settings
{
    /// <summary>
    /// CradleLoader's own options (group "cl"): the version line on the title screen,
    /// error notices, the update check, mod-resource loading and the mod console.
    /// </summary>
    [CLSettingGroup("cl", "&&cl_name", Order = -100, OnLoaded = nameof(ApplyConsole))]
    internal static class CLSettings
    {
        /// <summary>
        /// Serves both as the group's OnLoaded hook and as OnChanged for the three console options,
        /// so ConsoleRuntime.Apply runs after loading and after each of those changes.
        /// </summary>
        private static void ApplyConsole() => ConsoleRuntime.Apply();

        [CLSetting("&&cl_settings_title_version", Description = "&&cl_settings_title_version_desc",
            Comment = "Show a \"CradleLoader vX.Y.Z\" line below the game version on the title screen.")]
        public static bool ShowTitleVersionLine = true;

        [CLSetting("&&cl_settings_error_notice", Description = "&&cl_settings_error_notice_desc",
            Comment = "When errors occur during this run, list them on returning to the title screen.")]
        public static bool ShowErrorNotice = true;

        [CLSetting("&&cl_settings_update_check", Description = "&&cl_settings_update_check_desc",
            Comment = "At startup, ask updates.example for the latest CradleLoader version and "
                      + "show a notice on the title screen when a newer one is out.")]
        public static bool CheckForUpdates = true;

        [CLSetting("&&cl_settings_block_vanilla_error_popup", Description = "&&cl_settings_block_vanilla_error_popup_desc",
            Comment = "Do not show the game's \"errors occurred last run\" notice on entering the title screen.")]
        public static bool BlockVanillaErrorPopup = true;

        [CLSetting("&&cl_settings_res_strict", Description = "&&cl_settings_res_strict_desc",
            Comment = "Throw when a mod resource is not found, instead of logging an error and substituting a placeholder.")]
        public static bool ResStrictMode = false;

        /// <summary>
        /// The range is 0.5 to 16 in steps of 0.5, and the default of 2 lies inside it.
        /// </summary>
        [CLSetting("&&cl_settings_res_frame_budget", Description = "&&cl_settings_res_frame_budget_desc",
            Comment = "Milliseconds per frame spent loading mod resources (textures, PXLS, etc.) "
                      + "in the background; unfinished work continues next frame.",
            Min = 0.5, Max = 16, Step = 0.5)]
        public static float ResFrameBudgetMilliseconds = 2f;

        [CLSetting("&&cl_settings_dev_console", Description = "&&cl_settings_dev_console_desc",
            OnChanged = nameof(ApplyConsole),
            Comment = "Mod console: when on, open it with the hotkey and enter commands to test mod content "
                      + "(give items, toggle plugins and skills, read and write members...).")]
        public static bool DevConsole = false;

        /// <summary>
        /// When these are given to EnumSetting they replace the enum names and pair by index with
        /// Enum.GetValues, so the fourteen entries must stay in the order of ConsoleHotkey's
        /// values.
        /// </summary>
        [CLSetting("&&cl_settings_dev_console_key", Description = "&&cl_settings_dev_console_key_desc",
            OnChanged = nameof(ApplyConsole),
            Choices = new string[] { "`", "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12", "Insert" },
            Comment = "Key that opens the mod console.")]
        public static ConsoleHotkey DevConsoleKey = ConsoleHotkey.BackQuote;

        /// <summary>
        /// The four entries are localization keys. By the same index pairing, they must stay in the
        /// order of ConsoleLogLevel's values.
        /// </summary>
        [CLSetting("&&cl_settings_dev_console_log", Description = "&&cl_settings_dev_console_log_desc",
            OnChanged = nameof(ApplyConsole),
            Choices = new string[]
            {
                "&&cl_settings_dev_console_log_off", "&&cl_settings_dev_console_log_errors",
                "&&cl_settings_dev_console_log_warnings", "&&cl_settings_dev_console_log_all"
            },
            Comment = "Which BepInEx log messages the mod console shows.")]
        public static ConsoleLogLevel DevConsoleLog = ConsoleLogLevel.Warnings;
    }
}
