using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace MarkdownMonster.Controls.Workspace;

/// <summary>
/// Node of a DocumentWorkspace's pane tree: a leaf pane or a split of two nodes.
/// </summary>
public abstract class WorkspaceNode
{
    /// <summary>
    /// The split holding this node; null for the root.
    /// </summary>
    public SplitPaneNode Parent { get; set; }

    /// <summary>
    /// The leaf panes under this node in reading order (First before Second).
    /// </summary>
    public abstract IEnumerable<TabPaneNode> EnumerateLeafNodes();

    /// <summary>
    /// The leaf holding the given pane, or null when the pane is not under this node.
    /// </summary>
    public TabPaneNode FindLeaf(DocumentTabControl pane)
        => EnumerateLeafNodes().FirstOrDefault(leaf => ReferenceEquals(leaf.TabControl, pane));
}

/// <summary>
/// Leaf node holding one tab strip pane.
/// </summary>
public class TabPaneNode : WorkspaceNode
{
    public DocumentTabControl TabControl { get; }

    public TabPaneNode(DocumentTabControl tabControl)
    {
        TabControl = tabControl;
    }

    public override IEnumerable<TabPaneNode> EnumerateLeafNodes()
    {
        yield return this;
    }
}

/// <summary>
/// Two nodes side by side (Horizontal) or stacked (Vertical); Ratio is First's share.
/// </summary>
public class SplitPaneNode : WorkspaceNode
{
    public Orientation Orientation { get; }

    public double Ratio { get; set; }

    public WorkspaceNode First { get; private set; }

    public WorkspaceNode Second { get; private set; }

    public SplitPaneNode(Orientation orientation, WorkspaceNode first, WorkspaceNode second, double ratio)
    {
        Orientation = orientation;
        Ratio = ratio;
        First = first;
        Second = second;
        first.Parent = this;
        second.Parent = this;
    }

    public override IEnumerable<TabPaneNode> EnumerateLeafNodes()
        => First.EnumerateLeafNodes().Concat(Second.EnumerateLeafNodes());

    /// <summary>
    /// Puts newChild in oldChild's slot. oldChild loses its Parent only when it still points
    /// here: a node already wrapped into a new split keeps that split as its Parent.
    /// </summary>
    public void ReplaceChild(WorkspaceNode oldChild, WorkspaceNode newChild)
    {
        if (ReferenceEquals(First, oldChild))
            First = newChild;
        else if (ReferenceEquals(Second, oldChild))
            Second = newChild;
        else
            return;

        newChild.Parent = this;
        if (ReferenceEquals(oldChild.Parent, this))
            oldChild.Parent = null;
    }

    /// <summary>
    /// The other child of this split, or null when child is not one of them.
    /// </summary>
    public WorkspaceNode GetSibling(WorkspaceNode child)
        => ReferenceEquals(child, First) ? Second : ReferenceEquals(child, Second) ? First : null;
}
