/*
 * Holds a document's word, line and character counts and cursor row and column in settable
 * properties.
 */
using System.Windows;
using Westwind.Utilities;

namespace MarkdownMonster.Windows;

public class DocumentStats
{
    /// <summary>
    /// A single shared instance that has no setter, so callers can only change its properties.
    /// </summary>
    public static DocumentStats Current { get; } = new DocumentStats();
    public int Words { get; set; }
    public int Lines { get; set; }
    public int Characters { get; set; }
    public int Row { get; set; }
    public int Column { get; set; }
}
