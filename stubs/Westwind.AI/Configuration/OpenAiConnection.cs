// Stands in for the maker's AI library (Westwind.AI): only the members this program calls.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Westwind.AI.Configuration;

/// <summary>
/// Where and how to reach an OpenAI-compatible service.
/// </summary>
public interface IOpenAiConnection
{
    /// <summary>Display name of the connection.</summary>
    string Name { get; set; }

    /// <summary>Base URL of the API, e.g. https://api.openai.com/v1.</summary>
    string Endpoint { get; set; }

    /// <summary>API key sent as a Bearer token; empty sends none.</summary>
    string ApiKey { get; set; }

    /// <summary>Model sent with each request.</summary>
    string ModelId { get; set; }

    /// <summary>True for an image-generation connection, false for a chat connection.</summary>
    bool IsImageGeneration { get; set; }
}

/// <summary>
/// A named connection to an OpenAI-compatible service.
/// </summary>
public class OpenAiConnection : IOpenAiConnection
{
    /// <inheritdoc />
    public string Name { get; set; }

    /// <inheritdoc />
    public string Endpoint { get; set; }

    /// <inheritdoc />
    public string ApiKey { get; set; }

    /// <inheritdoc />
    public string ModelId { get; set; }

    /// <inheritdoc />
    public bool IsImageGeneration { get; set; }

    /// <summary>
    /// The connection's Name, as shown in lists.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// A list of connections and which one is active.
/// </summary>
public class OpenAiConnectionConfiguration
{
    /// <summary>All configured connections.</summary>
    public List<OpenAiConnection> Connections { get; set; } = new();

    /// <summary>Index of the active connection in Connections.</summary>
    public int ActiveConnectionIndex { get; set; }

    /// <summary>
    /// The connection at ActiveConnectionIndex; the first one when the index is out of range, null
    /// when there is none.
    /// </summary>
    [JsonIgnore]
    public OpenAiConnection ActiveConnection
    {
        get
        {
            if (Connections == null || Connections.Count < 1)
                return null;
            if (ActiveConnectionIndex < 0 || ActiveConnectionIndex >= Connections.Count)
                return Connections[0];
            return Connections[ActiveConnectionIndex];
        }
    }
}
