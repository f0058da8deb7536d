namespace MarkdownMonster.Controls.Workspace;

/// <summary>
/// Where a dragged tab lands on a pane: a side splits the pane that way, Center joins its tab
/// strip, None is no drop.
/// </summary>
public enum DockDirection
{
    None,
    Left,
    Right,
    Top,
    Bottom,
    Center
}
