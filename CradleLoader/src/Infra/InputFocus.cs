namespace CradleLoader.Infra
{
    /// <summary>Shared UI focus state that keyboard shortcuts should respect.</summary>
    public static class InputFocus
    {
        /// <summary>
        /// True while the base-game input field has keyboard focus, so UI shortcuts
        /// should not intercept text entry.
        /// </summary>
        public static bool IsTyping => XX.LabeledInputField.focus_exist;
    }
}
