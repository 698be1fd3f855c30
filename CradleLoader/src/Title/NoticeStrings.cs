/*
 * Declares the localization keys for CradleLoader's title-screen notices. Register binds each key
 * to its four texts through LocalizationAPI.Register, which takes the key followed by English,
 * Simplified Chinese, Traditional Chinese and Japanese text, in that order. The notice pages read
 * the texts back through these same constants, so a constant is the only link between a page and
 * its wording. Some texts carry format placeholders such as {0} and {1} that the calling page
 * fills in, and some carry the game's key-hint tags. Every translation of one key keeps the same
 * placeholders and tags.
 */
using CradleLoader.Localization;

namespace CradleLoader.Title
{
	/// <summary>
	/// The keys of the texts CradleLoader's title notices show, each registered with its English,
	/// Simplified Chinese, Traditional Chinese and Japanese text.
	/// </summary>
	internal static class NoticeStrings
	{
		// Points at the log file; shared by the notices.
		internal const string SeeLog = "&&cl_notice_see_log";

		// The errors recorded this run.
		internal const string ErrorHeading = "&&cl_notice_error_heading";
		/// <summary>
		/// {0} is the number of distinct error kinds, so the wording counts kinds, not occurrences.
		/// </summary>
		internal const string ErrorSummary = "&&cl_notice_error_summary";
		/// <summary>
		/// This is kept apart from ModLoadMore although the English matches, because the other
		/// languages count error kinds and mods with different measure words.
		/// </summary>
		internal const string ErrorMore = "&&cl_notice_error_more";
		internal const string ErrorConfirm = "&&cl_notice_error_confirm";
		/// <summary>
		/// The &lt;key .../&gt; tags in the hint texts are game markup and must stay intact in
		/// every translation.
		/// </summary>
		internal const string ErrorHint = "&&cl_notice_error_hint";

		// Mod loader issues this run.
		internal const string ModLoadHeading = "&&cl_notice_modload_heading";
		/// <summary>
		/// The reason texts from ModLoadManifest to ModLoadOther are written as lowercase
		/// fragments, matching a slot after this colon; the Chinese and Japanese use a full-width
		/// colon.
		/// </summary>
		internal const string ModLoadLine = "&&cl_notice_modload_line";
		internal const string ModLoadMore = "&&cl_notice_modload_more";
		internal const string ModLoadDetails = "&&cl_notice_modload_details";
		internal const string ModLoadManifest = "&&cl_notice_modload_manifest";
		/// <summary>
		/// {0} names the already installed plugin whose Id clashes.
		/// </summary>
		internal const string ModLoadIdConflict = "&&cl_notice_modload_id_conflict";
		internal const string ModLoadCycle = "&&cl_notice_modload_cycle";
		internal const string ModLoadInstall = "&&cl_notice_modload_install";
		/// <summary>
		/// The three dependency reasons each take the dependency in {0}.
		/// </summary>
		internal const string ModLoadMissingDependency = "&&cl_notice_modload_missing_dependency";
		internal const string ModLoadDependencyVersion = "&&cl_notice_modload_dependency_version";
		internal const string ModLoadDependencyNotLoaded = "&&cl_notice_modload_dependency_not_loaded";
		internal const string ModLoadOther = "&&cl_notice_modload_other";

		// The modded-environment warning.
		internal const string WarningHeading = "&&cl_notice_warning_heading";
		/// <summary>
		/// The body has three paragraphs split by \n; only the last holds {0}, the place the log
		/// should be submitted to.
		/// </summary>
		internal const string WarningBody = "&&cl_notice_warning_body";
		internal const string WarningDisclaimer = "&&cl_notice_warning_disclaimer";
		internal const string WarningGuidelines = "&&cl_notice_warning_guidelines";
		internal const string WarningConfirm = "&&cl_notice_warning_confirm";
		/// <summary>
		/// Each language's entry is its own name, so a language list built from this key shows
		/// every choice in its own script, whatever language is active.
		/// </summary>
		internal const string WarningSelfLabel = "&&cl_notice_warning_self_label";
		/// <summary>
		/// The first two key tags belong to the language switch and the last one to confirming.
		/// </summary>
		internal const string WarningHint = "&&cl_notice_warning_hint";

		// The update available notice (its text holds the two versions).
		internal const string UpdateHeading = "&&cl_notice_update_heading";
		/// <summary>
		/// {0} is the newer version and {1} the one running.
		/// </summary>
		internal const string UpdateBody = "&&cl_notice_update_body";
		internal const string UpdateOpen = "&&cl_notice_update_open";
		internal const string UpdateLater = "&&cl_notice_update_later";

