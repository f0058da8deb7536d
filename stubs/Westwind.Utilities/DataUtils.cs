// Stands in for the maker's utility library (Westwind.Utilities): only the members this program calls.
using System.Security.Cryptography;

namespace Westwind.Utilities;

/// <summary>
/// Data helpers.
/// </summary>
public static class DataUtils
{
    /// <summary>
    /// Returns a random id of the given length made of lowercase letters and digits.
    /// </summary>
    public static string GenerateUniqueId(int length = 8)
    {
        return RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", length);
    }
}
