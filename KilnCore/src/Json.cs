/*
 * Wraps a System.Text.Json element in a value type that can be read as a loose JSON tree. Values
 * come in through Parse, which clones the root so nothing depends on a disposed document. The Of
 * and From builders serialize to UTF-8 and parse the bytes back. Readers such as the indexers,
 * String, Int, Array and Object return Null, null or an empty collection on a kind mismatch
 * instead of throwing. Data and ToString write the element back out, and equality and hashing
 * compare contents.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Kiln.Core;

public enum JsonKind { Null, Bool, Number, String, Array, Object }

/// <summary>A JSON value.</summary>
public readonly struct Json : IEquatable<Json>
{
    /// <summary>
    /// In default(Json) this element's ValueKind is Undefined, which Kind reports as Null.
    /// </summary>
    private readonly JsonElement _e;

    private Json(JsonElement e) => _e = e;

    // default(Json) is IsNull.
    public static Json Null => default;

    /// Always copies what it parses (Clone, never bound to <c>utf8</c>'s lifetime).
    public static Json Parse(ReadOnlyMemory<byte> utf8)
    {
        try
        {
            using var doc = JsonDocument.Parse(utf8);
            // Clone detaches the element from the document, which is disposed when this method
            // returns.
            return new(doc.RootElement.Clone());
        }
        catch (JsonException e) { throw new LauncherException("JSON 解析失败：" + e.Message); }
    }

    /// <summary>
    /// Encodes the text to UTF-8 and goes through the byte overload, so malformed text also
    /// surfaces as LauncherException.
    /// </summary>
    public static Json Parse(string text) => Parse(Encoding.UTF8.GetBytes(text));

    /// <summary>A string value.</summary>
    public static Json Of(string? s) => s == null ? Null : Parse(JsonSerializer.Serialize(s));

    public static Json Of(bool b) => Parse(b ? "true" : "false");

    /// <summary>
    /// "R" with the invariant culture writes a dot decimal point whatever the current culture.
    /// </summary>
    public static Json Of(double n) => Parse(n.ToString("R", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Writes each entry with WriteValue and parses the bytes back, so the result owns its own
    /// document. Property order follows the dictionary's enumeration order.
    /// </summary>
    public static Json From(IReadOnlyDictionary<string, Json> obj)
    {
        using var stream = new MemoryStream();
        // The inner using disposes the writer, which flushes its buffered output into the stream
        // before ToArray reads it.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var (key, value) in obj)
            {
                writer.WritePropertyName(key);
                WriteValue(writer, value);
            }
            writer.WriteEndObject();
        }
        return Parse(stream.ToArray());
    }

    public static Json From(IReadOnlyList<Json> arr)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var value in arr) WriteValue(writer, value);
            writer.WriteEndArray();
        }
        return Parse(stream.ToArray());
    }

    /// <summary>
    /// Re-emits a value node by node, recursing into arrays and objects. default(Json) reports Kind
    /// Null, so it is written as a JSON null.
    /// </summary>
    private static void WriteValue(Utf8JsonWriter writer, Json v)
    {
        switch (v.Kind)
        {
            case JsonKind.Null: writer.WriteNullValue(); break;
            case JsonKind.Bool: writer.WriteBooleanValue(v.Bool!.Value); break;
            // Every number is written as a double, so integers beyond 2^53 may lose precision on
            // rebuild.
            case JsonKind.Number: writer.WriteNumberValue(v.Double!.Value); break;
            case JsonKind.String: writer.WriteStringValue(v.String); break;
            case JsonKind.Array:
                writer.WriteStartArray();
                foreach (var item in v.Array) WriteValue(writer, item);
                writer.WriteEndArray();
                break;
            case JsonKind.Object:
                writer.WriteStartObject();
                foreach (var (k, item) in v.Object) { writer.WritePropertyName(k); WriteValue(writer, item); }
                writer.WriteEndObject();
                break;
        }
    }

    /// <summary>
    /// Catches every exception, not just LauncherException, and returns a C# null rather than
    /// Json.Null. This lets callers tell invalid input apart from a parsed null.
    /// </summary>
    public static Json? TryParse(ReadOnlyMemory<byte> utf8)
    { try { return Parse(utf8); } catch { return null; } }

    public JsonKind Kind => _e.ValueKind switch
    {
        JsonValueKind.True or JsonValueKind.False => JsonKind.Bool,
        JsonValueKind.Number => JsonKind.Number,
        JsonValueKind.String => JsonKind.String,
        JsonValueKind.Array => JsonKind.Array,
        JsonValueKind.Object => JsonKind.Object,
        _ => JsonKind.Null
    };

    /// <summary>
    /// A missing key or a non-object receiver yields Null instead of throwing, so lookups chain:
    /// j["a"]["b"] is Null when "a" is absent.
    /// </summary>
    public Json this[string key] =>
        _e.ValueKind == JsonValueKind.Object && _e.TryGetProperty(key, out var v) ? new(v) : Null;

    /// <summary>
    /// Negative or out-of-range indexes and non-array receivers give Null.
    /// </summary>
    public Json this[int index] =>
        _e.ValueKind == JsonValueKind.Array && index >= 0 && index < _e.GetArrayLength() ? new(_e[index]) : Null;

    /// <summary>
    /// Whole numbers under 1e15 in magnitude print without a fraction, so 3.0 gives "3" while 2.5
    /// gives "2.5" through the round-trip format. Objects, arrays and null give null.
    /// </summary>
    public string? String => _e.ValueKind switch
    {
        JsonValueKind.String => _e.GetString(),
        JsonValueKind.Number => _e.GetDouble() is var d && d == Math.Round(d) && Math.Abs(d) < 1e15
            ? ((long)d).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : _e.GetDouble().ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => null
    };

    public long? Int
    {
        get
        {
            if (_e.ValueKind == JsonValueKind.Number)
            {
                // The cast below truncates toward zero, so 4.7 gives 4 and -4.7 gives -4.
                var d = _e.GetDouble();
                // Numbers out of long range fall through to parsing String, which then fails and
                // yields null.
                if (d >= long.MinValue && d <= long.MaxValue) return (long)d;
            }
            // This also turns numeric strings into integers, e.g. "42" gives 42; a fractional text
            // like "4.5" gives null.
            return long.TryParse(String, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
        }
    }

    public double? Double => _e.ValueKind == JsonValueKind.Number ? _e.GetDouble() : null;

    public bool? Bool => _e.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };

    public bool IsNull => Kind == JsonKind.Null;
    public bool Exists => !IsNull;

    /// <summary>
    /// Builds a new list on every access, and non-arrays give an empty list.
    /// </summary>
    public IReadOnlyList<Json> Array =>
        _e.ValueKind == JsonValueKind.Array ? [.. _e.EnumerateArray().Select(e => new Json(e))] : [];

    /// <summary>
    /// ToDictionary throws ArgumentException if the source object repeats a property name. A new
    /// dictionary is built on each access.
    /// </summary>
    public IReadOnlyDictionary<string, Json> Object =>
        _e.ValueKind == JsonValueKind.Object
            ? _e.EnumerateObject().ToDictionary(p => p.Name, p => new Json(p.Value))
            : new Dictionary<string, Json>();

    public byte[] Data(bool pretty = true)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = pretty }))
        {
            // default(Json) has an undefined element, which is written as null.
            if (_e.ValueKind == JsonValueKind.Undefined) writer.WriteNullValue();
            else _e.WriteTo(writer);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Two values with Undefined elements are equal without calling DeepEquals.
    /// </summary>
    public bool Equals(Json other) =>
        _e.ValueKind == other._e.ValueKind && (_e.ValueKind == JsonValueKind.Undefined || JsonElement.DeepEquals(_e, other._e));

    public override bool Equals(object? obj) => obj is Json other && Equals(other);

    public override int GetHashCode() =>
        _e.ValueKind == JsonValueKind.Undefined ? 0 : Hash(_e);

    /// <summary>
    /// Strings hash by content, and arrays fold in each element's hash. Numbers, booleans, objects
    /// and null hash by kind alone, so equal values always share a hash but all objects collide.
    /// </summary>
    private static int Hash(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => HashCode.Combine(e.ValueKind, e.GetString()),
        JsonValueKind.Array => e.EnumerateArray().Aggregate((int)e.ValueKind, (h, x) => HashCode.Combine(h, Hash(x))),
        _ => e.ValueKind.GetHashCode()
    };

    /// <summary>
    /// Uses the compact form, unlike Data's indented default.
    /// </summary>
    public override string ToString() => Encoding.UTF8.GetString(Data(pretty: false));
}
