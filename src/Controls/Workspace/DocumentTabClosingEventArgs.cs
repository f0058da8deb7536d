/*
 * Carries the tab control and tab item for a tab-closing notification; Cancel is the only settable
 * member, left for handlers to set.
 */
using System;

namespace MarkdownMonster.Controls.Workspace;

public class DocumentTabClosingEventArgs : EventArgs
{
	public DocumentTabControl TabControl { get; }

	public System.Windows.Controls.TabItem TabItem { get; }

	public bool Cancel { get; set; }

	public DocumentTabClosingEventArgs(DocumentTabControl tabControl, System.Windows.Controls.TabItem tabItem)
	{
		TabControl = tabControl;
		TabItem = tabItem;
	}
}
