// Stands in for the maker's utility library (Westwind.Utilities): only the members this program calls.
using System;
using System.Linq;

namespace Westwind.Utilities;

/// <summary>
/// String helpers.
/// </summary>
public static class StringUtils
{
    /// <summary>
    /// Returns the text cut to <paramref name="length"/> characters followed by "...", or the text
    /// itself when it is no longer than that.
    /// </summary>
    public static string TextAbstract(string text, int length)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= length)
            return text;
        return text.Substring(0, length) + "...";
    }

    /// <summary>
    /// True when the text starts with any of the values (case is ignored); false for a null text.
    /// </summary>
    public static bool StartsWithAny(this string text, params string[] values)
    {
        return text != null && values.Any(v => text.StartsWith(v, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// HTML helpers.
/// </summary>
public static class HtmlUtils
{
    /// <summary>
    /// Turns binary data into a base64 data: URL of the given media type.
    /// </summary>
    public static string BinaryToEmbeddedBase64(byte[] data, string mediaType = "image/png")
    {
        return $"data:{mediaType};base64,{Convert.ToBase64String(data)}";
    }
}
