using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace MarkdownMonster.Controls.Workspace;

/// <summary>
/// Transparent, topmost window laid over the whole virtual screen during a tab drag. It shows
/// where the tab would land and a badge near the cursor; it never takes focus or mouse input.
/// </summary>
public class DockOverlayWindow : Window
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hwnd, int index, int newLong);

    private readonly Canvas _canvas = new();
    private readonly Border _preview;
    private readonly Border _badge;
    private readonly TextBlock _badgeTitle;
    private readonly TextBlock _badgeText;

    public DockOverlayWindow()
    {
        AllowsTransparency = true;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;

        _preview = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x40, 0x1E, 0x78, 0xD7)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xC0, 0x1E, 0x78, 0xD7)),
            BorderThickness = new Thickness(2),
            Visibility = Visibility.Collapsed
        };

        _badgeTitle = new TextBlock { FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
        _badgeText = new TextBlock { Foreground = Brushes.Gainsboro };
        var badgePanel = new StackPanel();
        badgePanel.Children.Add(_badgeTitle);
        badgePanel.Children.Add(_badgeText);
        _badge = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x30, 0x30, 0x30)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4, 8, 4),
            Child = badgePanel,
            Visibility = Visibility.Collapsed
        };

        _canvas.Children.Add(_preview);
        _canvas.Children.Add(_badge);
        Content = _canvas;
    }

    /// <summary>
    /// WS_EX_TRANSPARENT lets mouse hit-tests, and the coordinator's WindowFromPoint, pass through
    /// the painted preview to the window below.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        nint hwnd = new WindowInteropHelper(this).Handle;
        SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT);
    }

    /// <summary>
    /// Covers all monitors, so screen DIPs map onto the canvas by subtracting Left and Top.
    /// </summary>
    public void PositionOverVirtualScreen()
    {
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
    }

    /// <summary>
    /// Sets the title of the dragged document shown in the badge.
    /// </summary>
    public void SetDragTitle(string title) => _badgeTitle.Text = title;

    public void HideDropPreview() => _preview.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Highlights a whole in-app drop target.
    /// </summary>
    public void ShowExternalTargetPreview(Rect screenRectDip) => ShowPreview(screenRectDip);

    /// <summary>
    /// Highlights the half of the pane a split would give the tab, or the whole pane for Center.
    /// allowSplit is already reflected in direction (only Center or None without a split).
    /// </summary>
    public void ShowPaneDockPreview(Rect paneRectDip, DockDirection direction, bool allowSplit)
    {
        double halfWidth = paneRectDip.Width / 2;
        double halfHeight = paneRectDip.Height / 2;
        Rect? rect = direction switch
        {
            DockDirection.Left => new Rect(paneRectDip.Left, paneRectDip.Top, halfWidth, paneRectDip.Height),
            DockDirection.Right => new Rect(paneRectDip.Left + halfWidth, paneRectDip.Top, halfWidth, paneRectDip.Height),
            DockDirection.Top => new Rect(paneRectDip.Left, paneRectDip.Top, paneRectDip.Width, halfHeight),
            DockDirection.Bottom => new Rect(paneRectDip.Left, paneRectDip.Top + halfHeight, paneRectDip.Width, halfHeight),
            DockDirection.Center => paneRectDip,
            _ => null
        };

        if (rect.HasValue)
            ShowPreview(rect.Value);
        else
            HideDropPreview();
    }

    /// <summary>
    /// Shows the drag title and the hint text just below and right of the cursor; a null text
    /// hides the badge.
    /// </summary>
    public void UpdateBadge(Point cursorDip, string text)
    {
        if (text == null)
        {
            _badge.Visibility = Visibility.Collapsed;
            return;
        }

        _badgeText.Text = text;
        Canvas.SetLeft(_badge, cursorDip.X - Left + 16);
        Canvas.SetTop(_badge, cursorDip.Y - Top + 20);
        _badge.Visibility = Visibility.Visible;
    }

    private void ShowPreview(Rect screenRectDip)
    {
        Canvas.SetLeft(_preview, screenRectDip.Left - Left);
        Canvas.SetTop(_preview, screenRectDip.Top - Top);
        _preview.Width = screenRectDip.Width;
        _preview.Height = screenRectDip.Height;
        _preview.Visibility = Visibility.Visible;
    }
}
