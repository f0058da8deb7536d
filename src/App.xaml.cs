using System;
using System.IO;
using System.Windows;

namespace MarkdownMonster;

public partial class App : Application
{
    /// <summary>
    /// The executable's folder, which holds the pages the browsers show.
    /// </summary>
    public static string InitialStartDirectory { get; } = AppContext.BaseDirectory;

    /// <summary>
    /// Opens the main window with the files named on the command line, or one new empty document.
    /// </summary>
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        var window = new MainWindow();
        foreach (var file in e.Args)
            window.OpenDocument(Path.GetFullPath(file));

        if (e.Args.Length == 0)
            window.OpenDocument(null);

        window.Show();
    }
}
