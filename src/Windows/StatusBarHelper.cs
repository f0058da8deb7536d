using System.Windows.Controls;
using FontAwesome6.Fonts;

namespace MarkdownMonster.Windows;

/// <summary>
/// Holds a window's status bar parts: the status text and its icon.
/// </summary>
public class StatusBarHelper
{
    public StatusBarHelper(TextBlock statusText, ImageAwesome statusIcon)
    {
        StatusText = statusText;
        StatusIcon = statusIcon;
    }

    public TextBlock StatusText { get; }

    public ImageAwesome StatusIcon { get; }
}
