/*
 * The sample mod's title window (tests of the loader UI): a CUI the loader registers by itself,
 * which the tests put behind a title menu button through UIAPI.MainMenu.
 */
using CradleLoader.UI;

namespace SampleMod
{
    [CUIAutoRegistration]
    public sealed class SampleTitleWindow : ICUI
    {
        public string Name => "sample_title_window";

        public nel.UiBoxDesigner GetUIWindow(nel.UiBoxDesignerFamily source) =>
            source.Create("sample_title_window", 0f, 0f, 300f, 200f, 0, 30f);

        public void BuildUI(nel.UiBoxDesigner designer) =>
            designer.addP(new XX.DsnDataP("Sample title window"), false);
    }
}
