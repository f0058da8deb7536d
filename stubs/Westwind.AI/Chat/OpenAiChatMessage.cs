// Stands in for the maker's AI library (Westwind.AI): only the members this program calls.
using Newtonsoft.Json;

namespace Westwind.AI.Chat;

/// <summary>
/// One chat message; a message with an ImageUrl is sent as an image part (plus its text, if any).
/// </summary>
public class OpenAiChatMessage
{
    /// <summary>Role of the sender: system, user or assistant.</summary>
    public string role { get; set; } = "user";

    /// <summary>Text of the message.</summary>
    public string content { get; set; }

    /// <summary>Same as content.</summary>
    [JsonIgnore]
    public string Text
    {
        get => content;
        set => content = value;
    }

    /// <summary>An image as an http(s) or data: URL.</summary>
    public string ImageUrl { get; set; }
}
