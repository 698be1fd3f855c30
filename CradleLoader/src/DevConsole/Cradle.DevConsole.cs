/*
 * Turns console text into typed argument values and turns results into short readable text, and
 * runs the console panel with its key handling, tab completion, history and scrolling log view.
 * ConsoleView keeps all its state in static fields. Open and Close come in pairs: they add and
 * remove the input flag, and they save and restore the cursor. Tick has to run every frame, and
 * Draw runs for each IMGUI event while the console is open. Submitted text goes into a history
 * list that is written to a file under the BepInEx config folder, and is then passed to
 * CommandRegistry.Execute. DrawOutput reads only the log lines it has not laid out yet from
 * ConsoleLog and keeps a running list of their bottom edges for scrolling and culling.
 */
namespace CradleLoader.DevConsole;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using CradleLoader;
using KeyboardEvent = UnityEngine.Event;

/// <summary>
/// Turns typed-in text into argument values and results into readable text. Values of a type
/// that can't be typed in have to come from another command - get, call and find return an
/// <c>_</c> you can then use as an argument.
/// </summary>
internal static class ConsoleValues
{
	/// <summary>How many entries of a list or an array a result shows before cutting it off.</summary>
	const int MaxItems = 30;

	/// <summary>
	/// Gives a new boxed default for a value type (0 for int, false for bool) and null for a
	/// reference type.
	/// </summary>
	internal static object DefaultOf(Type type)
	{
		return type.IsValueType ? Activator.CreateInstance(type) : null;
	}

	/// <summary>
	/// Wraps ConvertCore so that any parse failure becomes one ConsoleUsageException naming the
	/// argument and the expected type; for example, "abc" for an int argument named count gives
	/// "&lt;count&gt;: can't read 'abc' as Int32." A ConsoleUsageException raised inside is
	/// rethrown as it is, so its own message survives.
	/// </summary>
	internal static object Convert(string text, Type type, string name)
	{
		try
		{
			return ConvertCore(text, type);
		}
		catch (ConsoleUsageException)
		{
			throw;
		}
		catch (Exception)
		{
			throw new ConsoleUsageException("<" + name + ">: can't read '" + text + "' as " + Describe(type) + ".");
		}
	}

