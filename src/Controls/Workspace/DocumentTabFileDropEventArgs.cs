/*
 * Carries the tab control, the tab item and the drag source for a file drop on a document tab;
 * Handled is the only settable member, left for handlers to set.
 */
using System;

namespace MarkdownMonster.Controls.Workspace;

public class DocumentTabFileDropEventArgs : EventArgs
{
    public DocumentTabControl TabControl { get; }

    public System.Windows.Controls.TabItem TabItem { get; }

    public System.Windows.DependencyObject DragSource { get; }

    public bool Handled { get; set; }

    public DocumentTabFileDropEventArgs(DocumentTabControl tabControl, System.Windows.Controls.TabItem tabItem, System.Windows.DependencyObject dragSource)
    {
        TabControl = tabControl;
        TabItem = tabItem;
        DragSource = dragSource;
    }
}
