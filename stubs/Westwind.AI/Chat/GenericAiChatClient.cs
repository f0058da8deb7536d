// Stands in for the maker's AI library (Westwind.AI): only the members this program calls.
using System.Collections.Generic;
using System.Threading.Tasks;
using Westwind.AI.Configuration;

namespace Westwind.AI.Chat;

/// <summary>
/// A chat client over one connection that keeps its last error.
/// </summary>
public class GenericAiChatClient
{
    /// <summary>Uses the configuration's active connection.</summary>
    public GenericAiChatClient(OpenAiConnectionConfiguration config) : this(config.ActiveConnection)
    {
    }

    /// <summary>Uses the given connection.</summary>
    public GenericAiChatClient(IOpenAiConnection connection)
    {
        Connection = connection;
        AiHttpClient = new OpenAiHttpClient(connection);
    }

    /// <summary>The HTTP client that sends the requests and holds the chat history.</summary>
    public OpenAiHttpClient AiHttpClient { get; set; }

    /// <summary>The connection this client was made for.</summary>
    public IOpenAiConnection Connection { get; set; }

    /// <summary>The last error; null when there is none.</summary>
    public string ErrorMessage { get; set; }

    /// <summary>Sets ErrorMessage; null clears it.</summary>
    public void SetError(string message)
    {
        ErrorMessage = message;
    }

    /// <summary>
    /// Sends the prompt, after the system prompt when one is given and after the chat history when
    /// <paramref name="includeHistory"/> is set. Returns the reply or null with ErrorMessage set.
    /// </summary>
    public virtual async Task<string> Complete(string prompt, string systemPrompt = null, bool includeHistory = false)
    {
        var messages = new List<OpenAiChatMessage>();
        if (!string.IsNullOrEmpty(systemPrompt))
            messages.Add(new OpenAiChatMessage { role = "system", content = systemPrompt });
        messages.Add(new OpenAiChatMessage { role = "user", content = prompt });

        var result = await AiHttpClient.GetChatAiResponse(messages, includeHistory);
        if (result == null)
            SetError(AiHttpClient.ErrorMessage);
        return result;
    }
}
