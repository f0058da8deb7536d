/*
 * Tracks which tab strip and which tab are active across one or more registered workspaces, and
 * moves tabs between strips. Registering a workspace hooks focus, mouse and selection events on
 * each of its panes, and panes created later are hooked the same way; those handlers feed
 * SetActivePane and UpdateActiveTab, which raise ActivePaneChanged and ActiveTabChanged. Two
 * flags, _isMovingTab and _isSyncingLogicalFocus, mute the handlers while MoveTab reparents a tab
 * or while the manager writes WPF logical focus itself, so its own changes do not feed back in.
 * MoveTab, SplitPaneWithTab and RemoveTabAndCollapseIfEmpty change where tabs live and remove
 * emptied panes when their workspace has others. They also raise WorkspaceEmptied for any non-main
 * workspace left with no tabs.
 */
using MarkdownMonster.Controls.Workspace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MarkdownMonster.Controls.Workspace;

/// <summary>
/// Coordinates document workspaces within one document window.
/// The main workspace contains the independent IDE-like tab strips. Additional workspaces can host floating panels.
/// Existing single-panel behavior remains available through the helper properties that return the active tab strip.
/// </summary>
public class DocumentWorkspaceManager
{
    /// <summary>
    /// Main is added first by the constructor and can never be unregistered, so it stays at index
    /// 0; this order decides the pane order of GetAllPanes and the cycling order of
    /// FocusAdjacentPane.
    /// </summary>
    private readonly List<DocumentWorkspace> _workspaces = new List<DocumentWorkspace>();
    /// <summary>
    /// Null until SetActivePane first receives a non-null pane; while null, ActivePane falls back
    /// to the main workspace's primary pane.
    /// </summary>
    private DocumentTabControl _activePane;
    /// <summary>
    /// Last tab reported through ActiveTabChanged, kept so UpdateActiveTab can skip raising the
    /// event again for the same tab.
    /// </summary>
    private TabItem _activeTab;
    /// <summary>
    /// True only inside MoveTab's detach and insert block; focus, mouse and selection handlers
    /// return early while it is set, so the transient selection and focus changes of a reparent do
    /// not switch panes.
    /// </summary>
    private bool _isMovingTab;
    /// <summary>
    /// True only while SyncLogicalFocusToElement calls FocusManager.SetFocusedElement, so focus
    /// events raised by that write are not handled as user focus changes.
    /// </summary>
    private bool _isSyncingLogicalFocus;

    public bool IsMovingTab => _isMovingTab;

    public DocumentWorkspace MainWorkspace { get; }

    public IReadOnlyList<DocumentWorkspace> Workspaces => _workspaces;

    public DocumentTabControl ActivePane => _activePane ?? MainWorkspace?.PrimaryPane;

    /// <summary>
    /// With no recorded tab, this reports the active pane's selected item, or null if that item is
    /// not a TabItem.
    /// </summary>
    public TabItem ActiveTab => _activeTab ?? ActivePane?.SelectedItem as TabItem;

    public event EventHandler<DocumentTabControl> ActivePaneChanged;
    public event EventHandler<TabItem> ActiveTabChanged;
    public event EventHandler<DocumentWorkspace> WorkspaceEmptied;
    public event EventHandler<TabMovedEventArgs> TabMoved;
    public event EventHandler<DocumentTabControl> PaneRegistered;
    public event EventHandler<DocumentTabControl> PaneUnregistered;

    /// <summary>
    /// ActiveTab is not notified here, so _activeTab stays null and ActiveTab reads the primary
    /// pane's selection until something selects a tab.
    /// </summary>
    public DocumentWorkspaceManager(DocumentWorkspace mainWorkspace)
    {
        MainWorkspace = mainWorkspace ?? throw new ArgumentNullException(nameof(mainWorkspace));
        RegisterWorkspace(mainWorkspace);
        SetActivePane(mainWorkspace.PrimaryPane, notifyActiveTab: false);
    }

