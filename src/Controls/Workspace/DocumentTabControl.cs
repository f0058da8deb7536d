using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Rect = System.Windows.Rect;
using TextBox = System.Windows.Controls.TextBox;
using Image = System.Windows.Controls.Image;


namespace MarkdownMonster.Controls.Workspace
{
    /// <summary>
    /// Control for the tab strip holding editor tab items, with header scrolling,
    /// drag reordering and tear-off support.
    /// </summary>
    [TemplatePart(Name = ItemsHolderPartName, Type = typeof(Panel))]
    [TemplatePart(Name = HeaderScrollViewerPartName, Type = typeof(ScrollViewer))]
    [TemplatePart(Name = HeaderPanelPartName, Type = typeof(Panel))]
    public partial class DocumentTabControl : TabControl
    {
        #region RoutedCommands
        /// <summary>
        /// CloseTabCommand is called when the user requests a tab to be
        /// closed by clicking the default close button on the tabstrip,
        /// but only when the ShowDefaultCloseButtonProperty is set to True.
        /// </summary>
        public static readonly RoutedCommand CloseTabCommand = new RoutedCommand("CloseTabCommand", typeof(DocumentTabControl));
        #endregion
        #region Private Fields

        public const string ItemsHolderPartName = "PART_ItemsHolder";
        public const string HeaderScrollViewerPartName = "PART_HeaderScrollViewer";
        public const string HeaderPanelPartName = "PART_HeaderPanel";
        private Panel _itemsHolderPanel;
        private ScrollViewer _headerScrollViewer;
        private Panel _headerPanel;
        /// <summary>Tab under the mouse at drag start.</summary>
        private TabItem _pressedTab;
        /// <summary>Mouse position in this control at tab mouse down.</summary>
        private Point _dragStartPoint;
        /// <summary>Mouse position in <see cref="_headerPanel"/> at drag start (for pixel-following offset).</summary>
        private Point _dragOriginInHeaderPanel;
        /// <summary>Layout slot of the drag tab in <see cref="_headerPanel"/> at drag start; stable source of truth.</summary>
        private Rect _draggedTabSlot;
        private bool _dragStartedFromIcon;
        private bool _isReordering;
        private bool _isMovingTabInStrip;
        private bool _suppressSelectionUpdate;
        private TranslateTransform _draggedTabTransform;
        private int _draggedTabOriginalZIndex;
        private bool _draggedTabHadLocalZIndex;
        #endregion

