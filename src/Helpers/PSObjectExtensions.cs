using System.Collections;
using System.Management.Automation;

namespace ExchangeCertManager.Helpers;

/// <summary>
/// Safe accessors for PSObjects returned by PowerShell invocations.
/// Each method returns a sensible default when the property is missing,
/// null, or the wrong type — avoiding sprinkling
/// <c>obj.Properties[name]?.Value?.ToString()</c> everywhere.
/// </summary>
public static class PSObjectExtensions
{
    /// <summary>Returns the raw value (unwrapping any nested PSObject wrapper) or null.</summary>
    public static object? Raw(this PSObject obj, string name)
    {
        var value = obj.Properties[name]?.Value;
        return value is PSObject child ? child.BaseObject : value;
    }

    /// <summary>
    /// String representation. Collections are joined with ", " after dropping null/empty
    /// entries — PowerShell cmdlets frequently return arrays where the first element is null.
    /// </summary>
    public static string Str(this PSObject obj, string name)
    {
        // A PSCustomObject base holds no data of its own, so the wrapper's ToString is used rather
        // than the unwrapped value.
        if (obj.Properties[name]?.Value is PSObject child && child.BaseObject is PSCustomObject)
            return child.ToString() ?? string.Empty;

        var raw = obj.Raw(name);
        // The string arm must come before IEnumerable, because a string is also enumerable and
        // would otherwise be joined char by char.
        return raw switch
        {
            null => string.Empty,
            string s => s,
            IEnumerable collection =>
                string.Join(", ", collection.Cast<object?>().Select(x => x?.ToString()).Where(x => !string.IsNullOrEmpty(x))),
            _ => raw.ToString() ?? string.Empty,
        };
    }

    /// <summary>
    /// An empty string skips the second arm and, as an enumerable of no chars, yields an empty
    /// list.
    /// </summary>
    public static List<string> List(this PSObject obj, string name) => obj.Raw(name) switch
    {
        null => [],
        string s when s.Length > 0 => [s],
        IEnumerable e => e.Cast<object?>()
                          .Select(x => (x is PSObject ps ? ps.BaseObject : x)?.ToString())
                          .Where(s => !string.IsNullOrWhiteSpace(s))
                          .Select(s => s!)
                          .ToList(),
        { } x => [x.ToString()!],
    };

    /// <summary>
    /// Anything other than a bool or a parseable string, such as the number 1, yields false.
    /// </summary>
    public static bool Bool(this PSObject obj, string name) => obj.Raw(name) switch
    {
        bool b => b,
        string s => bool.TryParse(s, out var v) && v,
        _ => false,
    };

    public static DateTime? Date(this PSObject obj, string name) => obj.Raw(name) switch
    {
        DateTime d => d,
        string s when DateTime.TryParse(s, out var d) => d,
        _ => null,
    };

    /// <summary>
    /// An element outside 0–255, or one that cannot be converted, makes Convert.ToByte throw.
    /// </summary>
    public static byte[]? Bytes(this PSObject obj, string name) =>
        obj.Raw(name) is byte[] b ? b
            : obj.Raw(name) is IEnumerable e ? e.Cast<object>().Select(Convert.ToByte).ToArray()
            : null;

    /// <summary>Host part of a URL, lowercased. Null when blank; the trimmed, lowercased text when not an absolute URL.</summary>
    public static string? Host(this PSObject obj, string name)
    {
        var s = obj.Str(name);
        if (string.IsNullOrWhiteSpace(s))
            return null;

        return Uri.TryCreate(s, UriKind.Absolute, out var u) ? u.Host.ToLowerInvariant() : s.Trim().ToLowerInvariant();
    }
}
