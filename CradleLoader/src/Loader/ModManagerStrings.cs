/*
 * Declares one key constant for each piece of mod manager text, plus a Register method that hands
 * every key and its four translations to a LocalizationAPI. Display code uses these constants
 * rather than raw strings, so a misspelt key fails at compile time. The keys only get text once
 * Register has been called with a LocalizationAPI. The class keeps no state of its own. Several
 * texts contain {0} or {1} slots for the displaying code to fill, and every translation of a key
 * uses the same slots.
 */
using CradleLoader.Localization;

namespace CradleLoader.Loader;

/// <summary>
/// The Mod manager's own text, in one place.
///
/// Several keys take formatting arguments ({0}, {1}).
/// </summary>
internal static class ModManagerStrings
{
    /// <summary>
    /// Every key value has the same prefix followed by a lowercase, underscored name. A new key
    /// must be distinct from every other value here, or two texts would share one key.
    /// </summary>
    internal const string Title = "&&cl_manager_title";
    internal const string SectionMods = "&&cl_manager_section_mods";
    internal const string Empty = "&&cl_manager_empty";
    internal const string RowFailed = "&&cl_manager_row_failed";
    internal const string RowProblem = "&&cl_manager_row_problem";
    /// <summary>
    /// Takes one argument, {0}, which is the number of pending changes. The text is registered
    /// further down, in Register.
    /// </summary>
    internal const string PendingNote = "&&cl_manager_pending_note";

    internal const string CmdSubmit = "&&cl_manager_cmd_submit";
    internal const string CmdCancel = "&&cl_manager_cmd_cancel";
    internal const string CmdBack = "&&cl_manager_cmd_back";

    /// <summary>
    /// These three keys make up the restart prompt. PromptMessage takes the pending change count as
    /// {0}, and the other two keys are its button labels.
    /// </summary>
    internal const string PromptMessage = "&&cl_manager_prompt_message";
    internal const string PromptConfirm = "&&cl_manager_prompt_confirm";
    internal const string PromptCancel = "&&cl_manager_prompt_cancel";

    /// <summary>
    /// The Detail keys label lines on a mod's detail page. Most are prefixes that end in a
    /// separator, so the value is appended straight after them.
    /// </summary>
    internal const string DetailAuthor = "&&cl_manager_detail_author";
    internal const string DetailDescription = "&&cl_manager_detail_description";
    internal const string DetailUrl = "&&cl_manager_detail_url";
    internal const string DetailPendingDisable = "&&cl_manager_detail_pending_disable";
    internal const string DetailPendingEnable = "&&cl_manager_detail_pending_enable";
    internal const string DetailDisabled = "&&cl_manager_detail_disabled";
    internal const string DetailProblem = "&&cl_manager_detail_problem";
    internal const string DetailFailed = "&&cl_manager_detail_failed";

    /// <summary>
    /// Each of the two commands, install from zip and open the Mods folder, has a short label plus
    /// a longer Detail text.
    /// </summary>
    internal const string InstallZip = "&&cl_manager_install_zip";
    internal const string InstallZipDetail = "&&cl_manager_install_zip_detail";
    internal const string OpenMods = "&&cl_manager_open_mods";
    internal const string OpenModsDetail = "&&cl_manager_open_mods_detail";

    /// <summary>
    /// The file picker's title and filter label, followed by status lines that report how an
    /// install or an open attempt turned out.
    /// </summary>
    internal const string DialogTitle = "&&cl_manager_dialog_title";
    internal const string DialogFilter = "&&cl_manager_dialog_filter";
    internal const string StatusInstalled = "&&cl_manager_status_installed";
    internal const string StatusInstallFailed = "&&cl_manager_status_install_failed";
    internal const string StatusNotWindows = "&&cl_manager_status_not_windows";
    internal const string StatusDialogFailed = "&&cl_manager_status_dialog_failed";
    internal const string StatusOpenFailed = "&&cl_manager_status_open_failed";

