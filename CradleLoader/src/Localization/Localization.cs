/*
 * Keeps a registry of mod texts, each holding a neutral text plus per-locale variants, and
 * resolves them for the locale the game reports. LocalizationAPI stores texts first-wins and
 * answers lookups by asking the game's TX tables first, then its own registry. Locales.Pick
 * chooses which variant to use. The Harmony prefix on TX.getTX hands registered keys to the game
 * as cached TX objects, unless a game table already owns the key; then the game's text stays and a
 * warning is logged once. CLStrings supplies the loader's own settings texts, which resolve only
 * after CLStrings.Register has run.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using XX;
using BepInEx.Logging;
using Logger = BepInEx.Logging.Logger;

namespace CradleLoader.Localization
{
    /// <summary>
    /// Holds the registry and the lookup entry points; the game's tables always take priority over
    /// registered texts with the same key.
    /// </summary>
    public sealed class LocalizationAPI
    {
        /// <summary>
        /// Per-thread guard so that a registered text which is itself a key is followed only one
        /// level deep. It also stops alias cycles such as a→b→a from recursing forever.
        /// </summary>
        [ThreadStatic] private static bool resolvingAlias;

        internal LocalizationAPI() { }

        /// <summary>
        /// Input that is not recognised as a key is returned untouched. A recognised key that
        /// resolves nowhere comes back bare, without its marker, rather than as the original raw
        /// string.
        /// </summary>
        public string Text(string raw)
        {
            if (!LocalizedString.TryGetKey(raw, out var key)) return raw;
            return Lookup(key, out var result) ? result : key;
        }

        /// <summary>
        /// Accepts the key with or without its marker, since BareKey strips it before lookup.
        /// </summary>
        public bool TryGet(string key, out string text) => Lookup(BareKey(key), out text);

        public string Get(string key) => TryGet(key, out var text) ? text : null;

        public bool Contains(string key) => TryGet(key, out _);

        /// <summary>
        /// An empty key is ignored. A null values map gives a text with only the neutral value.
        /// </summary>
        public void Register(string key, string neutralValue, IReadOnlyDictionary<string, string> values)
        {
            if (string.IsNullOrEmpty(key)) return;
            var text = new LocalizedText(neutralValue);
            if (values != null)
                foreach (var pair in values) text[pair.Key] = pair.Value ?? "";
            Register(key, text);
        }

        /// <summary>
        /// Resolution order: the game's TX lookup first, then the registry. When the prefix below
        /// is active, the game's call can itself return a registered text.
        /// </summary>
        private bool Lookup(string key, out string text)
        {
            if (string.IsNullOrEmpty(key)) { text = null; return false; }

            // TxCon is null until the game's text tables exist; before then only registered texts
            // can answer.
            if (TX.TxCon != null)
            {
                try
                {
                    var tx = TX.getTX(key, true, true, null);
                    if (tx != null) { text = tx.text; return true; }
                }
                catch (Exception e)
                {
                    // A throwing game lookup is logged and not rethrown, so the lookup still falls
                    // through to the registry.
                    Plugin.Logger?.LogWarning($"[CradleLoader] The vanilla lookup threw while querying localization key \"{key}\": {e.Message}");
                }
            }
            return TryResolve(key, out text);
        }

        /// <summary>
        /// Maps each element through Text into a new array. A null array returns null, and the
        /// input array is left unchanged.
        /// </summary>
        public string[] TextAll(string[] raw)
        {
            if (raw == null) return null;
            var result = new string[raw.Length];
            for (int i = 0; i < raw.Length; i++) result[i] = Text(raw[i]);
            return result;
        }

        /// <summary>
        /// Registered texts keyed by bare key, compared ordinally, so keys differing only in case
        /// are distinct entries.
        /// </summary>
        private readonly Dictionary<string, LocalizedText> texts =
            new Dictionary<string, LocalizedText>(StringComparer.Ordinal);

        /// <summary>
        /// Keys already warned about as game collisions. It is locked because getTX may be reached
        /// from more than one thread.
        /// </summary>
        private readonly HashSet<string> reportedCollisions =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The first registration of a key wins. Later ones are dropped with a warning naming the
        /// source, and the stored text is never replaced.
        /// </summary>
        internal void Register(string key, LocalizedText text, string source = "[CradleLoader]")
        {
            key = BareKey(key);
            if (string.IsNullOrEmpty(key) || text == null) return;

            if (texts.ContainsKey(key))
            {
                Plugin.Logger?.LogWarning($"{source} The localization key \"{key}\" is registered more than once; the first text is kept.");
                return;
            }
            texts.Add(key, text);
        }

        /// <summary>
        /// Shorthand for the loader's own texts: English is the neutral value, plus "zh", "zh-tc"
        /// and "ja". A null translation is skipped by the indexer setter.
        /// </summary>
        internal void Register(string key, string en, string zh, string zhTc, string ja)
        {
            Register(key, new LocalizedText(en) { ["zh"] = zh, ["zh-tc"] = zhTc, ["ja"] = ja });
        }

        /// <summary>
        /// Reads the registry directly without consulting the game's tables. An unregistered key is
        /// returned bare, and a null key returns null.
        /// </summary>
        internal string Builtin(string raw, string locale = null)
        {
            var key = BareKey(raw);
            return key != null && texts.TryGetValue(key, out var text)
                ? text.Pick(locale ?? Locales.Current)
                : key;
        }

        /// <summary>
        /// Picks the variant for the current locale. If that variant is itself a key other than
        /// this one, and no alias is already being resolved on this thread, it is resolved once
        /// more through Text.
        /// </summary>
        internal bool TryResolve(string key, out string text)
        {
            if (key != null && texts.TryGetValue(key, out var entry))
            {
                text = entry.Pick(Locales.Current);
                // Comparing the alias with the key avoids re-resolving a text that names its own
                // key.
                if (!resolvingAlias && LocalizedString.TryGetKey(text, out var aliased) && aliased != key)
                {
                    // Set before calling Text and reset in finally, so that an exception inside
                    // Text cannot leave the guard stuck on for this thread.
                    resolvingAlias = true;
                    try { text = Text(text); }
                    finally { resolvingAlias = false; }
                }
                return true;
            }
            text = null;
            return false;
        }

        /// <summary>
        /// Only keys that are registered here are reported. Each key warns at most once per run,
        /// because HashSet.Add returns false for a repeat.
        /// </summary>
        internal void ReportVanillaCollision(string key)
        {
            if (!texts.ContainsKey(key)) return;
            lock (reportedCollisions)
            {
                if (!reportedCollisions.Add(key)) return;
            }

            Plugin.Logger?.LogWarning($"[CradleLoader] The localization key \"{key}\" also exists in the game's own text tables; the game's text is used. Rename the key (e.g. prefix it with your mod name).");
        }

        /// <summary>
        /// Returns the key without its marker when raw is recognised as a key; otherwise returns
        /// raw unchanged.
        /// </summary>
        private static string BareKey(string raw)
        {
            return LocalizedString.TryGetKey(raw, out var key) ? key : raw;
        }
    }

    /// <summary>
    /// One translatable entry: a non-null neutral text plus optional variants per locale.
    /// </summary>
    public sealed class LocalizedText
    {
        /// <summary>
        /// Locale names are case-insensitive, so "ZH-TC" and "zh-tc" share one slot.
        /// </summary>
        private readonly Dictionary<string, string> values =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public LocalizedText(string neutral)
        {
            Neutral = neutral ?? "";
        }

        public string Neutral { get; }

        public string this[string locale]
        {
            get => locale != null && values.TryGetValue(locale, out var v) ? v : null;
            // Setting a locale again overwrites it. Null or empty locales and null values are
            // ignored silently.
            set { if (!string.IsNullOrEmpty(locale) && value != null) values[locale] = value; }
        }

        /// <summary>
        /// When no variant fits the locale, or the locale is null, Neutral is returned, so the
        /// result is never null.
        /// </summary>
        internal string Pick(string locale) => Locales.Pick(values, locale) ?? Neutral;
    }

    /// <summary>
    /// Keys for the loader's own settings screen.
    /// </summary>
    internal static class CLStrings
    {
        internal const string Name = "&&cl_name";

        internal const string TitleVersionLine = "&&cl_settings_title_version";
        internal const string TitleVersionLineDesc = "&&cl_settings_title_version_desc";
        internal const string ErrorNotice = "&&cl_settings_error_notice";
        internal const string ErrorNoticeDesc = "&&cl_settings_error_notice_desc";
        internal const string UpdateCheck = "&&cl_settings_update_check";
        internal const string UpdateCheckDesc = "&&cl_settings_update_check_desc";
        internal const string BlockVanillaErrorPopup = "&&cl_settings_block_vanilla_error_popup";
        internal const string BlockVanillaErrorPopupDesc = "&&cl_settings_block_vanilla_error_popup_desc";
        internal const string ResStrictMode = "&&cl_settings_res_strict";
        internal const string ResStrictModeDesc = "&&cl_settings_res_strict_desc";
        internal const string ResFrameBudget = "&&cl_settings_res_frame_budget";
        internal const string ResFrameBudgetDesc = "&&cl_settings_res_frame_budget_desc";
        internal const string ModsPage = "&&cl_settings_mods_page";
        internal const string ModsPageDesc = "&&cl_settings_mods_page_desc";
        internal const string ModsPageBack = "&&cl_settings_mods_page_back";
        internal const string ResetLoader = "&&cl_settings_reset_loader";
        internal const string DevConsole = "&&cl_settings_dev_console";
        internal const string DevConsoleDesc = "&&cl_settings_dev_console_desc";
        internal const string DevConsoleKey = "&&cl_settings_dev_console_key";
        internal const string DevConsoleKeyDesc = "&&cl_settings_dev_console_key_desc";
        internal const string DevConsoleLog = "&&cl_settings_dev_console_log";
        internal const string DevConsoleLogDesc = "&&cl_settings_dev_console_log_desc";
        internal const string DevConsoleLogOff = "&&cl_settings_dev_console_log_off";
        internal const string DevConsoleLogErrors = "&&cl_settings_dev_console_log_errors";
        internal const string DevConsoleLogWarnings = "&&cl_settings_dev_console_log_warnings";
        internal const string DevConsoleLogAll = "&&cl_settings_dev_console_log_all";
        internal const string ResetMods = "&&cl_settings_reset_mods";

        /// <summary>
        /// The product name is resolved on each access, so it follows the current game language.
        /// </summary>
        internal static string ProductName => CLAPI.Localization.Text(Name);

        /// <summary>
        /// Must run before any of these keys resolve. Because registration is first-wins, a key
        /// registered earlier elsewhere would keep its earlier text.
        /// </summary>
        internal static void Register(LocalizationAPI loc)
        {
            loc.Register(Name, "CradleLoader",
                zh: "摇篮模组",
                zhTc: "搖籃模組",
                ja: "CradleLoader");

            loc.Register(ModsPage, "Mod settings",
                zh: "模组设置",
                zhTc: "模組設定",
                ja: "MODの設定");
            loc.Register(ModsPageDesc, "Settings of CradleLoader and the installed mods, listed by mod.",
                zh: "摇篮模组和已安装模组的设置，按模组分开列出。",
                zhTc: "搖籃模組與已安裝模組的設定，依模組分開列出。",
                ja: "CradleLoader と導入済みMODの設定を、MODごとに表示します。");
            loc.Register(ModsPageBack, "Back",
                zh: "返回",
                zhTc: "返回",
                ja: "もどる");
            loc.Register(ResetLoader, "CradleLoader settings",
                zh: "摇篮模组设置",
                zhTc: "搖籃模組設定",
                ja: "CradleLoader の設定");
            loc.Register(ResetMods, "Mod settings",
                zh: "模组设置",
                zhTc: "模組設定",
                ja: "MODの設定");
            loc.Register(TitleVersionLine, "Version line on title screen",
                zh: "标题画面版本行",
                zhTc: "標題畫面版本資訊",
                ja: "タイトル画面のバージョン表記");
            loc.Register(TitleVersionLineDesc,
                "Show a \"CradleLoader vX.Y.Z\" line under the game version on the title screen.\nHiding it changes nothing else.",
                zh: "在标题画面的游戏版本号下面显示一行 \"摇篮模组 vX.Y.Z\"。\n关掉只是不显示这一行，别的不受影响。",
                zhTc: "在標題畫面的遊戲版本號下方顯示一行「搖籃模組 vX.Y.Z」。\n關閉只是不顯示這一行，其他不受影響。",
                ja: "タイトル画面のバージョン表記の下に「CradleLoader vX.Y.Z」を表示します。\nオフにしても表示が消えるだけです。");
            loc.Register(ErrorNotice, "Show error notice",
                zh: "提示运行中的错误",
                zhTc: "提示執行中的錯誤",
                ja: "エラーを通知");
            loc.Register(ErrorNoticeDesc,
                "When mods hit errors during this run, list them on the title screen.\nThe details are written to BepInEx/LogOutput.log either way.",
                zh: "本次运行中模组出错时，在标题画面列出来。\n无论开关，详情都会写进 BepInEx/LogOutput.log。",
                zhTc: "本次執行中模組發生錯誤時，在標題畫面列出來。\n無論開啟與否，詳細內容都會寫入 BepInEx/LogOutput.log。",
                ja: "今回の実行中にMODでエラーが発生した場合、タイトル画面に一覧を表示します。\n詳細はどちらでも BepInEx/LogOutput.log に出力されます。");
            loc.Register(UpdateCheck, "Check for updates",
                zh: "检查更新",
                zhTc: "檢查更新",
                ja: "アップデートを確認");
            loc.Register(UpdateCheckDesc,
                "At startup, look up the latest CradleLoader version online and show a notice on the title screen when a newer one is out.\nOnly the version file is downloaded; nothing is installed automatically. Takes effect next launch.",
                zh: "启动时联网查询摇篮模组的最新版本，有新版本时在标题画面提示。\n只读取版本信息，不会自动下载或安装。下次启动生效。",
                zhTc: "啟動時連網查詢搖籃模組的最新版本，有新版本時在標題畫面提示。\n只讀取版本資訊，不會自動下載或安裝。下次啟動生效。",
                ja: "起動時にオンラインで CradleLoader の最新バージョンを確認し、新しいバージョンがあればタイトル画面で通知します。\nバージョン情報を読み込むだけで、自動でダウンロードやインストールは行いません。次回起動時から有効です。");
            loc.Register(BlockVanillaErrorPopup, "Block vanilla error popup",
                zh: "拦截原版错误弹窗",
                zhTc: "攔截原版錯誤彈出視窗",
                ja: "本編のエラー通知を止める");
            loc.Register(BlockVanillaErrorPopupDesc,
                "Don't show the game's own \"errors in the previous run\" popup on the title screen.\nThe game's log files are still written; save-data and sound-driver errors still pop up.",
                zh: "进标题画面时不再弹原版的\"上次运行出过错误\"告知框。\n原版日志照常写；读存档出错、声音驱动出错的告知照常弹。",
                zhTc: "進入標題畫面時不再跳出原版的「上次執行時發生錯誤」通知視窗。\n原版日誌照常寫入；讀取存檔出錯、音效驅動程式出錯的通知仍會照常跳出。",
                ja: "タイトル画面で本編の「前回のプレイでエラーが発生しました」通知を表示しません。\n本編のログは通常どおり書き出されます。セーブデータやサウンドドライバのエラー通知は表示されます。");
            loc.Register(ResStrictMode, "Strict resource mode",
                zh: "资源严格模式",
                zhTc: "資源嚴格模式",
                ja: "リソース厳格モード");
            loc.Register(ResStrictModeDesc,
                "Throw an exception when a mod asset is missing, instead of logging an error and using a placeholder.\nFor mod authors — leave it off while playing.",
                zh: "找不到模组素材时抛异常，而不是记录错误并用占位对象顶替。\n这是给模组作者用的，平时玩请保持关闭。",
                zhTc: "找不到模組素材時擲回例外，而不是記錄錯誤並以預留位置物件替代。\n這是給模組作者用的，平時遊玩請保持關閉。",
                ja: "MODの素材が見つからないとき、エラー記録と代替表示ではなく例外を投げます。\nMOD制作者向けです。通常プレイではオフのままに。");
            loc.Register(DevConsole, "Mod console",
                zh: "模组控制台",
                zhTc: "模組控制台",
                ja: "MODコンソール");
            loc.Register(DevConsoleDesc,
                "Press the console key to open a command console for testing mods: give items, equip plugins, read and change values, run command files. Type help in it for the list.\nFor mod authors; game input pauses while it's open.",
                zh: "按控制台键呼出命令控制台，用来测试模组：给物品、装插件、读写数值、执行命令文件等。在里面输入 help 查看全部命令。\n这是给模组作者用的；控制台开着时游戏不接收按键。",
                zhTc: "按下控制台鍵呼出命令控制台，用來測試模組：給予物品、裝備插件、讀寫數值、執行命令檔等。在裡面輸入 help 查看全部命令。\n這是給模組作者用的；控制台開啟時遊戲不接收按鍵。",
                ja: "コンソールキーでMODテスト用のコマンドコンソールを開きます（アイテム付与、プラグイン装備、値の読み書き、コマンドファイルの実行など）。中で help と入力するとコマンド一覧が出ます。\nMOD制作者向けです。開いている間ゲームはキー入力を受け付けません。");
            loc.Register(DevConsoleKey, "Console key",
                zh: "控制台键",
                zhTc: "控制台鍵",
                ja: "コンソールキー");
            loc.Register(DevConsoleKeyDesc,
                "The key that opens and closes the mod console. Esc also closes it.",
                zh: "打开和关闭模组控制台的键。Esc 也能关闭。",
                zhTc: "開啟和關閉模組控制台的鍵。Esc 也能關閉。",
                ja: "MODコンソールを開閉するキーです。Esc でも閉じられます。");
            loc.Register(DevConsoleLog, "Log in console",
                zh: "控制台显示日志",
                zhTc: "控制台顯示日誌",
                ja: "コンソールにログを表示");
            loc.Register(DevConsoleLogDesc,
                "Which messages from BepInEx/LogOutput.log also show up in the mod console.",
                zh: "BepInEx/LogOutput.log 里哪些消息也显示在模组控制台里。",
                zhTc: "BepInEx/LogOutput.log 裡哪些訊息也顯示在模組控制台中。",
                ja: "BepInEx/LogOutput.log のどのメッセージをMODコンソールにも表示するか。");
            loc.Register(DevConsoleLogOff, "None",
                zh: "不显示",
                zhTc: "不顯示",
                ja: "表示しない");
            loc.Register(DevConsoleLogErrors, "Errors",
                zh: "错误",
                zhTc: "錯誤",
                ja: "エラー");
            loc.Register(DevConsoleLogWarnings, "Warnings and errors",
                zh: "警告和错误",
                zhTc: "警告和錯誤",
                ja: "警告とエラー");
            loc.Register(DevConsoleLogAll, "Everything",
                zh: "全部",
                zhTc: "全部",
                ja: "すべて");
            loc.Register(ResFrameBudget, "Resource loading budget per frame (ms)",
                zh: "每帧资源加载预算（毫秒）",
                zhTc: "每幀資源載入預算（毫秒）",
                ja: "1フレームあたりのリソース読み込み時間（ミリ秒）");
            loc.Register(ResFrameBudgetDesc,
                "Time spent each frame on loading mod assets in the background (textures, PXLS, …); the rest continues next frame.\nHigher loads mod assets sooner but makes the frame rate less even.",
                zh: "每帧用在后台加载模组素材（纹理、PXLS 等）上的时间，没做完的留到下一帧。\n调大加载更快，但帧率没那么平稳。",
                zhTc: "每幀用於背景載入模組素材（材質、PXLS 等）的時間，沒做完的留到下一幀。\n調高會載入得更快，但幀率較不穩定。",
                ja: "MODの素材（テクスチャやPXLSなど）の読み込みに1フレームで使う時間です。残りは次のフレームへ。\n大きくすると読み込みは早くなりますが、フレームレートは不安定になります。");
        }
    }

    namespace Patch
    {
        /// <summary>
        /// Runs ahead of the game's TX.getTX so that registered keys answer where the game would
        /// otherwise find nothing.
        /// </summary>
        [HarmonyPatch(typeof(TX), nameof(TX.getTX))]
        internal static class Patch_TX_getTX
        {
            /// <summary>
            /// Returning true lets the original method run; returning false skips it and uses
            /// __result.
            /// </summary>
            private static bool Prefix(string title, bool no_make, TX.TXFamily NowFam, ref TX __result)
            {
                // Intercepts only plain lookups: no_make set, no explicit family, and a non-empty
                // title. Every other kind of call goes straight to the game.
                if (NowFam != null || !no_make || string.IsNullOrEmpty(title)) return true;

                // A key the game already defines is left to the game; the clash is reported once.
                if (VanillaHas(title))
                {
                    CLAPI.Localization.ReportVanillaCollision(title);
                    return true;
                }
                // Unregistered titles also fall through to the original method.
                if (!CLAPI.Localization.TryResolve(title, out var value)) return true;

                // Guards the shared cache, since getTX may be called from more than one thread.
                lock (entries)
                {
                    if (!entries.TryGetValue(title, out var tx))
                    {
                        // One TX object per title is created lazily and reused, so repeated
                        // lookups return the same object.
                        tx = new TX(title);
                        entries.Add(title, tx);
                    }
                    // The content is rewritten on every call, so a language switch takes effect on
                    // the next lookup of a cached entry; a TX_LOAD override of the key stands until
                    // TX_LOAD forgets it.
                    if (!Events.TxLoadCommand.Overrides(title)) tx.setContent(value);
                    __result = tx;
                }
                return false;
            }

            /// <summary>
            /// Checks the current family first, then the English family if it is different, then
            /// the default family. Lookups stop early when the current family is the default.
            /// </summary>
            private static bool VanillaHas(string title)
            {
                var fam = TX.TxCon;
                if (fam == null) return false;
                if (fam.Get(title) != null) return true;

                // When the current family is the default one, it was already checked above.
                var def = TX.TxConDef;
                if (fam == def) return false;

                var eng = TX.TxConEng;
                if (eng != null && eng != fam && eng.Get(title) != null) return true;

                // Ends with the default family, so a key defined only there still counts as the
                // game's.
                return def != null && def.Get(title) != null;
            }

            /// <summary>
            /// Cache of TX objects handed to the game, one per title. Entries are never removed.
            /// </summary>
            private static readonly Dictionary<string, TX> entries =
                new Dictionary<string, TX>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Chooses which stored variant fits a locale name.
    /// </summary>
    internal static class Locales
    {
        internal const string DefaultFamily = "_";

        /// <summary>
        /// Returns null when nothing fits, so the caller can fall back to its neutral text. Empty
        /// variants never count as a match.
        /// </summary>
        internal static string Pick(IReadOnlyDictionary<string, string> values, string locale)
        {
            if (values == null || values.Count == 0 || string.IsNullOrEmpty(locale)) return null;

            if (TryGet(values, locale, out var value)) return value;

            // Falls back to the part before the first dash. For example, with values {zh:"A"} and
            // locale "zh-tc", dash is 2, so "zh" is tried and "A" is returned. Because dash must
            // be above 0, a leading dash never produces an empty lookup.
            int dash = locale.IndexOf('-');
            if (dash > 0 && TryGet(values, locale.Substring(0, dash), out value)) return value;

            // Only the DefaultFamily locale has a further fallback, to "ja"; any other locale
            // yields null here.
            return locale == DefaultFamily && TryGet(values, "ja", out value) ? value : null;
        }

        internal static string Current
        {
            // Any exception while reading the game's locale becomes null. Pick then returns null,
            // and LocalizedText.Pick falls back to Neutral.
            get { try { return CLAPI.Game.Localization.CurrentLocale; } catch (Exception) { return null; } }
        }

        /// <summary>
        /// A present but empty value counts as missing, so an empty translation falls through to
        /// the next candidate.
        /// </summary>
        private static bool TryGet(IReadOnlyDictionary<string, string> values, string locale, out string value)
        {
            return values.TryGetValue(locale, out value) && !string.IsNullOrEmpty(value);
        }
    }
}