	/// <summary>
	/// The cases are tried in a fixed order and the first match decides; a failed parse throws so
	/// that Convert can reword the error.
	/// </summary>
	static object ConvertCore(string text, Type type)
	{
		// For a Nullable<T>, "null" in any case gives null, and any other text is parsed as T.
		Type nullable = Nullable.GetUnderlyingType(type);
		if (nullable != null)
		{
			return string.Equals(text, "null", StringComparison.OrdinalIgnoreCase) ? null : ConvertCore(text, nullable);
		}
		// string and object take the text verbatim, so for these types "null" stays a four-letter
		// string rather than becoming null.
		if (type == typeof(string) || type == typeof(object))
		{
			return text;
		}
		// Other reference types accept "null"; value types fall through to their own cases and
		// fail on it.
		if (!type.IsValueType && string.Equals(text, "null", StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}
		// Input is trimmed and lowercased first, so " ON " gives true.
		if (type == typeof(bool))
		{
			switch (text.Trim().ToLowerInvariant())
			{
				case "true":
				case "on":
				case "yes":
				case "1":
					return true;
				case "false":
				case "off":
				case "no":
				case "0":
					return false;
				default:
					throw new FormatException();
			}
		}
		// Names match case-insensitively, but Enum.Parse also accepts numbers, so a number with no
		// named member is refused unless the enum has [Flags], where combined bits are valid; for
		// example, "7" for a plain three-member enum throws.
		if (type.IsEnum)
		{
			object enumValue = Enum.Parse(type, text.Trim(), true);
			if (!type.IsDefined(typeof(FlagsAttribute), false) && !Enum.IsDefined(type, enumValue))
				throw new FormatException();
			return enumValue;
		}
		// The text is not trimmed here, so " a" is two characters and fails.
		if (type == typeof(char))
		{
			if (text.Length != 1)
				throw new FormatException();
			return text[0];
		}
		if (type == typeof(nel.NelItem))
		{
			return GameTargets.Item(text);
		}
		// A missing leading # is added, so "ff0000" and "#ff0000" both read as red; a Color32 is
		// converted from the parsed Color.
		if (type == typeof(UnityEngine.Color) || type == typeof(UnityEngine.Color32))
		{
			UnityEngine.Color parsed;
			if (!UnityEngine.ColorUtility.TryParseHtmlString(text.StartsWith("#", StringComparison.Ordinal) ? text : "#" + text, out parsed))
				throw new FormatException();
			return type == typeof(UnityEngine.Color) ? (object)parsed : (UnityEngine.Color32)parsed;
		}
		// Parsing uses the invariant culture, so the decimal separator is always "." whatever the
		// system locale is.
		if (typeof(IConvertible).IsAssignableFrom(type))
		{
			string numeric = text.Trim();
			// On integral types a 0x prefix is read as unsigned hex and then narrowed by
			// ChangeType, which throws if the value doesn't fit: "0x1F" for int gives 31, while
			// "0x1FF" for byte fails.
			if (numeric.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && type != typeof(float) && type != typeof(double) && type != typeof(decimal))
			{
				return System.Convert.ChangeType(ulong.Parse(numeric.Substring(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture), type, System.Globalization.CultureInfo.InvariantCulture);
			}
			// NumberStyles.Float allows exponents such as "1e3"; a float is narrowed from the
			// parsed double.
			if (type == typeof(float) || type == typeof(double))
			{
				return System.Convert.ChangeType(double.Parse(numeric, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture), type, System.Globalization.CultureInfo.InvariantCulture);
			}
			if (type == typeof(decimal))
			{
				return decimal.Parse(numeric, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
			}
			return System.Convert.ChangeType(numeric, type, System.Globalization.CultureInfo.InvariantCulture);
		}
		// Only types that none of the cases above handle reach this line; it throws a
		// ConsoleUsageException, so Convert passes its message on unchanged.
		throw new ConsoleUsageException("Values of type " + type.Name + " can't be typed in; use a path to an existing one (get/call can return it as _).");
	}

	static string Describe(Type type)
	{
		// Names the expected type in an error message: Nullable<T> is shown as T, and an enum
		// lists its member names, as in "Mode (Off, On)".
		type = Nullable.GetUnderlyingType(type) ?? type;
		if (type.IsEnum)
		{
			return type.Name + " (" + string.Join(", ", Enum.GetNames(type)) + ")";
		}
		if (type == typeof(nel.NelItem))
		{
			return "an item (key, Addons id or name)";
		}
		return type.Name;
	}

	/// <summary>
	/// Scalars on a line, objects as their ToString plus their type, and a collection as its type,
	/// its count and its first few items.
	/// </summary>
	internal static string Format(object value)
	{
		if (value == null)
		{
			return "null";
		}
		// The quotes keep empty and whitespace-only strings visible in the log.
		if (value is string text)
		{
			return "\"" + text + "\"";
		}
		if (value is bool flag)
		{
			return flag ? "true" : "false";
		}
		// && binds tighter than ||, so decimal always takes this branch; numbers print with the
		// invariant culture, the same way ConvertCore reads them, so a printed value can be typed
		// back in.
		if (value is IFormattable && value.GetType().IsPrimitive || value is decimal)
		{
			return ((IFormattable)value).ToString(null, System.Globalization.CultureInfo.InvariantCulture);
		}
		if (value is Enum)
		{
			return value.GetType().Name + "." + value;
		}
		// Unity's == reports a destroyed object as null, so this branch names it as destroyed
		// instead of reading its name.
		if (value is UnityEngine.Object unityObject)
		{
			return unityObject == null ? "null (destroyed " + value.GetType().Name + ")" : "\"" + unityObject.name + "\" (" + value.GetType().Name + ")";
		}
		if (value is System.Collections.IEnumerable enumerable && value is not IFormattable)
		{
			// A collection knows its count; anything else stops reading one entry past the cap.
			System.Collections.ICollection collection = value as System.Collections.ICollection;
			// An ICollection gives its size through Count, so the loop stops after MaxItems
			// entries; any other sequence reads one entry more so that exactly 30 can be told
			// apart from more than 30. For example, 31 entries bring count to 31, which gives "30+
			// items" followed by "… more".
			int tallyCap = collection != null ? MaxItems : MaxItems + 1;

			System.Text.StringBuilder entries = new System.Text.StringBuilder();
			int count = 0;
			foreach (object entry in enumerable)
			{
				if (count < MaxItems)
				{
					entries.Append("\n  [").Append(count).Append("] ").Append(FormatShort(entry));
				}
				count++;
				if (count == tallyCap)
				{
					break;
				}
			}
			string tally;
			if (collection != null)
			{
				// A List of 45 ints shows "List<Int32> (45 items)", then 30 entries, then "… 15
				// more".
				tally = collection.Count + (collection.Count == 1 ? " item" : " items");
				if (collection.Count > MaxItems)
				{
					entries.Append("\n  … ").Append(collection.Count - MaxItems).Append(" more");
				}
			}
			else if (count > MaxItems)
			{
				tally = MaxItems + "+ items";
				entries.Append("\n  … more");
			}
			else
			{
				tally = count + (count == 1 ? " item" : " items");
			}
			return TypeName(value.GetType()) + " (" + tally + ")" + entries;
		}

		string valueText;
		// ToString can throw on an object that is only partly built, so the failure is printed in
		// place of the text.
		try
		{
			valueText = value.ToString();
		}
		catch (Exception ex)
		{
			valueText = "<ToString threw " + ex.GetType().Name + ">";
		}
		string typeName = TypeName(value.GetType());
		// When ToString only returns the type name, just {type} is printed; otherwise the text is
		// followed by its type.
		return valueText == value.GetType().FullName || valueText == value.GetType().ToString() ? "{" + typeName + "}" : valueText + "  {" + typeName + "}";
	}

	/// <summary>One entry of a tally: scalars as themselves, anything big folded to {its type}.</summary>
	static string FormatShort(object value)
	{
		// Any IEnumerable other than a string is folded to its type name, so a tally never nests a
		// collection; other values are cut at their first line break and end in " …".
		string text = value is System.Collections.IEnumerable && value is not string ? "{" + TypeName(value.GetType()) + "}" : Format(value);
		int newline = text.IndexOf('\n');
		return newline < 0 ? text : text.Substring(0, newline) + " …";
	}

	/// <summary>Dictionary`2 shown as Dictionary&lt;int, Item&gt;.</summary>
	internal static string TypeName(Type type)
	{
		if (!type.IsGenericType)
		{
			return type.Name;
		}
		string name = type.Name;
		int tick = name.IndexOf('`');
		if (tick >= 0)
		{
			name = name.Substring(0, tick);
		}
		// Recursive, so nested arguments unfold as well: Dictionary`2 over int and List<string>
		// gives "Dictionary<Int32, List<String>>".
		return name + "<" + string.Join(", ", Array.ConvertAll(type.GetGenericArguments(), new Converter<Type, string>(TypeName))) + ">";
	}
}

/// <summary>
/// The console itself: one Label per line, with game input paused behind an IN.FlgUiUse flag
/// the whole time it is open.
/// </summary>
internal static class ConsoleView
{
	/// <summary>
	/// Name given to the text field so that Draw can check focus and restore it by this name.
	/// </summary>
	const string InputName = "cradleloader_console_input";
	/// <summary>
	/// Open adds this same string to XX.IN.FlgUiUse and Close removes it, so the add and the
	/// removal always match.
	/// </summary>
	const string InputFlag = "__CL_DEV_CONSOLE";
	/// <summary>
	/// Limit on the entries kept, both in memory and in the history file.
	/// </summary>
	const int HistoryLimit = 200;

	static bool open;
	/// <summary>
	/// HandleKeys swallows the hotkey on this frame and the next, so the press that opened the
	/// console neither closes it nor gets typed.
	/// </summary>
	static int openedFrame;

	static string input = string.Empty;
	static readonly List<string> history = new List<string>();
	/// <summary>
	/// Index into history while recalling; history.Count means past the newest entry, which shows
	/// an empty input.
	/// </summary>
	static int historyIndex;
	static bool historyLoaded;
	/// <summary>
	/// Makes the next layout pass scroll to the newest line; Open and Submit set it, and each
	/// layout pass clears it.
	/// </summary>
	static bool stickToBottom = true;
	static UnityEngine.Vector2 scroll;
	/// <summary>
	/// Set whenever code replaces the input; the next Repaint moves the field's caret to the end.
	/// </summary>
	static bool caretToEnd;
	/// <summary>
	/// Static, so the greeting appears only the first time the console opens in a session.
	/// </summary>
	static bool greeted;

	/// <summary>
	/// Open saves the cursor state before changing it, and Close puts it back.
	/// </summary>
	static bool cursorVisibleBefore;
	static UnityEngine.CursorLockMode cursorLockBefore;

	/// <summary>
	/// completionBase is the text before the token being completed. completionIndex is the
	/// candidate applied last, or -1 for none. completionResult is the input as the last Tab left
	/// it; once the user edits the input it no longer matches, and the next Tab starts over.
	/// </summary>
	static string completionBase;
	static List<string> completions = new List<string>();
	static int completionIndex = -1;
	static string completionResult;

	/// <summary>
	/// shown holds the laid-out log lines. bottoms[i] is the bottom edge of shown[i], measured from
	/// the top of shown[0], so the list always rises. layoutVersion is the ConsoleLog version they
	/// match.
	/// </summary>
	static readonly List<ConsoleLine> shown = new List<ConsoleLine>();
	static readonly List<float> bottoms = new List<float>();
	static int layoutVersion = -1;

	/// <summary>
	/// The width and font size used for wrapping; -1 forces a full layout. shownFirst is the log
	/// index of shown[0].
	/// </summary>
	static float layoutWidth = -1f;
	static float layoutFont = -1f;
	static long shownFirst;

	static UnityEngine.GUIStyle panelStyle;
	static UnityEngine.GUIStyle lineStyle;
	static UnityEngine.GUIStyle inputStyle;
	static UnityEngine.GUIStyle hintStyle;
	static UnityEngine.Texture2D panelTexture;
	static UnityEngine.Texture2D inputTexture;

	internal static bool IsOpen
	{
		get { return open; }
	}

	/// <summary>
	/// True while the console is open, and after it closes until the keys held at that moment
	/// are let go.
	/// </summary>
	internal static bool BlocksGameInput
	{
		get { return open || releaseGuard > 0; }
	}

	/// <summary>Frames left while a key stays pressed after closing (see <see cref="BlocksGameInput" />).</summary>
	static int releaseGuard;

	static string HistoryPath
	{
		get { return Path.Combine(Paths.ConfigPath, "CradleLoader", "console_history.txt"); }
	}

	internal static void Open()
	{
		// Does nothing when the console is already open or disabled, so calling it twice never
		// adds the flag twice.
		if (open || !ConsoleRuntime.IsEnabled)
		{
			return;
		}
		// Loads the history file on the first open only.
		LoadHistory();
		open = true;
		openedFrame = UnityEngine.Time.frameCount;
		historyIndex = history.Count;
		stickToBottom = true;
		XX.IN.FlgUiUse.Add(InputFlag);
		// The cursor is saved before ApplyCursor changes it, so Close can restore the game's own
		// state.
		cursorVisibleBefore = UnityEngine.Cursor.visible;
		cursorLockBefore = UnityEngine.Cursor.lockState;
		ApplyCursor();
		if (!greeted)
		{
			greeted = true;
			ConsoleLog.Add("CradleLoader console. Type help for the commands, Esc to close.", ConsoleLineKind.Dim);
		}
	}

	internal static void Close()
	{
		// Returns early when already closed, so the flag is removed only after an Open has added
		// it.
		if (!open)
		{
			return;
		}
		open = false;
		releaseGuard = 120;
		XX.IN.FlgUiUse.Rem(InputFlag);
		UnityEngine.Cursor.visible = cursorVisibleBefore;
		UnityEngine.Cursor.lockState = cursorLockBefore;
		DebugWindow.Closed();
		// Keeps the keypress that closed the console from being read by the game as well.
		UnityEngine.GUIUtility.keyboardControl = 0;
		// Raises the timer to at least 3 and never lowers it.
		XX.LabeledInputField.focus_exist_t = UnityEngine.Mathf.Max(XX.LabeledInputField.focus_exist_t, 3f);
	}

	/// <summary>
	/// Must be called every frame, open or not, because the release guard only counts down here.
	/// </summary>
	internal static void Tick()
	{
		if (open)
		{
			// The game's own input fields set this while they have focus; keeping it up every
			// frame the console is open makes the game treat the keyboard as taken.
			XX.LabeledInputField.focus_exist_t = UnityEngine.Mathf.Max(XX.LabeledInputField.focus_exist_t, 3f);
			return;
		}
		if (releaseGuard > 0)
		{
			UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
			// While a key is still held the guard goes 120 to 119 and so on; with no keyboard or
			// no key pressed it drops straight to 0.
			releaseGuard = keyboard != null && keyboard.anyKey.isPressed ? releaseGuard - 1 : 0;
			XX.LabeledInputField.focus_exist_t = UnityEngine.Mathf.Max(XX.LabeledInputField.focus_exist_t, 3f);
		}
	}

	/// <summary>
	/// Runs once per IMGUI event. HandleKeys comes before the TextField so that Enter, Tab and the
	/// arrow keys are used up before the field sees them, and nothing is drawn for an event that
	/// closed the console.
	/// </summary>
	internal static void Draw()
	{
		if (!open)
		{
			return;
		}
		ApplyCursor();
		EnsureStyles();
		// IMGUI draws lower depth values on top, so the console covers other OnGUI output.
		UnityEngine.GUI.depth = -2000;

		if (HandleKeys())
		{
			return;
		}

		// Scales with the screen: 8 pixels at a height of 1080 and 16 at 2160.
		float margin = UnityEngine.Mathf.Round(8f * Scale);
		UnityEngine.Rect panel = new UnityEngine.Rect(0f, 0f, UnityEngine.Screen.width, PanelHeight);

		// An opaque strip keeps the game behind it from showing through the text.
		UnityEngine.GUI.Box(panel, UnityEngine.GUIContent.none, panelStyle);

		float inputHeight = UnityEngine.Mathf.Round(lineStyle.lineHeight * 1.6f);
		float hintHeight = UnityEngine.Mathf.Round(lineStyle.lineHeight * 1.3f);
		// The output takes whatever height remains after the input row, the hint row and three
		// margins.
		UnityEngine.Rect output = new UnityEngine.Rect(margin, margin, panel.width - margin * 2f, panel.height - inputHeight - hintHeight - margin * 3f);
		DrawOutput(output);

		UnityEngine.Rect inputRect = new UnityEngine.Rect(margin, output.yMax + margin, panel.width - margin * 2f, inputHeight);
		UnityEngine.GUI.SetNextControlName(InputName);
		string typed = UnityEngine.GUI.TextField(inputRect, input, inputStyle);
		if (typed != input)
		{
			input = typed;
		}
		// Skipped while the Debug panel holds the keyboard, so the two never fight over focus.
		if (UnityEngine.GUI.GetNameOfFocusedControl() != InputName && !DebugWindow.OwnsKeyboard)
		{
			// Nothing else owns the keyboard, so the input field takes the focus back.
			UnityEngine.GUI.FocusControl(InputName);
		}

		// Waits for Repaint and edits the TextEditor state of the focused control, which the
		// refocus above has made the input field.
		if (caretToEnd && UnityEngine.Event.current.type == UnityEngine.EventType.Repaint)
		{
			UnityEngine.TextEditor editor = UnityEngine.GUIUtility.GetStateObject(typeof(UnityEngine.TextEditor), UnityEngine.GUIUtility.keyboardControl) as UnityEngine.TextEditor;
			if (editor != null)
			{
				editor.text = input;
				editor.MoveTextEnd();
			}
			caretToEnd = false;
		}

		if (UnityEngine.Event.current.type == UnityEngine.EventType.Repaint)
		{
			UnityEngine.GUI.Label(new UnityEngine.Rect(margin, inputRect.yMax + UnityEngine.Mathf.Round(margin * 0.5f), panel.width - margin * 2f, hintHeight), Hint(), hintStyle);
		}

		DebugWindow.Draw();
	}

	internal static float PanelHeight
	{
		// For example, a 1080-pixel screen gives round(496.8) = 497.
		get { return UnityEngine.Mathf.Round(UnityEngine.Screen.height * 0.46f); }
	}

	static void ApplyCursor()
	{
		UnityEngine.Cursor.visible = true;
		UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.None;
	}

	static float Scale
	{
		// 1.0 at a height of 1080, clamped so that 720 gives 0.75 rather than 0.667 and anything
		// from 2700 up gives 2.5.
		get { return UnityEngine.Mathf.Clamp(UnityEngine.Screen.height / 1080f, 0.75f, 2.5f); }
	}

	static string Hint()
	{
		// The candidate list replaces the key help only while the input is still what the last Tab
		// produced and there are several candidates; for example, 20 candidates show 14 of them
		// and "… 6 more".
		if (completions.Count > 1 && completionResult == input)
		{
			return string.Join("   ", System.Linq.Enumerable.Take(completions, 14).ToArray()) + (completions.Count > 14 ? "   … " + (completions.Count - 14) + " more" : "");
		}
		return "Enter: run   Tab: complete   ↑↓: history   PgUp/PgDn: scroll   Ctrl+L: clear   Esc / " + ConsoleRuntime.Hotkey + ": close   (game input is paused while this is open)";
	}

	/// <summary>Esc or the hotkey closes it; everything else reaches the field.</summary>
	static bool HandleKeys()
	{
		// Returns true only when it has closed the console, which tells Draw to stop for this
		// event.
		KeyboardEvent e = KeyboardEvent.current;
		if (e.type != UnityEngine.EventType.KeyDown)
		{
			return false;
		}
		UnityEngine.KeyCode toggle = ConsoleRuntime.KeyCodeOf(ConsoleRuntime.Hotkey);
		// The backquote key also arrives as a character event with no key code, so the ` and ~
		// characters count as the toggle too.
		if (UnityEngine.Time.frameCount <= openedFrame + 1 && (e.keyCode == toggle || toggle == UnityEngine.KeyCode.BackQuote && (e.character == '`' || e.character == '~')))
		{
			e.Use();
			return false;
		}
		bool panelOpen = DebugWindow.OwnsKeyboard;
		bool toggling = e.keyCode == toggle || toggle == UnityEngine.KeyCode.BackQuote && (e.character == '`' || e.character == '~');
		// Esc always closes. Any other hotkey closes as well, but the backquote key closes only
		// when the field is empty and the Debug panel is closed, so ` and ~ can still be typed.
		if (e.keyCode == UnityEngine.KeyCode.Escape || toggling && (toggle != UnityEngine.KeyCode.BackQuote || input.Length == 0 && !panelOpen))
		{
			e.Use();
			Close();
			return true;
		}

		// With the Debug panel open the keyboard is its.
		if (panelOpen)
		{
			return false;
		}

		switch (e.keyCode)
		{
			case UnityEngine.KeyCode.Return:
			case UnityEngine.KeyCode.KeypadEnter:
				e.Use();
				Submit();
				break;
			case UnityEngine.KeyCode.UpArrow:
				e.Use();
				Recall(-1);
				break;
			case UnityEngine.KeyCode.DownArrow:
				e.Use();
				Recall(1);
				break;
			case UnityEngine.KeyCode.Tab:
				e.Use();
				Complete(e.shift ? -1 : 1);
				break;
			case UnityEngine.KeyCode.PageUp:
				e.Use();
				// PageDown isn't clamped here; DrawOutput clamps the scroll to the content on its
				// next pass.
				scroll.y = UnityEngine.Mathf.Max(0f, scroll.y - UnityEngine.Screen.height * 0.3f);
				break;
			case UnityEngine.KeyCode.PageDown:
				e.Use();
				scroll.y = scroll.y + UnityEngine.Screen.height * 0.3f;
				break;
			case UnityEngine.KeyCode.L:
				if (e.control)
				{
					e.Use();
					ConsoleLog.Clear();
				}
				break;
			default:
				// In IMGUI, Tab and Enter are followed by a character event with no key code;
				// using that event keeps the field from inserting a tab or a newline.
				if (e.character == '\t' || e.character == '\n')
				{
					e.Use();
				}
				break;
		}
		return false;
	}

	static void Submit()
	{
		// The input and the completion state are cleared even when the text is blank.
		string text = input.Trim();
		input = string.Empty;
		completions.Clear();
		completionResult = null;
		stickToBottom = true;
		if (text.Length == 0)
		{
			return;
		}
		// Running the same command twice in a row stores it once. Past 200 entries the oldest are
		// dropped, and the whole file is rewritten each time.
		if (history.Count == 0 || history[history.Count - 1] != text)
		{
			history.Add(text);
			if (history.Count > HistoryLimit)
			{
				history.RemoveRange(0, history.Count - HistoryLimit);
			}
			SaveHistory();
		}
		historyIndex = history.Count;
		CommandRegistry.Execute(text, true);
	}

	static void Recall(int direction)
	{
		if (history.Count == 0)
		{
			return;
		}
		// Up (-1) walks to older entries; the index is clamped to 0..Count. With three entries the
		// index starts at 3: Up shows history[2], Up again history[1], and three Downs bring back
		// the empty line.
		historyIndex = UnityEngine.Mathf.Clamp(historyIndex + direction, 0, history.Count);
		input = historyIndex == history.Count ? string.Empty : history[historyIndex];
		caretToEnd = true;
	}

	/// <summary>Cycles through candidates; applying one shows in the field, every other Tab offers the next.</summary>
	static void Complete(int direction)
	{
		// Builds a fresh candidate list unless this Tab continues the last one, meaning the input
		// is unchanged and there were several candidates.
		if (completionResult == null || completionResult != input || completions.Count <= 1)
		{
			completionBase = null;
			completions = Candidates(input, out completionBase);
			completionIndex = -1;
			if (completions.Count == 0)
			{
				return;
			}
			if (completions.Count > 1)
			{
				// With several candidates, the first Tab fills in only the part they share,
				// provided it is longer than what was typed; "get chat.Se" over chat.SelectPT and
				// chat.SelectAll becomes "get chat.Select", and the next Tab starts cycling.
				string common = CommonPrefix(completions);
				string typedTail = input.Substring(completionBase.Length);
				if (common.Length > typedTail.Length)
				{
					// Shared part first - the rest of the list shows under the input while there are several.
					input = completionBase + Quote(common);
					completionResult = input;
					caretToEnd = true;
					return;
				}
			}
		}
		// Wraps in both directions; with 3 candidates, index 2 plus 1 gives 0.
		completionIndex = (completionIndex + direction + completions.Count) % completions.Count;
		// A lone candidate gets a trailing space to move on to the next argument, unless it ends
		// in "." and the path goes on.
		input = completionBase + Quote(completions[completionIndex]) + (completions.Count == 1 && !completions[0].EndsWith(".", StringComparison.Ordinal) ? " " : "");
		completionResult = input;
		caretToEnd = true;
	}

	/// <summary>
	/// Completing "get chat.Sele" should offer "get chat.SelectPT" - the command word is fixed, only the
	/// path after it is searched.
	/// </summary>
	static List<string> Candidates(string text, out string baseText)
	{
		List<string> tokens;
		try
		{
			// Only the last ;-separated statement is completed; text that can't be tokenized
			// offers no candidates.
			tokens = CommandLine.Tokenize(CommandLine.SplitStatements(text).Last());
		}
		catch (ConsoleUsageException)
		{
			baseText = text;
			return new List<string>();
		}

		// A trailing space or ; starts a new token with an empty prefix. argument is the index of
		// the token being typed, where 0 is the command word; "get chat.Sele" gives prefix
		// "chat.Sele", argument 1 and baseText "get ".
		bool fresh = text.Length == 0 || char.IsWhiteSpace(text[text.Length - 1]) || text.EndsWith(";", StringComparison.Ordinal);
		string prefix = fresh || tokens.Count == 0 ? string.Empty : tokens[tokens.Count - 1];
		int argument = fresh ? tokens.Count : tokens.Count - 1;
		baseText = text.Substring(0, LastTokenStart(text, fresh));

		IEnumerable<string> pool;
		if (argument <= 0)
		{
			pool = System.Linq.Enumerable.Select(CommandRegistry.All, c => c.Name);
		}
		else
		{
			ConsoleCommand command = CommandRegistry.Find(tokens[0]);
			if (command == null)
			{
				return new List<string>();
			}
			// The first argument of get, set, call and members completes object paths. Other
			// arguments ask the command's Completions with an index that counts from 0 after the
			// command word, and a command without Completions offers nothing.
			pool = argument == 1 && (command.Name == "get" || command.Name == "set" || command.Name == "call" || command.Name == "members")
				? ObjectPaths.Complete(prefix)
				: command.Completions?.Invoke(argument - 1) ?? System.Linq.Enumerable.Empty<string>();
		}

		// Capped, so a Tab over thousands of names stays a short list.
		return System.Linq.Enumerable.Where(pool, c => c != null && c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
			.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c.Length).ThenBy(c => c, StringComparer.OrdinalIgnoreCase)
			.Take(500).ToList();
	}

	/// <summary>Where the token being typed starts in the RAW text (a quoted token keeps its quote).</summary>
	static int LastTokenStart(string text, bool fresh)
	{
		// Tracks the quote state: an opening quote marks the token start at the quote itself, so
		// the quote is replaced too, while whitespace or ; outside quotes marks the start after
		// it. For example, 'say "big sw' gives the index of the quote.
		if (fresh)
		{
			return text.Length;
		}
		bool quoted = false;
		int start = 0;
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			if (c == '"')
			{
				if (!quoted)
				{
					start = i;
				}
				quoted = !quoted;
			}
			else if (!quoted)
			{
				if (char.IsWhiteSpace(c) || c == ';')
				{
					start = i + 1;
				}
			}
		}
		return start;
	}

	/// <summary>A name that needs it is quoted, so filling it in doesn't split it into two arguments.</summary>
	static string Quote(string value)
	{
		// "Iron Sword" becomes "\"Iron Sword\"", and quotes inside it are escaped with a
		// backslash.
		return value.IndexOfAny(new[] { ' ', '\t', ';' }) < 0 ? value : "\"" + value.Replace("\"", "\\\"") + "\"";
	}

	static string CommonPrefix(List<string> values)
	{
		// Compares without case but keeps the first value's casing; ["chat.SelectPT",
		// "chat.selectAll"] gives "chat.Select". The length only ever shrinks.
		string first = values[0];
		int length = first.Length;
		foreach (string value in values)
		{
			length = System.Math.Min(length, value.Length);
			for (int i = 0; i < length; i++)
			{
				if (char.ToLowerInvariant(value[i]) != char.ToLowerInvariant(first[i]))
				{
					length = i;
					break;
				}
			}
		}
		return first.Substring(0, length);
	}

	/// <summary>
	/// The output lays out only what arrived since the last pass, unless the width or the font
	/// size changed, so a long log costs its new lines, not their sum.
	/// </summary>
	static void DrawOutput(UnityEngine.Rect area)
	{
		// Room for the vertical scrollbar at the right of the view.
		float width = area.width - 20f * Scale;
		// Checked before new lines are added, so a view that was at the bottom follows them.
		float contentEnd = bottoms.Count == 0 ? 0f : bottoms[bottoms.Count - 1];
		bool atBottom = stickToBottom || scroll.y >= UnityEngine.Mathf.Max(0f, contentEnd - area.height) - 1f;

		// A change of width or font invalidates every wrapped height, so all layout is dropped and
		// the log is read again from index 0.
		bool relayout = UnityEngine.Mathf.Abs(layoutWidth - width) > 0.5f || UnityEngine.Mathf.Abs(layoutFont - lineStyle.fontSize) > 0.1f;
		if (relayout)
		{
			shown.Clear();
			bottoms.Clear();
			shownFirst = 0;
			layoutWidth = width;
			layoutFont = lineStyle.fontSize;
		}
		if (relayout || layoutVersion != ConsoleLog.Version)
		{
			// Only the lines after what is already laid out are read.
			long firstIndex;
			int firstVersion;
			// Reads from the log index just after the last shown line; the code treats firstIndex
			// as the index at which the log now starts.
			ConsoleLine[] fresh = ConsoleLog.ReadFrom(shownFirst + shown.Count, out firstIndex, out firstVersion);
			if (firstIndex > shownFirst)
			{
				// Lines the log dropped from its front are dropped here too, and the rest move up.
				int lost = (int)System.Math.Min(shown.Count, firstIndex - shownFirst);
				// With shownFirst 100, 50 lines shown and the log now starting at 120, lost is 20
				// and the remaining bottoms move up by bottoms[19]. If everything shown is gone,
				// shownFirst jumps to firstIndex.
				float removed = lost > 0 ? bottoms[lost - 1] : 0f;
				shown.RemoveRange(0, lost);
				bottoms.RemoveRange(0, lost);
				for (int i = 0; i < bottoms.Count; i++)
				{
					bottoms[i] -= removed;
				}
				shownFirst = shown.Count == 0 ? firstIndex : shownFirst + lost;
			}
			UnityEngine.GUIContent content = new UnityEngine.GUIContent();
			float height = bottoms.Count == 0 ? 0f : bottoms[bottoms.Count - 1];
			foreach (ConsoleLine line in fresh)
			{
				// An empty line is measured as a space so that it still takes up a line's height.
				content.text = line.Text.Length == 0 ? " " : line.Text;
				height += lineStyle.CalcHeight(content, width);
				shown.Add(line);
				bottoms.Add(height);
			}
			if (fresh.Length > 0 && atBottom)
			{
				// Jumps to the end only if the view was at the bottom before the new lines came
				// in; the clamp below turns float.MaxValue into the real maximum.
				scroll.y = float.MaxValue;
			}
			stickToBottom = false;
			layoutVersion = firstVersion;
		}

		float contentHeight = bottoms.Count == 0 ? 0f : bottoms[bottoms.Count - 1];
		float maxScroll = UnityEngine.Mathf.Max(0f, contentHeight - area.height);
		scroll.y = UnityEngine.Mathf.Clamp(scroll.y, 0f, maxScroll);

		// Only the lines inside the visible part of the view are drawn.
		UnityEngine.Rect view = new UnityEngine.Rect(0f, 0f, width, UnityEngine.Mathf.Max(contentHeight, area.height));
		scroll = UnityEngine.GUI.BeginScrollView(area, scroll, view, false, true);
		// bottoms [20, 40, 60] with scroll 25 gives 1, the first line not fully above the view;
		// the loop stops at the first line whose top is past the view's bottom, so only visible
		// lines become Labels.
		int first = UpperBound(bottoms, scroll.y);
		UnityEngine.Color color = UnityEngine.GUI.contentColor;
		for (int i = first; i < shown.Count; i++)
		{
			float top = i == 0 ? 0f : bottoms[i - 1];
			if (top >= scroll.y + area.height)
			{
				break;
			}
			UnityEngine.GUI.contentColor = ColorOf(shown[i].Kind);
			UnityEngine.GUI.Label(new UnityEngine.Rect(0f, top, width, bottoms[i] - top), shown[i].Text, lineStyle);
		}
		UnityEngine.GUI.contentColor = color;
		UnityEngine.GUI.EndScrollView();
	}

	/// <summary>First index whose bottom edge is below <paramref name="target" />.</summary>
	static int UpperBound(List<float> values, float target)
	{
		int low = 0;
		int high = values.Count;
		while (low < high)
		{
			int middle = (low + high) / 2;
			if (values[middle] <= target)
			{
				low = middle + 1;
			}
			else
			{
				high = middle;
			}
		}
		return low;
	}

	static UnityEngine.Color ColorOf(ConsoleLineKind kind)
	{
		switch (kind)
		{
			case ConsoleLineKind.Input:
				return new UnityEngine.Color(0.55f, 0.80f, 1f);
			case ConsoleLineKind.Dim:
				return new UnityEngine.Color(0.62f, 0.62f, 0.66f);
			case ConsoleLineKind.Success:
				return new UnityEngine.Color(0.55f, 0.95f, 0.60f);
			case ConsoleLineKind.Warning:
				return new UnityEngine.Color(1f, 0.85f, 0.40f);
			case ConsoleLineKind.Error:
				return new UnityEngine.Color(1f, 0.45f, 0.42f);
			default:
				return new UnityEngine.Color(0.93f, 0.93f, 0.93f);
		}
	}

	static void EnsureStyles()
	{
		// 15 at a height of 1080 and 30 at 2160; a new size rebuilds every style.
		int fontSize = UnityEngine.Mathf.RoundToInt(15f * Scale);
		// A destroyed texture also compares equal to null, which rebuilds the styles.
		if (lineStyle != null && lineStyle.fontSize == fontSize && panelTexture != null)
		{
			return;
		}
		panelTexture = Solid(new UnityEngine.Color(0.06f, 0.06f, 0.08f, 0.90f));
		inputTexture = Solid(new UnityEngine.Color(0.13f, 0.13f, 0.17f, 0.95f));

		panelStyle = new UnityEngine.GUIStyle { normal = { background = panelTexture } };

		lineStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label);
		lineStyle.fontSize = fontSize;
		lineStyle.wordWrap = true;
		// Rich text is off so that log text with angle brackets, such as "List<Int32>", prints as
		// written.
		lineStyle.richText = false;
		lineStyle.padding = new UnityEngine.RectOffset(2, 2, 0, 0);
		lineStyle.margin = new UnityEngine.RectOffset(0, 0, 0, 0);
		lineStyle.normal.textColor = UnityEngine.Color.white;

		inputStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.textField);
		inputStyle.fontSize = fontSize;
		inputStyle.alignment = UnityEngine.TextAnchor.MiddleLeft;
		inputStyle.padding = new UnityEngine.RectOffset(8, 8, 2, 2);
		inputStyle.normal.background = inputTexture;
		inputStyle.focused.background = inputTexture;
		inputStyle.hover.background = inputTexture;
		inputStyle.normal.textColor = UnityEngine.Color.white;
		inputStyle.focused.textColor = UnityEngine.Color.white;
		inputStyle.hover.textColor = UnityEngine.Color.white;

		hintStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label);
		hintStyle.fontSize = UnityEngine.Mathf.RoundToInt(fontSize * 0.85f);
		hintStyle.wordWrap = false;
		hintStyle.clipping = UnityEngine.TextClipping.Clip;
		hintStyle.normal.textColor = new UnityEngine.Color(0.60f, 0.60f, 0.65f);

		// Makes the next DrawOutput measure every line again with the rebuilt style.
		layoutFont = -1f;
	}

	internal static UnityEngine.Texture2D Solid(UnityEngine.Color color)
	{
		UnityEngine.Texture2D texture = new UnityEngine.Texture2D(1, 1, UnityEngine.TextureFormat.RGBA32, false);
		// HideAndDontSave keeps the texture out of the hierarchy and saves and away from
		// unused-asset unloading.
		texture.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
		texture.SetPixel(0, 0, color);
		texture.Apply();
		return texture;
	}

	static void LoadHistory()
	{
		if (historyLoaded)
		{
			return;
		}
		historyLoaded = true;
		try
		{
			if (File.Exists(HistoryPath))
			{
				history.AddRange(System.Linq.Enumerable.Reverse(System.Linq.Enumerable.Take(System.Linq.Enumerable.Reverse(
					System.Linq.Enumerable.Where(File.ReadAllLines(HistoryPath), l => l.Trim().Length > 0)), HistoryLimit)));
			}
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogWarning("[CradleLoader.DevConsole] Couldn't read the command history: " + ex.Message);
		}
	}

	static void SaveHistory()
	{
		try
		{
			// Creates the folder on first use; a failure is only logged, and the in-memory history
			// stays as it is.
			Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath));
			File.WriteAllLines(HistoryPath, history);
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogWarning("[CradleLoader.DevConsole] Couldn't save the command history: " + ex.Message);
		}
	}
}
