// A small stand-in for an OpenAI-compatible chat server, for tests and local tries: it answers
// chat-completions requests from the request itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OpenAiServer;

/// <summary>
/// Listens on http://127.0.0.1:{port}/ and answers POST requests to any path ending in
/// /chat/completions with "Echo: {last user text} (messages: N, images: M)".
/// </summary>
public class ChatCompletionsServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly List<string> _requestJsons = new();

    /// <summary>Binds to 127.0.0.1 at the port; Start begins listening.</summary>
    public ChatCompletionsServer(int port)
    {
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    /// <summary>The port it listens on.</summary>
    public int Port { get; }

    /// <summary>The base URL to use as a connection's Endpoint.</summary>
    public string Endpoint => $"http://127.0.0.1:{Port}/v1";

    /// <summary>A copy of all chat-completions request bodies received, in order.</summary>
    public List<string> RequestJsons
    {
        get { lock (_requestJsons) return _requestJsons.ToList(); }
    }

    /// <summary>
    /// Starts listening; requests are answered in the background until Dispose.
    /// </summary>
    public void Start()
    {
        _listener.Start();
        Task.Run(AcceptRequests);
    }

    /// <summary>
    /// Stops listening.
    /// </summary>
    public void Dispose()
    {
        _listener.Close();
    }

    private async Task AcceptRequests()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => HandleRequest(context));
        }
    }

    private void HandleRequest(HttpListenerContext context)
    {
        var request = context.Request;
        if (request.HttpMethod != "POST" || !request.Url.AbsolutePath.TrimEnd('/').EndsWith("/chat/completions"))
        {
            WriteJson(context.Response, 404, Error($"No route for {request.HttpMethod} {request.Url.AbsolutePath}."));
            return;
        }

        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            body = reader.ReadToEnd();
        lock (_requestJsons)
            _requestJsons.Add(body);

        JObject json = null;
        try { json = JObject.Parse(body); }
        catch (JsonException) { }
        var model = json?["model"]?.ToString();
        var messages = json?["messages"] as JArray;
        if (json == null || string.IsNullOrEmpty(model) || messages == null || messages.Count == 0)
        {
            var message = json == null ? "The request body is not valid JSON."
                : string.IsNullOrEmpty(model) ? "You must provide a model parameter."
                : "'messages' must be a non-empty array.";
            WriteJson(context.Response, 400, Error(message));
            return;
        }

        var parts = messages.Select(m => m["content"]).OfType<JArray>().SelectMany(p => p).ToList();
        int images = parts.Count(p => (string)p["type"] == "image_url");
        var lastUser = messages.LastOrDefault(m => (string)m["role"] == "user");
        var content = $"Echo: {MessageText(lastUser)} (messages: {messages.Count}, images: {images})";

        WriteJson(context.Response, 200, new JObject
        {
            ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            ["object"] = "chat.completion",
            ["model"] = model,
            ["choices"] = new JArray(new JObject
            {
                ["index"] = 0,
                ["message"] = new JObject { ["role"] = "assistant", ["content"] = content },
                ["finish_reason"] = "stop"
            })
        });
    }

    /// <summary>
    /// The text of a message: its string content, or the text parts of its content array joined.
    /// </summary>
    private static string MessageText(JToken message)
    {
        var content = message?["content"];
        if (content is JArray parts)
            return string.Join("\n", parts.Where(p => (string)p["type"] == "text").Select(p => (string)p["text"]));
        return content?.Type == JTokenType.String ? (string)content : string.Empty;
    }

    private static JObject Error(string message) =>
        new() { ["error"] = new JObject { ["message"] = message, ["type"] = "invalid_request_error" } };

    private static void WriteJson(HttpListenerResponse response, int statusCode, JObject json)
    {
        var bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
        response.StatusCode = statusCode;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }
}
