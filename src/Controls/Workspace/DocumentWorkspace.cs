/*
 * Hosts document tab panes in a binary tree of WorkspaceNode objects, where TabPaneNode leaves
 * hold a DocumentTabControl and SplitPaneNode branches hold two children, an orientation and a
 * ratio. SplitPane, RemovePane and InitializeWithPane change only the tree and then call
 * RebuildVisualTree, which throws away the old Grid hierarchy and builds a new one from the tree.
 * Each rebuild records the grid made for every split in _splitGrids. CaptureCurrentSplitRatios
 * copies the splitter positions the user dragged from those grids back into the nodes, so it must
 * run before the tree changes. PaneCreated, PaneRemoved and LayoutChanged are raised only after
 * the rebuild has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MarkdownMonster.Controls.Workspace;

/// <summary>
/// Workspace host that supports one or more DocumentTabControl panes
/// arranged in a tree of horizontal and vertical splits.
/// </summary>
public class DocumentWorkspace : ContentControl
{
    /// <summary>
    /// Called for every pane the workspace creates itself; the constructor supplies a default, so
    /// this is never null.
    /// </summary>
    private readonly System.Func<DocumentTabControl> _paneFactory;

    /// <summary>
    /// Set once as Content; after each rebuild it holds at most one child, the element built for
    /// RootNode.
    /// </summary>
    private readonly Grid _rootHost = new();
    /// <summary>
    /// Maps each split node to the grid built for it in the latest rebuild; it is cleared on every
    /// rebuild and read only by CaptureCurrentSplitRatios.
    /// </summary>
    private readonly Dictionary<SplitPaneNode, Grid> _splitGrids = new();
    
    /// <summary>
    /// Root node of the pane tree.
    /// Null means no panes exist.
    /// </summary>
    public WorkspaceNode RootNode { get; private set; }

    /// <summary>
    /// Raised when a new pane has been created.
    /// </summary>
    public event EventHandler<DocumentTabControl> PaneCreated;

    /// <summary>
    /// Raised when a pane is removed.
    /// </summary>
    public event EventHandler<DocumentTabControl> PaneRemoved;

    /// <summary>
    /// Raised when the workspace layout changes in a way that layout persistence
    /// should serialize soon.
    /// </summary>
    public event EventHandler LayoutChanged;

    /// <summary>
    /// Passes null so the other constructor falls back to the default pane factory.
    /// </summary>
    public DocumentWorkspace() : this(null)
    {
    }

    public DocumentWorkspace(System.Func<DocumentTabControl> paneFactory)
    {
        _paneFactory = paneFactory ?? (() => new DocumentTabControl());

        Focusable = false;
        Content = _rootHost;

        // The workspace therefore always has one pane after construction; no handler can be
        // attached yet, so the PaneCreated raised here reaches nobody.
        InitializeRootPane();
    }

    /// <summary>
    /// Flattened list of all panes in left-to-right reading order.
    /// </summary>
    public IReadOnlyList<DocumentTabControl> Panes
        => RootNode?.EnumerateLeafNodes()
            .Select(n => n.TabControl)
            .ToList()
           ?? new List<DocumentTabControl>();

    /// <summary>
    /// Total number of panes in the workspace.
    /// </summary>
    public int PaneCount
        => RootNode?.EnumerateLeafNodes().Count() ?? 0;

    /// <summary>
    /// Returns the first pane in the tree.
    /// </summary>
    public DocumentTabControl PrimaryPane
        => RootNode?.EnumerateLeafNodes().FirstOrDefault()?.TabControl;

    /// <summary>
    /// Replaces the current workspace with a single given pane.
    /// Useful for restoring tear-off windows or loading layouts.
    /// </summary>
    public void InitializeWithPane(DocumentTabControl initialPane)
    {
        // The previous tree is replaced as a whole, and no PaneRemoved is raised for the panes it
        // held.
        if (initialPane == null)
            throw new ArgumentNullException(nameof(initialPane));

        // A WPF element can have only one parent, so the pane is first taken out of any window or
        // panel that still hosts it.
        DetachFromParent(initialPane);

        RootNode = new TabPaneNode(initialPane);
        RebuildVisualTree();

        PaneCreated?.Invoke(this, initialPane);
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Unlike the public mutators, this raises PaneCreated but not LayoutChanged.
    /// </summary>
    private void InitializeRootPane()
    {
        var paneTabControl = CreatePaneInternal();
        RootNode = new TabPaneNode(paneTabControl);
        RebuildVisualTree();
        PaneCreated?.Invoke(this, paneTabControl);
    }

    private DocumentTabControl CreatePaneInternal()
    {
        var paneTabControl = _paneFactory();
        if (paneTabControl == null)
            throw new InvalidOperationException("Pane factory returned null.");

        return paneTabControl;
    }

    /// <summary>
    /// Splits the target pane in the given direction and returns the newly created pane.
    /// Returns the target pane unchanged for None or Center.
    /// </summary>
    public DocumentTabControl SplitPane(
        DocumentTabControl targetPane,
        DockDirection direction,
        double ratio = 0.5)
    {
        if (targetPane == null)
            throw new ArgumentNullException(nameof(targetPane));

        // Only edge directions create a split; None and Center leave the tree untouched and raise
        // no events.
        if (direction == DockDirection.None || direction == DockDirection.Center)
            return targetPane;

        var leaf = RootNode?.FindLeaf(targetPane);
        if (leaf == null)
            throw new InvalidOperationException("Target pane is not part of this DocumentWorkspace.");

        // The rebuild below discards every split grid, so dragged splitter positions must be saved
        // into the nodes first, or every existing split would snap back to its stored ratio.
        CaptureCurrentSplitRatios();

        var newPane = CreatePaneInternal();
        var newLeaf = new TabPaneNode(newPane);

        // Left and Right put the panes side by side in columns (Horizontal); any other edge
        // direction stacks them in rows (Vertical).
        var orientation =
            direction == DockDirection.Left || direction == DockDirection.Right
                ? Orientation.Horizontal
                : Orientation.Vertical;

        // ratio is always the share of the First child. Example: Left with 0.3 gives the new pane
        // 30%, but Right with 0.3 gives the existing pane 30% and the new pane 70%.
        var newPaneFirst = direction == DockDirection.Left || direction == DockDirection.Top;

        var parent = leaf.Parent;

        var split = newPaneFirst
            ? new SplitPaneNode(orientation, newLeaf, leaf, ratio)
            : new SplitPaneNode(orientation, leaf, newLeaf, ratio);

        // With no parent the leaf is the whole tree, so the new split becomes the root; otherwise
        // it takes the leaf's slot in the parent.
        if (parent == null)
        {
            // leaf is the entire workspace currently
            RootNode = split;
        }
        else
        {
            parent.ReplaceChild(leaf, split);
        }

        RebuildVisualTree();

        PaneCreated?.Invoke(this, newPane);
        LayoutChanged?.Invoke(this, EventArgs.Empty);

        return newPane;
    }

    /// <summary>
    /// Remove an existing pane from the workspace.
    /// </summary>
    public bool RemovePane(DocumentTabControl pane)
    {
        if (pane == null || RootNode == null)
            return false;

        var leaf = RootNode.FindLeaf(pane);
        // A leaf with no parent is the only pane, so the last pane can never be removed and the
        // call returns false.
        if (leaf == null || leaf.Parent == null)
            return false;

        // Saves the splitter positions before the grids are rebuilt, for the same reason as in
        // SplitPane.
        CaptureCurrentSplitRatios();

        var split = leaf.Parent;

        // sibling subtree
        var sibling = split.GetSibling(leaf);
        // The split that held the pane is dropped, and its other child takes the split's place one
        // level up.
        var parent = split.Parent;

        if (parent == null)
        {
            // split is root; sibling becomes root
            if (sibling != null)
                sibling.Parent = null;

            RootNode = sibling;
        }
        else
        {
            parent.ReplaceChild(split, sibling);
        }

        // The rebuild detaches only panes still in the tree, so without this the removed pane
        // would stay a child of a discarded grid and could not be hosted elsewhere.
        DetachFromParent(pane);

        RebuildVisualTree();

        PaneRemoved?.Invoke(this, pane);
        LayoutChanged?.Invoke(this, EventArgs.Empty);

        return true;
    }

    /// <summary>
    /// Convenience: find the pane that contains a TabItem.
    /// </summary>
    public DocumentTabControl FindPaneContainingTab(TabItem tab)
    {
        if (tab == null || RootNode == null)
            return null;

        foreach (var leaf in RootNode.EnumerateLeafNodes())
        {
            // Items.Contains finds the exact TabItem object; the first pane that holds it is
            // returned.
            if (leaf.TabControl.Items.Contains(tab))
                return leaf.TabControl;
        }

        return null;
    }

    /// <summary>
    /// Convenience helper for selecting the pane immediately before/after another pane.
    /// </summary>
    public DocumentTabControl GetAdjacentPane(DocumentTabControl currentPane, int step = 1)
    {
        var panes = Panes;
        // Returns null when there are fewer than two panes; a currentPane that is not found yields
        // the first pane.
        if (panes.Count < 2)
            return null;

        int idx = -1;
        for (int i = 0; i < panes.Count; i++)
        {
            if (panes[i] == currentPane)
            {
                idx = i;
                break;
            }
        }

        if (idx < 0)
            return panes[0];

        // C# % keeps the sign of the dividend, so a negative result is wrapped by hand. Example
        // with 3 panes: idx 0 and step -1 give -1, then 2; idx 2 and step 1 give 0.
        int newIndex = (idx + step) % panes.Count;
        if (newIndex < 0)
            newIndex += panes.Count;

        return panes[newIndex];
    }

    /// <summary>
    /// Set the header visibility on all panes.
    /// </summary>
    public void SetAllPanesHeaderVisibility(bool isVisible)
    {
        foreach (var pane in Panes)
            pane.IsHeaderPanelVisible = isVisible;
    }

    /// <summary>
    /// Reads each split grid's laid-out sizes and stores the first child's share, clamped to
    /// 0.1–0.9, in the node's Ratio. Example: columns of 300 and 600 give 0.333, while 50 and 950
    /// give 0.05, which is clamped to 0.1.
    /// </summary>
    public void CaptureCurrentSplitRatios()
    {
        foreach (var kvp in _splitGrids)
        {
            var node = kvp.Key;
            var grid = kvp.Value;

            // Index 1 is the splitter column, so only indices 0 and 2 count toward the split.
            if (node.Orientation == System.Windows.Controls.Orientation.Horizontal &&
                grid.ColumnDefinitions.Count == 3)
            {
                var first = grid.ColumnDefinitions[0].ActualWidth;
                var second = grid.ColumnDefinitions[2].ActualWidth;

                var total = first + second;

                // Before layout, or when the grid is collapsed, the actual sizes are about zero;
                // the code then falls back to the star weights, for example 0.4* and 0.6*, which
                // give 0.4.
                if (total > 10)
                {
                    node.Ratio = Math.Clamp(first / total, 0.1, 0.9);
                }
                else if (grid.ColumnDefinitions[0].Width.IsStar && grid.ColumnDefinitions[2].Width.IsStar)
                {
                    var totalStar = grid.ColumnDefinitions[0].Width.Value + grid.ColumnDefinitions[2].Width.Value;

                    if (totalStar > 0)
                        node.Ratio = Math.Clamp(grid.ColumnDefinitions[0].Width.Value / totalStar, 0.1, 0.9);
                }
            }
            else if (node.Orientation == System.Windows.Controls.Orientation.Vertical &&
                     grid.RowDefinitions.Count == 3)
            {
                var first = grid.RowDefinitions[0].ActualHeight;
                var second = grid.RowDefinitions[2].ActualHeight;

                var total = first + second;

                if (total > 10)
                {
                    node.Ratio = Math.Clamp(first / total, 0.1, 0.9);
                }
                else if (grid.RowDefinitions[0].Height.IsStar && grid.RowDefinitions[2].Height.IsStar)
                {
                    var totalStar = grid.RowDefinitions[0].Height.Value + grid.RowDefinitions[2].Height.Value;

                    if (totalStar > 0)
                        node.Ratio = Math.Clamp(grid.RowDefinitions[0].Height.Value / totalStar, 0.1, 0.9);
                }
            }
        }
    }
    
    private void RebuildVisualTree()
    {
        // Detach all live panes from any existing host before rebuild
        if (RootNode != null)
        {
            // Each pane is detached from its current grid first, because adding an element that
            // still has a parent to a new grid would fail.
            foreach (var leaf in RootNode.EnumerateLeafNodes())
                DetachFromParent(leaf.TabControl);
        }

        // Clearing drops the old grid hierarchy; the panes themselves were already detached above.
        _rootHost.Children.Clear();
        // Stale split nodes must not stay in the map, or CaptureCurrentSplitRatios would write
        // ratios into nodes from grids that no longer exist.
        _splitGrids.Clear();

        if (RootNode == null)
            return;

        var rootElement = BuildElementForNode(RootNode);
        if (rootElement != null)
            _rootHost.Children.Add(rootElement);
    }

    /// <summary>
    /// Recursively turns the tree into elements: a leaf returns its own tab control, and a split
    /// returns a three-cell grid with both child elements built first.
    /// </summary>
    private UIElement BuildElementForNode(WorkspaceNode node)
    {
        switch (node)
        {
            case TabPaneNode leaf:
                // Makes sure the pane has no parent before the enclosing grid adds it.
                DetachFromParent(leaf.TabControl);
                return leaf.TabControl;

            case SplitPaneNode split:
                var grid = new Grid();
                _splitGrids[split] = grid;

                // The stored ratio is clamped again here, so that neither side starts below 10% of
                // the space.
                var ratio = Math.Clamp(split.Ratio, 0.1, 0.9);

                var first = BuildElementForNode(split.First);
                var second = BuildElementForNode(split.Second);

                if (split.Orientation == System.Windows.Controls.Orientation.Horizontal)
                {
                    // Star widths split whatever space the Auto splitter column leaves. Example:
                    // ratio 0.3 gives 0.3* and 0.7*, a 30/70 division; MinWidth 120 also limits
                    // how far the splitter can be dragged.
                    grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(ratio, GridUnitType.Star),
                        MinWidth = 120
                    });
                    grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = GridLength.Auto
                    });
                    grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                       Width = new GridLength(1.0 - ratio, GridUnitType.Star),
                       MinWidth = 120
                    });

                   var splitter = CreateSplitter(System.Windows.Controls.Orientation.Horizontal);

                    Grid.SetColumn(first, 0);
                    Grid.SetColumn(splitter, 1);
                    Grid.SetColumn(second, 2);

                    grid.Children.Add(first);
                    grid.Children.Add(splitter);
                    grid.Children.Add(second);
                }
                else
                {
                    // Rows use the same layout as the columns for stacked panes, with a 90-pixel
                    // minimum height per pane.
                    grid.RowDefinitions.Add(new RowDefinition
                    {
                        Height = new GridLength(ratio, GridUnitType.Star),
                        MinHeight = 90
                    });
                    grid.RowDefinitions.Add(new RowDefinition
                    {
                        Height = GridLength.Auto
                    });
                    grid.RowDefinitions.Add(new RowDefinition
                    {
                        Height = new GridLength(1.0 - ratio, GridUnitType.Star),
                        MinHeight = 90
                    });

                    var splitter = CreateSplitter(System.Windows.Controls.Orientation.Vertical);

                    Grid.SetRow(first, 0);
                    Grid.SetRow(splitter, 1);
                    Grid.SetRow(second, 2);

                    grid.Children.Add(first);
                    grid.Children.Add(splitter);
                    grid.Children.Add(second);
                }
                
                return grid;

            default:
                return null;
        }
    }

    /// <summary>
    /// Builds a 4-pixel transparent splitter that resizes the cells on either side of it with no
    /// drag preview, so the panes resize live while dragging.
    /// </summary>
    private GridSplitter CreateSplitter(
        Orientation splitOrientation)
    {
        var splitter = new GridSplitter
        {
            ShowsPreview = false,
            IsTabStop = false,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext
        };

        // A Horizontal split has its panes in columns, so the splitter is a thin vertical bar that
        // moves columns; a Vertical split gets a horizontal bar that moves rows.
        if (splitOrientation == Orientation.Horizontal)
        {
            splitter.Width = 4;
            splitter.HorizontalAlignment = HorizontalAlignment.Center;
            splitter.VerticalAlignment = VerticalAlignment.Stretch;
            splitter.ResizeDirection = GridResizeDirection.Columns;
        }
        else
        {
            splitter.Height = 4;
            splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            splitter.VerticalAlignment = VerticalAlignment.Center;
            splitter.ResizeDirection = GridResizeDirection.Rows;
        }

        return splitter;
    }
    
    private static void DetachFromParent(UIElement element)
    {
        if (element == null)
            return;

        // Use the logical parent first and the visual parent otherwise: a window's or content
        // control's content has the template's content presenter as its visual parent.
        var parent = System.Windows.LogicalTreeHelper.GetParent(element)
                     ?? VisualTreeHelper.GetParent(element) as DependencyObject;

        // Removes the element from a panel, or clears a content control's Content or a decorator's
        // Child only when it really holds this element; any other kind of parent is left as it is.
        switch (parent)
        {
            case Panel panel:
                panel.Children.Remove(element);
                break;

            case ContentControl contentControl when ReferenceEquals(contentControl.Content, element):
                contentControl.Content = null;
                break;

            case Decorator decorator when ReferenceEquals(decorator.Child, element):
                decorator.Child = null;
                break;
        }
    }
}
