/*
 * Converts slot values to text and slider numbers, and user input back to the slot type, always in
 * the invariant culture, so the decimal point is '.' whatever the player's locale. ToText and
 * ToFloat feed the controls. FromText and To take the current value and return it unchanged
 * whenever the input cannot be converted, so a bad entry never throws and never resets the slot.
 */
using System;
using System.Globalization;

namespace CradleLoader.UI
{
    /// <summary>
    /// Conversions between block slot types and their text surface: controls
    /// convert through here at their boundaries.
    /// </summary>
    public static class CuiConvert
    {
        /// <summary>Block value to input field text.</summary>
        public static string ToText<T>(T value)
        {
            // A null value shows as an empty field.
            if (value is null)
            {
                return "";
            }

            // Formattable values such as numbers use the invariant culture, so 1.5f becomes "1.5".
            if (value is IFormattable formattable)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }

            return value.ToString();
        }

        /// <summary>Block value to a number for slider handles.</summary>
        public static float ToFloat<T>(T value)
        {
            try
            {
                // Null, and values that do not convert to float such as non-numeric strings, read
                // as 0.
                return value is null ? 0f : System.Convert.ToSingle(value, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (
                ex is InvalidCastException || ex is FormatException || ex is OverflowException
            )
            {
                return 0f;
            }
        }

        /// <summary>
        /// Block value from user input (text, a slider's float, or a picked
        /// entry) to the slot's type. Invalid or impossible input keeps
        /// <paramref name="current"/> rather than changing anything.
        /// </summary>
        public static T To<T>(T current, object? value)
        {
            // Input already of the slot type is returned unchanged.
            if (value is T typed)
            {
                return typed;
            }

            // Nullable slots convert to their underlying type. Null input then fails in ChangeType
            // and keeps current.
            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                if (target.IsEnum)
                {
                    // Enum values arrive as integers; the enum need not name
                    // every value.
                    return (T)Enum.ToObject(target, System.Convert.ToInt32(value, CultureInfo.InvariantCulture));
                }

                // Fractional text is trimmed and parsed with NumberStyles.Float, so "2.5e1" gives
                // 25, while "1,5" fails and keeps current.
                if (value is string text && IsFraction(target))
                {
                    // Decimal text is parsed as decimal, so its value does not pass through
                    // double.
                    if (target == typeof(decimal))
                    {
                        decimal parsed;
                        if (!decimal.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                        {
                            return current;
                        }

                        value = parsed;
                    }
                    else
                    {
                        double parsed;
                        if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                        {
                            return current;
                        }

                        value = parsed;
                    }
                }

                // Integer-valued slot types read a slider's fraction by
                // nearest rather than truncating it.
                if (value is float magnitude && IsInteger(target))
                {
                    // Example: a slider at 2.5 gives 3, at -2.5 gives -3 and at 2.4 gives 2.
                    // ChangeType then range-checks the result, so 300 into a byte slot overflows
                    // and keeps current.
                    value = Math.Round(magnitude, MidpointRounding.AwayFromZero);
                }

                // Integer slots given text are parsed by the target type here, so "3.7" into an
                // int slot fails and keeps current.
                return (T)System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (
                ex is InvalidCastException
                || ex is FormatException
                || ex is OverflowException
                || ex is ArgumentException
            )
            {
                return current;
            }
        }

        /// <summary>Input field text committed to the slot's type.</summary>
        public static T FromText<T>(T current, string text)
        {
            // String slots take the text as typed, with null becoming empty.
            if (typeof(T) == typeof(string))
            {
                return (T)(object)(text ?? "");
            }

            return To(current, text);
        }

        /// <summary>Block value to a visibility or check flag; what does not convert reads false.</summary>
        public static bool ToBool<T>(T value)
        {
            return To(false, value);
        }

        /// <summary>
        /// Block value to a color: a Color32 as is, anything else through its text as
        /// "#RRGGBB[AA]"; null when unparseable.
        /// </summary>
        public static UnityEngine.Color32? ToColor<T>(T value)
        {
            if (value is UnityEngine.Color32 color)
            {
                return color;
            }

            return ParseColor(ToText(value));
        }

        /// <summary>
        /// "#RRGGBB" or "#RRGGBBAA" to a color; null when unparseable.
        /// </summary>
        private static UnityEngine.Color32? ParseColor(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            string hex = text![0] == '#' ? text.Substring(1) : text;
            uint value;
            if ((hex.Length != 6 && hex.Length != 8)
                || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
            {
                return null;
            }

            if (hex.Length == 6)
            {
                value = (value << 8) | 0xFF;
            }

            return new UnityEngine.Color32(
                (byte)(value >> 24),
                (byte)(value >> 16),
                (byte)(value >> 8),
                (byte)value
            );
        }

        private static bool IsFraction(Type type)
        {
            return type == typeof(float) || type == typeof(double) || type == typeof(decimal);
        }

        private static bool IsInteger(Type type)
        {
            return type == typeof(int)
                || type == typeof(long)
                || type == typeof(short)
                || type == typeof(byte)
                || type == typeof(uint)
                || type == typeof(ulong)
                || type == typeof(ushort)
                || type == typeof(sbyte);
        }
    }
}
