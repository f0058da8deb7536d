// Stands in for the maker's AI library (Westwind.AI): only the members this program calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Westwind.AI.Configuration;

namespace Westwind.AI.Chat;

/// <summary>
/// Sends OpenAI chat-completions requests over HTTP and keeps a chat history.
/// </summary>
public class OpenAiHttpClient
{
    static readonly HttpClient Http = new();

    /// <summary>Sends through the given connection.</summary>
    public OpenAiHttpClient(IOpenAiConnection connection)
    {
        Connection = connection;
    }

    /// <summary>Endpoint, key and model the requests use.</summary>
    public IOpenAiConnection Connection { get; set; }

    /// <summary>Messages and replies of the conversation so far.</summary>
    public List<OpenAiChatMessage> ChatHistory { get; set; } = new();

    /// <summary>Sent as the User-Agent header.</summary>
    public string ApplicationName { get; set; }

    /// <summary>Why the last request failed; null after a success.</summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    /// Sends a prompt, preceded by the system prompt when one is given, without the chat history.
    /// Returns the reply text or null with ErrorMessage set.
    /// </summary>
    public Task<string> GetChatAiResponse(string prompt, string systemPrompt = null)
    {
        var messages = new List<OpenAiChatMessage>();
        if (!string.IsNullOrEmpty(systemPrompt))
            messages.Add(new OpenAiChatMessage { role = "system", content = systemPrompt });
        messages.Add(new OpenAiChatMessage { role = "user", content = prompt });
        return GetChatAiResponse(messages);
    }

    /// <summary>
    /// Sends the messages, after ChatHistory when <paramref name="includeHistory"/> is set; then, on
    /// success, appends them and the reply to ChatHistory. Returns the reply text or null with
    /// ErrorMessage set.
    /// </summary>
    public async Task<string> GetChatAiResponse(List<OpenAiChatMessage> messages, bool includeHistory = false)
    {
        var sent = includeHistory ? ChatHistory.Concat(messages).ToList() : messages;
        var result = await SendRequest(sent);
        if (result != null && includeHistory)
        {
            ChatHistory.AddRange(messages);
            ChatHistory.Add(new OpenAiChatMessage { role = "assistant", content = result });
        }
        return result;
    }

    private async Task<string> SendRequest(List<OpenAiChatMessage> messages)
    {
        ErrorMessage = null;
        try
        {
            var body = new JObject
            {
                ["model"] = Connection.ModelId,
                ["messages"] = new JArray(messages.Select(ToRequestMessage))
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, Connection.Endpoint.TrimEnd('/') + "/chat/completions")
            {
                Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrEmpty(Connection.ApiKey))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Connection.ApiKey);
            if (!string.IsNullOrEmpty(ApplicationName))
                request.Headers.TryAddWithoutValidation("User-Agent", ApplicationName);

            using var response = await Http.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                string message = null;
                try { message = (string)JObject.Parse(json).SelectToken("error.message"); }
                catch (JsonException) { }
                ErrorMessage = message ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";
                return null;
            }

            var content = (string)JObject.Parse(json).SelectToken("choices[0].message.content");
            if (content == null)
                ErrorMessage = "The response holds no message content.";
            return content;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// The wire form of a message: content is a string, or for an image message an array of a text
    /// part (when there is text) and an image_url part.
    /// </summary>
    private static JObject ToRequestMessage(OpenAiChatMessage message)
    {
        if (string.IsNullOrEmpty(message.ImageUrl))
            return new JObject { ["role"] = message.role, ["content"] = message.content };

        var parts = new JArray();
        if (!string.IsNullOrEmpty(message.content))
            parts.Add(new JObject { ["type"] = "text", ["text"] = message.content });
        parts.Add(new JObject { ["type"] = "image_url", ["image_url"] = new JObject { ["url"] = message.ImageUrl } });
        return new JObject { ["role"] = message.role, ["content"] = parts };
    }
}
