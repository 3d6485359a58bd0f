/*
 * System.Text.Json converters for loosely typed server fields: strings, numbers and booleans are
 * each coerced to the target type instead of failing. The integer converters share
 * FlexibleNumber.Read, which truncates toward zero and yields null for anything it cannot read;
 * each converter then turns that null into 0 or null. Every Write emits the plain target type.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrariNia.Services;

/// <summary>服务端字段类型不固定：数字、字符串、布尔值都按目标类型读取。</summary>
public sealed class FlexibleStringConverter : JsonConverter<string>
{
    /// <summary>
    /// HandleNull lets Read receive JSON null itself and return null.
    /// </summary>
    public override bool HandleNull => true;

    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.TokenType switch
    {
        JsonTokenType.String => reader.GetString(),
        JsonTokenType.Number => System.Text.Encoding.UTF8.GetString(reader.ValueSpan),
        JsonTokenType.True => "true",
        JsonTokenType.False => "false",
        JsonTokenType.Null => null,
        _ => Skip(ref reader)
    };

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WriteStringValue(value);

    private static string? Skip(ref Utf8JsonReader reader)
    {
        reader.Skip();
        return null;
    }
}

public sealed class FlexibleLongConverter : JsonConverter<long>
{
    public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => FlexibleNumber.Read(ref reader) is decimal value ? (long)value : 0;

    public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options) => writer.WriteNumberValue(value);
}

public sealed class FlexibleIntConverter : JsonConverter<int>
{
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => FlexibleNumber.Read(ref reader) is decimal value ? (int)value : 0;

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options) => writer.WriteNumberValue(value);
}

public sealed class FlexibleNullableIntConverter : JsonConverter<int?>
{
    public override bool HandleNull => true;

    public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => FlexibleNumber.Read(ref reader) is decimal value ? (int)value : null;

    public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options)
    {
        if (value.HasValue) writer.WriteNumberValue(value.Value);
        else writer.WriteNullValue();
    }
}

public sealed class FlexibleBoolConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True: return true;
            case JsonTokenType.False: return false;
            case JsonTokenType.String:
                // Accepts "true" in any case, or a non-zero number. For example, " 1 " and "0.5"
                // are true, while "false", "yes" and "0" are false.
                var text = reader.GetString()?.Trim() ?? "";
                return text.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                       decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && number != 0;
            // GetDecimal throws if the number does not fit a decimal.
            case JsonTokenType.Number: return reader.GetDecimal() != 0;
            default:
                reader.Skip();
                return false;
        }
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) => writer.WriteBooleanValue(value);
}

internal static class FlexibleNumber
{
    /// <summary>读取数字或数字字符串；空串、null、无法解析的值返回 null。</summary>
    internal static decimal? Read(ref Utf8JsonReader reader)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                // Truncation goes toward zero: 3.9 gives 3 and −3.9 gives −3. A number too large
                // for decimal gives null.
                return reader.TryGetDecimal(out var number) ? decimal.Truncate(number) : null;
            case JsonTokenType.String:
                // Strings are trimmed and parsed with the invariant culture, so " 2.5 " gives 2,
                // while "2,5" fails and gives null.
                return decimal.TryParse(reader.GetString()?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                    ? decimal.Truncate(parsed)
                    : null;
            case JsonTokenType.True:
                // true counts as 1 but false as null, so a false field reads as 0 for int and
                // long, and as null for int?.
                return 1;
            case JsonTokenType.False:
            case JsonTokenType.Null:
                return null;
            default:
                reader.Skip();
                return null;
        }
    }
}
