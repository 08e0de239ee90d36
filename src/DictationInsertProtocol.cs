/*
 * Validates a JSON command that asks for dictated text to be inserted and turns it into a
 * PerformDictationInsertCommand, or returns null if any check fails. Decode first requires an
 * object with exactly the expected keys and matching type and version strings. It then checks each
 * field's content, length, hash, UTF-8 byte count and timestamp order. Sha256 and FormatTimestamp
 * produce the same lowercase-hex and millisecond-UTC forms that Decode accepts.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelsaTra;

internal static class DictationInsertProtocol
{
    internal const string Version = "welravik-dictation-insert/v1";

    /// <summary>
    /// Decode compares the set of property names to this set, so a single missing or extra key
    /// rejects the whole command.
    /// </summary>
    private static readonly HashSet<string> ExpectedKeys = new(new[]
    {
        "type", "protocol_version", "request_id", "text", "text_sha256",
        "text_utf8_bytes", "issued_at", "perform_by"
    });

    /// <summary>
    /// A string made only of these characters counts as blank, so whitespace-only ids or text are
    /// rejected.
    /// </summary>
    private const string JavaScriptTrimCharacters =
        "\t\n\v\f\r \u00a0\u1680\u2000\u2001\u2002\u2003\u2004\u2005\u2006\u2007\u2008\u2009\u200a" +
        "\u2028\u2029\u202f\u205f\u3000\ufeff";

    internal static PerformDictationInsertCommand? Decode(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object
            || !value.EnumerateObject().Select(property => property.Name).ToHashSet()
                .SetEquals(ExpectedKeys)
            || String(value, "type") != "perform_dictation_insert"
            || String(value, "protocol_version") != Version)
        {
            return null;
        }

        string requestId = String(value, "request_id");
        string text = String(value, "text");
        string sha256 = String(value, "text_sha256");
        string issuedAt = String(value, "issued_at");
        string performBy = String(value, "perform_by");
        JsonElement bytesElement;
        // All checks short-circuit to null. For example, "héllo" is 5 chars but 6 UTF-8 bytes, so
        // text_utf8_bytes must be 6. A fractional or out-of-Int32 number fails TryGetInt32. An
        // issued time equal to the deadline also fails.
        if (requestId == null
            || !HasJavaScriptTrimmedContent(requestId)
            || requestId.Length > 512
            || text == null
            || !HasJavaScriptTrimmedContent(text)
            || text.Length > 20000
            || sha256 != Sha256(text)
            || !value.TryGetProperty("text_utf8_bytes", out bytesElement)
            || bytesElement.ValueKind != JsonValueKind.Number
            || !bytesElement.TryGetInt32(out int declaredBytes)
            || declaredBytes != Encoding.UTF8.GetByteCount(text)
            || declaredBytes > 80000
            || !ParseTimestamp(issuedAt, out DateTimeOffset issued)
            || !ParseTimestamp(performBy, out DateTimeOffset deadline)
            || issued >= deadline)
        {
            return null;
        }

        return new PerformDictationInsertCommand(Version, requestId, text, sha256,
            declaredBytes, issuedAt, performBy, deadline);
    }

    internal static string Sha256(string text)
    {
        // Decode compares hashes with ordinal string equality, so a sender's uppercase hex digest
        // would not match.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    internal static string FormatTimestamp(DateTimeOffset value)
    {
        return value.ToUniversalTime().ToString(
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// True when at least one character lies outside the trim set; empty or null input gives false.
    /// </summary>
    private static bool HasJavaScriptTrimmedContent(string value)
    {
        return value != null
            && value.Any(character => JavaScriptTrimCharacters.IndexOf(character) < 0);
    }

    /// <summary>
    /// Yields null both when the key is absent and when its value is not a JSON string, such as a
    /// number.
    /// </summary>
    private static string String(JsonElement value, string key)
    {
        return value.TryGetProperty(key, out JsonElement property)
            && property.ValueKind == JsonValueKind.String
                ? property.GetString()
                : null;
    }

    /// <summary>
    /// Only the exact millisecond pattern with a literal Z parses; a value without milliseconds or
    /// with a numeric offset fails.
    /// </summary>
    private static bool ParseTimestamp(string value, out DateTimeOffset result)
    {
        return DateTimeOffset.TryParseExact(
            value,
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out result);
    }
}