        static DocumentTabControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DocumentTabControl), new FrameworkPropertyMetadata(typeof(DocumentTabControl)));
        }

        #region Other Private Fields

        private readonly Dictionary<TabItem, ContentPresenter> _contentPresenters = new Dictionary<TabItem, ContentPresenter>();
        private int _dragTargetIndex = -1;
        private int _dragOriginalIndex = -1;

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor, setting several default settings
        /// </summary>
        public DocumentTabControl()
        {
            // Register the TabCloseCommand handlers
            CommandBindings.Add(new CommandBinding(CloseTabCommand, OnCloseTabCommandExecuted, OnCloseTabCommandCanExecute));

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        #endregion

        #region Dependency Properties

        #region ShowDefaultCloseButtonProperty
        /// <summary>
        /// Gets or sets whether a close button is shown on the
        /// default location, the header panel, when the tabs are
        /// displayed horizontally, or next to the content,
        /// when the tabs are displayed vertically. You can
        /// manage the close actions by using the TabCloseCommand.
        /// </summary>
        public bool ShowDefaultCloseButton
        {
            get { return (bool)GetValue(ShowDefaultCloseButtonProperty); }
            set { SetValue(ShowDefaultCloseButtonProperty, value); }
        }
        /// <summary>Dependendy property backing the ShowDefaultCloseButton property</summary>
        public static readonly DependencyProperty ShowDefaultCloseButtonProperty =
            DependencyProperty.Register("ShowDefaultCloseButton", typeof(bool), typeof(DocumentTabControl),
                new PropertyMetadata(true));
        #endregion

        #region ShowDefaultAddButtonProperty
        /// <summary>
        /// Gets or sets whether a add (+) button is shown next to the TabHeaderPanel.
        /// </summary>
        public bool ShowDefaultAddButton
        {
            get { return (bool)GetValue(ShowDefaultAddButtonProperty); }
            set { SetValue(ShowDefaultAddButtonProperty, value); }
        }
        /// <summary>Dependendy property backing the ShowDefaultAddButton property</summary>
        public static readonly DependencyProperty ShowDefaultAddButtonProperty =
            DependencyProperty.Register("ShowDefaultAddButton", typeof(bool), typeof(DocumentTabControl), new PropertyMetadata(false));
        #endregion

        #region IsHeaderPanelVisibleProperty
        /// <summary>
        /// Gets or sets whether the TabHeaderPanel is shown.
        /// </summary>
        public bool IsHeaderPanelVisible
        {
            get { return (bool)GetValue(IsHeaderPanelVisibleProperty); }
            set { SetValue(IsHeaderPanelVisibleProperty, value); }
        }
        /// <summary>Dependendy property backing the IsHeaderPanelVisible property</summary>
        public static readonly DependencyProperty IsHeaderPanelVisibleProperty =
            DependencyProperty.Register("IsHeaderPanelVisible", typeof(bool), typeof(DocumentTabControl), new PropertyMetadata(true));
        #endregion

        #region IsActivePane
        /// <summary>
        /// Whether this tab strip is the active pane. Changes are pushed to
        /// each tab through the <see cref="IsInActivePaneProperty"/> attached property.
        /// </summary>
        public bool IsActivePane
        {
            get { return (bool)GetValue(IsActivePaneProperty); }
            set { SetValue(IsActivePaneProperty, value); }
        }
        /// <summary>Dependency property backing <see cref="IsActivePane"/>.</summary>
        public static readonly DependencyProperty IsActivePaneProperty =
            DependencyProperty.Register("IsActivePane", typeof(bool), typeof(DocumentTabControl),
                new PropertyMetadata(true, OnIsActivePaneChanged));

        /// <summary>
        /// Attached flag set on each tab that mirrors the owning control's
        /// <see cref="IsActivePane"/> value.
        /// </summary>
        public static readonly DependencyProperty IsInActivePaneProperty =
            DependencyProperty.RegisterAttached("IsInActivePane", typeof(bool), typeof(DocumentTabControl), new PropertyMetadata(true));

        /// <summary>Gets whether the owning tab control is the active (focused) strip.</summary>
        public static bool GetIsInActivePane(DependencyObject obj) => (bool)obj.GetValue(IsInActivePaneProperty);
        /// <summary>Sets whether the owning tab control is the active (focused) strip.</summary>
        public static void SetIsInActivePane(DependencyObject obj, bool value) => obj.SetValue(IsInActivePaneProperty, value);

        private static void OnIsActivePaneChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DocumentTabControl tc)
                tc.SyncItemsActivePaneFlag();
        }

        internal void SyncItemsActivePaneFlag()
        {
            bool active = IsActivePane;
            foreach (var item in Items)
            {
                if (item is DependencyObject d)
                    SetIsInActivePane(d, active);
            }
        }
        #endregion

        #region AdjacentHeaderItemOffsetProperty
        /// <summary>
        /// Gets or sets a horizontal offset when the TabItem has HasAdjacentHeaderContent
        /// set to True.
        /// </summary>
        public double AdjacentHeaderItemOffset
        {
            get { return (double)GetValue(AdjacentHeaderItemOffsetProperty); }
            set { SetValue(AdjacentHeaderItemOffsetProperty, value); }
        }
        /// <summary>Dependendy property backing the AdjacentHeaderItemOffset property</summary>
        public static readonly DependencyProperty AdjacentHeaderItemOffsetProperty =
            DependencyProperty.Register("AdjacentHeaderItemOffset", typeof(double), typeof(DocumentTabControl),
                new PropertyMetadata(-8.0));
        #endregion

        #endregion

        /// <summary>
        /// Callback assigned by the Window object so the
        /// TabItem can go through a closing process by calling
        /// custom logic first.
        /// </summary>
        public Func<DocumentTabClosingEventArgs, Task> ClosingItemCallback { get; set; }

        /// <summary>Raised when a tab is about to show its tooltip.</summary>
        public event EventHandler<TabItem> TabToolTipOpening;

        /// <summary>Raised when the user releases the mouse on a pressed tab header.</summary>
        public event EventHandler<TabItem> TabHeaderClicked;

        /// <summary>Raised when a tab is dragged out as a file.</summary>
        public event EventHandler<DocumentTabFileDropEventArgs> TabFileDropRequested;

        /// <summary>Raised when a tab is dragged vertically out of the strip.</summary>
        public event EventHandler<DocumentTabHeaderDragOutEventArgs> TabHeaderDraggedOut;

        /// <summary>Raised when the user double-clicks the tab strip background (e.g. to create a new file).</summary>
        public event EventHandler TabStripDoubleClicked;

        /// <summary>True while a tab header is pressed and the mouse is captured for reorder or tear-off.</summary>
        public bool IsTabDragActive => _pressedTab != null || _isReordering;

        /// <summary>Tabs in visual strip order.</summary>
        public IReadOnlyList<TabItem> GetOrderedTabs()
        {
            // Items that are not TabItem are skipped.
            var list = new List<TabItem>(Items.Count);
            foreach (var item in Items)
            {
                if (item is TabItem tab)
                    list.Add(tab);
            }
            return list;
        }

        /// <summary>
        /// Inserts a tab at the far left of the strip and keeps it in view while scrolled.
        /// </summary>
        public void InsertTabFirst(TabItem tab)
        {
            if (tab == null)
                return;

            Items.Insert(0, tab);
            EnsureTabVisibleInStrip(tab);
        }

        /// <summary>
        /// Brings the tab into view in the header strip if it is clipped (e.g. after a scroll).
        /// </summary>
        public void EnsureTabVisibleInStrip(TabItem tab)
        {
            if (tab == null || _headerScrollViewer == null)
                return;

            // Bringing the tab into view runs at Background priority so layout for a newly
            // inserted or moved tab completes first. The IsLoaded check skips tabs removed in the
            // meantime.
            Dispatcher.InvokeAsync(() =>
            {
                if (tab.IsLoaded)
                    tab.BringIntoView();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Removes the tab from the strip without disposing it, for reuse in a split pane.
        /// </summary>
        public void DetachTabWithoutDispose(TabItem tab)
        {
            if (tab == null) return;

            bool wasSelected = ReferenceEquals(SelectedItem, tab);
            int removedIndex = Items.IndexOf(tab);

            // The presenter is dropped before removal. When OnItemsChanged runs for the Remove, it
            // finds no entry and does nothing.
            RemovePresenterForTab(tab);
            Items.Remove(tab);

            // A container removed from Items can keep IsSelected set, so it is cleared for reuse
            // in another strip.
            if (tab.IsSelected)
                tab.IsSelected = false;

            if (wasSelected && SelectedItem == null && Items.Count > 0)
            {
                // The next tab takes over the removed index, or the last tab when the removed tab
                // was last. For example, removing index 3 of 4 leaves 3 tabs, and the clamp gives
                // index 2. The Count > 0 check keeps the clamp range valid.
                int fallback = Math.Clamp(removedIndex, 0, Items.Count - 1);
                SelectedItem = Items[fallback];
            }
        }

        #region Methods

        public override void OnApplyTemplate()
        {
            // The old part's handlers are unhooked before the template is reapplied, so the
            // handlers are never attached twice or left on a discarded viewer.
            if (_headerScrollViewer != null)
            {
                _headerScrollViewer.PreviewMouseWheel -= HeaderScrollViewer_PreviewMouseWheel;
                _headerScrollViewer.MouseDoubleClick -= HeaderScrollViewer_MouseDoubleClick;
            }

            base.OnApplyTemplate();

            _itemsHolderPanel = GetTemplateChild(ItemsHolderPartName) as Panel;
            _headerScrollViewer = GetTemplateChild(HeaderScrollViewerPartName) as ScrollViewer;
            _headerPanel = GetTemplateChild(HeaderPanelPartName) as Panel;

            if (_headerScrollViewer != null)
            {
                _headerScrollViewer.PreviewMouseWheel += HeaderScrollViewer_PreviewMouseWheel;
                _headerScrollViewer.MouseDoubleClick += HeaderScrollViewer_MouseDoubleClick;
            }

            // A new template means a new holder panel, so all presenters are rebuilt into it.
            RebuildItemsHolder();
            UpdateSelectedContentVisibility();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            SyncItemsActivePaneFlag();
            UpdateSelectedContentVisibility();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Unloading mid-drag releases capture and resets the tab transforms.
            ClearDragState();
        }

        /// <summary>
        /// Tracks tab reorder drag from the original WPF tab header.
        /// </summary>
        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);

            if (_pressedTab == null)
                return;

            // The left button can be released without this control seeing the button-up event, so
            // the drag is settled on the next move.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                FinishOrCancelDrag();
                return;
            }

            HandleTabDragMove(e);
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (_pressedTab != null)
            {
                // Only a completed reorder swallows the mouse-up. A plain click still reaches base
                // handling, and TabHeaderClicked fires in both cases.
                bool completedDrag = _isReordering;
                var pressedTab = _pressedTab;
                FinishOrCancelDrag();
                if (completedDrag)
                    e.Handled = true;

                TabHeaderClicked?.Invoke(this, pressedTab);
            }

            base.OnPreviewMouseLeftButtonUp(e);
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // The drag ends only when neither this control nor the pressed tab holds capture.
            // Capture moving between the two does not cancel it.
            if (_pressedTab != null && !IsMouseCaptured && !_pressedTab.IsMouseCaptured)
                FinishOrCancelDrag();
        }

        /// <summary>
        /// Keeps the content presenters in sync with the added, removed
        /// and replaced tab items.
        /// </summary>
        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);

            if (_itemsHolderPanel == null)
                return;

            // When WE move/reorder a tab in the strip, preserve its
            // content presenter + selection. Without this guard the Remove+
            // Insert pair churns the selected document tab and gets
            // treated as a fresh "file opened" event downstream.
            if (_isMovingTabInStrip)
                return;

            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    RebuildItemsHolder();
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    if (e.NewItems != null)
                    {
                        foreach (var item in e.NewItems)
                        {
                            if (item is TabItem tab)
                            {
                                // A new tab takes the current active-pane flag at once.
                                SetIsInActivePane(tab, IsActivePane);
                                EnsurePresenterForTab(tab);
                            }
                        }
                    }
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    if (e.OldItems != null)
                    {
                        foreach (var item in e.OldItems)
                        {
                            if (item is TabItem tab)
                                RemovePresenterForTab(tab);
                        }
                    }
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                    if (e.OldItems != null)
                    {
                        foreach (var item in e.OldItems)
                        {
                            if (item is TabItem tab)
                                RemovePresenterForTab(tab);
                        }
                    }
                    if (e.NewItems != null)
                    {
                        foreach (var item in e.NewItems)
                        {
                            if (item is TabItem tab)
                                EnsurePresenterForTab(tab);
                        }
                    }
                    break;
            }

            if (_suppressSelectionUpdate)
                return;

            UpdateSelectedContentVisibility();
        }

        /// <summary>
        /// Shows the selected tab's content and brings its header into view.
        /// </summary>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            // Base is skipped, so the transient deselect and reselect caused by an in-strip move
            // are not passed on as selection changes.
            if (_suppressSelectionUpdate)
            {
                e.Handled = true;
                return;
            }

            base.OnSelectionChanged(e);
            UpdateSelectedContentVisibility();

            if (SelectedItem is TabItem sel)
                EnsureTabVisibleInStrip(sel);
        }

        private void RebuildItemsHolder()
        {
            if (_itemsHolderPanel == null)
                return;

            // The panel and the dictionary are cleared together so they always hold the same
            // presenters.
            _itemsHolderPanel.Children.Clear();
            _contentPresenters.Clear();

            foreach (var item in Items)
            {
                if (item is TabItem tab)
                    EnsurePresenterForTab(tab);
            }
        }

        private ContentPresenter EnsurePresenterForTab(TabItem tab)
        {
            if (tab == null || _itemsHolderPanel == null)
                return null;

            // One presenter per tab: an existing entry is reused, and its content is refreshed
            // only if the tab's content object changed.
            if (_contentPresenters.TryGetValue(tab, out var existing))
            {
                if (!ReferenceEquals(existing.Content, tab.Content))
                    existing.Content = tab.Content;
                return existing;
            }

            var presenter = new ContentPresenter
            {
                Content = tab.Content,
                ContentTemplate = ContentTemplate,
                ContentTemplateSelector = ContentTemplateSelector,
                ContentStringFormat = ContentStringFormat,
                Visibility = Visibility.Collapsed,
                Tag = tab
            };

            // The OneWay binding keeps the presenter tracking later replacements of the tab's
            // Content. It replaces the Content value set in the initializer.
            var binding = new Binding("Content")
            {
                Source = tab,
                Mode = BindingMode.OneWay
            };
            presenter.SetBinding(ContentPresenter.ContentProperty, binding);

            _contentPresenters[tab] = presenter;
            _itemsHolderPanel.Children.Add(presenter);
            return presenter;
        }

        private void RemovePresenterForTab(TabItem tab)
        {
            if (tab == null || _itemsHolderPanel == null)
                return;

            if (_contentPresenters.TryGetValue(tab, out var presenter))
            {
                // The binding and content are cleared so the document view is released from this
                // presenter and can be hosted by another parent.
                BindingOperations.ClearBinding(presenter, ContentPresenter.ContentProperty);
                presenter.Content = null;
                _itemsHolderPanel.Children.Remove(presenter);
                _contentPresenters.Remove(tab);
            }
        }

        private void UpdateSelectedContentVisibility()
        {
            if (_itemsHolderPanel == null)
                return;

            // The selected tab may have no presenter yet, for example if it was selected before
            // the template applied, so one is created before visibility is set.
            var selected = SelectedItem as TabItem;
            if (selected != null)
                EnsurePresenterForTab(selected);

            foreach (var pair in _contentPresenters)
            {
                pair.Value.Visibility = ReferenceEquals(pair.Key, selected)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Sets the active pane flag and the header mouse and tooltip
        /// handlers on the individual TabItem.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="item"></param>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (element is TabItem tab)
            {
                SetIsInActivePane(tab, IsActivePane);
                // Detaching first stops a reused container from collecting duplicate handlers.
                DetachTabHeaderHandlers(tab);
                AttachTabHeaderHandlers(tab);
            }
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            if (element is TabItem tab)
                DetachTabHeaderHandlers(tab);
            base.ClearContainerForItemOverride(element, item);
        }

        private void AttachTabHeaderHandlers(TabItem tab)
        {
            tab.PreviewMouseLeftButtonDown += TabItem_PreviewMouseLeftButtonDown;
            tab.PreviewMouseDown += TabItem_PreviewMouseDown;
            tab.ToolTipOpening += TabItem_ToolTipOpening;
        }

        private void DetachTabHeaderHandlers(TabItem tab)
        {
            tab.PreviewMouseLeftButtonDown -= TabItem_PreviewMouseLeftButtonDown;
            tab.PreviewMouseDown -= TabItem_PreviewMouseDown;
            tab.ToolTipOpening -= TabItem_ToolTipOpening;
        }

        private void TabItem_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (sender is TabItem tab)
                TabToolTipOpening?.Invoke(this, tab);
        }

        private void TabItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                if (sender is TabItem tab)
                {
                    e.Handled = true;
                    // The close is not awaited, so this handler returns immediately.
                    _ = ExecuteCloseTabAsync(tab);
                }
            }
        }

        private void TabItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TabItem tab)
                return;

            // Close button uses its own click handling — don't start tab drag.
            if (e.OriginalSource is DependencyObject originalSource &&
                FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(originalSource, tab) != null)
                return;

            // Double-clicks never start a drag.
            if (e.ClickCount >= 2)
                return;

            if (!ReferenceEquals(SelectedItem, tab))
                SelectedItem = tab;

            _pressedTab = tab;
            _dragStartPoint = e.GetPosition(this);
            _dragOriginInHeaderPanel = _headerPanel != null
                ? e.GetPosition(_headerPanel)
                : _dragStartPoint;
            // This slot is provisional; BeginTabReorder measures it again after a layout pass.
            _draggedTabSlot = _headerPanel != null
                ? GetRestingSlotInHeaderPanel(tab)
                : Rect.Empty;
            _dragOriginalIndex = Items.IndexOf(tab);
            _dragTargetIndex = _dragOriginalIndex;
            _isReordering = false;
            _dragStartedFromIcon = IsClickOnTabIcon(e.OriginalSource as DependencyObject, tab);

            // Capture goes to the control rather than the tab, so move events keep arriving when
            // the mouse leaves the tab or the strip. Marking the event handled suppresses
            // TabItem's own press handling, which is why selection is set by hand above.
            CaptureMouse();
            e.Handled = true;
        }

        private void HandleTabDragMove(MouseEventArgs e)
        {
            var draggedTab = _pressedTab;
            if (draggedTab == null)
                return;

            Point posInThis = e.GetPosition(this);
            Vector deltaFromStart = posInThis - _dragStartPoint;
            bool forceTearOff = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;

            // Alt+Left (or left-icon) file drag: fire as the mouse moves,
            // not only on mouse-up.
            if (!_isReordering &&
                (_dragStartedFromIcon || forceTearOff))
            {
                if (Math.Abs(deltaFromStart.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(deltaFromStart.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Drag state and capture are cleared before the event is raised, so a handler
                    // can start its own drag-and-drop with the mouse free. The strip no longer
                    // tracks this gesture after this point.
                    ClearDragState();

                    var iconFileDrop = new DocumentTabFileDropEventArgs(this, draggedTab, draggedTab);
                    TabFileDropRequested?.Invoke(this, iconFileDrop);
                    return;
                }
            }

            // Once we're reordering, cross-editor tear-off requires more
            // vertical travel so horizontal strip motion + adjacent-tab
            // hit-testing can still settle on the target index.
            // Pre-reorder tear-off stays at the original threshold.
            double tearOffThreshold = _isReordering ? 36.0 : 20.0;

            // Single-tab pane: horizontal move is meaningless for reorder;
            // promote to tear-off once the cursor clearly leaves the strip
            // (large horizontal OR non-trivial vertical).
            bool isSoleTab = !_isReordering &&
                             Items.Count == 1 &&
                             (Math.Abs(deltaFromStart.X) > 24 || Math.Abs(deltaFromStart.Y) > 18);

            if (Math.Abs(deltaFromStart.Y) > tearOffThreshold || isSoleTab)
            {
                Point screen = PointToScreen(posInThis);

                // A reorder already shown on screen is committed before tear-off, so the strip
                // keeps the order the user saw. This must happen before ClearDragState, which
                // resets both indexes to -1.
                if (_isReordering && _dragTargetIndex >= 0 && _dragTargetIndex != _dragOriginalIndex)
                    CommitTabReorder(draggedTab, _dragTargetIndex);

                ClearDragState();

                var args = new DocumentTabHeaderDragOutEventArgs(this, draggedTab, screen);
                TabHeaderDraggedOut?.Invoke(this, args);

                // If no handler claims the drag-out, the tab falls back to a file drag.
                if (!args.Handled)
                {
                    var fileArgs = new DocumentTabFileDropEventArgs(this, draggedTab, draggedTab);
                    TabFileDropRequested?.Invoke(this, fileArgs);
                }

                return;
            }

            // Begin reorder only when horizontal movement is deliberate.
            if (!_isReordering &&
                Items.Count > 1 &&
                Math.Abs(deltaFromStart.X) > SystemParameters.MinimumHorizontalDragDistance + 2)
            {
                BeginTabReorder(draggedTab);
            }

            if (_isReordering)
                UpdateDraggedTabVisuals(draggedTab, e);
        }

        private void BeginTabReorder(TabItem tab)
        {
            _isReordering = true;
            _dragOriginalIndex = Items.IndexOf(tab);
            _dragTargetIndex = _dragOriginalIndex;

            if (_headerPanel != null)
            {
                // Layout is forced when arrange is stale, so the resting slot reflects the current
                // tab widths and scroll position before offsets are measured against it.
                if (!_headerPanel.IsArrangeValid)
                    _headerPanel.UpdateLayout();
                _draggedTabSlot = GetRestingSlotInHeaderPanel(tab);
            }

            // This records whether ZIndex was set locally, so the end of the drag can restore that
            // value, or otherwise clear it and let a style or inherited value apply again.
            _draggedTabHadLocalZIndex = !ReferenceEquals(tab.ReadLocalValue(Panel.ZIndexProperty), DependencyProperty.UnsetValue);
            _draggedTabOriginalZIndex = Panel.GetZIndex(tab);
            // Raises the dragged tab above its neighbours while they slide underneath it.
            Panel.SetZIndex(tab, 1000);
            _draggedTabTransform = new TranslateTransform();
            tab.RenderTransform = _draggedTabTransform;

            CaptureMouse();
        }

        /// <summary>
        /// These hooks drive the reorder path directly with header-panel points, bypassing mouse
        /// input and thresholds.
        /// </summary>
        internal void BeginDragForTesting(TabItem tab, Point headerPanelPoint)
        {
            _pressedTab = tab;
            _dragStartPoint = headerPanelPoint;
            _dragOriginInHeaderPanel = headerPanelPoint;
            BeginTabReorder(tab);
        }

        internal void MoveDragForTesting(Point headerPanelPoint)
        {
            if (_pressedTab == null || !_isReordering)
                return;

            UpdateDraggedTabVisuals(_pressedTab, headerPanelPoint);
        }

        internal void EndDragForTesting()
        {
            FinishOrCancelDrag();
        }

        private void UpdateDraggedTabVisuals(TabItem draggedTab, MouseEventArgs e)
        {
            if (_headerPanel == null || _dragOriginalIndex < 0)
                return;

            UpdateDraggedTabVisuals(draggedTab, e.GetPosition(_headerPanel));
        }

        private void UpdateDraggedTabVisuals(TabItem draggedTab, Point posInHeader)
        {
            if (_headerPanel == null || _dragOriginalIndex < 0 || _draggedTabSlot.IsEmpty)
                return;

            // The drag offset follows the mouse in header-panel coordinates but is clamped so the
            // dragged tab never leaves the span of the visible tabs. For example, with tabs
            // spanning 0 to 300 and the dragged slot at 100 to 200, minOffset is -100 and
            // maxOffset is 100, so a raw offset of 150 is held at 100. The Min/Max with 0 keep
            // zero inside the range even when the slot sits at an end.
            double rawOffset = posInHeader.X - _dragOriginInHeaderPanel.X;

            var (minContent, maxContent) = GetTabsSlotBoundsInHeaderPanel();
            double minOffset = Math.Min(0, minContent - _draggedTabSlot.Left);
            double maxOffset = Math.Max(0, maxContent - _draggedTabSlot.Right);
            double clampedOffset = Math.Max(minOffset, Math.Min(maxOffset, rawOffset));

            if (_draggedTabTransform != null)
                _draggedTabTransform.X = clampedOffset;

            AutoScrollHeaderIfNeeded(posInHeader);

            // The target index is computed from the clamped offset, not the raw mouse position, so
            // it agrees with where the tab is drawn. Neighbours are re-animated only when the
            // target actually changes.
            int newIndex = ComputeReorderTargetIndex(_dragOriginalIndex, clampedOffset);
            if (newIndex != _dragTargetIndex)
            {
                _dragTargetIndex = newIndex;
                UpdateNeighborShiftTransforms(_dragOriginalIndex, _dragTargetIndex);
            }
        }

        private void AutoScrollHeaderIfNeeded(Point posInHeader)
        {
            if (_headerScrollViewer == null || _headerScrollViewer.ScrollableWidth <= 0)
                return;

            double scrollOffset = _headerScrollViewer.HorizontalOffset;
            double viewportRight = scrollOffset + _headerScrollViewer.ViewportWidth;

            // Within 28 px of either viewport edge, each mouse move scrolls 14 px toward that
            // edge, limited to the scrollable range.
            if (posInHeader.X < scrollOffset + 28 && scrollOffset > 0)
            {
                _headerScrollViewer.ScrollToHorizontalOffset(Math.Max(0, scrollOffset - 14));
            }
            else if (posInHeader.X > viewportRight - 28 && scrollOffset < _headerScrollViewer.ScrollableWidth)
            {
                _headerScrollViewer.ScrollToHorizontalOffset(
                    Math.Min(_headerScrollViewer.ScrollableWidth, scrollOffset + 14));
            }
        }

        /// <summary>
        /// Min/max slot X extents of all visible tabs in header-panel coordinates.
        /// </summary>
        private (double min, double max) GetTabsSlotBoundsInHeaderPanel()
        {
            // With no visible tabs, the bounds become (0, 0).
            double min = double.MaxValue;
            double max = 0;

            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i] is not TabItem tab || tab.Visibility != Visibility.Visible)
                    continue;

                Rect slot = GetRestingSlotInHeaderPanel(tab);
                if (slot.Left < min) min = slot.Left;
                if (slot.Right > max) max = slot.Right;
            }

            if (min == double.MaxValue) min = 0;
            return (min, max);
        }

        /// <summary>
        /// Movement-threshold reorder: from <paramref name="originalIndex"/>,
        /// walks outward while the dragged tab's visual edge has crossed past
        /// the neighbor's center (left = previous index, right = next index).
        /// </summary>
        private int ComputeReorderTargetIndex(int originalIndex, double clampedOffset)
        {
            int target = originalIndex;
            int count = Items.Count;

            if (clampedOffset < 0)
            {
                // Moving left, the target advances past each neighbour whose centre the dragged
                // tab's left edge has crossed. For example, with the dragged slot at 100 to 200
                // and a neighbour at 0 to 100 (midpoint 50), an offset of -60 puts the left edge
                // at 40, so the target becomes that neighbour's index. Hidden tabs are skipped, so
                // the target never lands on one.
                double leftEdge = _draggedTabSlot.Left + clampedOffset;
                for (int i = originalIndex - 1; i >= 0; i--)
                {
                    if (Items[i] is not TabItem neighbor || neighbor.Visibility != Visibility.Visible)
                        continue;

                    Rect slot = GetRestingSlotInHeaderPanel(neighbor);
                    double midpoint = slot.Left + slot.Width / 2;
                    if (leftEdge >= midpoint)
                        break;
                    target = i;
                }
            }
            else if (clampedOffset > 0)
            {
                // This mirrors the leftward walk: the right edge must pass a neighbour's midpoint
                // before the target moves onto it. The walk stops at the first neighbour not
                // crossed.
                double rightEdge = _draggedTabSlot.Right + clampedOffset;
                for (int i = originalIndex + 1; i < count; i++)
                {
                    if (Items[i] is not TabItem neighbor || neighbor.Visibility != Visibility.Visible)
                        continue;

                    Rect slot = GetRestingSlotInHeaderPanel(neighbor);
                    double midpoint = slot.Left + slot.Width / 2;
                    if (rightEdge <= midpoint)
                        break;
                    target = i;
                }
            }

            return target;
        }

        /// <summary>
        /// Authoritative resting layout slot for a tab in _headerPanel coordinates.
        /// </summary>
        private Rect GetRestingSlotInHeaderPanel(TabItem tab)
        {
            // When no layout slot exists, the slot is derived from the tab's position plus its
            // margins, so it matches the extent a layout slot would cover.
            Rect slot = System.Windows.Controls.Primitives.LayoutInformation.GetLayoutSlot(tab);
            if (!slot.IsEmpty && slot.Width > 0)
                return slot;

            double left = tab.TranslatePoint(new Point(0, 0), _headerPanel).X - tab.Margin.Left;
            double width = Math.Max(0, tab.ActualWidth + tab.Margin.Left + tab.Margin.Right);
            return new Rect(left, 0, width, tab.ActualHeight);
        }

        private void UpdateNeighborShiftTransforms(int originalIndex, int targetIndex)
        {
            // A negative width is treated as 0.
            double draggedWidth = Math.Max(0, _draggedTabSlot.Width);

            for (int i = 0; i < Items.Count; i++)
            {
                if (i == originalIndex)
                    continue;
                if (Items[i] is not TabItem neighbor)
                    continue;

                double shift = 0;
                // Tabs between the target and the original slot slide by one dragged-tab width to
                // open a gap. For example, dragging index 3 to index 1 shifts indexes 1 and 2
                // right, while dragging index 1 to index 3 shifts indexes 2 and 3 left. All other
                // tabs animate back to 0.
                if (targetIndex < originalIndex && i >= targetIndex && i < originalIndex)
                    shift = draggedWidth;
                else if (targetIndex > originalIndex && i > originalIndex && i <= targetIndex)
                    shift = -draggedWidth;

                AnimateTabShift(neighbor, shift);
            }
        }

        private static void AnimateTabShift(TabItem tab, double targetX)
        {
            // Frozen transforms, such as those from a style or a shared resource, cannot be
            // animated, so a fresh transform is installed in their place.
            var transform = tab.RenderTransform as TranslateTransform;
            if (transform == null || transform.IsFrozen)
            {
                transform = new TranslateTransform();
                tab.RenderTransform = transform;
            }

            var animation = new System.Windows.Media.Animation.DoubleAnimation
            {
                To = targetX,
                Duration = new Duration(TimeSpan.FromMilliseconds(110)),
                EasingFunction = new System.Windows.Media.Animation.CubicEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                }
            };

            transform.BeginAnimation(TranslateTransform.XProperty, animation);
        }

        private void FinishOrCancelDrag()
        {
            // Drag fields are copied first because ClearDragState resets them. The reorder is
            // committed only after transforms are cleared, so the moved tab lands at its new slot
            // with no leftover offset.
            var draggedTab = _pressedTab;
            bool wasReordering = _isReordering;
            int originalIndex = _dragOriginalIndex;
            int targetIndex = _dragTargetIndex;

            ClearDragState();

            if (wasReordering && draggedTab != null && targetIndex >= 0 && targetIndex != originalIndex)
                CommitTabReorder(draggedTab, targetIndex);
        }

        private void CommitTabReorder(TabItem tab, int newIndex)
        {
            int oldIndex = Items.IndexOf(tab);
            // Out-of-range or unchanged indexes are ignored.
            if (oldIndex < 0 || oldIndex == newIndex || newIndex < 0 || newIndex >= Items.Count)
                return;

            MoveTabWithinStrip(tab, oldIndex, newIndex);
        }

        /// <summary>
        /// Moves an existing tab within this strip without disposing/re-creating its
        /// markdown editor — so drag-reorder doesn't lose editor state.
        /// </summary>
        public void MoveTabWithinStrip(TabItem tab, int newIndex)
        {
            if (tab == null)
                return;
            int oldIndex = Items.IndexOf(tab);
            if (oldIndex >= 0)
                MoveTabWithinStrip(tab, oldIndex, newIndex);
        }

        public void MoveTabWithinStrip(TabItem tab, int oldIndex, int newIndex)
        {
            if (tab == null || oldIndex == newIndex || oldIndex < 0 || newIndex < 0 || newIndex >= Items.Count)
                return;

            bool wasSelected = ReferenceEquals(SelectedItem, tab);

            // Both flags make OnItemsChanged and OnSelectionChanged ignore the transient Remove
            // and Insert. The finally block ensures an exception cannot leave the control
            // permanently ignoring changes.
            _suppressSelectionUpdate = true;
            _isMovingTabInStrip = true;
            try
            {
                Items.RemoveAt(oldIndex);
                Items.Insert(newIndex, tab);

                // Removing the tab deselects it, so the previous selection is restored explicitly.
                if (wasSelected)
                    SelectedItem = tab;
            }
            finally
            {
                _isMovingTabInStrip = false;
                _suppressSelectionUpdate = false;
            }

            // Visibility is applied once here, after the flags are cleared, because it was skipped
            // during the move.
            UpdateSelectedContentVisibility();
            EnsureTabVisibleInStrip(tab);
        }

        private void ClearDragState()
        {
            if (IsMouseCaptured)
                ReleaseMouseCapture();

            if (_pressedTab != null)
            {
                if (_pressedTab.IsMouseCaptured)
                    _pressedTab.ReleaseMouseCapture();

                // The dragged tab's transform is dropped outright because it was never animated.
                _pressedTab.RenderTransform = null;
                if (_draggedTabHadLocalZIndex)
                    Panel.SetZIndex(_pressedTab, _draggedTabOriginalZIndex);
                else
                    _pressedTab.ClearValue(Panel.ZIndexProperty);
            }

            foreach (var item in Items)
            {
                if (item is not TabItem neighbor || ReferenceEquals(neighbor, _pressedTab))
                    continue;

                if (neighbor.RenderTransform is TranslateTransform transform)
                {
                    // Removing the animation first is required: an animated X value would
                    // otherwise keep overriding the property. The transform is then dropped
                    // entirely.
                    transform.BeginAnimation(TranslateTransform.XProperty, null);
                    neighbor.RenderTransform = null;
                }
            }

            _pressedTab = null;
            _draggedTabTransform = null;
            _isReordering = false;
            _dragStartedFromIcon = false;
            _dragOriginalIndex = -1;
            _dragTargetIndex = -1;
            _draggedTabHadLocalZIndex = false;
        }

        private static bool IsClickOnTabIcon(DependencyObject source, TabItem stopAt)
        {
            if (source == null)
                return false;

            var image = FindAncestor<Image>(source, stopAt);
            return image != null;
        }

        private static T FindAncestor<T>(DependencyObject current, DependencyObject stopAt = null)
            where T : DependencyObject
        {
            // The walk stops before reaching stopAt, so stopAt itself is never returned.
            while (current != null && !ReferenceEquals(current, stopAt))
            {
                if (current is T typed)
                    return typed;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Converts mouse wheel scroll to strip scroll
        /// </summary>
        private void HeaderScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_headerScrollViewer == null)
                return;

            // A positive wheel delta scrolls the strip left, and any other value scrolls right.
            // The wheel never scrolls the strip vertically.
            if (e.Delta > 0)
                _headerScrollViewer.LineLeft();
            else
                _headerScrollViewer.LineRight();

            e.Handled = true;
        }

        /// <summary>
        /// Double-click on empty tab-strip padding (Chrome-style “new tab”).
        /// </summary>
        private void HeaderScrollViewer_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            // Double-clicks on a tab are ignored; only empty strip space raises the event.
            if (e.OriginalSource is DependencyObject src && FindAncestor<TabItem>(src, this) != null)
                return;

            TabStripDoubleClicked?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }

        /// <summary>
        /// The close command can execute when
        /// <see cref="ShowDefaultCloseButtonProperty"/> is set to True and
        /// the parameter or the selected item is a TabItem.
        /// </summary>
        private void OnCloseTabCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ShowDefaultCloseButton &&
                           (e.Parameter is TabItem || SelectedItem is TabItem);
        }

        /// <summary>
        /// Closes the tab passed as command parameter, or the selected tab.
        /// </summary>
        private void OnCloseTabCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var tab = (e.Parameter as TabItem) ?? (SelectedItem as TabItem);
            if (tab != null)
                _ = ExecuteCloseTabAsync(tab);
        }

        /// <summary>
        /// Closes a tab: awaits <see cref="ClosingItemCallback"/> when set, then removes the tab
        /// from the strip unless the callback set Cancel.
        /// </summary>
        public async Task ExecuteCloseTabAsync(TabItem tab)
        {
            var args = new DocumentTabClosingEventArgs(this, tab);
            if (ClosingItemCallback != null)
                await ClosingItemCallback(args);

            if (!args.Cancel)
                Items.Remove(tab);
        }
        #endregion
    }
}
