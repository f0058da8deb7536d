using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using Westwind.AI.Configuration;
using Westwind.Utilities;

namespace MarkdownMonster.Ai.Configuration;

/// <summary>
/// The AI settings: the connections and the default system prompt, stored as OpenAiAddin.json in
/// the common folder.
/// </summary>
public class OpenAiAddinConfiguration
{
    private static OpenAiAddinConfiguration _current;

    /// <summary>
    /// The configuration in use: read on first use from the settings file, or the defaults (one chat
    /// and one image-generation connection) when there is no readable file.
    /// </summary>
    public static OpenAiAddinConfiguration Current
    {
        get => _current ??= JsonSerializationUtils.DeserializeFromFile<OpenAiAddinConfiguration>(ConfigurationFile)
                            ?? CreateDefault();
        set => _current = value;
    }

    private static string ConfigurationFile => Path.Combine(mmApp.Configuration.CommonFolder, "OpenAiAddin.json");

    public MarkdownMonsterOpenAiConfiguration Connections { get; set; } = new();

    public string DefaultSystemPrompt { get; set; }

    /// <summary>
    /// Writes the configuration to the settings file, creating the common folder if needed.
    /// Returns false when the folder can't be made or the file can't be written.
    /// </summary>
    public bool Write()
    {
        try
        {
            Directory.CreateDirectory(mmApp.Configuration.CommonFolder);
        }
        catch
        {
            return false;
        }

        return JsonSerializationUtils.SerializeToFile(this, ConfigurationFile, formatJsonOutput: true);
    }

    private static OpenAiAddinConfiguration CreateDefault() => new()
    {
        Connections = new MarkdownMonsterOpenAiConfiguration
        {
            Connections = new List<OpenAiConnection>
            {
                new() { Name = "OpenAI", Endpoint = "https://api.openai.com/v1", ModelId = "gpt-4o-mini" },
                new() { Name = "OpenAI Images", Endpoint = "https://api.openai.com/v1", ModelId = "dall-e-3", IsImageGeneration = true }
            }
        },
        DefaultSystemPrompt = "You are a helpful assistant for writing Markdown documents. " +
                              "Answer in Markdown, clearly and concisely."
    };
}

/// <summary>
/// Holds OpenAiAddinConfiguration.AiIcon. The icon is declared outside that class so the serialized
/// configuration class names no WPF type and loads where WPF doesn't exist, as in the tests.
/// </summary>
public static class OpenAiAddinConfigurationIcon
{
    private static ImageSource _aiIcon;

    extension(OpenAiAddinConfiguration)
    {
        /// <summary>
        /// Icon of the AI windows, a small drawn sparkle made on first read.
        /// </summary>
        public static ImageSource AiIcon => _aiIcon ??= CreateAiIcon();
    }

    private static ImageSource CreateAiIcon()
    {
        var sparkle = Geometry.Parse("M8,0 L10,6 L16,8 L10,10 L8,16 L6,10 L0,8 L6,6 Z");
        var icon = new DrawingImage(new GeometryDrawing(Brushes.SteelBlue, null, sparkle));
        icon.Freeze();
        return icon;
    }
}
