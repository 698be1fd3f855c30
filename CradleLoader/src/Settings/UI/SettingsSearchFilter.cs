/*
 * Filters a built settings screen against a search query by greying out and locking whatever does
 * not match, instead of hiding it. While the screen is built, SettingsTabs records each category
 * tab's entries and extra buttons through SettingsSearchFilter.OpenTab, which keeps one recorder
 * per tab in a static list shared across passes. Apply or Refresh then walks every recorder,
 * strikes or restores each recorded view, counts the matched settings and calls
 * SettingsTabs.OnFiltered. OnFiltered locks the tab buttons whose tab matched nothing and moves
 * the screen off a locked tab, and AdjustSlide makes tab paging skip locked buttons.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using XX;
using CradleLoader.Infra;

namespace CradleLoader.Settings.UI
{
    /// <summary>
    /// The settings-search filter. Nothing is hidden: whatever does not match the query is greyed out and
    /// locked instead. <see cref="SettingsTabs"/> calls <see cref="OpenTab"/> when it renders a tab and records
    /// the row and title views in order.
    /// </summary>
    internal static class SettingsSearchFilter
    {
        /// <summary>The colour a struck label is drawn in.</summary>
        private const uint DisabledTextColor = 0xFF96928Au;

        /// <summary>
        /// Read-only view of the recorders, in the order their tabs were first opened; SettingsTabs
        /// walks it to lock tab buttons.
        /// </summary>
        internal static IReadOnlyList<TabRecorder> Tabs => tabs;

        /// <summary>The number of settings that matched the query in the last pass.</summary>
        internal static int MatchCount { get; private set; }

        /// <summary>True while the query still contains a searchable character.</summary>
        internal static bool HasQuery => SearchQuery.Tokenize(query).Length > 0;

        /// <summary>
        /// A label and its control that a query can strike out, and that are restored once the query
        /// no longer strikes them.
        /// </summary>
        internal sealed class Strikeable
        {
            /// <summary>
            /// Either the label or the control may be null, but Strike never builds an instance
            /// with both null.
            /// </summary>
            private readonly FillBlock label;
            private readonly aBtn control;
            private bool struck;
            /// <summary>
            /// The label's colour from just before it was struck, written back when the strike is
            /// lifted.
            /// </summary>
            private Color32 labelColor;
            /// <summary>
            /// Whether the control was already locked when the strike began; if so, the strike
            /// leaves the control alone both ways.
            /// </summary>
            private bool lockedBefore;
            /// <summary>
            /// The control's locked_click value from before the strike, restored on release.
            /// </summary>
            private bool clickWhileLocked;

            internal Strikeable(FillBlock label, aBtn control)
            {
                this.label = label;
                this.control = control;
            }

            /// <summary>
            /// Does nothing when the requested state equals the current one, so repeated passes
            /// with the same result never overwrite the saved colour or lock state with the grey,
            /// locked values.
            /// </summary>
            internal void Set(bool strike)
            {
                if (strike == struck)
                {
                    return;
                }
                struck = strike;

                if (label != null)
                {
                    if (strike)
                    {
                        // The colour is saved only on the way into a strike, so releasing restores
                        // the colour from before the first strike.
                        labelColor = label.TxCol;
                    }
                    // Both branches depend on the save above: striking paints the fixed grey, and
                    // releasing paints whatever was saved at the last strike.
                    label.TxCol = strike ? C32.d2c(DisabledTextColor) : labelColor;
                }

                if (control == null)
                {
                    return;
                }
                if (strike)
                {
                    // Only a setting that was live before the query may be released; one that was already
                    // locked stays locked.
                    lockedBefore = control.isLocked();
                }
                // lockedBefore was recorded at strike time, so on release it still tells whether
                // this class did the locking; a control locked before the query is never unlocked
                // by a release.
                if (lockedBefore)
                {
                    return;
                }
                if (strike)
                {
                    // Saved before it is cleared below, so a struck control never takes locked
                    // clicks and a released one gets its earlier setting back.
                    clickWhileLocked = control.locked_click;
                }

                // Striking gives false; releasing gives back the saved value.
                control.locked_click = !strike && clickWhileLocked;
                // The lock follows the strike exactly: struck means locked, released means
                // unlocked.
                control.SetLocked(strike, true, true);
                (control as aBtnMeter)?.getCtSetter()?.fineAlpha();
            }
        }

        /// <summary>A setting row and its label view.</summary>
        internal sealed class RowRecorder
        {
            /// <summary>
            /// Pairs one setting with the view that greys it out; View stays null until the display
            /// hands a view over, and Set is then skipped for it.
            /// </summary>
            internal RowRecorder(SettingDefinition setting) => Setting = setting;

            internal SettingDefinition Setting { get; }

            internal Strikeable View { get; set; }
        }

        /// <summary>A group heading over its rows, as the display was asked to treat them.</summary>
        internal sealed class GroupRecorder
        {
            internal GroupRecorder(SettingGroup group) => Group = group;

            internal SettingGroup Group { get; }

            internal Strikeable Title { get; set; }

            internal List<RowRecorder> Rows { get; } = new List<RowRecorder>();

            /// <summary>
            /// Rows are appended in the order the display lays them down, and filtering walks them
            /// in that order.
            /// </summary>
            internal RowRecorder OpenRow(SettingDefinition setting)
            {
                var row = new RowRecorder(setting);
                Rows.Add(row);
                return row;
            }
        }

        /// <summary>
        /// An item on a tab that the query matches through its own words or, failing that, through an
        /// optional matcher of its own.
        /// </summary>
        internal sealed class ItemRecorder
        {
            /// <summary>
            /// haystacks holds the item's own searchable texts; matcher, when given, is asked only
            /// when none of those texts match.
            /// </summary>
            internal ItemRecorder(bool isSetting, string[] haystacks, Func<string[], bool> matcher = null)
            {
                IsSetting = isSetting;
                Haystacks = haystacks;
                Matcher = matcher;
            }

            internal bool IsSetting { get; }

            internal string[] Haystacks { get; }

            internal Func<string[], bool> Matcher { get; }

            internal Strikeable View { get; set; }
        }

        /// <summary>
        /// One display tab as built: its title, its items in placement order, and the settings laid down in
        /// each group. Recorded by <see cref="OpenTab"/>.
        /// </summary>
        internal sealed class TabRecorder
        {
            /// <summary>
            /// tab is compared by reference in OpenTab; key is the text compared with the tab
            /// buttons' titles in OnFiltered.
            /// </summary>
            internal TabRecorder(Designer tab, string key)
            {
                Tab = tab;
                Key = key;
            }

            internal Designer Tab { get; }

            /// <summary>The key the tab's button carries, or null when it has none.</summary>
            internal string Key { get; }

            /// <summary>The tab's own title; when it matches the query, every group on the tab matches.</summary>
            internal string Title { get; set; }

            /// <summary>
            /// Groups and Items are only ever appended to; nothing removes a single entry, only
            /// Clear drops whole recorders.
            /// </summary>
            internal List<GroupRecorder> Groups { get; } = new List<GroupRecorder>();

            internal List<ItemRecorder> Items { get; } = new List<ItemRecorder>();

            /// <summary>Whether anything on the tab matched the query in the last pass.</summary>
            internal bool Matched { get; set; } = true;

            internal GroupRecorder OpenGroup(SettingGroup group)
            {
                var recorder = new GroupRecorder(group);
                Groups.Add(recorder);
                return recorder;
            }

            internal ItemRecorder AddItem(bool isSetting, params string[] haystacks)
            {
                var item = new ItemRecorder(isSetting, haystacks);
                Items.Add(item);
                return item;
            }

            /// <summary>
            /// An item with a matcher is never counted as a setting in MatchCount.
            /// </summary>
            internal ItemRecorder AddItem(Func<string[], bool> matcher, params string[] haystacks)
            {
                var item = new ItemRecorder(false, haystacks, matcher);
                Items.Add(item);
                return item;
            }
        }

        /// <summary>
        /// Shared by every pass and kept across screens until Clear is called.
        /// </summary>
        private static readonly List<TabRecorder> tabs = new List<TabRecorder>();

        private static string query = "";

        /// <summary>Wraps a label and its control for striking, or null when there is neither.</summary>
        internal static Strikeable Strike(FillBlock label, aBtn control = null)
            => label == null && control == null ? null : new Strikeable(label, control);

        /// <summary>The recorder for a tab the display is about to render, created the first time it is asked.</summary>
        internal static TabRecorder OpenTab(Designer tab, string key)
        {
            // Lookup is by reference, so a tab opened a second time gets its existing recorder
            // back and the key from the first call is kept.
            foreach (var candidate in tabs)
            {
                if (ReferenceEquals(candidate.Tab, tab))
                {
                    return candidate;
                }
            }

            var created = new TabRecorder(tab, key);
            tabs.Add(created);
            return created;
        }

        /// <summary>Forgets the recorded tabs and the query.</summary>
        internal static void Clear()
        {
            // Also zeroes MatchCount so no stale count outlives the recorders.
            tabs.Clear();
            query = "";
            MatchCount = 0;
        }

        /// <summary>Sets the query the filter is now answering and redoes the pass.</summary>
        internal static void Apply(string newQuery)
        {
            // A null query is stored as an empty one, which tokenises to nothing and so releases
            // every strike.
            query = newQuery ?? "";
            Refresh();
        }

        internal static void Refresh()
        {
            var tokens = SearchQuery.Tokenize(query);

            var matched = 0;
            // Each tab is guarded on its own, so a tab that throws is reported while the rest are
            // still filtered and MatchCount is still written.
            foreach (var tab in tabs)
            {
                try
                {
                    ApplyTab(tab, tokens, ref matched);
                }
                catch (Exception e)
                {
                    CLAPI.Errors.Report(e, "filtering the settings screen on tab " + (tab.Key ?? "main"));
                }
            }
            MatchCount = matched;

            // Both listeners are told only whether a query is live, not what matched.
            ModSettingsPage.OnFiltered(tokens.Length > 0);
            SettingsTabs.OnFiltered(tokens.Length > 0);
        }

        /// <summary>
        /// Whether a group matches the query through the given title, its own title or any of its settings.
        /// An empty query matches everything.
        /// </summary>
        internal static bool Matches(SettingGroup group, string title, string[] tokens)
        {
            // The checks run cheapest first: an empty token list matches at once, then the given
            // title, then the group's title, and only then every setting's label and description.
            if (tokens.Length == 0
                || (title != null && SearchQuery.Matches(title, tokens))
                || SearchQuery.Matches(group.DisplayTitle, tokens))
            {
                return true;
            }

            foreach (var setting in group.Settings)
            {
                if (SearchQuery.MatchesAny(tokens, setting.DisplayLabel, setting.DisplayDescription))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Re-decides one tab against the query by walking the views its display handed over: first the
        /// items, then each group's rows. A group's title is struck when neither it nor any of its rows matched.
        /// </summary>
        private static void ApplyTab(TabRecorder tab, string[] tokens, ref int matched)
        {
            // A recorder without a designer is skipped and keeps its last Matched value.
            if (tab.Tab == null)
            {
                return;
            }

            var filtering = tokens.Length > 0;
            var anyMatched = false;

            foreach (var item in tab.Items)
            {
                // strike is true when the item must be struck: a query is live, none of its texts
                // match, and its matcher is missing or does not return true. With query "vol", an
                // item with texts "Volume" and "" is kept if SearchQuery matches "Volume".
                var strike = filtering && !SearchQuery.MatchesAny(tokens, item.Haystacks)
                    && item.Matcher?.Invoke(tokens) != true;

                anyMatched |= !strike;
                // Only live-query hits on setting items are counted; buttons count toward the
                // tab's match but not toward MatchCount.
                if (!strike && filtering && item.IsSetting)
                {
                    matched++;
                }

                item.View?.Set(strike);
            }

            // A matching tab title makes every group on the tab match, so all its rows stay live.
            var tabMatched = filtering && tab.Title != null && SearchQuery.Matches(tab.Title, tokens);

            foreach (var group in tab.Groups)
            {
                // With no query every group matches, which releases every row and title below.
                var groupMatched = !filtering || tabMatched || SearchQuery.Matches(group.Group.DisplayTitle, tokens);
                var rowMatched = false;

                foreach (var row in group.Rows)
                {
                    var setting = row.Setting;
                    // rowMatches is the reverse of the item loop's strike, so the view below receives
                    // its negation.
                    var rowMatches = groupMatched || SearchQuery.MatchesAny(tokens, setting.DisplayLabel, setting.DisplayDescription);

                    rowMatched |= rowMatches;
                    // The same row is counted only while filtering, so MatchCount stays 0 with no
                    // query.
                    if (rowMatches && filtering)
                    {
                        matched++;
                    }

                    row.View?.Set(!rowMatches);
                }

                // A group title stays live when either the title itself or any of its rows
                // matched.
                group.Title?.Set(!groupMatched && !rowMatched);

                // Only matching rows mark the tab: a group whose title matches but has no rows
                // adds nothing.
                anyMatched |= rowMatched;
            }

            // A tab counts as matched when nothing is being filtered or anything on it matched.
            tab.Matched = !filtering || anyMatched;
        }
    }

    /// <summary>
    /// The settings screen after it has been built: every category tab's content, the records the search
    /// filters, and the tab buttons it locks while a query matches nothing on their tab.
    /// </summary>
    internal static class SettingsTabs
    {
        /// <summary>Buttons on a settings tab, by name, with the text key of their caption.</summary>
        private static readonly KeyValuePair<string, string>[] extraButtons = new[]
        {
            new KeyValuePair<string, string>("stick_sensitivity", "Stick_sensitivity_adjust"),
            new KeyValuePair<string, string>("keycon", "Keyconfig_title"),
            new KeyValuePair<string, string>("Reset", "Config_reset"),
            new KeyValuePair<string, string>("quit", "Config_Btn_QuitGame"),
        };

        /// <summary>
        /// Removes anything from an opening to the next closing angle bracket, so
        /// "&lt;b&gt;Speed&lt;/b&gt; up" becomes "Speed up"; a lone "&lt;" with no closing bracket
        /// is kept.
        /// </summary>
        private static readonly Regex markup = new Regex(@"<[^>]*>", RegexOptions.Compiled);

        /// <summary>The settings screen built last, cleared by <see cref="Forget"/>.</summary>
        internal static nel.UiCFG Current { get; private set; }

        /// <summary>Runs once per settings screen, right after the game has built its own tabs.</summary>
        internal static void AfterConstruct(nel.UiCFG cfg)
        {
            // Current is set before building, so a filtering pass run while the tabs are being
            // built already sees this screen.
            Current = cfg;
            try
            {
                BuildAllTabs(cfg);
            }
            catch (Exception e)
            {
                // A failure is reported and swallowed; Current stays set to the partly built
                // screen.
                CLAPI.Errors.Report(e, "building all settings tabs");
            }
        }

        /// <summary>Dropped when the instance is closed, so the search strikes nothing through a stale tree.</summary>
        internal static void Forget(nel.UiCFG cfg)
        {
            // Only the screen that is still current is dropped, so closing an older instance
            // leaves a newer one in place.
            if (ReferenceEquals(Current, cfg))
            {
                Current = null;
            }
        }

        /// <summary>
        /// Lays down the content of every category tab that has none yet, then shows the tab that was
        /// showing before and hides the inactive ones.
        /// </summary>
        private static void BuildAllTabs(nel.UiCFG cfg)
        {
            var tabKeys = cfg.Atab_keys;
            if (tabKeys == null)
            {
                return;
            }

            // Captured before the loop so the tab showing at first can be shown again once the
            // others are built.
            var initialTab = cfg.CurShowingTab;
            var created = false;
            foreach (var key in tabKeys)
            {
                // Keys that do not parse, or that parse outside the ATabCateg array, are skipped,
                // so the cast below never indexes out of range.
                if (!FEnum<nel.UiCFG.CATEG>.TryParse(key, out var category, true, false) || (int)category < 0 || (int)category >= cfg.ATabCateg.Length)
                {
                    continue; // a tab's key does not necessarily name a category
                }

                var tab = cfg.ATabCateg[(int)category];
                // A tab whose row manager already has content is left as it is, so no tab is built
                // twice.
                if (tab == null || tab.getRowManager().has_content)
                {
                    continue;
                }

                // endTab is called before each new tab's content and once more after the last one.
                cfg.BxOut.endTab(true, true);
                cfg.createBoxDesignerContentMain(tab, category);
                created = true;
            }

            // When nothing was built, visibility is left as the game set it.
            if (created)
            {
                cfg.BxOut.endTab(true, true);

                if (initialTab != null)
                {
                    cfg.fineTabVisibility(initialTab, false, true, false);
                }
                HideInactiveTabs(cfg);
            }
        }

        /// <summary>Deactivates the GameObjects of the designer blocks the row manager holds as inactive.</summary>
        internal static void HideInactiveTabs(nel.UiCFG cfg)
        {
            var rowMem = cfg.BxOut.getRowManager();
            // The block count is read once before the loop.
            for (int i = 0, blocks = rowMem.block_count; i < blocks; i++)
            {
                var mem = rowMem.getBlockMemoryByIndex(i);
                // Only designer blocks the row manager marks inactive are switched off, and only
                // if their GameObject is still active.
                if (mem?.Blk is Designer && !mem.active)
                {
                    var go = mem.Blk.getTransform().gameObject;
                    if (go.activeSelf)
                    {
                        go.SetActive(false);
                    }
                }
            }
        }

        /// <summary>Records one settings page's rendering so the search can strike the right views.</summary>
        internal static void OnTabContentCreated(nel.UiCFG cfg, Designer tab, nel.UiCFG.CATEG category)
        {
            if (tab == null)
            {
                return;
            }

            // The category's enum name becomes the key, which OnFiltered compares with the tab
            // buttons' titles.
            var recorder = SettingsSearchFilter.OpenTab(tab, category.ToString());

            var entries = cfg.AAEntry;
            // A category outside the entry array, or one with no entries, records no settings but
            // still records its extra buttons.
            if ((int)category >= 0 && (int)category < entries.Length && entries[(int)category] != null)
            {
                foreach (var entry in entries[(int)category])
                {
                    // Entries with neither a label view nor a meter have nothing to strike and are
                    // not recorded.
                    if (entry.ElemP == null && entry.ElemMeter == null)
                    {
                        continue;
                    }

                    // The search texts are the plain label and the description, and the view
                    // strikes the label together with its meter.
                    recorder.AddItem(true, Plain(MarkupOf(entry)), DescriptionOf(entry))
                        .View = SettingsSearchFilter.Strike(entry.ElemP, entry.ElemMeter);
                }
            }

            foreach (var extra in extraButtons)
            {
                var btn = tab.getBtn(extra.Key);
                if (btn == null)
                {
                    continue;
                }

                // The caption's text key is looked up and stripped of markup; the view strikes
                // only the button, as it has no label.
                recorder.AddItem(false, Plain(TX.Get(extra.Value))).View = SettingsSearchFilter.Strike(null, btn);
            }

            // Content that appears while a query is live is filtered at once rather than waiting
            // for the next keystroke.
            if (SettingsSearchFilter.HasQuery)
            {
                SettingsSearchFilter.Refresh();
            }
        }

        /// <summary>The setting's own label text as the display builds it.</summary>
        private static string MarkupOf(nel.CfgEntry entry)
        {
            // The pooled builder is returned by the using block even when getTextContentTo throws.
            using (var bld = TX.PopBld())
            {
                entry.getTextContentTo(bld);
                return bld.ToString();
            }
        }

        /// <summary>
        /// The setting's own description as the display builds it, a special description when there is one,
        /// with its markup stripped.
        /// </summary>
        private static string DescriptionOf(nel.CfgEntry entry)
        {
            using (var bld = TX.PopBld())
            {
                // The special description wins; only when there is none is the "Config_desc_" text
                // for the key appended.
                if (!nel.CFGSP.getSpecialDesc(entry.key, bld))
                {
                    bld.AddTxA("Config_desc_" + entry.key);
                }
                return Plain(bld.ToString());
            }
        }

        /// <summary>Strips markup tags so only the words remain.</summary>
        private static string Plain(string text)
            => string.IsNullOrEmpty(text)
                ? ""
                : markup.Replace(text, "");

        /// <summary>
        /// Called after every filtering pass: locks the tab buttons whose tab contains no match, and moves
        /// the screen off a locked tab.
        /// </summary>
        internal static void OnFiltered(bool querying)
        {
            // Does nothing unless a screen is current and its tab row is a ColumnRowNel.
            if (!(Current is nel.UiCFG cfg) || !(cfg.RTabCR is nel.ColumnRowNel row))
            {
                return;
            }

            // While a query is live, the button of every recorded tab that matched nothing is locked.
            foreach (var tab in SettingsSearchFilter.Tabs)
            {
                // A tab recorded without a key has no button to lock.
                if (tab.Key == null)
                {
                    continue;
                }

                var button = FindTabButton(row, tab.Key);
                if (button == null)
                {
                    continue;
                }

                // With no query every recorded tab button is unlocked again, whatever Matched
                // holds.
                var locked = querying && !tab.Matched;
                // SetLocked is called only when the state changes.
                if (button.isLocked() != locked)
                {
                    button.SetLocked(locked, true, true);
                }
            }

            // While the mod settings page is open the button locks still apply, but the current
            // tab is not moved.
            if (ModSettingsPage.IsOpen(cfg))
            {
                return;
            }

            // When the current tab is now locked, the first unlocked one is shown instead.
            var value = row.getValue();
            // A value outside the row, such as -1 before any tab was chosen, counts as no current
            // tab and nothing moves.
            var current = value >= 0 && value < row.Length ? row.Get(value) : null;
            if (current == null || !current.isLocked())
            {
                return;
            }

            // The search starts from the first button, not from the current one, so a locked tab
            // always falls back to the earliest unlocked tab.
            for (var i = 0; i < row.Length; i++)
            {
                var candidate = row.Get(i);
                if (candidate == null || candidate.isLocked())
                {
                    continue;
                }

                // The row's value is set first, then the matching tab is shown through its
                // button's title.
                row.setValue(i, false);
                cfg.fineTabVisibility(candidate.title, false, true);
                return;
            }
        }

        /// <summary>
        /// Returns the first button whose title equals the key, or null when none does.
        /// </summary>
        private static aBtn FindTabButton(nel.ColumnRowNel row, string key)
        {
            for (var i = 0; i < row.Length; i++)
            {
                var button = row.Get(i);
                if (button != null && button.title == key)
                {
                    return button;
                }
            }
            return null;
        }

        /// <summary>
        /// Steps the settings screen's column of tabs past the ones a query locked, wrapping around the ends.
        /// </summary>
        /// <returns>
        /// <b>False</b> when every other tab is locked; true when the move was adjusted or concerns another row.
        /// </returns>
        internal static bool AdjustSlide(ColumnRow row, ref int move)
        {
            // True leaves move untouched: there is no screen, there is no move, or the row is not
            // the tab row.
            if (!(Current is nel.UiCFG cfg) || move == 0 || !ReferenceEquals(row, cfg.RTabCR))
            {
                return true;
            }

            var count = row.Length;
            // Only the sign of move is kept; a move of +3 is treated as one step forward to the
            // next unlocked tab.
            var step = Math.Sign(move);
            var value = row.getValue();
            // Offsets stop before count, so the current tab itself is never chosen.
            for (var offset = 1; offset < count; offset++)
            {
                // With 5 tabs, value 4 and step +1, offset 1 gives 0, wrapping forward. With value
                // -1 and step -1, offset 1 gives -2 % 5 = -2, and the next line turns it into 3.
                var index = (value + step * offset) % count;
                index = (index + count) % count; // value is -1 before any page has been chosen in this pass
                var button = row.Get(index);
                if (button == null || button.isLocked())
                {
                    continue;
                }

                // move becomes the signed distance to the unlocked tab, for example +2 when the
                // next tab is locked and the one after it is not.
                move = step * offset;
                return true;
            }

            // Every other tab is locked.
            return false;
        }
    }

    /// <summary>Text measurements for the list screens' own widgets.</summary>
    internal static class TextMetrics
    {
        /// <summary>The height, in pixels, of a text block's text plus its vertical margins.</summary>
        internal static float TextHeightOf(FillBlock block)
        {
            // A null block or a block without text gives 0. Otherwise text 20 pixels high with
            // margin_y 4 gives 20 + 4 × 2 = 28.
            var tm = block?.Tm;
            return tm == null
                ? 0f
                : tm.sheight_px + block.margin_y * 2f;
        }
    }
}
