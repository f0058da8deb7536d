using System.Collections.Generic;

namespace MarkdownMonster;

/// <summary>
/// The documents the main window holds. The window keeps it current as tabs open, close, move
/// and activate.
/// </summary>
public class AppModel
{
    public MarkdownDocumentEditor ActiveEditor { get; set; }

    public MarkdownDocument ActiveDocument => ActiveEditor?.MarkdownDocument;

    public List<MarkdownDocumentEditor> OpenEditors { get; } = new List<MarkdownDocumentEditor>();
}