    public void RegisterWorkspace(DocumentWorkspace workspace)
    {
        // Ignoring a repeat registration keeps the PaneCreated and PaneRemoved handlers from being
        // subscribed twice.
        if (workspace == null || _workspaces.Contains(workspace))
            return;

        _workspaces.Add(workspace);
        workspace.PaneCreated += Workspace_PaneCreated;
        workspace.PaneRemoved += Workspace_PaneRemoved;

        // Only panes that exist now are attached here; panes added later arrive through
        // Workspace_PaneCreated.
        foreach (var pane in workspace.Panes)
            AttachPane(pane);
    }

    public void UnregisterWorkspace(DocumentWorkspace workspace)
    {
        // The main workspace is never unregistered, which keeps MainWorkspace.PrimaryPane
        // available as the fallback pane below.
        if (workspace == null || workspace == MainWorkspace || !_workspaces.Contains(workspace))
            return;

        foreach (var pane in workspace.Panes)
            DetachPane(pane);

        workspace.PaneCreated -= Workspace_PaneCreated;
        workspace.PaneRemoved -= Workspace_PaneRemoved;
        _workspaces.Remove(workspace);

        // If the active pane belonged to the removed workspace, activity falls back to the main
        // workspace's primary pane.
        if (_activePane != null && !GetAllPanes().Contains(_activePane))
            SetActivePane(MainWorkspace.PrimaryPane, notifyActiveTab: true);
    }

    private void Workspace_PaneCreated(object sender, DocumentTabControl pane)
    {
        AttachPane(pane);
    }

    private void Workspace_PaneRemoved(object sender, DocumentTabControl pane)
    {
        DetachPane(pane);

        if (_activePane == pane)
        {
            // Prefer the same workspace's primary pane. During a move the tab is not notified
            // here, because MoveTab updates the active tab itself once the move is done.
            var nextPane = (sender as DocumentWorkspace)?.PrimaryPane ?? MainWorkspace.PrimaryPane;
            SetActivePane(nextPane, notifyActiveTab: !_isMovingTab);
        }
    }

    private void AttachPane(DocumentTabControl pane)
    {
        if (pane == null)
            return;

        // Unsubscribing before subscribing makes attaching idempotent, so a pane attached twice
        // still raises each handler only once.
        pane.PreviewGotKeyboardFocus -= Pane_PreviewGotKeyboardFocus;
        pane.PreviewGotKeyboardFocus += Pane_PreviewGotKeyboardFocus;

        pane.GotFocus -= Pane_GotFocus;
        pane.GotFocus += Pane_GotFocus;

        pane.PreviewMouseDown -= Pane_PreviewMouseDown;
        pane.PreviewMouseDown += Pane_PreviewMouseDown;

        pane.SelectionChanged -= Pane_SelectionChanged;
        pane.SelectionChanged += Pane_SelectionChanged;
        // Sets the pane's indicator from the current active pane, so a newly attached pane starts
        // correctly highlighted.
        pane.IsActivePane = pane == _activePane;
        PaneRegistered?.Invoke(this, pane);
    }

    private void DetachPane(DocumentTabControl pane)
    {
        if (pane == null)
            return;

        pane.PreviewGotKeyboardFocus -= Pane_PreviewGotKeyboardFocus;
        pane.GotFocus -= Pane_GotFocus;
        pane.PreviewMouseDown -= Pane_PreviewMouseDown;
        pane.SelectionChanged -= Pane_SelectionChanged;
        PaneUnregistered?.Invoke(this, pane);
    }

    private void Pane_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Skipped during moves and during the manager's own logical-focus writes, so those steps
        // do not re-select a pane.
        if (_isMovingTab || _isSyncingLogicalFocus)
            return;

