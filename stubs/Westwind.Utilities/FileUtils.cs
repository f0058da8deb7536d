// Stands in for the maker's utility library (Westwind.Utilities): only the members this program calls.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Westwind.Utilities;

/// <summary>
/// File helpers.
/// </summary>
public static class FileUtils
{
    /// <summary>
    /// Removes the characters Windows doesn't allow in a file name (and control characters), then
    /// trailing dots and surrounding spaces.
    /// </summary>
    public static string SafeFilename(string fileName)
    {
        var safe = new string(fileName.Where(c => c >= ' ' && !"<>:\"/\\|?*".Contains(c)).ToArray());
        return safe.Trim().TrimEnd('.').Trim();
    }
}

/// <summary>
/// Image helpers.
/// </summary>
public static class ImageUtils
{
    static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".ico" };

    /// <summary>
    /// True when the file name has an image extension.
    /// </summary>
    public static bool IsImage(string filename)
    {
        return ImageExtensions.Contains(Path.GetExtension(filename ?? string.Empty).ToLowerInvariant());
    }

    /// <summary>
    /// True when the data starts with a PNG, JPEG, GIF, BMP or WebP signature.
    /// </summary>
    public static bool IsImage(byte[] data)
    {
        bool StartsWith(int offset, params byte[] sig) =>
            data.Length >= offset + sig.Length && data.AsSpan(offset, sig.Length).SequenceEqual(sig);

        return data != null &&
               (StartsWith(0, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A) ||
                StartsWith(0, 0xFF, 0xD8, 0xFF) ||
                StartsWith(0, Encoding.ASCII.GetBytes("GIF8")) ||
                StartsWith(0, Encoding.ASCII.GetBytes("BM")) ||
                StartsWith(0, Encoding.ASCII.GetBytes("RIFF")) && StartsWith(8, Encoding.ASCII.GetBytes("WEBP")));
    }
}

/// <summary>
/// Shell helpers.
/// </summary>
public static class ShellUtils
{
    /// <summary>
    /// Opens a file or URL with the shell's associated program.
    /// </summary>
    public static void ShellExecute(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