		/// <summary>
		/// Every constant above is registered here exactly once.
		/// </summary>
		internal static void Register(LocalizationAPI loc)
		{
			// The log path is written literally in all four languages, so it reads the same
			// whatever language is active.
			loc.Register(SeeLog,
				"Details: BepInEx/LogOutput.log",
				"详情见 BepInEx/LogOutput.log",
				"詳細內容請見 BepInEx/LogOutput.log",
				"詳細は BepInEx/LogOutput.log を参照してください");

			loc.Register(ErrorHeading,
				"Errors This Run",
				"本次运行出现的错误",
				"本次執行發生的錯誤",
				"今回の実行で発生したエラー");
			loc.Register(ErrorSummary,
				"{0} kind(s) of error were recorded:",
				"记录到 {0} 类错误：",
				"記錄到 {0} 類錯誤：",
				"{0} 種類のエラーが記録されました：");
			loc.Register(ErrorMore,
				"...and {0} more",
				"……另有 {0} 类",
				"……另有 {0} 類",
				"……ほか {0} 種類");
			loc.Register(ErrorConfirm,
				"GOT IT",
				"我知道了",
				"我知道了",
				"了解しました");
			loc.Register(ErrorHint,
				"<key submit/> confirm",
				"<key submit/> 确认",
				"<key submit/> 確認",
				"<key submit/> 決定");

			loc.Register(ModLoadHeading,
				"These Mods Failed to Load",
				"以下模组加载失败",
				"以下模組載入失敗",
				"以下のMODを読み込めませんでした");
			loc.Register(ModLoadLine,
				"{0}: {1}",
				"{0}：{1}",
				"{0}：{1}",
				"{0}：{1}");
			loc.Register(ModLoadMore,
				"...and {0} more",
				"……另有 {0} 个",
				"……另有 {0} 個",
				"……ほか {0} 件");
			// The log path is spelled out again here instead of being composed from SeeLog, so
			// changing the path means editing both.
			loc.Register(ModLoadDetails,
				"The other mods run as usual. Details: BepInEx/LogOutput.log. These mods can be disabled on the CradleLoader page.",
				"其余模组照常运行。详情见 BepInEx/LogOutput.log；可以在摇篮模组页里禁用这些模组。",
				"其餘模組照常運作。詳細內容請見 BepInEx/LogOutput.log；可以在搖籃模組頁面停用這些模組。",
				"ほかのMODは通常どおり動作します。詳細は BepInEx/LogOutput.log を参照してください。これらのMODは CradleLoader ページで無効化できます。");
			loc.Register(ModLoadManifest,
				"About.xml is invalid",
				"清单有误",
				"About.xml 有誤",
				"About.xml に誤りがあります");
			loc.Register(ModLoadIdConflict,
				"its Id is already used by the plugin {0}",
				"Id 与已安装的插件 {0} 重复",
				"Id 與已安裝的外掛 {0} 重複",
				"Id が導入済みのプラグイン {0} と重複しています");
			loc.Register(ModLoadCycle,
				"cannot be loaded (circular dependency)",
				"无法加载（循环依赖）",
				"無法載入（循環相依）",
				"読み込めません（循環依存）");
			loc.Register(ModLoadInstall,
				"error while unpacking it or generating its plugin",
				"解包或生成出错",
				"解壓縮或產生外掛時出錯",
				"展開またはプラグインの生成中にエラーが発生しました");
			loc.Register(ModLoadMissingDependency,
				"missing dependency {0}",
				"缺少依赖 {0}",
				"缺少相依項目 {0}",
				"依存先 {0} がありません");
			loc.Register(ModLoadDependencyVersion,
				"the installed version of {0} is not the one required",
				"依赖 {0} 的版本不符",
				"相依項目 {0} 的版本不符",
				"依存先 {0} のバージョンが要件を満たしていません");
			loc.Register(ModLoadDependencyNotLoaded,
				"dependency {0} was not loaded",
				"依赖 {0} 没有加载",
				"相依項目 {0} 未載入",
				"依存先 {0} が読み込まれていません");
			loc.Register(ModLoadOther,
				"not loaded by BepInEx",
				"没有被 BepInEx 加载",
				"未被 BepInEx 載入",
				"BepInEx に読み込まれませんでした");

			loc.Register(WarningHeading,
				"MODDED GAME NOTICE",
				"模组环境提示",
				"模組環境提示",
				"MOD環境について");
			loc.Register(WarningBody,
				"This copy is modded, so it no longer behaves like the original. A crash, a freeze, a broken save or anything else odd is not automatically a bug in the base game.\n" +
				"Check it yourself first: turn the suspect mods off from the CradleLoader page and restart; if it still happens with every mod disabled, confirm it once on a clean, unmodded copy. Until then, do not report it to the game's original author or the official channels. Report confirmed mod issues to that mod's author.\n" +
				"If CradleLoader itself reports an error, please submit BepInEx/LogOutput.log to {0}.",
				"你的游戏装了模组，运行结果和原版并不一致。崩溃、卡死、存档损坏或任何奇怪的表现，都不能默认是游戏本体的问题。\n" +
				"请先自己排查：在标题画面的摇篮模组页里关掉可疑的模组，重启看问题是否还在；全部模组都关掉后仍然复现，再用一份干净的游戏本体确认一次。在这之前请不要把问题反馈给游戏原作者或官方渠道；确认是某个模组导致的，请反馈给该模组的作者。\n" +
				"如果摇篮模组自己报了错，请把 BepInEx/LogOutput.log 提交到 {0}。",
				"你的遊戲安裝了模組，執行結果與原版並不一致。當機、卡死、存檔損毀或任何奇怪的狀況，都不能預設是遊戲本體的問題。\n" +
				"請先自行排查：在標題畫面的搖籃模組頁面關閉可疑的模組，重新啟動看看問題是否仍在；關閉所有模組後仍會發生，再用一份乾淨的遊戲本體確認一次。在此之前請不要將問題回報給遊戲原作者或官方管道；確認是某個模組造成的，請回報給該模組的作者。\n" +
				"如果是搖籃模組本身回報了錯誤，請將 BepInEx/LogOutput.log 提交至 {0}。",
				"このゲームにはMODが導入されており、挙動はオリジナルと同じではありません。クラッシュ・フリーズ・セーブデータの破損など、おかしな症状がゲーム本体の不具合とは限りません。\n" +
				"まずご自身で切り分けてください：タイトル画面の CradleLoader ページで疑わしいMODを無効化して再起動し、すべてのMODを無効にしても再現する場合は、MODを一切入れていない状態でもう一度確認してください。それまではゲームの原作者や公式の窓口へ報告しないでください。MODが原因と判明した場合は、そのMODの作者へご報告ください。\n" +
				"CradleLoader 自体がエラーを報告した場合は、BepInEx/LogOutput.log を {0} へご提出ください。");
			loc.Register(WarningDisclaimer,
				"CradleLoader is a non-commercial, community-created framework. It is not an official product, and it carries no affiliation with, endorsement by, or support from NanameHacha. It is published with the game author's permission, on the condition that it follows the official mod-creation guidelines; that permission is not an endorsement. Mods built on CradleLoader are the sole responsibility of their own authors.\n" +
				"CradleLoader has no plans, now or in the future, to be made compatible with any other mod framework. Forcing such compatibility is done entirely at your own risk.",
				"摇篮模组（CradleLoader）是非商业的社区自制框架，并非官方产品，与 NanameHacha 没有任何隶属关系，也未获得其背书或技术支持。本框架是在遵守官方模组创作规则的前提下、经游戏作者许可公开发布的；许可不等于官方认可。使用 CradleLoader 制作的模组，责任完全由各自的模组作者承担。\n" +
				"摇篮模组不提供与其他模组框架的兼容层。如果强行使其兼容，后果自负。",
				"搖籃模組（CradleLoader）是非商業的社群自製框架，並非官方產品，與 NanameHacha 沒有任何隸屬關係，也未獲得其背書或技術支援。本框架是在遵守官方模組創作規範的前提下、經遊戲作者許可公開發布的；許可不等於官方認可。使用 CradleLoader 製作的模組，責任完全由各自的模組作者承擔。\n" +
				"搖籃模組不提供與其他模組框架的相容層。如果強行使其相容，後果自負。",
				"CradleLoader は非営利のコミュニティ制作フレームワークであり、公式の製品ではありません。NanameHacha とは一切関係がなく、公認およびサポートも受けていません。公式のMOD作成規約を遵守することを条件に、ゲーム作者の許可を得て公開されています（許可は公認を意味するものではありません）。CradleLoader を用いて制作されたMODの責任は、それぞれのMOD作者にあります。\n" +
				"CradleLoader は今後、他のMODフレームワークとの互換性を持たせる予定は一切ありません。無理に互換させた場合の結果はすべて自己責任となります。");
			loc.Register(WarningGuidelines,
				"OPEN THE GUIDELINES PAGE",
				"打开官方规则页",
				"開啟官方規範頁面",
				"規約ページを開く");
			loc.Register(WarningConfirm,
				"I UNDERSTAND",
				"我已了解",
				"我已了解",
				"了解しました");
			loc.Register(WarningSelfLabel,
				"English",
				"简体中文",
				"繁體中文",
				"日本語");
			loc.Register(WarningHint,
				"<key la/><key ra/> language    <key submit/> confirm",
				"<key la/><key ra/> 切换语言    <key submit/> 确认",
				"<key la/><key ra/> 切換語言    <key submit/> 確認",
				"<key la/><key ra/> 言語切替    <key submit/> 決定");

			loc.Register(UpdateHeading,
				"CradleLoader Update Available",
				"摇篮模组有新版本",
				"搖籃模組有新版本",
				"CradleLoader の新しいバージョンがあります");
			loc.Register(UpdateBody,
				"CradleLoader {0} is out (you have {1}).",
				"摇篮模组 {0} 已发布（当前 {1}）。",
				"搖籃模組 {0} 已發布（目前 {1}）。",
				"CradleLoader {0} が公開されました（現在 {1}）。");
			loc.Register(UpdateOpen,
				"OPEN DOWNLOAD PAGE",
				"打开下载页",
				"開啟下載頁面",
				"ダウンロードページを開く");
			loc.Register(UpdateLater,
				"LATER",
				"稍后",
				"稍後",
				"あとで");
		}
	}
}
