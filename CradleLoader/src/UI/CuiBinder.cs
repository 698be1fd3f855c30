/*
 * Binds game window controls to model values for one panel window. Begin creates a binder,
 * attaches it to the window's host component, which disposes any earlier binder there, and records
 * it in a static live list. Each binding applies its getter once and re-applies it on matching
 * PropertyChanged; optional setters write back through the control's click, change or hover
 * callbacks. Visibility is queued until Complete replays it after the window is built. Collection
 * changes and RebuildFor queue a rebuild that a per-frame queue runs later, and Dispose undoes
 * every subscription through the releases list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using CradleLoader.Infra;
using UnityEngine;
using XX;
using aBtn = XX.aBtn;
using aBtnMeter = XX.aBtnMeter;
using BtnContainer = XX.BtnContainer<XX.aBtn>;
using Designer = XX.Designer;
using FillBlock = XX.FillBlock;
using UiBoxDesigner = nel.UiBoxDesigner;

namespace CradleLoader.UI;

public sealed class CuiBinder {
    /// <summary>
    /// Every binder between Begin and Dispose; RebuildFor searches it by owner, iterating a copy.
    /// </summary>
    private static readonly List<CuiBinder> live = new();

    private readonly ICUI owner;
    private readonly UiBoxDesigner designer;
    /// <summary>
    /// Undo actions for every event subscription this binder adds; Dispose runs each once.
    /// </summary>
    private List<Action> releases = new();
    /// <summary>
    /// Kept per button so a color change can refresh the popup together with its text.
    /// </summary>
    private Dictionary<aBtn, Func<string>> descriptionTexts = new();
    private Dictionary<aBtn, Func<Color32?>> descriptionColors = new();
    // Visibility updates queued until Complete().
    private List<Action> deferred = new();
    /// <summary>
    /// Non-null only while Complete runs; it collects the Designers that visibility replays
    /// touched.
    /// </summary>
    private HashSet<Designer> completing;
    /// <summary>
    /// Every Designer a visibility binding has touched, handed to CuiBlockVisibility.Forget on
    /// Dispose.
    /// </summary>
    private HashSet<Designer> visibilityOwners = new();
    private bool disposed;
    /// <summary>
    /// Set by RequestRebuild until RebuildNow runs, so several changes in one frame queue this
    /// binder once.
    /// </summary>
    private bool rebuildQueued;

    private CuiBinder(ICUI owner, UiBoxDesigner designer) {
        this.owner = owner;
        this.designer = designer;
    }

    /// <summary>
    /// Throws on a null owner or window. Reuses the window's host component or adds one; Replace
    /// disposes a binder left from an earlier build of the same window before the new one goes
    /// live.
    /// </summary>
    public static CuiBinder Begin(ICUI owner, UiBoxDesigner designer) {
        if (owner == null) throw new ArgumentNullException(nameof(owner));
        if (designer == null) throw new ArgumentNullException(nameof(designer));
        var host = designer.GetComponent<CuiBinderHost>();
        if (host == null) host = designer.gameObject.AddComponent<CuiBinderHost>();
        var binder = new CuiBinder(owner, designer);
        host.Replace(binder);
        live.Add(binder);
        return binder;
    }

    // Any part of the panel's data has changed: model -> UI for the whole panel.
    // A data mutation that raises no PropertyChanged goes through the same path,
    // so there is one way a panel refreshes.
    public static void RebuildFor(ICUI owner) {
        if (owner == null) return;
        CUIRuntime runtime = CUIRuntime.Of(owner);
        var window = runtime?.Window;
        // Shown and hidden windows are rebuilt; one still being built is left alone.
        if (runtime != null && (runtime.State == CUIState.Shown || runtime.State == CUIState.Hidden)) {
            runtime.Rebuild();
        }
        // Other binders of this owner are queued for rebuild, skipping the runtime's own window
        // since it was just rebuilt; with no runtime, window is null and every binder of the owner
        // is queued.
        foreach (var binder in live.ToArray()) {
            if (binder.owner == owner && binder.designer != window) binder.RequestRebuild();
        }
    }

    // Called when the window that hosted this binder is destroyed from outside
    // CUIManager (game-driven menu transitions).
    internal static void Release(UiBoxDesigner designer) {
        if (designer == null) return;
        var host = designer.GetComponent<CuiBinderHost>();
        // Replacing with null disposes the current binder and leaves the host empty.
        if (host != null) host.Replace(null);
    }

    // Applies the visibility queued while the window was being built.
    public void Complete() {
        // A second call returns at once, since deferred stays null after the first; from then on
        // Visible applies changes directly.
        if (deferred == null) return;
        var pending = deferred;
        // Cleared before the replay, so a change raised during it is applied directly rather than
        // queued into a list nothing reads again.
        deferred = null;
        completing = new HashSet<Designer>();
        foreach (var apply in pending) Run(apply);
        // One row pass per Designer, not per element.
        foreach (var touched in completing) {
            // Runs after every queued apply has set row_remake_flag, so each Designer is laid out
            // once.
            Run(() => touched.rowRemakeCheck(false));
        }
        completing = null;
    }

    // ---- Text ----

    // A FillBlock built with empty text gets no text renderer, so the bound text
    // can't be shown. Create blocks with non-empty text.
    public void Text(FillBlock block, object source, string property, Func<string> get) {
        Require(block, get);
        if (block.text_content == null) {
            Plugin.Logger.LogWarning($"[CradleLoader.UI] Text block \"{block.name}\" was created with empty text, so the game gave it no text renderer " +
                $"and the bound text ({property}) can't be shown. Create it with non-empty text, for example \" \".");
        }
        On(source, property, () => {
            // A null getter result shows as empty text; the block check covers a destroyed Unity
            // object, which compares equal to null.
            if (block != null) block.Txt(get() ?? "");
        });
    }

    public void Title(aBtn button, object source, string property, Func<string> get) {
        Require(button, get);
        On(source, property, () => {
            if (button != null) button.setSkinTitle(get() ?? "");
        });
    }

    // ---- Button state ----

    public void Checked(aBtn button, object source, string property, Func<bool> get, Action<bool> set = null) {
        Require(button, get);
        On(source, property, () => {
            if (button != null) button.SetChecked(get(), true);
        });
        if (set != null) {
            // A click flips the model from the getter's value, not the button's, then shows what
            // the getter returns after the write, so a model that refuses the change leaves the
            // button as it was. Locked buttons and clicks after Dispose change nothing; the
            // callback always returns true.
            button.addClickFn(new FnBtnBindings(clicked => {
                if (!disposed && !clicked.isLocked()) {
                    Run(() => {
                        set(!get());
                        clicked.SetChecked(get(), true);
                    });
                }
                return true;
            }));
        }
    }

    // Hover description (the game's detail popup). The getter runs on every hover,
    // so a description that depends on other state reads it fresh. Color is null for
    // the game's neutral description.
    public void Description(aBtn button, object source, string property, Func<string> get) {
        Require(button, get);
        // A later binding on the same button replaces the earlier getter.
        descriptionTexts[button] = get;
        button.addHoverFn(new FnBtnBindings(hovered => {
            if (!disposed) {
                // Text and color are read at hover time; the color comes from a DescriptionColor
                // getter bound to this button, else null.
                Run(() => CuiDetailPopup.For(designer)?.Show(designer, hovered, get(), ColorOf(hovered)));
            }
            return true;
        }));
        // Watch, not On: nothing is applied at bind time, and a change refreshes the popup only
        // while it is showing this button.
        Watch(source, property, () => {
            var popup = CuiDetailPopup.Find(designer);
            if (popup != null && popup.Current == button) popup.Refresh(get(), ColorOf(button));
        });
    }

    public void DescriptionColor(aBtn button, object source, string property, Func<Color32?> get) {
        Require(button, get);
        descriptionColors[button] = get;
        Watch(source, property, () => {
            var popup = CuiDetailPopup.Find(designer);
            // The text comes from a Description binding on the same button; without one, a color
            // change does not refresh the popup.
            if (popup != null && popup.Current == button && descriptionTexts.TryGetValue(button, out var text))
                popup.Refresh(text(), get());
        });
    }

    // Locked, not disabled.
    public void Enabled(aBtn button, object source, string property, Func<bool> get) {
        Require(button, get);
        On(source, property, () => {
            // The button is locked when the getter returns false and unlocked when it returns
            // true.
            if (button != null) SetLocked(button, !get());
        });
    }

    // Command-driven activation. The binder owns exactly one
    // ICommand.CanExecuteChanged subscription for the window's life (removed in
    // Dispose), so commands must raise that event truthfully. A button with no
    // command is left unlocked (fail-open).
    public void Command(aBtn button, object source, string property, Func<ICommand> get, object parameter = null) {
        // The fixed parameter is wrapped in a getter so every overload goes through BindCommand.
        Command(button, source, property, get, () => parameter);
    }

    public void Command(aBtn button, object source, string property, Func<ICommand> get, Func<object> parameter) {
        BindCommand(button, source, property, get, parameter);
    }

    // Adds a second source whose changes re-evaluate CanExecute, for a
    // parameter that changes independently of the command.
    public void Command(
        aBtn button,
        object source,
        string property,
        Func<ICommand> get,
        Func<object> parameter,
        object parameterSource,
        string parameterProperty) {
        var refresh = BindCommand(button, source, property, get, parameter);
        // The returned refresh re-evaluates CanExecute on the current command and parameter
        // without touching the subscription.
        Watch(parameterSource, parameterProperty, refresh);
    }

    private Action BindCommand(aBtn button, object source, string property, Func<ICommand> get, Func<object> parameter) {
        Require(button, get);
        ICommand current = null;
        EventHandler handler = null;
        // Locked only when a command exists and refuses the current parameter; e.g. CanExecute(5)
        // false locks the button, and a getter that later yields null unlocks it.
        Action refresh = () => {
            if (button != null) SetLocked(button, current != null && !current.CanExecute(parameter?.Invoke()));
        };
        handler = (_, _) => {
            if (!disposed) Run(refresh);
        };
        On(source, property, () => {
            var next = get();
            // The handler moves only when the getter returns a different instance, so it is
            // attached to at most one command at a time.
            if (!ReferenceEquals(next, current)) {
                if (current != null) current.CanExecuteChanged -= handler;
                current = next;
                if (current != null) current.CanExecuteChanged += handler;
            }
            refresh();
        });
        // Detaches whichever command is current at Dispose time, since current can change over the
        // binder's life.
        releases.Add(() => {
            if (current != null) current.CanExecuteChanged -= handler;
        });
        button.addClickFn(new FnBtnBindings(clicked => {
            // Captured at click time; CanExecute is asked again with the same parameter value
            // before Execute.
            var command = current;
            if (!disposed && command != null && !clicked.isLocked()) {
                Run(() => {
                    object value = parameter?.Invoke();
                    if (command.CanExecute(value)) command.Execute(value);
                });
            }
            return true;
        }));
        return refresh;
    }

    // ---- Visibility, of the whole branch ----

    // Block visibility, applied to the branch the game actually draws. Until
    // Complete() the assignments are queued and replayed once the window is built.
    public void Visible(IDesignerBlock block, object source, string property, Func<bool> get) {
        Require(block, get);
        // CuiBlockVisibility.Set returns the Designer that holds the block, or null; that Designer
        // is flagged for a row remake, remembered for Dispose, and collected while Complete runs.
        Action apply = () => {
            if (designer == null) return;
            Designer blockOwner = CuiBlockVisibility.Set(block, get(), designer);
            if (blockOwner == null) return;
            blockOwner.row_remake_flag = true;
            visibilityOwners.Add(blockOwner);
            completing?.Add(blockOwner);
        };
        // The initial value takes the same path as later changes: queued before Complete, applied
        // at once after it.
        if (deferred != null) deferred.Add(apply);
        else Run(apply);
        // Before Complete a change is queued once; after it, applied at once.
        Watch(source, property, () => {
            if (deferred != null) {
                // Contains keeps a burst of notifications from queueing the same apply twice; the
                // replay reads the getter then, so only the final value counts.
                if (!deferred.Contains(apply)) {
                    deferred.Add(apply);
                }
            }
            else apply();
        });
    }

    // A search field with its label and match count, hidden together.
    public void Visible(CuiSearchBar bar, object source, string property, Func<bool> get) {
        Require(bar, get);
        // One getter and source for all three parts, so they always switch together.
        Visible(bar.Label, source, property, get);
        Visible(bar.Field, source, property, get);
        Visible(bar.Status, source, property, get);
    }

    // ---- Slider ----

    public void Value(aBtnMeter slider, object source, string property, Func<float> get, Action<float> set = null) {
        Require(slider, get);
        On(source, property, () => {
            // Written only when the slider's value differs from the getter, so an unchanged value
            // is not set again.
            if (slider != null && slider.getValue() != get()) slider.setValue(get(), false);
        });
        if (set != null) {
            slider.addChangedFn(new aBtnMeter.FnMeterBindings((meter, previous, current) => {
                bool accepted = true;
                if (!disposed) {
                    Run(() => {
                        set(current);
                        // The source may clamp it: present what it kept.
                        float applied = get();
                        if (applied != current) {
                            accepted = false;
                            meter.setValue(applied, false);
                        }
                    });
                }
                // accepted is false only when the getter disagrees after the write; e.g. dragging
                // to 120 on a model that clamps to 100 sets the meter back to 100 and returns
                // false. After Dispose the model is not written and true is returned.
                return accepted;
            }));
        }
    }

    // ---- Text field ----

    // The model is written back through the field's delayed change callback.
    public void Text(LabeledInputField field, object source, string property, Func<string> get, Action<string> set = null) {
        Require(field, get);
        // Echo detection: a value already shown is not written to the field again,
        // so the text being edited is not reset on every notification.
        string shown = null;
        On(source, property, () => {
            string value = get() ?? "";
            if (value == shown) return;
            shown = value;
            // Even for a new value, the field is written only when its text differs.
            if (field != null && field.text != value) field.setValue(value, false, false);
        });
        if (set != null) {
            field.addChangedDelayFn(new FnFldBindings(changed => {
                if (!disposed) {
                    // The delayed callback writes changed.text; the model's resulting
                    // PropertyChanged reaches the echo check above.
                    Run(() => {
                        set(changed.text);
                        // The source may reject or normalise it: present what it kept.
                        shown = get() ?? "";
                        if (changed.text != shown) changed.setValue(shown, false, false);
                    });
                }
                return true;
            }));
        }
    }

    // ---- Radio ----

    public void Selected(BtnContainerRadio<aBtn> radio, object source, string property, Func<int> get, Action<int> set = null) {
        Require(radio, get);
        On(source, property, () => {
            // Set only when the selected index differs from the getter.
            if (radio.getValue() != get()) radio.setValue(get(), false);
        });
        if (set != null) {
            // Deferred, so the radio has settled its value before it is read.
            radio.addChangedFn(new BtnContainerRadio<aBtn>.FnRadioBindings((_, _, _) => {
                CallbackRuntime.Enqueue(() => {
                    if (!disposed) {
                        // The index is read when the queued action runs, not when the change
                        // fired.
                        Run(() => set(radio.getValue()));
                    }
                });
                return true;
            }));
        }
    }

    // ---- Rebuild when a collection's shape changes ----

    public void Items(object source, string property, Func<IEnumerable> get) {
        if (get == null) throw new ArgumentNullException(nameof(get));
        // Only the collection returned at bind time gets a CollectionChanged subscription; a
        // PropertyChanged for the property itself queues a rebuild.
        if (get() is INotifyCollectionChanged collection) {
            NotifyCollectionChangedEventHandler handler = (_, _) => RequestRebuild();
            collection.CollectionChanged += handler;
            releases.Add(() => collection.CollectionChanged -= handler);
        }
        Watch(source, property, RequestRebuild);
    }

    public void RequestRebuild() {
        // Does nothing after Dispose or while a rebuild is already queued.
        if (disposed || rebuildQueued) return;
        rebuildQueued = true;
        CuiRebuildQueue.Enqueue(this);
    }

    internal void RebuildNow() {
        // Cleared first, so a request raised during this rebuild queues again.
        rebuildQueued = false;
        if (disposed || designer == null) return;
        // A rebuild would destroy a focused input field before it submits.
        var focused = LabeledInputField.CurFocused;
        if (focused != null && focused.transform.IsChildOf(designer.transform)) {
            // Try again on a later frame.
            rebuildQueued = true;
            CuiRebuildQueue.Enqueue(this);
            return;
        }
        var runtime = CUIRuntime.Of(owner);
        // The runtime rebuilds a window it owns; any other window is rebuilt in place only while
        // active.
        if (runtime != null && runtime.Window == designer) {
            runtime.Rebuild();
        } else if (designer.isActive()) {
            RebuildInPlace(owner, designer);
        }
    }

    // Rebuilds a window in place, keeping the selection where it can.
    internal static void RebuildInPlace(ICUI owner, UiBoxDesigner designer) {
        aBtn preSelected = aBtn.PreSelected;
        // -1 when nothing is preselected or the preselected button lies outside this window.
        int selected = preSelected != null && designer.isContainElement(preSelected)
                ? CuiBlockVisibility.Selectable(designer).IndexOf(preSelected)
                : -1;
        designer.Clear();
        designer.init();
        owner.BuildUI(designer);
        designer.getBox().wh_animZero(true, true, 1);
        if (selected >= 0) {
            // Select the element at the same index, or the last one.
            var elements = CuiBlockVisibility.Selectable(designer);
            // E.g. index 4 was selected and the rebuilt window has three elements: index min(4, 2)
            // = 2, the last one, is selected.
            if (elements.Count != 0) elements[Math.Min(selected, elements.Count - 1)].Select(true);
        }
    }

    // ---- Lifetime ----

    internal void Dispose() {
        // Repeat calls are no-ops, since both Replace and the host's OnDestroy can reach here.
        if (disposed) return;
        disposed = true;
        live.Remove(this);
        // Stops Complete from replaying queued visibility.
        deferred = null;
        foreach (var release in releases) release();
        releases.Clear();
        // The requests live on each Designer, which is reused across rebuilds.
        CuiBlockVisibility.Forget(visibilityOwners);
        // The popup outlives this binder, so a description still showing would
        // otherwise stay on a button the binder no longer writes.
        try {
            CuiDetailPopup.Find(designer)?.Forget(designer);
        } catch (Exception) {
        }
    }

    // ---- helpers ----

    private void On(object source, string property, Action apply) {
        if (apply == null) throw new ArgumentNullException(nameof(apply));
        // Applies once now, then again on each matching notification.
        Run(apply);
        Watch(source, property, apply);
    }

    private void Watch(object source, string property, Action apply) {
        // A source without INotifyPropertyChanged gets no subscription, so its binding is applied
        // once and changes only through a rebuild.
        if (source is not INotifyPropertyChanged notifier) return;
        PropertyChangedEventHandler handler = (_, e) => {
            // A null or empty property name means all properties changed, per the
            // INotifyPropertyChanged convention, so every binding on that source re-applies.
            if (!disposed && (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == property)) Run(apply);
        };
        notifier.PropertyChanged += handler;
        releases.Add(() => notifier.PropertyChanged -= handler);
    }

    /// <summary>
    /// null when no color getter was bound, which the popup shows as the neutral description.
    /// </summary>
    private Color32? ColorOf(aBtn button) => descriptionColors.TryGetValue(button, out var get) ? get() : null;

    private static void SetLocked(aBtn button, bool locked) {
        // Skips the game call when the button is already in the requested state.
        if (button.isLocked() != locked) button.SetLocked(locked, true, true);
    }

    // A third-party callback must not throw into Unity's call stack.
    private static void Run(Action action) => CLAPI.Errors.Guard(action, "updating a CUI binding");

    /// <summary>
    /// Every public binding calls this first, so a null control or getter throws before any
    /// subscription is made.
    /// </summary>
    private static void Require(object control, Delegate get) {
        if (control == null) throw new ArgumentNullException(nameof(control));
        if (get == null) throw new ArgumentNullException(nameof(get));
    }
}