    // Why a particular package (or file) was not installed.
    internal const string NoteNotAZip = "&&cl_manager_note_not_zip";
    /// <summary>
    /// The Note keys explain why a package or file was not installed. Most take the file or package
    /// name as {0}.
    /// </summary>
    internal const string NoteNoPackage = "&&cl_manager_note_no_package";
    internal const string NoteLoaderFiles = "&&cl_manager_note_loader_files";
    internal const string NotePluginFiles = "&&cl_manager_note_plugin_files";
    internal const string NoteOtherGameVersion = "&&cl_manager_note_other_game_version";
    internal const string NoteInvalidPackage = "&&cl_manager_note_invalid_package";
    internal const string NoteDuplicateId = "&&cl_manager_note_duplicate_id";
    internal const string NoteUnsafePath = "&&cl_manager_note_unsafe_path";
    internal const string NoteTooLarge = "&&cl_manager_note_too_large";

    // The per-package summary, before it is installed.
    internal const string InstallPromptTitle = "&&cl_manager_install_prompt_title";
    /// <summary>
    /// The Action keys label a package by how it compares with what is already installed. The Warn
    /// keys add indented warning lines under that package.
    /// </summary>
    internal const string InstallActionNew = "&&cl_manager_install_action_new";
    internal const string InstallActionUpdate = "&&cl_manager_install_action_update";
    internal const string InstallActionReinstall = "&&cl_manager_install_action_reinstall";
    internal const string InstallActionDowngrade = "&&cl_manager_install_action_downgrade";
    internal const string InstallWarnCode = "&&cl_manager_install_warn_code";
    internal const string InstallWarnMissing = "&&cl_manager_install_warn_missing";
    internal const string InstallWarnOutdated = "&&cl_manager_install_warn_outdated";
    internal const string InstallWarnConflict = "&&cl_manager_install_warn_conflict";
    internal const string InstallWarnReplaces = "&&cl_manager_install_warn_replaces";
    internal const string InstallSkipped = "&&cl_manager_install_skipped";
    internal const string InstallMore = "&&cl_manager_install_more";
    internal const string InstallSummaryCode = "&&cl_manager_install_summary_code";
    internal const string InstallSummaryReplaces = "&&cl_manager_install_summary_replaces";
    internal const string InstallSummaryMissing = "&&cl_manager_install_summary_missing";
    internal const string InstallSummaryConflict = "&&cl_manager_install_summary_conflict";
    internal const string InstallPromptFooter = "&&cl_manager_install_prompt_footer";
    internal const string InstallConfirm = "&&cl_manager_install_confirm";
    internal const string InstallCancel = "&&cl_manager_install_cancel";

    // The per-package result after installing.
    internal const string InstallNothing = "&&cl_manager_install_nothing";
    /// <summary>
    /// The result texts shown after installing. FailedLine and NotRemovedLine both take a name as
    /// {0} and a reason as {1}.
    /// </summary>
    internal const string InstallResultErrors = "&&cl_manager_install_result_errors";
    internal const string InstallFailedLine = "&&cl_manager_install_failed_line";
    internal const string InstallNotRemovedLine = "&&cl_manager_install_not_removed_line";
    internal const string InstalledNew = "&&cl_manager_installed_new";
    internal const string InstalledUpdate = "&&cl_manager_installed_update";
    internal const string InstalledReinstall = "&&cl_manager_installed_reinstall";
    internal const string InstalledDowngrade = "&&cl_manager_installed_downgrade";

    // On the package row and its detail page.
    internal const string DetailRemoved = "&&cl_manager_detail_removed";
    /// <summary>
    /// RowReplaced is a suffix for a row in the list. DetailReplaced is the matching line on that
    /// mod's detail page.
    /// </summary>
    internal const string RowReplaced = "&&cl_manager_row_replaced";
    internal const string DetailReplaced = "&&cl_manager_detail_replaced";