        if (sender is DocumentTabControl pane && _activePane != pane)
            SetActivePane(pane, notifyActiveTab: true);
    }

    private void Pane_GotFocus(object sender, RoutedEventArgs e)
    {
        if (_isMovingTab || _isSyncingLogicalFocus)
            return;

        if (sender is not DocumentTabControl pane)
            return;

        // A focus event that bubbles up from a collapsed or unselected tab must not activate this
        // pane or move its logical focus.
        if (e.OriginalSource is DependencyObject originalObject && IsFromCollapsedOrInactiveTab(originalObject, pane))
            return;

        // MWE hosts inside the tab can own WPF keyboard focus while the
        // active-pane indicator is elsewhere. Mirror the real keyboard target
        // into the tab's PART_Pane focus scope so opening a file, clicking it,
        // or pressing a shortcut activates the workspace that owns the editor.
        if (e.OriginalSource is IInputElement inputElement)
            SyncLogicalFocusToElement(pane, inputElement);

        if (_activePane != pane)
            SetActivePane(pane, notifyActiveTab: true);
    }

    /// <summary>
    /// Writes focusedElement as the logical focus of the scope containing pane. It returns early
    /// when that element already holds logical focus, so no redundant focus events fire. The
    /// finally block clears the guard flag even if SetFocusedElement throws.
    /// </summary>
    public void SyncLogicalFocusToElement(DocumentTabControl pane, IInputElement focusedElement)
    {
        if (pane == null || focusedElement == null || _isSyncingLogicalFocus)
            return;

        var focusScope = FocusManager.GetFocusScope(pane);
        if (focusScope == null)
            return;

        var current = FocusManager.GetFocusedElement(focusScope);
        if (ReferenceEquals(current, focusedElement))
            return;

        _isSyncingLogicalFocus = true;
        try
        {
            FocusManager.SetFocusedElement(focusScope, focusedElement);
        }
        finally
        {
            _isSyncingLogicalFocus = false;
        }
    }

    /// <summary>
    /// The nearest DocumentTabControl ancestor decides the result: true only when it is a pane
    /// other than activePane. An element with no pane ancestor returns false.
    /// </summary>
    private static bool IsDescendantOfOtherPane(DependencyObject element, DocumentTabControl activePane)
    {
        if (element == null)
            return false;

        DependencyObject current = element;
        while (current != null)
        {
            if (current is DocumentTabControl pane)
                return pane != activePane;

            // Use the logical parent when there is no visual parent, so elements outside the
            // visual tree, such as content elements, can still reach their pane.
            current = (current is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(current) : null)
                      ?? LogicalTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// WPF TabControl content can be collapsed while its pane remains alive.
    /// Do not steal focus or logical focus from the visible tab when a
    /// bubbling focus event originates from a collapsed tab.
    /// </summary>
    private static bool IsFromCollapsedOrInactiveTab(DependencyObject current, DocumentTabControl pane)
    {
        // Walks up until it reaches pane. It returns true at the first ancestor that is not
        // Visible, that is a TabItem other than the selected one, or that is a ContentPresenter
        // tagged with an unselected TabItem. For example, an editor under a presenter tagged with
        // tab B, while tab A is selected, returns true.
        while (current != null && current != pane)
        {
            if (current is UIElement element && element.Visibility != Visibility.Visible)
                return true;

            if (current is TabItem tab && !ReferenceEquals(pane.SelectedItem, tab))
                return true;

            if (current is ContentPresenter presenter &&
                presenter.Tag is TabItem presenterTab &&
                !ReferenceEquals(pane.SelectedItem, presenterTab))
                return true;

            current = (current is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(current) : null)
                      ?? LogicalTreeHelper.GetParent(current);
        }

        return false;
    }

    private void Pane_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only the move flag is checked here; a click always activates the pane that was clicked.
        if (_isMovingTab)
            return;

        if (sender is DocumentTabControl pane && _activePane != pane)
            SetActivePane(pane, notifyActiveTab: true);
    }

    private void Pane_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isMovingTab)
            return;

        if (sender is not DocumentTabControl pane)
            return;

        // Ignore nested/transient tab-strip updates from hosted controls.
        if (!ReferenceEquals(e.OriginalSource, pane))
            return;

        // Selection changes in inactive panes do not change ActiveTab; a pane's selection is only
        // reported once that pane becomes active.
        if (pane == ActivePane)
        {
            var tab = pane.SelectedItem as TabItem;
            UpdateActiveTab(tab);
        }
    }

    public void SetActivePane(DocumentTabControl pane, bool notifyActiveTab = true)
    {
        if (pane == null)
            return;

        // Worked out before the assignment, so that later steps can tell a real switch from
        // re-selecting the same pane.
        bool paneChanged = !ReferenceEquals(_activePane, pane);
        _activePane = pane;

        // Every pane's flag is rewritten on each call, so exactly one registered pane shows as
        // active even after panes were added or removed.
        foreach (var p in GetAllPanes())
            p.IsActivePane = ReferenceEquals(p, _activePane);

        // Focus repair and ActivePaneChanged run only on a real switch. notifyActiveTab is handled
        // on its own, so re-selecting the same pane can still refresh the active tab.
        if (paneChanged)
        {
            SyncWindowLogicalFocusForActivePane(pane);
            ActivePaneChanged?.Invoke(this, _activePane);
        }

        if (notifyActiveTab)
            UpdateActiveTab(_activePane.SelectedItem as TabItem);
    }

    private void SyncWindowLogicalFocusForActivePane(DocumentTabControl pane)
    {
        // Active workspace highlighting is logical-focus based. Direct clicks
        // in MWE can leave the window scope on WebView/Editor while the nearest
        // PART_Pane logical focus remains from a previous workspace.
        // Only repair when the window scope has no focused element inside
        // another document pane, e.g. a stale logical focus entry. If the
        // scope already points at the clicked pane, preserve it entirely.
        if (_isSyncingLogicalFocus)
            return;

        var scope = System.Windows.Input.FocusManager.GetFocusScope(pane);
        if (scope == null)
            return;

        // The existing logical focus is kept unless it is missing, is not a DependencyObject, or
        // lies inside a different pane.
        if (System.Windows.Input.FocusManager.GetFocusedElement(scope) is DependencyObject currentFocusedObject &&
            !IsDescendantOfOtherPane(currentFocusedObject, pane))
            return;

        // The selected tab is the target, or the pane itself when it has no selected TabItem.
        IInputElement focusTarget = pane.SelectedItem as TabItem ?? (IInputElement)pane;
        SyncLogicalFocusToElement(pane, focusTarget);
    }

    private void UpdateActiveTab(TabItem tab)
    {
        // Raising nothing for the same tab keeps ActiveTabChanged from firing twice when selection
        // and activation both report one change.
        if (ReferenceEquals(_activeTab, tab))
            return;

        _activeTab = tab;
        ActiveTabChanged?.Invoke(this, _activeTab);
    }

    /// <summary>
    /// Panes are listed in workspace registration order, then in each workspace's Panes order. A
    /// new list is built on every call, so callers can keep it while panes change.
    /// </summary>
    public IReadOnlyList<DocumentTabControl> GetAllPanes()
    {
        var panes = new List<DocumentTabControl>();
        foreach (var workspace in _workspaces)
            panes.AddRange(workspace.Panes);

        return panes;
    }

    public IReadOnlyList<TabItem> GetAllTabs()
    {
        var tabs = new List<TabItem>();
        foreach (var workspace in _workspaces)
        {
            foreach (var pane in workspace.Panes)
                tabs.AddRange(pane.GetOrderedTabs());
        }

        return tabs;
    }

    /// <summary>
    /// Recounted on every read by adding up Items.Count of every pane in every registered
    /// workspace.
    /// </summary>
    public int TotalTabCount
    {
        get
        {
            int count = 0;
            foreach (var workspace in _workspaces)
            {
                foreach (var pane in workspace.Panes)
                    count += pane.Items.Count;
            }

            return count;
        }
    }

    /// <summary>
    /// Returns the first workspace's match, searching in registration order.
    /// </summary>
    public DocumentTabControl FindPaneForTab(TabItem tab)
    {
        if (tab == null)
            return null;

        foreach (var workspace in _workspaces)
        {
            var pane = workspace.FindPaneContainingTab(tab);
            if (pane != null)
                return pane;
        }

        return null;
    }

    /// <summary>
    /// A workspace matches only when its root node holds the pane as a leaf; a workspace whose
    /// RootNode is null never matches.
    /// </summary>
    public DocumentWorkspace FindWorkspaceForPane(DocumentTabControl pane)
    {
        if (pane == null)
            return null;

        foreach (var workspace in _workspaces)
        {
            if (workspace.RootNode?.FindLeaf(pane) != null)
                return workspace;
        }

        return null;
    }

    /// <summary>
    /// Selects the tab in its pane, marks that pane active, and may restore logical focus. It calls
    /// UpdateActiveTab once at the end, so ActiveTabChanged fires at most once per call.
    /// </summary>
    public bool ActivateTab(TabItem tab)
    {
        if (tab == null)
            return false;

        var pane = FindPaneForTab(tab);
        if (pane == null)
            return false;

        if (!ReferenceEquals(pane.SelectedItem, tab))
            pane.SelectedItem = tab;

        if (!tab.IsSelected)
            tab.IsSelected = true;

        // The tab is not notified here, because the explicit UpdateActiveTab at the end reports
        // this exact tab.
        SetActivePane(pane, notifyActiveTab: false);

        // Do not blindly move keyboard focus to the tab when the pane/tab model
        // is changed through code. Doing so while an editor control is being
        // loaded can close that control. If WPF keyboard focus is already
        // outside another pane, restore logical focus to the tab.
        DependencyObject focusScope = FocusManager.GetFocusScope(pane);
        // A missing scope leaves focusedObject null, which sends control into
        // SyncLogicalFocusToElement; that method then returns, as it finds no scope either.
        DependencyObject focusedObject = focusScope != null
            ? FocusManager.GetFocusedElement(focusScope) as DependencyObject
            : null;

        // Code-selected tabs should only *restore keyboard target* when WPF's
        // currently focused element belongs to a document window/tab that is
        // no longer the active workspace. Do NOT jump focus for editors/preview
        // panels: those controls need focus to stay visible and interactive.
        if (focusedObject == null ||
            IsDescendantOfOtherPane(focusedObject, pane) ||
            IsFromCollapsedOrInactiveTab(focusedObject, pane))
            SyncLogicalFocusToElement(pane, tab);

        UpdateActiveTab(tab);
        return true;
    }

    public bool RemoveTabAndCollapseIfEmpty(TabItem tab)
    {
        if (tab == null)
            return false;

        var pane = FindPaneForTab(tab);
        if (pane == null)
            return false;

        // The workspace is looked up before the removal, because collapsing the emptied pane can
        // take it out of the workspace tree.
        var workspace = FindWorkspaceForPane(pane);

        pane.Items.Remove(tab);
        CollapsePaneIfEmpty(pane);

        // The main workspace is never reported as emptied, even when it holds no tabs.
        if (workspace != null && !ReferenceEquals(workspace, MainWorkspace) && GetWorkspaceTabCount(workspace) == 0)
            WorkspaceEmptied?.Invoke(this, workspace);

        // The removed tab is replaced with the active pane's selection, so ActiveTab does not keep
        // pointing at a tab that is gone.
        if (ReferenceEquals(_activeTab, tab))
            UpdateActiveTab(ActivePane?.SelectedItem as TabItem);

        return true;
    }

    public static int GetWorkspaceTabCount(DocumentWorkspace workspace)
    {
        if (workspace == null)
            return 0;

        int count = 0;
        foreach (var pane in workspace.Panes)
            count += pane.Items.Count;

        return count;
    }

    public bool CollapsePaneIfEmpty(DocumentTabControl pane)
    {
        if (pane == null || pane.Items.Count > 0)
            return false;

        var workspace = FindWorkspaceForPane(pane);
        // A workspace's last pane is kept even when empty, so each workspace keeps at least one
        // pane.
        if (workspace == null || workspace.PaneCount <= 1)
            return false;

        return workspace.RemovePane(pane);
    }

    public bool MoveTab(TabItem tab, DocumentTabControl targetPane, int? insertIndex = null, bool activate = true)
    {
        if (tab == null || targetPane == null)
            return false;

        var sourcePane = FindPaneForTab(tab);
        if (sourcePane == null)
            return false;

        // Reordering within one strip clamps to Count - 1, because the tab is already counted
        // there. With 3 tabs, an index of 10 becomes 2 and an index of -1 becomes 0.
        if (ReferenceEquals(sourcePane, targetPane))
        {
            if (insertIndex.HasValue)
            {
                int oldIndex = targetPane.Items.IndexOf(tab);
                int boundedIndex = Math.Clamp(insertIndex.Value, 0, Math.Max(0, targetPane.Items.Count - 1));
                if (oldIndex >= 0 && oldIndex != boundedIndex)
                    targetPane.MoveTabWithinStrip(tab, boundedIndex);
            }

            if (activate)
                ActivateTab(tab);

            return true;
        }

        // Windows and workspaces are captured before the detach, because collapsing the source
        // pane can remove it from its workspace and its window.
        var sourceWorkspace = FindWorkspaceForPane(sourcePane);
        var targetWorkspace = FindWorkspaceForPane(targetPane);
        var sourceWindow = Window.GetWindow(sourcePane);
        var targetWindow = Window.GetWindow(targetPane);

        // The previous value is restored instead of false, so a MoveTab nested in another move
        // leaves the outer move's flag set.
        bool wasMovingTab = _isMovingTab;
        _isMovingTab = true;
        try
        {
            // Remove from source without TabControl.Remove() so WPF doesn't dispose
            // the content before we re-insert it into the target pane.  Disposing the
            // WebView corrupts the CoreWebView2 state and causes subsequent tabs to
            // fail with E_INVALIDARG when Initialize() is called.
            sourcePane.DetachTabWithoutDispose(tab);

            // Across panes the range is 0 to Count inclusive, since the tab is new to the target.
            // With 2 tabs there, an index of 5 becomes 2, an append, and a null index also
            // appends.
            int boundedInsert = insertIndex.HasValue
                ? Math.Clamp(insertIndex.Value, 0, targetPane.Items.Count)
                : targetPane.Items.Count;

            targetPane.Items.Insert(boundedInsert, tab);

            if (activate)
            {
                targetPane.SelectedItem = tab;
                if (!tab.IsSelected)
                    tab.IsSelected = true;
            }

            // The source is collapsed while the flag is still set, so Workspace_PaneRemoved moves
            // the active pane without raising a tab notification.
            CollapsePaneIfEmpty(sourcePane);
        }
        finally
        {
            _isMovingTab = wasMovingTab;
        }

        bool crossedWindows = !ReferenceEquals(sourceWindow, targetWindow);

        // Runs after the tab sits in its new pane and the flag is cleared; the callback resizes
        // the editor when the tab's Tag is a MarkdownDocumentEditor.
        WebViewReparentHelper.SyncAfterReparent(tab, targetWindow, () =>
        {
            if (tab.Tag is MarkdownDocumentEditor editor)
                editor.ResizeWindow();
        });

        // When not activating, the active tab is refreshed only if the source pane was active or
        // the moved tab was the reported one.
        if (activate)
            ActivateTab(tab);
        else if (ReferenceEquals(ActivePane, sourcePane) || ReferenceEquals(_activeTab, tab))
            UpdateActiveTab(ActivePane?.SelectedItem as TabItem);

        TabMoved?.Invoke(this, new TabMovedEventArgs(tab, sourcePane, targetPane, sourceWorkspace, targetWorkspace, crossedWindows));

        // Raised after TabMoved, and only for a non-main source workspace that differs from the
        // target and now holds no tabs.
        if (sourceWorkspace != null && !ReferenceEquals(sourceWorkspace, MainWorkspace) && !ReferenceEquals(sourceWorkspace, targetWorkspace) && GetWorkspaceTabCount(sourceWorkspace) == 0)
            WorkspaceEmptied?.Invoke(this, sourceWorkspace);

        return true;
    }

    public DocumentTabControl SplitPaneWithTab(DocumentTabControl targetPane, TabItem tab, DockDirection direction, double ratio = 0.5)
    {
        if (targetPane == null || tab == null)
            return null;

        // None and Center mean dropping into the pane itself, so this is a plain move to the end
        // of targetPane.
        if (direction == DockDirection.None || direction == DockDirection.Center)
        {
            MoveTab(tab, targetPane);
            return targetPane;
        }

        var sourcePane = FindPaneForTab(tab);
        if (sourcePane == null)
            return null;

        // Splitting a pane with its only tab would leave one of the two panes empty, so the target
        // is returned unchanged.
        if (ReferenceEquals(sourcePane, targetPane) && sourcePane.Items.Count <= 1)
            return targetPane;

        var workspace = FindWorkspaceForPane(targetPane);
        if (workspace == null)
            return null;

        // The split comes before the move, so when source and target are the same pane, the tab
        // leaves it for the new pane at index 0.
        var newPane = workspace.SplitPane(targetPane, direction, ratio);
        MoveTab(tab, newPane, insertIndex: 0, activate: true);
        return newPane;
    }

    public DocumentTabControl FocusAdjacentPane(int step = 1)
    {
        var panes = GetAllPanes();
        if (panes.Count < 2)
            return null;

        var current = ActivePane;
        int index = -1;
        for (int i = 0; i < panes.Count; i++)
        {
            if (ReferenceEquals(panes[i], current))
            {
                index = i;
                break;
            }
        }

        // With 3 panes, index 2 and step 1 give 0; index 0 and step -1 give -1 % 3 = -1, which the
        // next line turns into 2. An active pane not in the list starts the cycle at 0.
        int target = index < 0 ? 0 : (index + step) % panes.Count;
        if (target < 0)
            target += panes.Count;

        var next = panes[target];
        SetActivePane(next, notifyActiveTab: true);
        return next;
    }
}

