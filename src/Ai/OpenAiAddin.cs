using MarkdownMonster.Ai.Configuration;

namespace MarkdownMonster.Ai;

/// <summary>
/// Entry point of the AI features: gives the chat and the settings access to their configuration.
/// </summary>
public class OpenAiAddin
{
    public static OpenAiAddin Current { get; } = new OpenAiAddin();

    /// <summary>
    /// The AI configuration in use, read on first use.
    /// </summary>
    public OpenAiAddinConfiguration Configuration => OpenAiAddinConfiguration.Current;
}
