using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MarkdownMonster.Windows;

/// <summary>
/// Small notification windows shown inside the application.
/// </summary>
public static class WindowsNotifications
{
    /// <summary>
    /// Kind of an in-app notification.
    /// </summary>
    public enum NotificationInAppTypes
    {
        Info
    }

    /// <summary>
    /// Shows a small non-modal window with the title and message over the owner (the main window
    /// when none is given, else the screen centre). It closes when clicked or after timeout
    /// milliseconds; a timeout of -1 keeps it open until clicked.
    /// </summary>
    public static void ShowInAppNotifications(string title, string message,
        NotificationInAppTypes type = NotificationInAppTypes.Info, int timeout = 3000,
        bool playSound = false, object icon = null, Window owner = null)
    {
        owner ??= mmApp.Window;

        var text = new StackPanel { Margin = new Thickness(12) };
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 5) });
        text.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });

        var window = new Window
        {
            Title = title,
            Content = text,
            Width = 350,
            SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            BorderThickness = new Thickness(1),
            BorderBrush = SystemColors.ActiveBorderBrush,
            Background = SystemColors.InfoBrush,
            Foreground = SystemColors.InfoTextBrush,
            Owner = owner,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
        };
        window.MouseLeftButtonUp += (s, e) => window.Close();

        if (timeout > 0)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(timeout) };
            timer.Tick += (s, e) => window.Close();
            window.Closed += (s, e) => timer.Stop();
            timer.Start();
        }

        window.Show();
    }
}
