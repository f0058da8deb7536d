using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Westwind.AI.Configuration;

namespace MarkdownMonster.Ai.Configuration;

/// <summary>
/// The chat's connection configuration: all connections, the active one, and the chat connections
/// among them.
/// </summary>
public class MarkdownMonsterOpenAiConfiguration : OpenAiConnectionConfiguration
{
    /// <summary>
    /// The connections used for chat completions: all but the image-generation ones.
    /// </summary>
    [JsonIgnore]
    public List<OpenAiConnection> CompletionConnections => Connections.Where(c => !c.IsImageGeneration).ToList();
}
