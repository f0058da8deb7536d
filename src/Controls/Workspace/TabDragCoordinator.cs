using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace MarkdownMonster.Controls.Workspace;

/// <summary>
/// Owns an active tab drag and updates the workspace's live DockOverlayWindow tracking visuals.
/// Captured on the source host Window's mouse input using WPF PreviewMouseMove/PreviewMouseLeftButtonUp handlers.
/// </summary>
public class TabDragCoordinator
{
    /// <summary>
    /// Sequential layout of two 32-bit ints matches the Win32 POINT, so it marshals by reference
    /// for GetCursorPos and by value for WindowFromPoint.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(
        System.Runtime.InteropServices.LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint WindowFromPoint(POINT pt);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint gaFlags);

    /// <summary>
    /// GA_ROOT makes GetAncestor follow the parent chain to the top-level window, so a hit on a
    /// child HWND compares equal to the pane's Window handle.
    /// </summary>
    private const uint GA_ROOT = 2;

    private readonly DocumentWorkspaceManager _workspaceManager;
    private DockOverlayWindow _overlay;
    private Window _captureHost;

    private DocumentTabControl _sourcePane;
    private TabItem _draggedTab;
    private bool _isDragging;

    private DocumentTabControl _hoveredPane;
    private DockDirection _hoveredDirection;
    private InAppTabDropTarget _hoveredInAppTarget;
    private Point _hoveredInAppScreenDip;
    /// <summary>
    /// Kept in registration order; during hit-testing the first target containing the cursor wins.
    /// Targets are never removed here.
    /// </summary>
    private readonly List<InAppTabDropTarget> _inAppTargets = new();

    public bool IsDragging => _isDragging;

    /// <summary>
    /// Called when the drag completes outside any existing pane, so the manager can
    /// convert the drag into a floating window tear-out.
    /// </summary>
    public Action<TabItem, DocumentTabControl, Point> TearOutRequested { get; set; }
    /// <summary>
    /// Raised only for a pane drop that yields a target pane, never for an in-app drop or a
    /// tear-out.
    /// </summary>
    public Action<TabItem, DocumentTabControl> TabDocked { get; set; }

    public TabDragCoordinator(DocumentWorkspaceManager workspaceManager)
    {
        _workspaceManager = workspaceManager
            ?? throw new ArgumentNullException(nameof(workspaceManager));
    }

    public void RegisterInAppDropTarget(InAppTabDropTarget target)
    {
        // Null and duplicate registrations are ignored, so each target is hit-tested at most once
        // per mouse move.
        if (target != null && !_inAppTargets.Contains(target))
            _inAppTargets.Add(target);
    }

    public bool BeginDrag(
        DocumentTabControl sourcePane,
        TabItem tab,
        string displayTitle)
    {
        // Only one drag runs at a time; a second call while dragging returns false and leaves the
        // current drag untouched.
        if (_isDragging || sourcePane is null || tab is null)
            return false;

        Window host = Window.GetWindow(sourcePane);
        if (host is null)
            return false;

        _isDragging = true;
        _sourcePane = sourcePane;
        _draggedTab = tab;
        _captureHost = host;
        _hoveredPane = null;
        _hoveredDirection = DockDirection.None;
        _hoveredInAppTarget = null;

        EnsureOverlay(host, displayTitle);

        host.PreviewMouseMove += HostWindow_PreviewMouseMove;
        host.PreviewMouseLeftButtonUp += HostWindow_PreviewMouseLeftButtonUp;
        host.PreviewKeyDown += HostWindow_PreviewKeyDown;
        host.LostMouseCapture += HostWindow_LostMouseCapture;

        // Handlers and state are set before capture so that if capture fails, CleanupDrag can undo
        // everything in one place. While captured, moves and the release keep reaching the host
        // even when the cursor is over another window.
        if (!Mouse.Capture(host, CaptureMode.Element))
        {
            CleanupDrag();
            return false;
        }

        // Positions the preview and badge before the first mouse move arrives.
        UpdateDragAtCursor();
        return true;
    }

    public void CancelDrag()
    {
        if (!_isDragging)
            return;

        CleanupDrag();
    }

    private void EnsureOverlay(Window owner, string displayTitle)
    {
        // Created once and reused across drags; only DisposeOverlay closes it.
        _overlay ??= new DockOverlayWindow();

        // WPF refuses an Owner that has not been shown yet. If setting it fails, the overlay is
        // still shown without an owner.
        if (owner != null && owner.IsLoaded)
        {
            try { _overlay.Owner = owner; }
            catch { }
        }
        else
        {
            try { _overlay.Owner = null; } catch { }
        }

        _overlay.PositionOverVirtualScreen();
        _overlay.SetDragTitle(displayTitle);
        _overlay.HideDropPreview();
        if (!_overlay.IsVisible)
            _overlay.Show();
    }

    private void HostWindow_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging)
            return;

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            // Button was released somewhere we did not see (e.g. on a different
            // window after the host lost capture). Treat it as a completion at
            // the current cursor position.
            CompleteDrag();
            return;
        }

        UpdateDragAtCursor();
        // Handled keeps the move from reaching the tab controls under the cursor while dragging.
        e.Handled = true;
    }

    private void HostWindow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging)
            return;

        // Marked handled before completing so the release is not also treated as a click by the
        // element under the cursor.
        e.Handled = true;
        CompleteDrag();
    }

    private void HostWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_isDragging)
            return;

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CancelDrag();
        }
    }

    private void HostWindow_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // CleanupDrag releases capture only after clearing _isDragging, so that release is ignored
        // here. Losing capture to anything else cancels the drag rather than dropping.
        if (_isDragging && !ReferenceEquals(Mouse.Captured, _captureHost))
            CancelDrag();
    }

    private void UpdateDragAtCursor()
    {
        Point cursor = GetCursorPositionInDips(_captureHost);

        // Hover state is reset on every move so a release after leaving a target never drops onto
        // it.
        _hoveredPane = null;
        _hoveredDirection = DockDirection.None;
        _hoveredInAppTarget = null;

        // In-app drop targets are checked BEFORE panes so coordinates that fall
        // over both route to the in-app handler.
        foreach (var target in _inAppTargets)
        {
            var element = target.ResolveElement?.Invoke();
            if (element == null || !element.IsVisible || !element.IsLoaded) continue;
            Rect targetRect = GetElementScreenRectDip(element);
            if (targetRect.IsEmpty || !targetRect.Contains(cursor)) continue;
            // A null CanDrop accepts every tab.
            if (target.CanDrop != null && !target.CanDrop(_draggedTab, cursor)) continue;

            _hoveredInAppTarget = target;
            _hoveredInAppScreenDip = cursor;
            _overlay?.ShowExternalTargetPreview(targetRect);
            _overlay?.UpdateBadge(cursor, target.HintText ?? $"Drop into {target.Name}");
            return;
        }

        // Hit-test the known panes against the cursor point.
        IReadOnlyList<DocumentTabControl> panes = _workspaceManager.GetAllPanes();

        // Z-order check: if another window is on top at this point, prefer the pane
        // that belongs to that window over a pane behind it.
        nint topmostHwnd = GetTopmostNonOverlayRootHwnd();

        // The pane whose own Window is topmost at the cursor wins outright. Otherwise the first
        // pane in GetAllPanes order that contains the cursor wins.
        DocumentTabControl bestPane = null;
        Rect bestRect = Rect.Empty;

        foreach (DocumentTabControl pane in panes)
        {
            if (!pane.IsVisible || !pane.IsLoaded)
                continue;

            Rect rect = GetElementScreenRectDip(pane);
            if (rect.IsEmpty || !rect.Contains(cursor))
                continue;

            // Zero means the overlay is on top or the lookup failed, so only the first-match rule
            // applies.
            if (topmostHwnd != IntPtr.Zero)
            {
                Window paneWindow = Window.GetWindow(pane);
                nint paneHwnd = (paneWindow != null)
                    ? new System.Windows.Interop.WindowInteropHelper(paneWindow).Handle
                    : IntPtr.Zero;
                if (paneHwnd == topmostHwnd)
                {
                    bestPane = pane;
                    bestRect = rect;
                    break;
                }
            }

            // Otherwise the first pane containing the cursor wins
            if (bestPane == null)
            {
                bestPane = pane;
                bestRect = rect;
            }
        }

        if (bestPane != null)
        {
            // When the source pane's only tab is being dragged, splitting would leave that pane
            // empty, so only Center is offered.
            bool allowSplit = !ReferenceEquals(bestPane, _sourcePane)
                              || _sourcePane.Items.Count > 1;

            DockDirection direction = ComputeDockDirection(bestRect, cursor, allowSplit);

            _hoveredPane = bestPane;
            _hoveredDirection = direction;
            _overlay?.ShowPaneDockPreview(bestRect, direction, allowSplit);
            _overlay?.UpdateBadge(cursor, direction switch
            {
                DockDirection.Left => "Split Left",
                DockDirection.Right => "Split Right",
                DockDirection.Top => "Split Up",
                DockDirection.Bottom => "Split Down",
                DockDirection.Center => ReferenceEquals(bestPane, _sourcePane) ? "Keep in pane" : "Move to pane",
                _ => null
            });
        }
        else
        {
            _overlay?.HideDropPreview();
            // Without a tear-out handler, a release outside every pane does nothing, so the hint
            // tells the user to aim for a pane.
            _overlay?.UpdateBadge(
                cursor,
                TearOutRequested != null ? "Release to open in new window" : "Drop on a pane to split or move");
        }
    }

    /// <summary>
    /// Returns the HWND of the top-most window at the current cursor position,
    /// walked up to its root ancestor. Returns IntPtr.Zero if the topmost window
    /// is our own DockOverlayWindow.
    /// </summary>
    private nint GetTopmostNonOverlayRootHwnd()
    {
        try
        {
            if (!GetCursorPos(out POINT pt))
                return IntPtr.Zero;

            nint hwnd = WindowFromPoint(pt);
            if (hwnd == IntPtr.Zero)
                return IntPtr.Zero;

            // Walk to the root ancestor so any child window resolves to its
            // top-level window's HWND for comparison.
            nint root = GetAncestor(hwnd, GA_ROOT);
            // If no root ancestor is returned, the hit window itself is compared.
            if (root == IntPtr.Zero)
                root = hwnd;

            // If the topmost window at the cursor is our own drag overlay, report
            // no window so the first matching pane is used.
            nint overlayHwnd = _overlay != null
                ? new System.Windows.Interop.WindowInteropHelper(_overlay).Handle
                : IntPtr.Zero;

            return root == overlayHwnd ? IntPtr.Zero : root;
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    private void CompleteDrag()
    {
        // State is snapshotted because CleanupDrag clears these fields. The cursor is read while
        // _captureHost is still set, so its DPI conversion applies.
        TabItem draggedTab = _draggedTab;
        DocumentTabControl sourcePane = _sourcePane;
        DocumentTabControl hoveredPane = _hoveredPane;
        DockDirection hoveredDirection = _hoveredDirection;
        InAppTabDropTarget hoveredInAppTarget = _hoveredInAppTarget;
        Point hoveredInAppScreenDip = _hoveredInAppScreenDip;
        Point cursorDip = GetCursorPositionInDips(_captureHost);

        // Cleanup runs before any callback, so handlers see capture released and the overlay
        // hidden, and may start a new drag.
        CleanupDrag();

        if (draggedTab is null)
            return;

        // An in-app drop uses the point recorded at the last move, not the release point.
        if (hoveredInAppTarget != null)
        {
            hoveredInAppTarget.OnDrop?.Invoke(draggedTab, hoveredInAppScreenDip);
            return;
        }

        // A hovered pane with direction None falls through to tear-out.
        if (hoveredPane != null && hoveredDirection != DockDirection.None)
        {
            DocumentTabControl targetView;

            if (hoveredDirection == DockDirection.Center)
            {
                if (!ReferenceEquals(hoveredPane, sourcePane))
                {
                    _workspaceManager.MoveTab(draggedTab, hoveredPane);
                    targetView = hoveredPane;
                }
                else
                {
                    // Dropping on its own source pane - just re-activate the tab so
                    // it stays selected/focused.
                    _workspaceManager.ActivateTab(draggedTab);
                    targetView = hoveredPane;
                }
            }
            else
            {
                // A null result from the split skips TabDocked.
                targetView = _workspaceManager.SplitPaneWithTab(
                    hoveredPane,
                    draggedTab,
                    hoveredDirection);
            }

            if (targetView != null)
                TabDocked?.Invoke(draggedTab, targetView);

            return;
        }

        // Not over any pane - this is a tear-out into a floating window.
        TearOutRequested?.Invoke(draggedTab, sourcePane, cursorDip);
    }

    private void CleanupDrag()
    {
        // Cleared first so the LostMouseCapture raised by Mouse.Capture(null) below is ignored.
        _isDragging = false;

        if (_captureHost != null)
        {
            _captureHost.PreviewMouseMove -= HostWindow_PreviewMouseMove;
            _captureHost.PreviewMouseLeftButtonUp -= HostWindow_PreviewMouseLeftButtonUp;
            _captureHost.PreviewKeyDown -= HostWindow_PreviewKeyDown;
            _captureHost.LostMouseCapture -= HostWindow_LostMouseCapture;

            // Capture is released only if the host still holds it, so capture taken by another
            // element is left alone.
            if (ReferenceEquals(Mouse.Captured, _captureHost))
                Mouse.Capture(null);
        }

        if (_overlay != null)
        {
            _overlay.HideDropPreview();
            _overlay.Hide();
            // Detached so closing the host window does not also close the reused overlay, since
            // owned windows close with their owner.
            try { _overlay.Owner = null; } catch { }
        }

        _captureHost = null;
        _sourcePane = null;
        _draggedTab = null;
        _hoveredPane = null;
        _hoveredDirection = DockDirection.None;
        _hoveredInAppTarget = null;
    }

    public void DisposeOverlay()
    {
        if (_overlay != null)
        {
            try { _overlay.Owner = null; } catch { }
            try { _overlay.Close(); }
            catch { }
            // A closed Window cannot be shown again, so the next EnsureOverlay creates a new one.
            _overlay = null;
        }
    }

    /// <summary>
    /// Zones are tested in order: header strip (top 34 DIP), then hub, then edge band, with Center
    /// otherwise. For a 400x300 pane at (0,0): (50,150) gives Left; (230,140) is in the hub, offset
    /// (30,-10), giving Right; (300,100) is 0.25 from the right edge, giving Right; (200,60) is
    /// outside the hub and 0.2 from the top, giving Top.
    /// </summary>
    public static DockDirection ComputeDockDirection(Rect paneRect, Point cursorPoint, bool allowSplit)
    {
        // Rect.Contains includes the edges. A degenerate rect or an outside point yields None.
        if (paneRect.IsEmpty || paneRect.Width <= 0 || paneRect.Height <= 0 || !paneRect.Contains(cursorPoint))
            return DockDirection.None;

        // Without a split, anywhere in the pane, including the header, means Center.
        if (!allowSplit)
            return DockDirection.Center;

        double relativeX = (cursorPoint.X - paneRect.Left) / paneRect.Width;
        double relativeY = (cursorPoint.Y - paneRect.Top) / paneRect.Height;

        // Hovering over the header strip always means "place as a tab" the user
        // probably wants to reorder/land in the existing tab bar.
        if (cursorPoint.Y - paneRect.Top <= 34)
            return DockDirection.Center;

        // The hub senses the cursor within a fixed radius around the pane's center.
        double centerOffsetX = cursorPoint.X - (paneRect.Left + (paneRect.Width / 2));
        double centerOffsetY = cursorPoint.Y - (paneRect.Top + (paneRect.Height / 2));
        const double hubHoverRadius = 58;

        // The hub test is a square, ±58 DIP on each axis (116 DIP wide). In panes smaller than
        // that, the hub covers everything below the header and the edge band is never reached.
        if (Math.Abs(centerOffsetX) <= hubHoverRadius && Math.Abs(centerOffsetY) <= hubHoverRadius)
        {
            // The very center of the hub drops the tab into this pane.
            const double centerZoneRadiusDip = 18;
            if (Math.Abs(centerOffsetX) <= centerZoneRadiusDip && Math.Abs(centerOffsetY) <= centerZoneRadiusDip)
                return DockDirection.Center;

            // On an exact diagonal the horizontal direction wins.
            if (Math.Abs(centerOffsetX) >= Math.Abs(centerOffsetY))
                return centerOffsetX < 0 ? DockDirection.Left : DockDirection.Right;

            return centerOffsetY < 0 ? DockDirection.Top : DockDirection.Bottom;
        }

        // Outside the hub, the nearest edge decides the split direction.
        double distanceLeft   = relativeX;
        double distanceRight  = 1.0 - relativeX;
        double distanceTop    = relativeY;
        double distanceBottom = 1.0 - relativeY;

        double minDistance = Math.Min(
            Math.Min(distanceLeft, distanceRight),
            Math.Min(distanceTop, distanceBottom));

        // Cursor is well within an edge (less than ~28% from the edge) → split that way
        const double edgeZoneFraction = 0.28;

        // Equal distances resolve in the order Left, Right, Top, Bottom.
        if (minDistance <= edgeZoneFraction)
        {
            if (minDistance == distanceLeft) return DockDirection.Left;
            if (minDistance == distanceRight) return DockDirection.Right;
            if (minDistance == distanceTop) return DockDirection.Top;
            return DockDirection.Bottom;
        }

        // Otherwise move/reorder into this pane's tab strip.
        return DockDirection.Center;
    }

    /// <summary>
    /// Returns the on-screen DIP rect of an element, accounting for any non-1.0
    /// per-monitor DPI scaling on the host visual source.
    /// </summary>
    public static Rect GetElementScreenRectDip(FrameworkElement element)
    {
        // An empty rect tells callers to skip unloaded or zero-size elements.
        if (element is null || !element.IsLoaded || element.ActualWidth <= 0 || element.ActualHeight <= 0)
            return Rect.Empty;

        PresentationSource source = PresentationSource.FromVisual(element);
        if (source?.CompositionTarget is null)
            return Rect.Empty;

        try
        {
            Point topLeftScreenPx = element.PointToScreen(new Point(0, 0));
            Point bottomRightScreenPx = element.PointToScreen(
                new Point(element.ActualWidth, element.ActualHeight));

            // PointToScreen yields device pixels. This element's own source converts them, so 300
            // px at 150% scaling becomes 200 DIP.
            Matrix inverseDpi = source.CompositionTarget.TransformFromDevice;
            Point topLeftDip = inverseDpi.Transform(topLeftScreenPx);
            Point bottomRightDip = inverseDpi.Transform(bottomRightScreenPx);

            // The two-point constructor orders the corners, so a mirrored layout still gives a
            // positive size.
            return new Rect(topLeftDip, bottomRightDip);
        }
        catch
        {
            return Rect.Empty;
        }
    }

    private static Point GetCursorPositionInDips(Visual visual)
    {
        GetCursorPos(out POINT point);
        Point screenPx = new Point(point.X, point.Y);

        PresentationSource source = visual != null
            ? PresentationSource.FromVisual(visual)
            : null;

        // Without a source the raw pixels are returned, which equal DIPs only at 100% scaling.
        if (source?.CompositionTarget != null)
            return source.CompositionTarget.TransformFromDevice.Transform(screenPx);

        return screenPx;
    }
}
