using System;
using System.IO;

namespace MarkdownMonster.Configuration;

public class ApplicationConfiguration
{
    /// <summary>
    /// The per-user folder that holds the configuration files and the saved chats.
    /// </summary>
    public string CommonFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MarkdownEditor");
}
