/*
 * Lays out the mod manager panel in a scrollable window and binds each widget to a
 * ModManagerViewModel through a CuiBinder. GetUIWindow creates the window, then BuildUI adds
 * widgets from top to bottom, registers their bindings and calls Complete last. Each list section
 * registers its collection with Items and then builds one button per row from the collection's
 * contents at build time. Assigning ViewModel after the panel is built triggers a rebuild, so the
 * bindings always target the current view model. The public widget properties keep references to
 * the blocks from the most recent build.
 */
using System;
using System.Collections.Generic;
using CradleLoader.UI;
using UnityEngine;

namespace CradleLoader.Loader
{
    /// <summary>
    /// MOD マネージャ CUI。インストール済み MOD・検索・プラグイン行を表示する。
    /// </summary>
    internal class MODMANAGER : ICUI
    {
        /// <summary>
        /// Cached CUI name; stays null until Name is first read.
        /// </summary>
        private string __name;
        /// <summary>CUI 名。<see cref="CradleLoader.UI.UIAPI.Cui"/> で解決する。</summary>
        public string Name
        {
            get
            {
                // Resolves the name from this assembly with the "ModManager" key and stores it.
                // Because the assignment sits behind ??, a null result is not cached, and the
                // lookup runs again on the next read.
                return __name
                    ?? (__name = UIAPI.Cui.NameFor(typeof(MODMANAGER).Assembly, "ModManager"));
            }
        }

        /// <summary>
        /// 操作・状態を保持する VM。構築済みの場合は差し替え時に再構築する。
        /// </summary>
        private ModManagerViewModel __viewModel = new ModManagerViewModel();
        /// <summary>
        /// Holds the view model that BuildUI binds against. It starts as a fresh
        /// ModManagerViewModel, so the panel can be built without assigning one.
        /// </summary>
        public ModManagerViewModel ViewModel
        {
            get
            {
                return __viewModel;
            }

            set
            {
                // The field is updated before any rebuild, so the rebuild binds to the new value.
                // Assigning null is accepted here, but BuildUI rejects a null view model.
                __viewModel = value;
                // Of may return null; in that case, or when the runtime is neither Shown nor
                // Hidden (that is, not built), nothing rebuilds, and the new view model takes
                // effect at the next BuildUI.
                CUIRuntime __runtime = CUIRuntime.Of(this);
                if (__runtime != null && (__runtime.State == CUIState.Shown || __runtime.State == CUIState.Hidden))
                {
                    __runtime.Rebuild();
                }
            }
        }

        /// <summary>
        /// These widget references are assigned only inside BuildUI. They are null before the first
        /// build and are replaced on every rebuild.
        /// </summary>
        public XX.FillImageBlock Logo { get; private set; }
        public XX.FillBlock TitleText { get; private set; }
        public XX.aBtn InstallZipButton { get; private set; }
        public XX.aBtn OpenModsButton { get; private set; }
        public XX.FillBlock InstallStatusText { get; private set; }
        public XX.FillBlock SectionMods { get; private set; }
        public XX.FillBlock EmptyNote { get; private set; }
        public CuiSearchBar Search { get; private set; }
        public XX.FillBlock SectionPlugins { get; private set; }
        public XX.FillBlock PluginsNote { get; private set; }
        public XX.FillBlock PluginsEmptyNote { get; private set; }
        public XX.FillBlock PendingText { get; private set; }

        // -----------------------------------------------------------------
        // ICUI 実装
        // -----------------------------------------------------------------

        public nel.UiBoxDesigner GetUIWindow(nel.UiBoxDesignerFamily source)
        {
            // Creates the "ModManager" window at 500 by 320 with a full mask.
            nel.UiBoxDesigner designer = source.Create(
                "ModManager",
                0f, 0f,
                500f, 320f,
                -1,
                30f,
                nel.UiBoxDesignerFamily.MASKTYPE.FULL);
            // Scrolling is enabled because the three row lists can grow taller than the fixed 320
            // height.
            designer.use_scroll = true;
            return designer;
        }

