/*
 * Gives plugins access to save data through SaveRuntime and turns save blocks into JSON bytes and
 * back. One shared serializer with fixed settings is used for both directions. Unity vectors and
 * colours are written as objects with named members. On load, those members are read as numbers or
 * as numeric strings, their names are matched case-insensitively, unknown members are skipped and
 * missing ones stay zero. Text is written with the invariant culture and encoded as strict UTF-8
 * in both directions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using CradleLoader.Diagnostics;
using Newtonsoft.Json;
using UnityEngine;

namespace CradleLoader.Save;

/// <summary>
/// Access to save data.
/// </summary>
public sealed class SaveAPI
{
    /// <summary>
    /// The internal constructor means only code in this assembly creates instances.
    /// </summary>
    internal SaveAPI()
    {
    }

    /// <summary>
    /// Delegates to SaveRuntime.Get, and T must be a reference type.
    /// </summary>
    public T Get<T>() where T : class => SaveRuntime.Get<T>();
}

/// <summary>
/// Serialisation for the save blocks.
/// </summary>
internal static class SaveJson
{
    // Written with the invariant culture and encoded as strict UTF-8.
    internal static byte[] Serialize(object value, Type type)
    {
        StringWriter text = new(CultureInfo.InvariantCulture);
        using (JsonTextWriter writer = new(text))
            Serializer.Serialize(writer, value, type);
        // The strict encoding throws on text that cannot be encoded, such as a lone surrogate in a
        // string value, instead of substituting a character.
        return StrictUtf8.GetBytes(text.ToString());
    }

    /// <summary>
    /// Bytes that are not valid UTF-8 throw before any parsing, and CheckAdditionalContent makes
    /// anything after the root value throw as well.
    /// </summary>
    internal static object Deserialize(byte[] utf8, Type type)
    {
        using JsonTextReader reader = new(new StringReader(StrictUtf8.GetString(utf8)));
        return Serializer.Deserialize(reader, type);
    }

    /// <summary>
    /// No type names are read or written, objects are replaced on load, dates stay strings and trailing content
    /// after the root value is rejected.
    /// </summary>
    private static readonly JsonSerializer Serializer = JsonSerializer.Create(new()
    {
        ContractResolver = new SaveContractResolver(),
        TypeNameHandling = TypeNameHandling.None,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        DateParseHandling = DateParseHandling.None,
        CheckAdditionalContent = true,
        Converters =
        {
            new Vector2Converter(),
            new Vector3Converter(),
            new Vector2IntConverter(),
            new Vector3IntConverter(),
            new ColorConverter()
        }
    });

    /// <summary>
    /// No byte order mark is emitted, and invalid input throws rather than being replaced.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);

    // --- object-shaped converters ------------------------------------------------

    private static readonly string[] XY = ["x", "y"];
    /// <summary>
    /// These arrays fix each type's member names and the order they are written in. They are shared
    /// by every converter and must not be modified.
    /// </summary>
    private static readonly string[] XYZ = ["x", "y", "z"];
    private static readonly string[] RGBA = ["r", "g", "b", "a"];

    // Read-only members without a JSON attribute are skipped, since they cannot be restored on load.
    private sealed class SaveContractResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
    {
        /// <summary>
        /// For example, a get-only property is dropped unless it carries a JSON attribute, in which
        /// case it is still written.
        /// </summary>
        protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
        {
            Newtonsoft.Json.Serialization.JsonProperty property = base.CreateProperty(member, memberSerialization);
            if (!property.Writable && !property.HasMemberAttribute)
                property.Ignored = true;
            return property;
        }
    }

    private abstract class StructConverter<T> : JsonConverter where T : struct
    {
        protected abstract void Write(JsonWriter writer, T value);
        protected abstract T Read(JsonReader reader);

        /// <summary>
        /// Claiming both T and T? lets one converter also handle nullable fields of the struct
        /// type.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == typeof(T) || objectType == typeof(T?);

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
            => Write(writer, (T)value!);

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            // A JSON null is accepted only for T?. For plain T it reaches Read, which throws
            // because the token is not StartObject.
            if (reader.TokenType == JsonToken.Null && objectType == typeof(T?))
                return null;
            return Read(reader);
        }
    }

    private sealed class Vector2Converter : StructConverter<Vector2>
    {
        protected override void Write(JsonWriter writer, Vector2 value) => WriteFloats(writer, XY, value.x, value.y);
        protected override Vector2 Read(JsonReader reader)
        {
            double[] v = ReadNumbers(reader, XY);
            // Values are read as double and narrowed to float here.
            return new((float)v[0], (float)v[1]);
        }
    }

    private sealed class Vector3Converter : StructConverter<Vector3>
    {
        protected override void Write(JsonWriter writer, Vector3 value) => WriteFloats(writer, XYZ, value.x, value.y, value.z);
        protected override Vector3 Read(JsonReader reader)
        {
            double[] v = ReadNumbers(reader, XYZ);
            return new((float)v[0], (float)v[1], (float)v[2]);
        }
    }

    private sealed class ColorConverter : StructConverter<Color>
    {
        protected override void Write(JsonWriter writer, Color value) => WriteFloats(writer, RGBA, value.r, value.g, value.b, value.a);
        protected override Color Read(JsonReader reader)
        {
            double[] v = ReadNumbers(reader, RGBA);
            return new((float)v[0], (float)v[1], (float)v[2], (float)v[3]);
        }
    }

    private sealed class Vector2IntConverter : StructConverter<Vector2Int>
    {
        protected override void Write(JsonWriter writer, Vector2Int value) => WriteInts(writer, XY, value.x, value.y);
        protected override Vector2Int Read(JsonReader reader)
        {
            double[] v = ReadNumbers(reader, XY);
            // The cast to int drops any fraction toward zero, so 2.9 becomes 2 and -2.9 becomes
            // -2.
            return new((int)v[0], (int)v[1]);
        }
    }

    private sealed class Vector3IntConverter : StructConverter<Vector3Int>
    {
        protected override void Write(JsonWriter writer, Vector3Int value) => WriteInts(writer, XYZ, value.x, value.y, value.z);
        protected override Vector3Int Read(JsonReader reader)
        {
            double[] v = ReadNumbers(reader, XYZ);
            return new((int)v[0], (int)v[1], (int)v[2]);
        }
    }

    /// <summary>
    /// Expects the reader on StartObject and leaves it on the token that ends the loop, normally
    /// EndObject. Members that never appear stay 0, so {"x":1} read as a Vector3 gives (1,0,0). A
    /// name that repeats keeps its last value, and "X" matches "x".
    /// </summary>
    private static double[] ReadNumbers(JsonReader reader, string[] names)
    {
        if (reader.TokenType != JsonToken.StartObject)
            throw new JsonSerializationException($"Expected an object with {string.Join(", ", names)}.");

        double[] values = new double[names.Length];
        while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
        {
            string name = (string)reader.Value!;
            reader.Read();
            int index = Array.FindIndex(names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                // Skip consumes the whole unknown value, including a nested object or array, so
                // the next Read lands on the following property.
                reader.Skip();
                continue;
            }

            switch (reader.TokenType)
            {
                case JsonToken.Float:
                case JsonToken.Integer:
                    values[index] = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);
                    break;
                // Numbers written as strings are parsed with the invariant culture.
                case JsonToken.String:
                    // A string that is not a number makes double.Parse throw a FormatException.
                    // "1.5" gives 1.5 whatever the machine's locale is.
                    values[index] = double.Parse((string)reader.Value!, NumberStyles.Float, CultureInfo.InvariantCulture);
                    break;
                default:
                    // Null, booleans, objects and arrays for a known member all throw.
                    throw new JsonSerializationException($"\"{name}\" must be a number.");
            }
        }

        return values;
    }

    /// <summary>
    /// Pairs names and values by index, and names.Length sets how many are written.
    /// </summary>
    private static void WriteFloats(JsonWriter writer, string[] names, params float[] values)
    {
        writer.WriteStartObject();
        for (int i = 0; i < names.Length; i++)
        {
            writer.WritePropertyName(names[i]);
            writer.WriteValue(values[i]);
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Same layout as WriteFloats, with the values written as JSON integers.
    /// </summary>
    private static void WriteInts(JsonWriter writer, string[] names, params int[] values)
    {
        writer.WriteStartObject();
        for (int i = 0; i < names.Length; i++)
        {
            writer.WritePropertyName(names[i]);
            writer.WriteValue(values[i]);
        }
        writer.WriteEndObject();
    }
}
