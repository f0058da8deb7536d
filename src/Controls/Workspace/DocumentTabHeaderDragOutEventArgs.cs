/*
 * Carries the tab control, the tab item and the screen point for a tab header dragged out of its
 * strip; Handled is the only settable member, left for handlers to set.
 */
using System;

namespace MarkdownMonster.Controls.Workspace;

public class DocumentTabHeaderDragOutEventArgs : EventArgs
{
    public DocumentTabControl TabControl { get; }

    public System.Windows.Controls.TabItem TabItem { get; }

    public System.Windows.Point ScreenPoint { get; }

    public bool Handled { get; set; }

    public DocumentTabHeaderDragOutEventArgs(DocumentTabControl tabControl, System.Windows.Controls.TabItem tabItem, System.Windows.Point screenPoint)
    {
        TabControl = tabControl;
        TabItem = tabItem;
        ScreenPoint = screenPoint;
    }
}