        public void BuildUI(nel.UiBoxDesigner designer)
        {
            // The view model is read once into a local so that every binding lambda below refers
            // to the same instance, even if ViewModel is replaced during the build; a null view
            // model stops the build with an InvalidOperationException.
            ModManagerViewModel __vm = ViewModel
                ?? throw new InvalidOperationException("CUI \"ModManager\": ViewModel is null.");

            // Every binding below goes through this binder, and the binder is closed by Complete
            // at the end of the method.
            CuiBinder b = CuiBinder.Begin(this, designer);

            // The alignment set on the attach target applies to each widget added afterwards until
            // it is changed again.
            designer.CurrentAttachTarget.alignx = XX.ALIGN.LEFT;

            // ----------------------------------------------------------------
            // ヘッダ・状態
            // ----------------------------------------------------------------
            XX.DsnDataImg __logoData = new XX.DsnDataImg
            {
                name = "Logo",
                swidth = 72,
                sheight = 72,
                stencil_lessequal = true
            };
            // The image data is filled from CLBrandImages.Logo before the block is created, at the
            // same 72 by 72 size declared on the data.
            CuiImage.Assign(__logoData, CLBrandImages.Logo, 0, 0, 1, 1, 72, 72, 1);
            XX.FillImageBlock __logo = designer.addImg(__logoData, false);
            Logo = __logo;
            // The logo block is always created, and its visibility follows HasLogo.
            b.Visible(__logo, __vm, "HasLogo", () => CuiConvert.ToBool<bool>(__vm.HasLogo));
            designer.Br();

            designer.CurrentAttachTarget.alignx = XX.ALIGN.CENTER;
            // The title takes its text from a localization key and is not bound to the view model.
            // Its background and border colours have alpha 0, so only the text is drawn.
            XX.FillBlock __title = designer.addP(new XX.DsnDataP("")
            {
                name = "TitleText",
                text = CLAPI.Localization.Text("&&cl_manager_title"),
                alignx = XX.ALIGN.LEFT,
                swidth = designer.use_w,
                sheight = 30,
                html = false,
                size = 20,
                lineSpacing = -1,
                letterSpacing = -1,
                TxCol = new Color32(56, 56, 56, 255),
                Col = new Color32(0, 0, 0, 0),
                TxBorderCol = new Color32(0, 0, 0, 0)
            }, false);
            TitleText = __title;
            designer.Br();
            // A horizontal rule at 0.94 of the width separates the header from the controls.
            designer.addHr(new XX.DsnDataHr
            {
                swidth = 0,
                vertical = false,
                line_height = 1,
                margin_t = 6f,
                margin_b = 6f,
                dashed_oneline_lgt = 0,
                draw_width_rate = 0.94f,
                Col = new Color32(85, 78, 72, 170)
            });
            // The two 220-wide buttons have no Br between them, so both sit on the same
            // left-aligned line until the Br after the second one.
            designer.CurrentAttachTarget.alignx = XX.ALIGN.LEFT;
            XX.aBtn __install = designer.addButton(new XX.DsnDataButton
            {
                name = "InstallZipButton",
                w = 220,
                h = 26
            });
            InstallZipButton = __install;
            // The string argument names the view-model member that each lambda reads: the label,
            // the click command and the description all come from the view model.
            b.Title(__install, __vm, "InstallZipLabel", () => CuiConvert.ToText<string>(__vm.InstallZipLabel));
            b.Command(__install, __vm, "InstallZip", () => __vm.InstallZip);
            b.Description(__install, __vm, "InstallZipDetail", () => CuiConvert.ToText<string>(__vm.InstallZipDetail));
            XX.aBtn __openMods = designer.addButton(new XX.DsnDataButton
            {
                name = "OpenModsButton",
                w = 220,
                h = 26
            });
            OpenModsButton = __openMods;
            b.Title(__openMods, __vm, "OpenModsLabel", () => CuiConvert.ToText<string>(__vm.OpenModsLabel));
            // This button runs the view model's OpenModsFolder command; its label and description
            // are bound in the same way as the install button.
            b.Command(__openMods, __vm, "OpenModsFolder", () => __vm.OpenModsFolder);
            b.Description(__openMods, __vm, "OpenModsDetail", () => CuiConvert.ToText<string>(__vm.OpenModsDetail));
            designer.Br();

            designer.CurrentAttachTarget.alignx = XX.ALIGN.CENTER;
            // The text starts as a single space and is replaced through the InstallStatus binding.
            // The block is hidden while HasInstallStatus is false.
            XX.FillBlock __status = designer.addP(new XX.DsnDataP("")
            {
                name = "InstallStatusText",
                text = " ",
                alignx = XX.ALIGN.CENTER,
                swidth = designer.use_w,
                sheight = 20,
                html = false,
                radius = 3,
                text_margin_x = 18f,
                size = 13,
                lineSpacing = -1,
                letterSpacing = -1,
                TxCol = new Color32(56, 56, 56, 255),
                Col = new Color32(0, 0, 0, 0),
                TxBorderCol = new Color32(0, 0, 0, 0)
            }, false);
            InstallStatusText = __status;
            b.Text(__status, __vm, "InstallStatus", () => CuiConvert.ToText<string>(__vm.InstallStatus));
            b.Visible(__status, __vm, "HasInstallStatus", () => CuiConvert.ToBool<bool>(__vm.HasInstallStatus));
            designer.Br();

            XX.FillBlock __sectionMods = designer.addP(new XX.DsnDataP("")
            {
                name = "SectionMods",
                text = CLAPI.Localization.Text("&&cl_manager_section_mods"),
                alignx = XX.ALIGN.CENTER,
                swidth = designer.use_w,
                sheight = 24,
                html = false,
                radius = 4,
                text_margin_x = 12f,
                size = 16,
                lineSpacing = -1,
                letterSpacing = -1,
                TxCol = new Color32(56, 56, 56, 255),
                Col = new Color32(0, 0, 0, 0),
                TxBorderCol = new Color32(0, 0, 0, 0)
            }, false);
            // The section heading is fixed localized text with no bindings.
            SectionMods = __sectionMods;
            designer.Br();

            // ----------------------------------------------------------------
            // インストール済み行
            // ----------------------------------------------------------------
            b.Items(__vm, "InstalledRows", () => __vm.InstalledRows);
            // Items registers the collection with the binder, and the loop then creates buttons
            // only for the rows present right now. A null collection produces no buttons.
            System.Collections.Generic.IReadOnlyList<InstalledRowViewModel> __installedInit
                = __vm.InstalledRows;
            if (__installedInit != null)
            {
                foreach (InstalledRowViewModel __item0 in __installedInit)
                {
                    // Row buttons have no name and span the full usable width, one per line.
                    XX.aBtn __installedRowBtn = designer.addButton(new XX.DsnDataButton
                    {
                        w = designer.use_w,
                        h = 26
                    });
                    // A foreach variable is fresh on each pass, so each lambda reads its own row.
                    // The row, not the panel view model, is the source for these bindings.
                    b.Title(__installedRowBtn, __item0, "Label", () => CuiConvert.ToText<string>(__item0.Label));
                    b.Description(__installedRowBtn, __item0, "Detail", () => CuiConvert.ToText<string>(__item0.Detail));
                    designer.Br();
                }
            }

            // ----------------------------------------------------------------
            // 空リスト注記
            // ----------------------------------------------------------------
            XX.FillBlock __empty = designer.addP(new XX.DsnDataP("")
            {
                name = "EmptyNote",
                text = CLAPI.Localization.Text("&&cl_manager_empty"),
                alignx = XX.ALIGN.CENTER,
                swidth = designer.use_w,
                sheight = 20,
                html = false,
                radius = 3,
                text_margin_x = 18f,
                size = 13,
                lineSpacing = -1,
                letterSpacing = -1,
                TxCol = new Color32(56, 56, 56, 255),
                Col = new Color32(0, 0, 0, 0),
                TxBorderCol = new Color32(0, 0, 0, 0)
            }, false);
            // The empty note is always built, and the IsEmpty flag decides whether it shows.
            EmptyNote = __empty;
            b.Visible(__empty, __vm, "IsEmpty", () => CuiConvert.ToBool<bool>(__vm.IsEmpty));
            designer.Br();

            // ----------------------------------------------------------------
            // 検索 + MOD 行
            // ----------------------------------------------------------------
            CuiSearchBar __search = CuiSearchBar.Add(designer, "Search", CLAPI.Localization.Text("&&cl_search_hint_mods"), 0f);
            // The search bar is added with a localized hint. Its Field and Status parts are bound
            // separately below.
            Search = __search;
            // This is a two-way binding: the getter shows Query, and the setter writes edited text
            // back through FromText, which is also given the current Query.
            b.Text(__search.Field, __vm, "Query", () => CuiConvert.ToText<string>(__vm.Query), __v => __vm.Query = CuiConvert.FromText<string>(__vm.Query, __v));
            b.Text(__search.Status, __vm, "SearchStatus", () => CuiConvert.ToText<string>(__vm.SearchStatus));
            // The whole search bar is hidden while HasPackages is false.
            b.Visible(__search, __vm, "HasPackages", () => CuiConvert.ToBool<bool>(__vm.HasPackages));

            // Mod rows follow the same pattern as the installed rows, but each one is also
            // clickable.
            b.Items(__vm, "Rows", () => __vm.Rows);
            System.Collections.Generic.IReadOnlyList<ModRowViewModel> __rowsInit = __vm.Rows;
            if (__rowsInit != null)
            {
                foreach (ModRowViewModel __item1 in __rowsInit)
                {
                    XX.aBtn __rowBtn = designer.addButton(new XX.DsnDataButton
                    {
                        w = designer.use_w,
                        h = 26
                    });
                    b.Title(__rowBtn, __item1, "Label", () => CuiConvert.ToText<string>(__item1.Label));
                    // The Toggle command belongs to the panel view model. The row is passed as the
                    // extra argument, so one command serves every row.
                    b.Command(__rowBtn, __vm, "Toggle", () => __vm.Toggle, __item1);
                    b.Description(__rowBtn, __item1, "Detail", () => CuiConvert.ToText<string>(__item1.Detail));
                    // The detail colour is stored as a string on the row and is turned into a
                    // colour by ToColor.
                    b.DescriptionColor(__rowBtn, __item1, "DetailColor", () => CuiConvert.ToColor<string>(__item1.DetailColor));
                    // Each row keeps its button in the layout and is shown or hidden through its
                    // own IsVisible flag.
                    b.Visible(__rowBtn, __item1, "IsVisible", () => CuiConvert.ToBool<bool>(__item1.IsVisible));
                    designer.Br();
                }
            }

            // ----------------------------------------------------------------
            // プラグイン管理
            // ----------------------------------------------------------------
            XX.FillBlock __sectionPlugins = designer.addP(new XX.DsnDataP("")
            {
                name = "SectionPlugins",
                text = CLAPI.Localization.Text("&&cl_manager_section_plugins"),
                alignx = XX.ALIGN.CENTER,
                swidth = designer.use_w,
                sheight = 24,
                html = false,
                radius = 4,
                text_margin_x = 12f,
                size = 16,
                lineSpacing = -1,
                letterSpacing = -1,
                TxCol = new Color32(56, 56, 56, 255),
                Col = new Color32(0, 0, 0, 0),
                TxBorderCol = new Color32(0, 0, 0, 0)
            }, false);
            // The plugins heading uses the same style as the mods heading.
            SectionPlugins = __sectionPlugins;
            designer.Br();

            XX.FillBlock __pluginsNote = designer.addP(new XX.DsnDataP("")
            {
                name = "PluginsNote",
                text = CLAPI.Localization.Text("&&cl_manager_plugins_note"),
                alignx = XX.ALIGN.CENTER,
                swidth = designer.use_w,
                sheight = 20,
                html = false,
                radius = 3,
                text_margin_x = 18f,
                size = 13,
                lineSpacing = -1,
                letterSpacing = -1,
                TxCol = new Color32(56, 56, 56, 255),
                Col = new Color32(0, 0, 0, 0),
                TxBorderCol = new Color32(0, 0, 0, 0)
            }, false);
            PluginsNote = __pluginsNote;
            // The note and the empty message further down are driven by two separate flags,
            // HasPlugins and HasNoPlugins, and each is read on its own.
            b.Visible(__pluginsNote, __vm, "HasPlugins", () => CuiConvert.ToBool<bool>(__vm.HasPlugins));
            designer.Br();

            XX.FillBlock __noPlugins = designer.addP(new XX.DsnDataP("")
            {
                name = "PluginsEmptyNote",
                text = CLAPI.Localization.Text("&&cl_manager_plugins_empty"),
                alignx = XX.ALIGN.CENTER,
                swidth = designer.use_w,
                sheight = 20,
                html = false,
                radius = 3,
                text_margin_x = 18f,
                size = 13,
                lineSpacing = -1,
                letterSpacing = -1,
                TxCol = new Color32(56, 56, 56, 255),
                Col = new Color32(0, 0, 0, 0),
                TxBorderCol = new Color32(0, 0, 0, 0)
            }, false);
            PluginsEmptyNote = __noPlugins;
            // The message shows when HasNoPlugins is true.
            b.Visible(__noPlugins, __vm, "HasNoPlugins", () => CuiConvert.ToBool<bool>(__vm.HasNoPlugins));
            designer.Br();

            // Plugin rows mirror the mod rows, with TogglePlugin as the shared command.
            b.Items(__vm, "PluginRows", () => __vm.PluginRows);
            System.Collections.Generic.IReadOnlyList<PluginRowViewModel> __pluginRowsInit = __vm.PluginRows;
            if (__pluginRowsInit != null)
            {
                foreach (PluginRowViewModel __item2 in __pluginRowsInit)
                {
                    XX.aBtn __pluginRowBtn = designer.addButton(new XX.DsnDataButton
                    {
                        w = designer.use_w,
                        h = 26
                    });
                    b.Title(__pluginRowBtn, __item2, "Label", () => CuiConvert.ToText<string>(__item2.Label));
                    // The clicked plugin row is passed as the argument to the panel's TogglePlugin
                    // command.
                    b.Command(__pluginRowBtn, __vm, "TogglePlugin", () => __vm.TogglePlugin, __item2);
                    b.Description(__pluginRowBtn, __item2, "Detail", () => CuiConvert.ToText<string>(__item2.Detail));
                    b.DescriptionColor(__pluginRowBtn, __item2, "DetailColor", () => CuiConvert.ToColor<string>(__item2.DetailColor));
                    // A plugin row stays in the layout and is hidden through its own IsVisible
                    // flag.
                    b.Visible(__pluginRowBtn, __item2, "IsVisible", () => CuiConvert.ToBool<bool>(__item2.IsVisible));
                    designer.Br();
                }
            }

            // The pending block is placed after every list, so it appears below the plugin rows.
            // It starts as a single space.
            XX.FillBlock __pendingText = designer.addP(new XX.DsnDataP("")
            {
                name = "PendingText",
                text = " ",
                alignx = XX.ALIGN.CENTER,
                swidth = designer.use_w,
                sheight = 20,
                html = false,
                radius = 3,
                text_margin_x = 18f,
                size = 13,
                lineSpacing = -1,
                letterSpacing = -1,
                TxCol = new Color32(56, 56, 56, 255),
                Col = new Color32(0, 0, 0, 0),
                TxBorderCol = new Color32(0, 0, 0, 0)
            }, false);
            PendingText = __pendingText;
            // The text comes from PendingNote, and HasPending controls whether the block is shown.
            b.Text(__pendingText, __vm, "PendingNote", () => CuiConvert.ToText<string>(__vm.PendingNote));
            b.Visible(__pendingText, __vm, "HasPending", () => CuiConvert.ToBool<bool>(__vm.HasPending));
            designer.Br();
            // The closing rule matches the header rule.
            designer.addHr(new XX.DsnDataHr
            {
                swidth = 0,
                vertical = false,
                line_height = 1,
                margin_t = 6f,
                margin_b = 6f,
                dashed_oneline_lgt = 0,
                draw_width_rate = 0.94f,
                Col = new Color32(85, 78, 72, 170)
            });

            // This call comes last, once every widget and binding in the panel has been
            // registered.
            b.Complete();
        }
    }
}