/// <summary>
/// Handlers receive the panes as they were before the move, and the source pane may already have
/// been removed from its workspace; either workspace is null when its pane was not found in a
/// workspace tree.
/// </summary>
public sealed class TabMovedEventArgs : EventArgs
{
    public TabItem Tab { get; }
    public DocumentTabControl SourcePane { get; }
    public DocumentTabControl TargetPane { get; }
    public DocumentWorkspace SourceWorkspace { get; }
    public DocumentWorkspace TargetWorkspace { get; }
    public bool CrossedWindows { get; }

    public TabMovedEventArgs(TabItem tab,
        DocumentTabControl sourcePane,
        DocumentTabControl targetPane,
        DocumentWorkspace sourceWorkspace,
        DocumentWorkspace targetWorkspace,
        bool crossedWindows)
    {
        Tab = tab;
        SourcePane = sourcePane;
        TargetPane = targetPane;
        SourceWorkspace = sourceWorkspace;
        TargetWorkspace = targetWorkspace;
        CrossedWindows = crossedWindows;
    }
}

/// <summary>
/// Describes a registered tab-strip drop region and how to resolve its live
/// element. Hosted panels use a factory because a toggled panel may not exist
/// until it is shown.
/// </summary>
public sealed class InAppTabDropTarget
{
    /// <summary>
    /// All members are init-only, so a drop target is set up once, in an object initializer.
    /// </summary>
    public string Name { get; init; }
    public string HintText { get; init; }
    public Func<FrameworkElement> ResolveElement { get; init; }
    public Func<TabItem, Point, bool> CanDrop { get; init; }
    public Action<TabItem, Point> OnDrop { get; init; }
}
