using System.IO;

namespace MarkdownMonster;

/// <summary>
/// A Markdown file and the text it holds while it is edited.
/// </summary>
public class MarkdownDocument
{
    /// <summary>
    /// Loads the file when it exists. A new document has no filename and empty text.
    /// </summary>
    public MarkdownDocument(string filename = null)
    {
        Filename = filename;
        CurrentText = File.Exists(filename) ? File.ReadAllText(filename) : string.Empty;
    }

    public string Filename { get; set; }

    /// <summary>
    /// The text as the editor holds it now, saved or not.
    /// </summary>
    public string CurrentText { get; set; }
}
