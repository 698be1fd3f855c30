/*
 * Converts and checks scalar parameter values: IsSupported accepts the listed CLR scalars, enums
 * and Vector2; FromJson turns a JSON scalar into null, a string, a bool, an int, a long or a
 * double; and Matches checks a value against a type name.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CradleLoader.AI
{
    /// <summary>Scalar parameter values exposed by the Behavior binding layer.</summary>
    internal static class BehaviorValues
    {
        internal static bool IsSupported(object value)
            => value == null || value is string || value is bool || value is byte || value is sbyte
                || value is short || value is ushort || value is int || value is uint || value is long
                || value is ulong || value is float || value is double || value is decimal
                || value.GetType().IsEnum || value is Vector2;

        internal static object FromJson(JToken value)
        {
            // A null token and a JSON null both give null; arrays, objects and other token types
            // throw.
            switch (value?.Type)
            {
                case null:
                case JTokenType.Null:
                    return null;
                case JTokenType.String:
                    return (string)value;
                case JTokenType.Boolean:
                    return (bool)value;
                case JTokenType.Integer:
                    object integer = ((JValue)value).Value;
                    // Example: 42 becomes an int and 3000000000 stays a long. An integer not held
                    // as a long is converted to a double.
                    if (integer is long wide)
                    {
                        if (wide < int.MinValue || wide > int.MaxValue)
                            return wide;
                        return (int)wide;
                    }
                    return (double)value;
                case JTokenType.Float:
                    return (double)value;
                default:
                    throw new InvalidOperationException("Behavior parameters must be scalar values.");
            }
        }

        /// <summary>
        /// "integer" accepts only the integral types, while "number" also accepts floating types.
        /// Any other type name, and enums or Vector2 values, never match.
        /// </summary>
        internal static bool Matches(string type, object value) => type switch
        {
            "string" => value is string,
            "boolean" => value is bool,
            "integer" => value is byte || value is sbyte || value is short || value is ushort
                || value is int || value is uint || value is long || value is ulong,
            "number" => value is byte || value is sbyte || value is short || value is ushort
                || value is int || value is uint || value is long || value is ulong
                || value is float || value is double || value is decimal,
            _ => false
        };
    }
}
