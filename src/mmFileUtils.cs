using Westwind.Utilities;

namespace MarkdownMonster;

/// <summary>
/// File helpers of the program.
/// </summary>
public static class mmFileUtils
{
    /// <summary>
    /// True when the file's extension is that of an image.
    /// </summary>
    public static bool IsImage(string filename) => ImageUtils.IsImage(filename);
}
