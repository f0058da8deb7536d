using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Westwind.AI.Configuration;

namespace MarkdownMonster.Ai.Configuration;

/// <summary>
/// Model of an AiConnectionConfigurationControl: the configured connections of one kind (chat or
/// image generation), edited in place, and their validation.
/// </summary>
public class AiConnectionConfigurationModel
{
    public AiConnectionConfigurationModel(bool isImageGeneration)
    {
        Connections = OpenAiAddinConfiguration.Current.Connections.Connections
            .Where(c => c.IsImageGeneration == isImageGeneration)
            .ToList();
        SelectedConnection = Connections.FirstOrDefault();
    }

    public List<OpenAiConnection> Connections { get; }

    public OpenAiConnection SelectedConnection { get; set; }

    /// <summary>
    /// The problems found by the last Validate(), one line each, naming the connection and field.
    /// </summary>
    public string ValidationErrors { get; private set; }

    /// <summary>
    /// Checks every connection of this kind: Name, Endpoint (an absolute http or https URL) and
    /// ModelId are required. The ApiKey may be empty, as local servers need none.
    /// </summary>
    public bool Validate()
    {
        var errors = new StringBuilder();
        for (int i = 0; i < Connections.Count; i++)
        {
            var connection = Connections[i];
            var label = string.IsNullOrWhiteSpace(connection.Name) ? $"Connection {i + 1}" : connection.Name;

            if (string.IsNullOrWhiteSpace(connection.Name))
                errors.AppendLine($"{label}: Name is missing.");
            if (string.IsNullOrWhiteSpace(connection.Endpoint))
                errors.AppendLine($"{label}: Endpoint is missing.");
            else if (!Uri.TryCreate(connection.Endpoint, UriKind.Absolute, out var uri) ||
                     uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                errors.AppendLine($"{label}: Endpoint is not an absolute http or https URL.");
            if (string.IsNullOrWhiteSpace(connection.ModelId))
                errors.AppendLine($"{label}: ModelId is missing.");
        }

        ValidationErrors = errors.ToString();
        return ValidationErrors.Length == 0;
    }
}