    // The BepInEx plugins section.
    internal const string SectionPlugins = "&&cl_manager_section_plugins";
    /// <summary>
    /// The plugins section only toggles plugins on and off, and PluginsNote tells the user so.
    /// GUID, file and load state appear on the detail page.
    /// </summary>
    internal const string PluginsNote = "&&cl_manager_plugins_note";
    internal const string PluginsEmpty = "&&cl_manager_plugins_empty";
    internal const string PluginDetailGuid = "&&cl_manager_plugin_detail_guid";
    internal const string PluginDetailFile = "&&cl_manager_plugin_detail_file";
    internal const string PluginDetailLoaded = "&&cl_manager_plugin_detail_loaded";
    internal const string PluginDetailNotLoaded = "&&cl_manager_plugin_detail_not_loaded";
    internal const string PluginDetailDependents = "&&cl_manager_plugin_detail_dependents";
    internal const string PluginDetailDependentsWarn = "&&cl_manager_plugin_detail_dependents_warn";
    internal const string PromptInstalledNote = "&&cl_manager_prompt_installed_note";

    /// <summary>
    /// Every call passes four positional texts in this order: English, Simplified Chinese,
    /// Traditional Chinese, Japanese. Swapping two arguments shows the wrong language and raises no
    /// error. Each constant above is registered exactly once here, so a new constant needs its own
    /// call here as well.
    /// </summary>
    internal static void Register(LocalizationAPI loc)
    {
        loc.Register(Title, "CradleLoader Mod Manager", "摇篮模组 · 模组管理", "搖籃模組 · 模組管理", "CradleLoader MOD管理");
        loc.Register(SectionMods, "Mod list", "模组列表", "模組列表", "MOD一覧");
        loc.Register(Empty, "(none found)", "（未检测到）", "（未偵測到）", "（検出されませんでした）");
        // RowFailed and RowProblem start with two spaces because they are suffixes placed after a
        // row's name, not standalone lines.
        loc.Register(RowFailed, "  (failed)", "  (操作失败)", "  (操作失敗)", "  (失敗)");
        loc.Register(RowProblem, "  (not loaded)", "  (未加载)", "  (未載入)", "  (未読み込み)");
        // {0} is the number of pending changes. For example, 2 gives "*  2 change(s) pending — …".
        // The slot appears exactly once in each language.
        loc.Register(PendingNote,
            "*  {0} change(s) pending — OK applies them on restart, Cancel discards them.",
            "*  有 {0} 项修改尚未应用（确定后重启生效，取消则全部放弃）",
            "*  有 {0} 項變更尚未套用（確定後重啟生效，取消則全部捨棄）",
            "*  未適用の変更が {0} 件（決定で再起動して反映、キャンセルで破棄）");

        loc.Register(CmdSubmit, "OK", "确定", "確定", "決定");
        loc.Register(CmdCancel, "Cancel", "取消", "取消", "キャンセル");
        loc.Register(CmdBack, "Back", "返回", "返回", "戻る");

        // Each language's message is built from string literals joined with +, and the \n
        // sequences break it into lines. {0} appears once in every translation and holds the
        // pending change count.
        loc.Register(PromptMessage,
            "{0} change(s) wait for a restart (mods enabled/disabled or installed, plugins enabled/disabled).\n" +
                "They cannot be applied while the game is running.\n\n" +
                "OK: save them and quit the game, then start it again yourself.\n" +
                "Cancel: go back to the list, keeping the changes.",
            "有 {0} 项修改要重启后才生效（模组启停、新装的模组、BepInEx 插件启停）。\n" +
                "本次游戏内无法热更。\n\n" +
                "确定：保存修改并关闭游戏，之后请手动重新启动。\n" +
                "取消：返回列表，修改仍然保留。",
            "有 {0} 項變更要重新啟動後才生效（模組啟用／停用、新安裝的模組、BepInEx 外掛啟用／停用）。\n" +
                "無法在遊戲執行中即時套用。\n\n" +
                "確定：儲存變更並關閉遊戲，之後請手動重新啟動。\n" +
                "取消：返回列表，變更仍會保留。",
            "再起動後に反映される変更が {0} 件あります（MODの有効/無効・インストール、BepInEx プラグインの有効/無効）。\n" +
                "ゲーム中に反映することはできません。\n\n" +
                "決定：変更を保存してゲームを終了します。そのあと手動で起動し直してください。\n" +
                "キャンセル：一覧に戻ります。変更はそのまま保持されます。");
        // These button labels repeat the "OK:" and "Cancel:" meanings spelt out in PromptMessage.
        // If either changes, the other has to change with it or the prompt contradicts itself.
        loc.Register(PromptConfirm, "OK (quit game)", "确定（关闭游戏）", "確定（關閉遊戲）", "決定（ゲームを終了）");
        loc.Register(PromptCancel, "Cancel (back to list)", "取消（返回列表）", "取消（返回列表）", "キャンセル（一覧に戻る）");

        // Each prefix ends in a colon. The English ones add a trailing space, while the others use
        // a full-width colon, so the value follows directly with no separator added by the caller.
        loc.Register(DetailAuthor, "Author: ", "作者：", "作者：", "作者：");
        loc.Register(DetailDescription, "About: ", "简介：", "簡介：", "概要：");
        loc.Register(DetailUrl, "Link: ", "链接：", "連結：", "リンク：");
        // Each pending text states both the current state and the state after a restart. The two
        // keys are mirror images, so edit them as a pair.
        loc.Register(DetailPendingDisable, "Enabled now, will be disabled after restart",
            "当前已启用，待禁用（确定后重启生效）", "目前已啟用，待停用（確定後重啟生效）",
            "現在は有効、無効化予定（決定後に反映）");
        loc.Register(DetailPendingEnable, "Disabled now, will be enabled after restart",
            "当前已禁用，待启用（确定后重启生效）", "目前已停用，待啟用（確定後重啟生效）",
            "現在は無効、有効化予定（決定後に反映）");
        loc.Register(DetailDisabled, "Disabled", "已禁用", "已停用", "無効");
        // DetailProblem and DetailFailed are prefixes like DetailAuthor. The reason text is
        // appended right after the colon.
        loc.Register(DetailProblem, "Not loaded: ", "未加载：", "未載入：", "未読み込み：");
        loc.Register(DetailFailed, "Failed: ", "操作失败：", "操作失敗：", "失敗：");

        loc.Register(InstallZip, "Install from zip…", "从 zip 安装…", "從 zip 安裝…", "zipからインストール…");
        // This text names both .zip and .cmod. Keep it in line with DialogTitle and DialogFilter
        // below, which list the same two extensions.
        loc.Register(InstallZipDetail,
            "Pick a .zip or .cmod file. The mods in it are copied into the Mods folder and take effect after a restart.",
            "选一个 .zip 或 .cmod 文件，里面的模组会装进 Mods 文件夹，重启后生效。",
            "選一個 .zip 或 .cmod 檔案，裡面的模組會裝進 Mods 資料夾，重新啟動後生效。",
            ".zip または .cmod ファイルを選ぶと、中のMODを Mods フォルダーに入れます。再起動後に反映されます。");
        loc.Register(OpenMods, "Open Mods folder", "打开 Mods 文件夹", "開啟 Mods 資料夾", "Modsフォルダーを開く");
        // OpenModsDetail also tells users they can drop .cmod files in by hand. StatusNotWindows
        // gives the same advice as a fallback.
        loc.Register(OpenModsDetail,
            "Open the Mods folder in Explorer. You can also put .cmod files there yourself; they take effect after a restart.",
            "在资源管理器里打开 Mods 文件夹。也可以手动把 .cmod 放进去，重启后生效。",
            "在檔案總管中開啟 Mods 資料夾。也可以手動把 .cmod 放進去，重新啟動後生效。",
            "エクスプローラーで Mods フォルダーを開きます。.cmod を手動で入れてもよく、再起動後に反映されます。");

        loc.Register(DialogTitle, "Choose a mod (.zip or .cmod)", "选择模组（.zip 或 .cmod）", "選擇模組（.zip 或 .cmod）", "MODを選択（.zip または .cmod）");
        // This is only the filter's visible label. The patterns written in it do not set which
        // files the dialog accepts.
        loc.Register(DialogFilter, "Mod packages (*.zip, *.cmod)", "模组包 (*.zip, *.cmod)", "模組包 (*.zip, *.cmod)", "MODパッケージ (*.zip, *.cmod)");
        // {0} is a count of mods. For example, 3 renders as "3 mod(s) installed — restart the game
        // to use them."
        loc.Register(StatusInstalled, "{0} mod(s) installed — restart the game to use them.",
            "装好了 {0} 个模组，重启游戏后生效。", "已安裝 {0} 個模組，重新啟動遊戲後生效。",
            "{0} 件のMODをインストールしました。再起動後に反映されます。");
        loc.Register(StatusInstallFailed, "{0} mod(s) could not be installed.",
            "有 {0} 个模组没装上。", "有 {0} 個模組沒有裝上。", "{0} 件のMODをインストールできませんでした。");
        loc.Register(StatusNotWindows, "Installing from zip needs Windows; put .cmod files into the Mods folder.",
            "从 zip 安装只支持 Windows，请手动把 .cmod 放进 Mods 文件夹。",
            "從 zip 安裝只支援 Windows，請手動把 .cmod 放進 Mods 資料夾。",
            "zipからのインストールはWindowsのみ。.cmod を Mods フォルダーに入れてください。");
        // In both open-failure texts, {0} is whatever the caller puts after the colon.
        loc.Register(StatusDialogFailed, "Could not open the file dialog: {0}",
            "打不开选文件的窗口：{0}", "無法開啟選擇檔案的視窗：{0}",
            "ファイル選択画面を開けません：{0}");
        loc.Register(StatusOpenFailed, "Could not open the Mods folder: {0}",
            "打不开 Mods 文件夹：{0}", "無法開啟 Mods 資料夾：{0}",
            "Modsフォルダーを開けません：{0}");

        // These notes take a file or package name as {0}. For example, a file called pack.zip
        // gives "pack.zip is not a zip file, or it is damaged."
        loc.Register(NoteNotAZip, "{0} is not a zip file, or it is damaged.",
            "{0} 不是 zip 文件，或者已经损坏。", "{0} 不是 zip 檔案，或已經損壞。",
            "{0} はzipファイルではないか、壊れています。");
        loc.Register(NoteNoPackage, "No mod found in {0} (no About/About.xml and no .cmod).",
            "{0} 里没有模组（没有 About/About.xml，也没有 .cmod）。",
            "{0} 裡沒有模組（沒有 About/About.xml，也沒有 .cmod）。",
            "{0} にMODが見つかりません（About/About.xml も .cmod もありません）。");
        loc.Register(NoteLoaderFiles, "This is CradleLoader or BepInEx itself ({0}). Close the game and extract it into the game folder.",
            "这是 CradleLoader 或 BepInEx 本体（{0}），请关掉游戏后解压到游戏目录。",
            "這是 CradleLoader 或 BepInEx 本體（{0}），請關閉遊戲後解壓縮到遊戲目錄。",
            "これは CradleLoader または BepInEx 本体です（{0}）。ゲームを終了してからゲームフォルダーに展開してください。");
        // This note takes two slots. {0} is one dll's name and {1} is the total dll count. For
        // example, "a.dll" and 4 give "(a.dll, 4 dll in all)".
        loc.Register(NotePluginFiles, "BepInEx plugin files ({0}, {1} dll in all) cannot be installed in game; follow the author's instructions.",
            "BepInEx 插件文件（{0} 等 {1} 个 dll）游戏里装不了，请按作者的说明手动安装。",
            "BepInEx 外掛檔案（{0} 等 {1} 個 dll）無法在遊戲中安裝，請依作者的說明手動安裝。",
            "BepInEx プラグインのファイル（{0} など dll {1} 個）はゲーム内でインストールできません。作者の説明に従ってください。");
        // {0} is the package and {1} is the game version it names.
        loc.Register(NoteOtherGameVersion, "{0} is for game version {1}, not this one.",
            "{0} 是给游戏 {1} 版本的，和现在的版本不一样。",
            "{0} 是給遊戲 {1} 版本用的，與目前的版本不同。",
            "{0} はゲームのバージョン {1} 用で、今のバージョンとは違います。");
        // The English text is a bare "{0}: {1}", with no wording of its own. Whatever the caller
        // passes as {1} is the whole explanation in English, while the other languages add a short
        // "has a problem" phrase.
        loc.Register(NoteInvalidPackage, "{0}: {1}", "{0} 有问题：{1}", "{0} 有問題：{1}", "{0} に問題があります：{1}");
        // The text promises that only the newer copy of a duplicated Id is installed. It only
        // describes that choice and does not make it.
        loc.Register(NoteDuplicateId, "{0} is in the zip twice; only the newer one is installed.",
            "{0} 在 zip 里有两份，只装版本高的。", "{0} 在 zip 裡有兩份，只安裝版本較高的。",
            "{0} がzip内に2つあります。新しい方だけインストールします。");
        // {0} is the path found in the archive. The text states that nothing from the zip was
        // installed.
        loc.Register(NoteUnsafePath, "The zip has an unsafe path ({0}); nothing was installed.",
            "zip 里有不安全的路径（{0}），一个都没装。", "zip 裡有不安全的路徑（{0}），全部都沒有安裝。",
            "zip に安全でないパスがあります（{0}）。何もインストールしていません。");
        loc.Register(NoteTooLarge, "{0} is too large or has too many files.",
            "{0} 太大或者文件太多。", "{0} 太大或檔案太多。", "{0} は大きすぎるか、ファイルが多すぎます。");

        // {0} is the number of mods listed in the install prompt.
        loc.Register(InstallPromptTitle, "Install {0} mod(s) into the Mods folder?",
            "把下面 {0} 个模组装进 Mods 文件夹？", "把下面 {0} 個模組裝進 Mods 資料夾？",
            "次の {0} 件のMODを Mods フォルダーに入れますか？");
        loc.Register(InstallActionNew, "(new)", "（新装）", "（新安裝）", "（新規）");
        // Update and Downgrade take the old version as {0} without a leading "v", because the text
        // adds one. For example, passing "1.2" yields "(update from v1.2)".
        loc.Register(InstallActionUpdate, "(update from v{0})", "（更新，原来是 v{0}）",
            "（更新，原本是 v{0}）", "（v{0} から更新）");
        loc.Register(InstallActionReinstall, "(same version again)", "（同一版本重装）",
            "（同版本重新安裝）", "（同じバージョンを再インストール）");
        loc.Register(InstallActionDowngrade, "(DOWNGRADE from v{0})", "（降级！原来是 v{0}）",
            "（降級！原本是 v{0}）", "（ダウングレード！元は v{0}）");
        // The Warn lines begin with three spaces so they sit indented under their package's line
        // in the prompt.
        loc.Register(InstallWarnCode, "   Contains code: only install mods from sources you trust.",
            "   含代码，只装信任来源的模组。", "   含程式碼，只安裝信任來源的模組。",
            "   コードを含みます。信頼できる配布元のMODだけを入れてください。");
        loc.Register(InstallWarnMissing, "   Needs {0}, which is not installed.",
            "   需要 {0}，现在没装。", "   需要 {0}，目前沒有安裝。",
            "   {0} が必要ですが、入っていません。");
        // {0} is the required dependency and {1} is the version currently installed.
        loc.Register(InstallWarnOutdated, "   Needs {0}, but version {1} is installed.",
            "   需要 {0}，但装的是 {1} 版。", "   需要 {0}，但安裝的是 {1} 版。",
            "   {0} が必要ですが、入っているのは {1} です。");
        loc.Register(InstallWarnConflict, "   Same Id as a BepInEx plugin: it will not load until that plugin is disabled below.",
            "   和一个 BepInEx 插件的 Id 相同：要在下面禁用那个插件才会加载。",
            "   與一個 BepInEx 外掛的 Id 相同：要在下方停用該外掛才會載入。",
            "   BepInEx プラグインと Id が同じです。下でそのプラグインを無効にするまで読み込まれません。");
        // {0} names what will be deleted.
        loc.Register(InstallWarnReplaces, "   Deletes {0}", "   会删掉 {0}", "   會刪除 {0}", "   {0} を削除します");
        loc.Register(InstallSkipped, "Not installed: ", "不装：", "不安裝：", "インストールしない：");
        // {0} is the number of lines left out. For example, 5 renders as "…and 5 more line(s)".
        loc.Register(InstallMore, "…and {0} more line(s)", "……还有 {0} 行", "……還有 {0} 行", "…ほか {0} 行");
        // Each summary line takes a package or file count as {0} and totals one kind of warning
        // across all packages.
        loc.Register(InstallSummaryCode, "In total, {0} package(s) contain code: only install mods from sources you trust.",
            "共 {0} 个包含代码，只装信任来源的模组。", "共 {0} 個包含程式碼，只安裝信任來源的模組。",
            "コードを含むパッケージが {0} 個あります。信頼できる配布元のMODだけを入れてください。");
        loc.Register(InstallSummaryReplaces, "In total, {0} old file(s) will be deleted.",
            "共会删掉 {0} 个旧文件。", "共會刪除 {0} 個舊檔案。", "古いファイルを合計 {0} 個削除します。");
        loc.Register(InstallSummaryMissing, "{0} package(s) need mods that are not installed or too old.",
            "{0} 个包需要的模组没装或版本太旧。", "{0} 個包需要的模組沒有安裝或版本太舊。",
            "{0} 個のパッケージに必要なMODが入っていないか、古すぎます。");
        loc.Register(InstallSummaryConflict, "{0} package(s) have the same Id as a BepInEx plugin.",
            "{0} 个包和 BepInEx 插件的 Id 相同。", "{0} 個包與 BepInEx 外掛的 Id 相同。",
            "{0} 個のパッケージが BepInEx プラグインと同じ Id です。");
        loc.Register(InstallPromptFooter, "Files are written now; the mods take effect after a restart.",
            "文件现在就写进去，重启后生效。", "檔案會立即寫入，重新啟動後生效。",
            "ファイルはすぐに書き込まれ、再起動後に反映されます。");
        // InstallCancel has the same texts as CmdCancel but is its own key, so the install
        // prompt's button can be reworded without touching the list's Cancel.
        loc.Register(InstallConfirm, "Install", "安装", "安裝", "インストール");
        loc.Register(InstallCancel, "Cancel", "取消", "取消", "キャンセル");

        // {0} is the archive's name.
        loc.Register(InstallNothing, "Nothing to install from {0}.", "{0} 里没有能装的模组。",
            "{0} 裡沒有可以安裝的模組。", "{0} にはインストールできるMODがありません。");
        loc.Register(InstallResultErrors, "Some of it did not work:", "有些没成功：", "有些沒有成功：",
            "うまくいかなかったものがあります：");
        // Both result lines start with a "· " bullet. {0} is the name and {1} is the reason.
        loc.Register(InstallFailedLine, "· {0} was not installed: {1}", "· {0} 没装上：{1}",
            "· {0} 沒有裝上：{1}", "· {0} をインストールできませんでした：{1}");
        loc.Register(InstallNotRemovedLine, "· Could not delete the old {0}: {1}",
            "· 旧的 {0} 删不掉：{1}", "· 舊的 {0} 無法刪除：{1}", "· 古い {0} を削除できませんでした：{1}");
        // The Installed suffixes start with two spaces, like RowFailed. Update and Downgrade take
        // the previous version as {0}, with the "v" already in the text.
        loc.Register(InstalledNew, "  (new — after restart)", "  （新装，重启后生效）",
            "  （新安裝，重新啟動後生效）", "  （新規・再起動後に反映）");
        loc.Register(InstalledUpdate, "  (updated from v{0} — after restart)", "  （从 v{0} 更新，重启后生效）",
            "  （從 v{0} 更新，重新啟動後生效）", "  （v{0} から更新・再起動後に反映）");
        loc.Register(InstalledReinstall, "  (reinstalled — after restart)", "  （重装，重启后生效）",
            "  （重新安裝，重新啟動後生效）", "  （再インストール・再起動後に反映）");
        loc.Register(InstalledDowngrade, "  (downgraded from v{0} — after restart)", "  （从 v{0} 降级，重启后生效）",
            "  （從 v{0} 降級，重新啟動後生效）", "  （v{0} からダウングレード・再起動後に反映）");
        // DetailRemoved is a prefix that ends in a colon. RowReplaced is a row suffix, so it
        // starts with two spaces.
        loc.Register(DetailRemoved, "Deleted: ", "删掉了：", "已刪除：", "削除：");
        loc.Register(RowReplaced, "  (replaced)", "  （已被替换）", "  （已被取代）", "  （置き換え済み）");
        loc.Register(DetailReplaced, "Replaced by the version installed from zip (takes effect after restart)",
            "已被从 zip 装的版本替换（重启后生效）", "已被從 zip 安裝的版本取代（重新啟動後生效）",
            "zipからインストールしたバージョンに置き換え済み（再起動後に反映）");

        loc.Register(SectionPlugins, "BepInEx plugins", "BepInEx 插件", "BepInEx 外掛", "BepInEx プラグイン");
        // This matches the toggle-only plugins section. Installing and removing plugins is left to
        // the user.
        loc.Register(PluginsNote, "Only enable/disable here; install and remove plugins by hand.",
            "这里只能启用或禁用，安装、删除插件请手动。", "這裡只能啟用或停用，安裝、刪除外掛請手動進行。",
            "ここでは有効/無効の切り替えのみ。追加と削除は手動で。");
        loc.Register(PluginsEmpty, "(no other BepInEx plugins)", "（没有别的 BepInEx 插件）",
            "（沒有其他 BepInEx 外掛）", "（ほかの BepInEx プラグインはありません）");
        loc.Register(PluginDetailGuid, "GUID: ", "GUID：", "GUID：", "GUID：");
        loc.Register(PluginDetailFile, "File: ", "文件：", "檔案：", "ファイル：");
        loc.Register(PluginDetailLoaded, "Loaded", "已加载", "已載入", "読み込み済み");
        // The doubled backslash in the C# literal shows up as a single backslash in the path
        // BepInEx\LogOutput.log.
        loc.Register(PluginDetailNotLoaded, "Enabled but not loaded: see BepInEx\\LogOutput.log",
            "启用了但没加载，原因见 BepInEx\\LogOutput.log", "已啟用但沒有載入，原因見 BepInEx\\LogOutput.log",
            "有効ですが読み込まれていません。BepInEx\\LogOutput.log を確認してください");
        // {0} is the list of things that depend on the plugin, inserted as one string. The Warn
        // variant is the line shown when disabling it would also stop them.
        loc.Register(PluginDetailDependents, "Needed by: {0}", "依赖它的：{0}", "依賴它的：{0}",
            "これを必要とするもの：{0}");
        loc.Register(PluginDetailDependentsWarn, "Disabling it also stops: {0}",
            "禁用后这些也不会加载：{0}", "停用後這些也不會載入：{0}", "無効にすると次も読み込まれません：{0}");
        // This note tells the user that Cancel in the restart prompt does not remove mods already
        // written to the Mods folder.
        loc.Register(PromptInstalledNote,
            "Mods installed from zip are already in the Mods folder; Cancel does not undo that.",
            "从 zip 装的模组已经在 Mods 文件夹里了，取消不会撤回。",
            "從 zip 安裝的模組已經在 Mods 資料夾裡，取消也不會復原。",
            "zipからインストールしたMODはすでに Mods フォルダーにあります。キャンセルしても元に戻りません。");
    }
}
