using Microsoft.Win32;

namespace MarkdownMonster.Utilities;

/// <summary>
/// Asks the user where to save a file.
/// </summary>
public static class FileSaver
{
    /// <summary>
    /// Shows a save dialog suggesting <paramref name="filename"/> in <paramref name="folder"/>;
    /// returns the chosen path, or null when the user cancels.
    /// </summary>
    public static string GetSaveFilename(string filename, string folder, string title, string filter)
    {
        var dialog = new SaveFileDialog
        {
            FileName = filename,
            InitialDirectory = folder,
            Title = title,
            Filter = filter
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
