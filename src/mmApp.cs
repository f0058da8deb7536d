using System.IO;
using System.Windows;
using MarkdownMonster.Configuration;
using Westwind.AI.Configuration;

namespace MarkdownMonster;

/// <summary>
/// Application-wide state: the main window, the document model, the configuration and the
/// constants that the AI features read. Set up by App before any window opens.
/// </summary>
public static class mmApp
{
    public static MainWindow Window { get; set; }

    public static AppModel Model { get; set; } = new AppModel();

    public static ApplicationConfiguration Configuration { get; set; } = new ApplicationConfiguration();

    public static ApplicationConstants Constants { get; } = new ApplicationConstants();

    /// <summary>
    /// The AI connection that the chat last switched to.
    /// </summary>
    public static OpenAiConnection OpenAiConnection { get; set; }

    /// <summary>
    /// Gives a window the application's look: the main window's background and foreground when
    /// one is open. Inverted icons are for dark toolbars, which this theme doesn't use.
    /// </summary>
    public static void SetThemeWindowOverride(Window window, bool useInvertedIcons)
    {
        if (window == null || Window == null || ReferenceEquals(window, Window))
            return;

        window.Background = Window.Background;
        window.Foreground = Window.Foreground;
    }
}

public class ApplicationConstants
{
    /// <summary>
    /// Sent as the User-Agent of AI requests.
    /// </summary>
    public string AiApplicationName { get; set; } = "MarkdownEditor";

    public string AiChatHistoryPath => Path.Combine(mmApp.Configuration.CommonFolder, "AiChatHistory");
}
