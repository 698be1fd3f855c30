/*
 * Parses, validates and writes back the text fields of add-on authoring data: key triggers, hex
 * colours, one-or-two-value grade numbers, staff stat lists, glow outline paths and chest prize
 * tables, along with fixed tables of staff stats and grenade families. Each TryParse reads editor
 * text and reports success through its return value. The matching Compose or Format writes a
 * canonical form in a fixed order that the parser reads back. The staff stat parser uses
 * AddonGradeValues for each field, and glow paths are flattened by a private builder that carries
 * the current point and ring between commands. No state is shared across calls, and all tables are
 * static arrays built once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CradleLoader.Addons.Authoring;

/// <summary>Controller-key grammar shared by editor input and authored item data.</summary>
public static class AddonSkillKeys
{
    /// <summary>
    /// Every keyboard key name a trigger may use, in the order BuildAll adds them. TryParse and
    /// Compose sort keys by their index here, so this order is the key order in written triggers.
    /// </summary>
    public static readonly string[] All = BuildAll();

    /// <summary>
    /// Game buttons as they appear in trigger text, and their order is the button order in written
    /// triggers. They are lowercase, so "a" is a button while "A" is a keyboard key from All.
    /// </summary>
    public static readonly string[] GameButtons = ["lsh", "ta", "ba", "la", "ra", "z", "x", "c", "a", "s", "d"];

    /// <summary>
    /// Blank or null counts as valid and means no trigger is set.
    /// </summary>
    public static bool IsValidOptional(string? value)
    {
        return string.IsNullOrWhiteSpace(value) || TryParse(value, out _, out _, out _);
    }

    public static bool TryParse(
        string? value,
        out string[] gameButtons,
        out AddonKeyModifiers modifiers,
        out string[] keys)
    {
        gameButtons = Array.Empty<string>();
        modifiers = AddonKeyModifiers.None;
        keys = Array.Empty<string>();

        string text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return false;
        }

        // Every token seen so far. It is used only to reject a repeated token such as "z+z", and
        // matching is case-sensitive.
        List<string> seenTokens = new();
        List<string> foundButtons = new();
        List<string> foundKeys = new();
        AddonKeyModifiers foundModifiers = AddonKeyModifiers.None;
        foreach (string part in text.Split('+'))
        {
            string token = part.Trim();
            if (token.Length == 0 || seenTokens.Contains(token))
            {
                return false;
            }

            seenTokens.Add(token);
            // Modifier names must match case exactly. "ctrl" falls through and fails because it is
            // neither a button nor a key.
            AddonKeyModifiers modifier = token switch
            {
                "Ctrl" => AddonKeyModifiers.Ctrl,
                "Shift" => AddonKeyModifiers.Shift,
                "Alt" => AddonKeyModifiers.Alt,
                _ => AddonKeyModifiers.None,
            };
            if (modifier != AddonKeyModifiers.None)
            {
                foundModifiers |= modifier;
            }
            else if (Array.IndexOf(GameButtons, token) >= 0)
            {
                foundButtons.Add(token);
            }
            else if (Array.IndexOf(All, token) >= 0)
            {
                foundKeys.Add(token);
            }
            else
            {
                return false;
            }
        }

        // A trigger needs at least one button or key, and modifiers count only with a keyboard
        // key. "Ctrl+Z" passes, while "Ctrl+z" and "Shift" alone fail. Buttons and keys may mix,
        // as in "z+Shift+A".
        if (foundButtons.Count == 0 && foundKeys.Count == 0
            || foundModifiers != AddonKeyModifiers.None && foundKeys.Count == 0)
        {
            return false;
        }

        // Sorting by table index makes the out arrays canonical whatever order was typed, so "d+z"
        // yields buttons [z, d].
        foundButtons.Sort((left, right) =>
            Array.IndexOf(GameButtons, left).CompareTo(Array.IndexOf(GameButtons, right)));
        foundKeys.Sort((left, right) => Array.IndexOf(All, left).CompareTo(Array.IndexOf(All, right)));
        gameButtons = foundButtons.ToArray();
        modifiers = foundModifiers;
        keys = foundKeys.ToArray();
        return true;
    }

    /// <summary>
    /// Writes buttons, then modifiers in Ctrl, Shift, Alt order, then keys. It walks the tables
    /// rather than the inputs, so duplicates and unknown names vanish and the order is canonical.
    /// For example, buttons [d, z], Shift and keys [Digit1, A] give "z+d+Shift+A+Digit1".
    /// </summary>
    public static string Compose(
        IEnumerable<string>? gameButtons,
        AddonKeyModifiers modifiers,
        IEnumerable<string>? keys)
    {
        List<string> parts = new();
        foreach (string button in GameButtons)
        {
            if (gameButtons != null && gameButtons.Contains(button))
            {
                parts.Add(button);
            }
        }
        List<string> composedKeys = new();
        if (keys != null)
        {
            foreach (string key in All)
            {
                if (keys.Contains(key))
                {
                    composedKeys.Add(key);
                }
            }
        }

        // Modifiers are written only alongside at least one key, matching the TryParse rule. With
        // nothing left the result is an empty string, which TryParse rejects.
        if (composedKeys.Count > 0)
        {
            AppendModifiers(parts, modifiers);
            parts.AddRange(composedKeys);
        }
        return string.Join("+", parts);
    }

    /// <summary>
    /// Maps a captured key name to its game button, or to an empty string when it has none.
    /// TryFromPressed uses the empty string to decide whether to fall back.
    /// </summary>
    public static string DefaultGameButton(string key)
    {
        return key switch
        {
            "Z" => "z",
            "X" => "x",
            "C" => "c",
            "A" => "a",
            "S" => "s",
            "D" => "d",
            "LeftShift" => "lsh",
            "UpArrow" => "ta",
            "DownArrow" => "ba",
            "LeftArrow" => "la",
            "RightArrow" => "ra",
            _ => string.Empty,
        };
    }

    public static bool TryFromPressed(IEnumerable<string>? pressed, out string spec, out string error)
    {
        spec = string.Empty;
        error = string.Empty;
        string[] keys = pressed == null ? Array.Empty<string>() : pressed.ToArray();
        if (keys.Length == 0)
        {
            error = "No keys were pressed.";
            return false;
        }

        string[] buttons = keys.Select(DefaultGameButton).ToArray();
        // When every pressed key is a game button the trigger is buttons only, so pressing
        // LeftShift and Z gives "lsh+z".
        if (Array.TrueForAll(buttons, button => button.Length > 0))
        {
            spec = Compose(buttons, AddonKeyModifiers.None, Array.Empty<string>());
            return true;
        }

        // Otherwise every key is read as a keyboard key, and both sides of Ctrl, Shift and Alt
        // fold into modifiers. LeftShift and Q give "Shift+Q", and LeftShift, Z and Q give
        // "Shift+Q+Z".
        AddonKeyModifiers modifiers = AddonKeyModifiers.None;
        List<string> keyboardKeys = new();
        foreach (string key in keys)
        {
            switch (key)
            {
                case "LeftCtrl":
                case "RightCtrl":
                    modifiers |= AddonKeyModifiers.Ctrl;
                    break;
                case "LeftShift":
                case "RightShift":
                    modifiers |= AddonKeyModifiers.Shift;
                    break;
                case "LeftAlt":
                case "RightAlt":
                    modifiers |= AddonKeyModifiers.Alt;
                    break;
                default:
                    if (Array.IndexOf(All, key) < 0)
                    {
                        error = KeyLabel(key) + " can't be used in a trigger.";
                        return false;
                    }
                    keyboardKeys.Add(key);
                    break;
            }
        }

        // Only modifiers were pressed, which Compose would drop, so this case is reported as an
        // error.
        if (keyboardKeys.Count == 0)
        {
            error = "Ctrl, Shift and Alt need another key with them.";
            return false;
        }
        spec = Compose(Array.Empty<string>(), modifiers, keyboardKeys);
        return true;
    }

    public static string Display(string? value) => Render(value, " + ", ButtonLabel, KeyLabel);

    /// <summary>
    /// In-game text: each button becomes a &lt;key .../&gt; tag and keys use KeyLabel, with parts
    /// joined by "+" and no spaces.
    /// </summary>
    public static string GameText(string? value) =>
        Render(value, "+", button => "<key " + button + "/>", KeyLabel);

    /// <summary>
    /// Arrow buttons become arrow glyphs and "lsh" becomes "LShift". The rest are uppercased, so
    /// "z" shows as "Z".
    /// </summary>
    public static string ButtonLabel(string button) => button switch
    {
        "lsh" => "LShift",
        "ta" => "↑",
        "ba" => "↓",
        "la" => "←",
        "ra" => "→",
        _ => button.ToUpperInvariant(),
    };

    public static string KeyLabel(string key)
    {
        // The length checks limit this to one trailing digit. "Digit7" gives "7" and "Numpad3"
        // gives "Num 3", while "NumpadPlus" goes to the switch below.
        if (key.Length == 6 && key.StartsWith("Digit", StringComparison.Ordinal) && char.IsDigit(key[5]))
        {
            return key.Substring(5);
        }
        if (key.Length == 7 && key.StartsWith("Numpad", StringComparison.Ordinal) && char.IsDigit(key[6]))
        {
            return "Num " + key.Substring(6);
        }
        return key switch
        {
            "NumpadPlus" => "Num +",
            "NumpadMinus" => "Num -",
            "NumpadMultiply" => "Num *",
            "NumpadDivide" => "Num /",
            "NumpadPeriod" => "Num .",
            "NumpadEnter" => "Num Enter",
            "UpArrow" => "↑",
            "DownArrow" => "↓",
            "LeftArrow" => "←",
            "RightArrow" => "→",
            "Backquote" => "`",
            "Minus" => "-",
            "Equals" => "=",
            "LeftBracket" => "[",
            "RightBracket" => "]",
            "Backslash" => "\\",
            "Semicolon" => ";",
            "Quote" => "'",
            "Comma" => ",",
            "Period" => ".",
            "Slash" => "/",
            "PageUp" => "Page Up",
            "PageDown" => "Page Down",
            _ => key,
        };
    }

    /// <summary>
    /// Parses first, so the output follows canonical order even when the value was typed out of
    /// order. The part order of buttons, modifiers, keys matches Compose.
    /// </summary>
    private static string Render(
        string? value,
        string separator,
        Func<string, string> buttonText,
        Func<string, string> keyText)
    {
        // Text that is not a valid trigger is returned unchanged, with null returned as an empty
        // string.
        if (!TryParse(value, out string[] gameButtons, out AddonKeyModifiers modifiers, out string[] keys))
        {
            return value ?? string.Empty;
        }

        List<string> parts = new();
        foreach (string button in gameButtons)
        {
            parts.Add(buttonText(button));
        }
        AppendModifiers(parts, modifiers);
        foreach (string key in keys)
        {
            parts.Add(keyText(key));
        }
        return string.Join(separator, parts);
    }

    /// <summary>
    /// Always writes Ctrl, Shift, Alt in that order, whatever order the flags were set in.
    /// </summary>
    private static void AppendModifiers(List<string> parts, AddonKeyModifiers modifiers)
    {
        if ((modifiers & AddonKeyModifiers.Ctrl) != 0)
        {
            parts.Add("Ctrl");
        }
        if ((modifiers & AddonKeyModifiers.Shift) != 0)
        {
            parts.Add("Shift");
        }
        if ((modifiers & AddonKeyModifiers.Alt) != 0)
        {
            parts.Add("Alt");
        }
    }

    private static string[] BuildAll()
    {
        List<string> keys = new();
        for (char c = 'A'; c <= 'Z'; c++)
        {
            keys.Add(c.ToString());
        }
        for (int digit = 1; digit <= 10; digit++)
        {
            // digit % 10 turns the tenth pass into Digit0, so digits follow the top keyboard row:
            // Digit1 through Digit9, then Digit0.
            keys.Add("Digit" + (digit % 10));
        }
        for (int function = 1; function <= 12; function++)
        {
            keys.Add("F" + function);
        }
        for (int digit = 0; digit <= 9; digit++)
        {
            keys.Add("Numpad" + digit);
        }
        keys.AddRange(new[]
        {
            "NumpadPlus", "NumpadMinus", "NumpadMultiply", "NumpadDivide", "NumpadPeriod",
            "NumpadEnter", "Space", "Enter", "Tab", "Backspace", "Insert", "Delete",
            "Home", "End", "PageUp", "PageDown", "UpArrow", "DownArrow", "LeftArrow",
            "RightArrow", "Backquote", "Minus", "Equals", "LeftBracket", "RightBracket",
            "Backslash", "Semicolon", "Quote", "Comma", "Period", "Slash",
        });
        return keys.ToArray();
    }
}

public sealed class AddonFormatException : Exception
{
    public AddonFormatException(string message) : base(message)
    {
    }

    public AddonFormatException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

public static class AddonColor
{
    /// <summary>
    /// Accepts an optional leading '#' and exactly 6 or 8 hex digits. Six digits are read as RGB
    /// and get an opaque FF alpha as the high byte, so "#BAF4FF" gives 0xFFBAF4FF. Eight digits are
    /// taken whole, with the first two as alpha.
    /// </summary>
    public static bool TryParse(string? value, out uint argb)
    {
        // argb stays 0 whenever parsing fails.
        argb = 0;
        string text = (value ?? string.Empty).Trim();
        if (text.StartsWith("#", StringComparison.Ordinal))
        {
            text = text.Substring(1);
        }
        if ((text.Length != 6 && text.Length != 8) || !uint.TryParse(
            text,
            NumberStyles.HexNumber,
            CultureInfo.InvariantCulture,
            out uint parsed))
        {
            return false;
        }
        argb = text.Length == 6 ? 0xFF000000 | parsed : parsed;
        return true;
    }

    /// <summary>
    /// Blank means no colour is set and counts as valid.
    /// </summary>
    public static bool IsValidOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) || TryParse(value, out _);
}

/// <summary>Attack grades: one, or grade one followed by grade-two value.</summary>
public static class AddonGradeValues
{
    /// <summary>
    /// Empty or blank text succeeds with an empty array, meaning no value. Otherwise it needs one
    /// or two numbers in invariant culture, each finite and not negative. "1 1.4" gives [1, 1.4],
    /// while "1 2 3" and "-1" fail.
    /// </summary>
    public static bool TryParse(string? text, out float[] values)
    {
        values = Array.Empty<float>();
        // Only space characters separate values, and RemoveEmptyEntries lets a run of spaces count
        // as one.
        string[] parts = (text ?? string.Empty).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return true;
        }
        if (parts.Length > 2)
        {
            return false;
        }

        float[] parsed = new float[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!float.TryParse(
                    parts[i],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out parsed[i]) ||
                float.IsNaN(parsed[i]) || float.IsInfinity(parsed[i]) || parsed[i] < 0f)
            {
                return false;
            }
        }
        values = parsed;
        return true;
    }

    /// <summary>
    /// Round-trip "R" formatting keeps each float exact, so TryParse on the result returns the same
    /// values. Null and empty lists give an empty string.
    /// </summary>
    public static string Format(IReadOnlyList<float>? values)
    {
        if (values == null)
        {
            return string.Empty;
        }
        List<string> parts = new(values.Count);
        foreach (float value in values)
        {
            parts.Add(value.ToString("R", CultureInfo.InvariantCulture));
        }
        return string.Join(" ", parts);
    }
}

/// <summary>One complement field in a staff's stat dictionary.</summary>
public sealed class AddonStaffStat
{
    internal AddonStaffStat(
        string name,
        string gameField,
        string label,
        string defaultValue,
        bool advanced)
    {
        Name = name;
        GameField = gameField;
        Label = label;
        Default = defaultValue;
        Advanced = advanced;
    }

    public string Name { get; }
    public string GameField { get; }
    public string Label { get; }
    /// <summary>
    /// Grade text in AddonGradeValues form, empty for stats that have none.
    /// </summary>
    public string Default { get; }
    public bool Advanced { get; }
}

/// <summary>
/// Staff complements. Items.txt may carry any subset of these keys; explicitly
/// empty values are dropped.
/// </summary>
public static class AddonStaffStats
{
    /// <summary>
    /// Six hex digits, so AddonColor.TryParse reads it as fully opaque.
    /// </summary>
    public const string DefaultColor = "#BAF4FF";

    /// <summary>
    /// Command letters that glow paths accept, uppercase for absolute and lowercase for relative.
    /// </summary>
    private const string PathCommands = "MmLlHhVvCcQqZz";

    /// <summary>
    /// ComposeStats writes keys in this order. Find matches Name exactly and case-sensitively.
    /// </summary>
    public static readonly AddonStaffStat[] All =
    {
        new("NearPower", "near_power", "Short-range", "1 1.4", false),
        new("FarPower", "far_power", "Long-range", "1 1.6", false),
        new("NearReach", "near_reach", "Reach", "1", false),
        new("NearPunchSpeed", "near_punch_speed", "Swing speed", "", false),
        new("CastSpeed", "castspeed", "Cast speed", "1 1.24", false),
        new("LockonPower", "lockon_power", "Lock on", "1 1.4", false),
        new("Stability", "stability", "Retention", "1 1.52", false),
        new("MpUseRatio", "mp_use_ratio", "Efficiency", "1 1.2", false),
        new("Neutral", "neutral", "Balance", "1 1.2", false),
        new("NearShotgunPower", "near_shotgun_power", "Shotgun power", "1 1.4", true),
        new("ManaSplashRatio", "mana_splash_ratio", "Mana scatter", "", true),
        new("DrainAfterLock", "drain_after_lock", "Mana absorb lock", "1 1.5", true),
        new("CastSpeedOverhold", "castspeed_overhold", "Cast speed when MP is depleted", "", true),
        new("MagicPrepareSpeed", "magic_prepare_speed", "Spell wind-up speed", "", true),
    };

    public static AddonStaffStat? Find(string name) => All.FirstOrDefault(stat => stat.Name == name);

    /// <summary>Parses one field as grade-one value plus optional grade-two value.</summary>
    public static bool TryParseValue(string? text, out float[] values)
    {
        return AddonGradeValues.TryParse(text, out values);
    }

    public static string FormatValue(IReadOnlyList<float>? values)
    {
        return AddonGradeValues.Format(values);
    }

    /// <summary>
    /// Reads "Name=values" segments split by ';' and skips blank segments. A missing '=', an
    /// unknown or repeated name, or bad values fail the whole text and leave stats empty. A name
    /// with an empty value still counts as present for the repeat check but is left out, so
    /// "NearPower=1 1.4;NearReach=" gives only NearPower [1, 1.4].
    /// </summary>
    public static bool TryParseStats(string? text, out Dictionary<string, float[]> stats)
    {
        stats = new Dictionary<string, float[]>(StringComparer.Ordinal);
        Dictionary<string, float[]> parsed = new(StringComparer.Ordinal);
        HashSet<string> found = new(StringComparer.Ordinal);
        foreach (string raw in (text ?? string.Empty).Split(';'))
        {
            string segment = raw.Trim();
            if (segment.Length == 0)
            {
                continue;
            }
            // Splits at the first '='. A second '=' stays in the value and makes it fail to parse.
            int split = segment.IndexOf('=');
            if (split < 0)
            {
                return false;
            }
            string name = segment.Substring(0, split).Trim();
            // found.Add returns false for a repeated name, even when its first occurrence had an
            // empty value.
            if (Find(name) == null || !found.Add(name) || !TryParseValue(segment.Substring(split + 1), out float[] values))
            {
                return false;
            }
            if (values.Length > 0)
            {
                parsed[name] = values;
            }
        }
        stats = parsed;
        return true;
    }

    /// <summary>Canonical Items.txt text in fixed field order. Null/empty value omits key.</summary>
    public static string ComposeStats(IEnumerable<KeyValuePair<string, string>>? stats)
    {
        // Later entries with the same key overwrite earlier ones. Values are trimmed but not
        // parsed, and keys not in All are dropped.
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        if (stats != null)
        {
            foreach (KeyValuePair<string, string> entry in stats)
            {
                if (entry.Key != null)
                {
                    values[entry.Key] = (entry.Value ?? string.Empty).Trim();
                }
            }
        }

        List<string> parts = new();
        foreach (AddonStaffStat stat in All)
        {
            // Empty values are left out, and walking All fixes the order. FarPower and NearPower
            // given in that order come out as "NearPower=...;FarPower=...".
            if (values.TryGetValue(stat.Name, out string? raw) && raw.Length > 0)
            {
                parts.Add(stat.Name + "=" + raw);
            }
        }
        return string.Join(";", parts);
    }

    /// <summary>Validates a single SVG outline path.</summary>
    public static bool TryParseGlowPath(string? path, out string error)
    {
        return TryFlattenGlowPath(path, out _, out error);
    }

    /// <summary>
    /// Absolute/relative M L H V C Q Z commands for one or more rings. Curves are
    /// flattened into polygons.
    /// </summary>
    public static bool TryFlattenGlowPath(
        string? path,
        out List<float[]> polygons,
        out string error)
    {
        polygons = new List<float[]>();
        error = string.Empty;
        string text = path ?? string.Empty;
        int position = SkipPathSeparators(text, 0);
        // A blank path is valid and produces no polygons.
        if (position == text.Length)
        {
            return true;
        }
        if (text[position] != 'M' && text[position] != 'm')
        {
            error = "Glow path must start with M or m.";
            return false;
        }

        // Numbers collect in args until the next command letter or the end of text, then the whole
        // run is checked and applied, so "L1 1 2 2" draws two line segments.
        GlowPathBuilder builder = new();
        char command = '\0';
        List<float> args = new();
        while ((position = SkipPathSeparators(text, position)) < text.Length)
        {
            char current = text[position];
            if (PathCommands.IndexOf(current) >= 0)
            {
                // command is '\0' only before the first letter, which was already checked to be M
                // or m, so there is nothing to flush yet.
                if (command != '\0')
                {
                    if (!CompletesArguments(command, args.Count))
                    {
                        error = "Command '" + command + "' in glow path needs groups of "
                            + ArgumentCount(command) + " numbers.";
                        return false;
                    }
                    builder.Apply(command, args);
                }
                command = current;
                args.Clear();
                position++;
                continue;
            }

            // The \G anchor makes the match start exactly at position. A number ends at a sign or
            // a second decimal point, so "1-2" reads as 1 and -2, and "1.5.5" reads as 1.5 and .5.
            Match number = GlowNumber.Match(text, position);
            if (!number.Success)
            {
                // Reported positions are one-based.
                error = "Unexpected '" + current + "' at position " + (position + 1)
                    + " in glow path.";
                return false;
            }
            if (ArgumentCount(command) == 0)
            {
                error = "Z takes no numbers in glow path.";
                return false;
            }
            // The regex has already fixed the shape of the number. An exponent too large for a
            // float is rejected here, whether it fails to parse or comes back infinite.
            if (!float.TryParse(
                    number.Value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out float value) ||
                float.IsNaN(value) || float.IsInfinity(value))
            {
                error = "Bad number '" + number.Value + "' in glow path.";
                return false;
            }
            args.Add(value);
            position += number.Length;
        }
        // The last command has no following letter to trigger its flush, so it is checked and
        // applied here.
        if (!CompletesArguments(command, args.Count))
        {
            error = "Command '" + command + "' in glow path needs groups of "
                + ArgumentCount(command) + " numbers.";
            return false;
        }
        builder.Apply(command, args);
        polygons = builder.Finish();
        return true;
    }

    private static readonly Regex GlowNumber = new(
        "\\G[+-]?(?:[0-9]+\\.?[0-9]*|\\.[0-9]+)(?:[eE][+-]?[0-9]+)?",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Numbers per segment for each command. M, L and any other letter take one x,y pair.
    /// </summary>
    private static int ArgumentCount(char command)
    {
        return char.ToUpperInvariant(command) switch
        {
            'Z' => 0,
            'H' or 'V' => 1,
            'Q' => 4,
            'C' => 6,
            _ => 2,
        };
    }

    /// <summary>
    /// Z must have no numbers, and every other command needs a positive multiple of its size. C
    /// with 12 numbers draws two curves, while C with 7, or M with none, fails.
    /// </summary>
    private static bool CompletesArguments(char command, int count)
    {
        int size = ArgumentCount(command);
        return size == 0 ? count == 0 : count > 0 && count % size == 0;
    }

    /// <summary>
    /// Commas and whitespace both separate tokens and may repeat.
    /// </summary>
    private static int SkipPathSeparators(string text, int position)
    {
        while (position < text.Length && (text[position] == ','
                                          || char.IsWhiteSpace(text[position])))
        {
            position++;
        }
        return position;
    }

    /// <summary>Mutable SVG path state plus curve flattening.</summary>
    private sealed class GlowPathBuilder
    {
        /// <summary>
        /// Finished rings, each a flat x,y array.
        /// </summary>
        private readonly List<float[]> polygons = new();
        /// <summary>
        /// Flat x,y pairs of the subpath being built.
        /// </summary>
        private readonly List<float> ring = new();
        /// <summary>
        /// Current point. It starts at the origin, so a leading m is relative to (0,0).
        /// </summary>
        private float x;
        private float y;
        /// <summary>
        /// Start of the current subpath, where Z returns to.
        /// </summary>
        private float startX;
        private float startY;

        public void Apply(char command, IReadOnlyList<float> args)
        {
            char upper = char.ToUpperInvariant(command);
            if (upper == 'Z')
            {
                Close();
                return;
            }

            // Lowercase commands add the current point. baseX and baseY are taken per group, so
            // "l10 0 10 0" from (0,0) reaches (10,0) and then (20,0).
            bool relative = char.IsLower(command);
            int size = AddonStaffStats.ArgumentCount(command);
            for (int i = 0; i < args.Count; i += size)
            {
                float baseX = relative ? x : 0f;
                float baseY = relative ? y : 0f;
                switch (upper)
                {
                    case 'M':
                        // Only the first pair of an M starts a subpath, and any further pairs are
                        // line segments.
                        if (i == 0)
                        {
                            MoveTo(baseX + args[i], baseY + args[i + 1]);
                        }
                        else
                        {
                            LineTo(baseX + args[i], baseY + args[i + 1]);
                        }
                        break;
                    case 'L':
                        LineTo(baseX + args[i], baseY + args[i + 1]);
                        break;
                    case 'H':
                        // H keeps the current y and V keeps the current x.
                        LineTo(baseX + args[i], y);
                        break;
                    case 'V':
                        LineTo(x, baseY + args[i]);
                        break;
                    case 'C':
                        // All control points of one curve share the same base, the point where
                        // that curve starts.
                        CubicTo(
                            baseX + args[i], baseY + args[i + 1],
                            baseX + args[i + 2], baseY + args[i + 3],
                            baseX + args[i + 4], baseY + args[i + 5]);
                        break;
                    case 'Q':
                        QuadTo(
                            baseX + args[i], baseY + args[i + 1],
                            baseX + args[i + 2], baseY + args[i + 3]);
                        break;
                }
            }
        }

        /// <summary>
        /// Flushes the ring still open and returns the list the builder holds. It is called once,
        /// after the last Apply.
        /// </summary>
        public List<float[]> Finish()
        {
            FinishSubpath();
            return polygons;
        }

        private void MoveTo(float px, float py)
        {
            // Any open ring is flushed first, so each M begins a new polygon.
            FinishSubpath();
            startX = px;
            startY = py;
            AddPoint(px, py);
        }

        private void LineTo(float px, float py)
        {
            AddPoint(px, py);
        }

        private void CubicTo(float x1, float y1, float x2, float y2, float x3, float y3)
        {
            // Samples t from 1/12 to 1 and skips t = 0, because the start point is already in the
            // ring. At t = 1 only d = 1 remains, so the last point is exactly (x3, y3).
            const int steps = 12;
            // These locals hide the fields of the same name. They hold the curve's start, and the
            // subpath start in the fields stays unchanged.
            float startX = x;
            float startY = y;
            for (int i = 1; i <= steps; i++)
            {
                float t = i / (float)steps;
                float inverse = 1f - t;
                float a = inverse * inverse * inverse;
                float b = 3f * inverse * inverse * t;
                float c = 3f * inverse * t * t;
                float d = t * t * t;
                AddPoint(
                    a * startX + b * x1 + c * x2 + d * x3,
                    a * startY + b * y1 + c * y2 + d * y3);
            }
        }

        private void QuadTo(float x1, float y1, float x2, float y2)
        {
            // Eight samples on the same pattern. At t = 1 only the t * t term remains, so the
            // curve ends exactly on (x2, y2).
            const int steps = 8;
            float startX = x;
            float startY = y;
            for (int i = 1; i <= steps; i++)
            {
                float t = i / (float)steps;
                float inverse = 1f - t;
                AddPoint(
                    inverse * inverse * startX + 2f * inverse * t * x1 + t * t * x2,
                    inverse * inverse * startY + 2f * inverse * t * y1 + t * t * y2);
            }
        }

        private void Close()
        {
            // Flushes the ring, then puts the subpath start back as its first point. A segment
            // drawn after Z without an M therefore starts a new ring from there.
            FinishSubpath();
            AddPoint(startX, startY);
        }

        private void AddPoint(float px, float py)
        {
            ring.Add(px);
            ring.Add(py);
            x = px;
            y = py;
        }

        private void FinishSubpath()
        {
            int count = ring.Count;
            // A last point exactly equal to the first is dropped as a closing duplicate, and count
            // >= 4 keeps a lone point from being compared with itself. M0 0 L10 0 L10 10 L0 0
            // holds 8 floats and trims to 6.
            if (count >= 4 && ring[count - 2] == ring[0] && ring[count - 1] == ring[1])
            {
                count -= 2;
            }
            // Rings with fewer than three points are discarded, so M0 0 L5 5, holding 4 floats,
            // produces no polygon.
            if (count >= 6)
            {
                float[] polygon = new float[count];
                ring.CopyTo(0, polygon, 0, count);
                polygons.Add(polygon);
            }
            ring.Clear();
        }
    }
}

/// <summary>One grenade family owned by stock GrenadeObject.</summary>
public sealed class AddonGrenadeType
{
    internal AddonGrenadeType(
        string name,
        string label,
        string damage,
        string mpDamage,
        string radius)
    {
        Name = name;
        Label = label;
        Damage = damage;
        MpDamage = mpDamage;
        Radius = radius;
    }

    public string Name { get; }
    public string Label { get; }
    /// <summary>
    /// Damage, MpDamage and Radius hold grade text in AddonGradeValues form, such as "220 350".
    /// </summary>
    public string Damage { get; }
    public string MpDamage { get; }
    public string Radius { get; }
}

/// <summary>
/// Fixed grenade families with their default damage, MP damage and radius text.
/// </summary>
public static class AddonGrenadeTypes
{
    /// <summary>
    /// Matches the Name of the first entry in All.
    /// </summary>
    public const string DefaultType = "Fire";

    public static readonly AddonGrenadeType[] All =
    {
        new("Fire", "Grenade", "220 350", "0", "2.9 3.3"),
        new("Stun", "Stun Grenade", "55 130", "0", "6.5 7.2"),
        new("Magic", "Magic Grenade", "7 15", "6 17", "4.5 5.8"),
    };

    /// <summary>
    /// Exact, case-sensitive match that returns null for an unknown name.
    /// </summary>
    public static AddonGrenadeType? Find(string name) => All.FirstOrDefault(type => type.Name == name);
}

/// <summary>One treasure prize entry: item plus count/grade/weight.</summary>
public sealed class AddonChestPrize
{
    public AddonChestPrize(string item, int count, int grade, int weight)
    {
        // No range checks are made here. Count, grade and weight limits are applied only by
        // AddonChestPrizes.TryParse.
        Item = item;
        Count = count;
        Grade = grade;
        Weight = weight;
    }

    public string Item { get; }
    public int Count { get; }
    public int Grade { get; }
    public int Weight { get; }
}

/// <summary>
/// Chest prize table. Grammar is "item:count:grade:weight" joined by "|".
/// Omitted colon fields use defaults; list order is preserved.
/// </summary>
public static class AddonChestPrizes
{
    /// <summary>
    /// Six hex digits, so AddonColor.TryParse reads it as fully opaque.
    /// </summary>
    public const string DefaultColor = "#C8A060";

    /// <summary>
    /// Allows only letters, digits and _ . / -, which keeps ':' and '|' out of item names so
    /// Compose output splits the same way when read back.
    /// </summary>
    private static readonly Regex PrizeItem = new("^[A-Za-z0-9_./\\-]+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Blank text is valid and gives an empty list, and blank segments such as the middle of "a||b"
    /// are skipped. Missing or blank fields take the defaults count 1, grade 0, weight 1, so
    /// "potion::2" gives potion, 1, 2, 1. Duplicate items are kept in order.
    /// </summary>
    public static bool TryParse(string? text, out List<AddonChestPrize> prizes, out string error)
    {
        prizes = new List<AddonChestPrize>();
        error = string.Empty;
        string raw = (text ?? string.Empty).Trim();
        if (raw.Length == 0)
        {
            return true;
        }

        foreach (string segment in raw.Split('|'))
        {
            string entry = segment.Trim();
            if (entry.Length == 0)
            {
                continue;
            }
            // More than four fields is an error, and fewer fall back to defaults. Fields are
            // trimmed only when read.
            string[] parts = entry.Split(':');
            if (parts.Length > 4)
            {
                // Any bad entry discards everything parsed so far, and error names that entry.
                return Invalid(entry, "use item:count:grade:weight.", out prizes, out error);
            }
            string item = parts[0].Trim();
            if (item.Length == 0)
            {
                return Invalid(entry, "missing item.", out prizes, out error);
            }
            if (!PrizeItem.IsMatch(item))
            {
                return Invalid(entry, "item may use only letters, digits, _ . / -.", out prizes, out error);
            }
            if (!TryNumber(parts, 1, 1, 1, 99, out int count))
            {
                return Invalid(entry, "count must be 1 to 99.", out prizes, out error);
            }
            if (!TryNumber(parts, 2, 0, 0, 4, out int grade))
            {
                return Invalid(entry, "grade must be 0 to 4.", out prizes, out error);
            }
            if (!TryNumber(parts, 3, 1, 1, 99, out int weight))
            {
                return Invalid(entry, "weight must be 1 to 99.", out prizes, out error);
            }
            prizes.Add(new AddonChestPrize(item, count, grade, weight));
        }
        return true;
    }

    /// <summary>Canonical text: item:count:grade:weight, "|"-joined, ints invariant.</summary>
    public static string Compose(IEnumerable<AddonChestPrize>? prizes)
    {
        // Always writes all four fields, so a parsed "potion" comes back as "potion:1:0:1". Null
        // and an empty sequence both give an empty string.
        if (prizes == null)
        {
            return string.Empty;
        }
        return string.Join(
            "|",
            prizes.Select(prize =>
                prize.Item + ":" + prize.Count.ToString(CultureInfo.InvariantCulture)
                + ":" + prize.Grade.ToString(CultureInfo.InvariantCulture)
                + ":" + prize.Weight.ToString(CultureInfo.InvariantCulture)));
    }

    private static bool TryNumber(
        string[] parts,
        int index,
        int fallback,
        int min,
        int max,
        out int value)
    {
        // value holds the fallback when the field is absent or blank.
        value = fallback;
        if (index >= parts.Length || parts[index].Trim().Length == 0)
        {
            return true;
        }
        // NumberStyles.None accepts digits only, so "+5", "5.0" and "-1" fail, as do values too
        // large for int.
        return int.TryParse(
                   parts[index].Trim(),
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out value) &&
               value >= min && value <= max;
    }

    private static bool Invalid(string segment, string reason, out List<AddonChestPrize> prizes, out string error)
    {
        // Resets prizes to a new empty list, so callers never receive a partial table.
        prizes = new List<AddonChestPrize>();
        error = "Prize '" + segment + "': " + reason;
        return false;
    }
}
