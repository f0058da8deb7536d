using System.Windows;
using System.Windows.Media;

namespace MarkdownMonster.Windows;

/// <summary>
/// Helpers for windows and their visual trees.
/// </summary>
public static class WindowUtilities
{
    /// <summary>
    /// The nearest ancestor of type T in the visual tree, or null when there is none.
    /// </summary>
    public static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
    {
        var parent = VisualTreeHelper.GetParent(current);
        while (parent != null && parent is not T)
            parent = VisualTreeHelper.GetParent(parent);
        return parent as T;
    }

    /// <summary>
    /// The color of a solid brush as a System.Drawing color; any other brush, or none, gives white.
    /// </summary>
    public static System.Drawing.Color BrushToColor(Brush brush)
    {
        if (brush is not SolidColorBrush solid)
            return System.Drawing.Color.White;

        var color = solid.Color;
        return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
    }
}
