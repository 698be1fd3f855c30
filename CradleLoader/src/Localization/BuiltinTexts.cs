/*
 * Puts the loader's own texts into the registry at Awake, before any of them is read: the settings
 * texts of CLStrings, the mod manager's, the title notices' and the search row's. Each set is
 * registered with its English neutral text plus Simplified Chinese, Traditional Chinese and
 * Japanese, like the rest of the loader's texts.
 */
using CradleLoader.Loader;
using CradleLoader.Title;

namespace CradleLoader.Localization
{
    /// <summary>
    /// Registers every text the loader itself shows.
    /// </summary>
    internal static class BuiltinTexts
    {
        /// <summary>
        /// Registration is first-wins, so running this first keeps the loader's texts ahead of any
        /// mod text under the same key.
        /// </summary>
        internal static void RegisterAll()
        {
            LocalizationAPI loc = CLAPI.Localization;
            CLStrings.Register(loc);
            ModManagerStrings.Register(loc);
            NoticeStrings.Register(loc);
            RegisterSearch(loc);
        }

        /// <summary>
        /// The search row's label and status texts (CuiSearchBar and the mod manager's search).
        /// "&amp;&amp;cl_search_result" takes the match count as {0}.
        /// </summary>
        private static void RegisterSearch(LocalizationAPI loc)
        {
            loc.Register("&&cl_search_label", "Search", "搜索", "搜尋", "検索");
            loc.Register("&&cl_search_hint_generic", "Type to filter", "输入文字筛选", "輸入文字篩選", "入力で絞り込み");
            loc.Register("&&cl_search_hint_mods", "Name, id or author", "名称、ID 或作者", "名稱、ID 或作者", "名前・ID・作者");
            loc.Register("&&cl_search_no_result", "No match", "没有匹配项", "沒有符合項目", "該当なし");
            loc.Register("&&cl_search_result", "{0} match(es)", "{0} 项匹配", "{0} 項符合", "{0} 件該当");
        }
    }
}
