/*
 * Drives ChatUiClient end to end against the TestServer fixture's ChatCompletionsServer. The
 * server's replies echo the prompt and report how many messages and images it received, so tests
 * can check both the answer and the JSON each request carried. The constructor points the static
 * mmApp configuration at a fresh temporary folder and installs an AppModel whose active and only
 * open editor holds "Document text". Dispose restores the folder setting and deletes the folder.
 * The server is a class fixture, so xUnit shares it across every test here and its recorded
 * requests pile up from test to test; the helpers filter them by prompt or by request kind.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MarkdownMonster;
using MarkdownMonster.Ai.ChatUi;
using Newtonsoft.Json.Linq;
using OpenAiServer;
using Westwind.AI.Configuration;
using Xunit;

namespace MarkdownEditor.Tests;

/// <summary>
/// ChatUiClient through the stand-in server: sending a prompt with its context, the history, the
/// chat title, the error path, and saving and loading a chat. The active document is a
/// MarkdownDocument in mmApp.Model; the common folder is a temporary one.
/// </summary>
public class ChatUiClientTests : IClassFixture<TestServer>, IDisposable
{
    /// <summary>
    /// Used both as file content and as pasted content; the same array is also the expected base64
    /// payload in the image test.
    /// </summary>
    private static readonly byte[] PngBytes = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0 };

    private readonly ChatCompletionsServer _server;
    /// <summary>
    /// Captured at construction so Dispose can put back the global setting that the constructor
    /// overwrites.
    /// </summary>
    private readonly string _originalCommonFolder = mmApp.Configuration.CommonFolder;
    /// <summary>
    /// xUnit creates a new instance for each test, so the GUID suffix gives every test its own
    /// folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ChatUiClientTests-" + Guid.NewGuid().ToString("N"));

    public ChatUiClientTests(TestServer fixture)
    {
        _server = fixture.Server;
        Directory.CreateDirectory(_folder);
        mmApp.Configuration.CommonFolder = _folder;

        // ContextItem(true) resolves to this text, and several expected messages, including the
        // changed-document theory, depend on this exact string.
        var editor = new MarkdownDocumentEditor(new MarkdownDocument { Filename = "doc.md", CurrentText = "Document text" });
        mmApp.Model = new AppModel { ActiveEditor = editor };
        // Registering the editor in OpenEditors as well lets the all-open-documents context item
        // find it.
        mmApp.Model.OpenEditors.Add(editor);
    }

    public void Dispose()
    {
        mmApp.Configuration.CommonFolder = _originalCommonFolder;
        // Recursive, since tests leave text, image and chat files in the folder.
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Every client targets the shared server's endpoint; passing an empty modelId makes the server
    /// reject the request.
    /// </summary>
    private ChatUiClient NewClient(string modelId = "test-model") =>
        new(new OpenAiConnection { Name = "Test", Endpoint = _server.Endpoint, ModelId = modelId });

    /// <summary>
    /// How many title requests named the prompt (a failed chat's title request may arrive late, so
    /// each test counts its own prompts).
    /// </summary>
    private int TitleRequests(string prompt) =>
        _server.RequestJsons.Count(r => r.Contains("summarizing editor") && r.Contains(prompt));

    /// <summary>
    /// The messages of the last chat request, leaving out the title requests.
    /// </summary>
    private JArray LastChatMessages() =>
        (JArray)_server.RequestJsons.Where(r => !r.Contains("summarizing editor")).Select(JObject.Parse).Last()["messages"];

    [Fact]
    public async Task Complete_SendsSystemPromptContextThenPrompt_AndKeepsHistory()
    {
        var client = NewClient();
        // The active-document item becomes its own user message, placed between the system prompt
        // and the prompt.
        client.ContextItems.Add(new ContextItem(true));

        var answer = await client.Complete("Hello", "Be brief.", includeHistory: true);

        Assert.Equal("Echo: Hello (messages: 3, images: 0)", answer);
        Assert.Equal(new[] { "system:Be brief.", "user:Current Document:\nDocument text", "user:Hello" },
            LastChatMessages().Select(m => $"{m["role"]}:{m["content"]}"));
        // Sending consumes the context items, so the next prompt carries no context unless items
        // are added again.
        Assert.Empty(client.ContextItems);

        answer = await client.Complete("Again", null, includeHistory: true);

        // Five messages: the earlier three, the assistant's answer and the new prompt; the null
        // system prompt adds no second system message.
        Assert.Equal("Echo: Again (messages: 5, images: 0)", answer);
        // The reply is appended to the client's history as its last entry.
        Assert.Equal(answer, client.AiHttpClient.ChatHistory.Last().content);
    }

    [Theory]
    [InlineData("Document text", "Hi")]
    [InlineData("Old text", "Hi\n\nDocument text")]
    public async Task Complete_SendsActiveDocumentAgainOnlyWhenChanged(string sentContent, string expectedPrompt)
    {
        var client = NewClient();
        // HasBeenAdded marks the document as already sent with sentContent. If that matches the
        // editor text, nothing is resent and the prompt goes alone. If it differs, the current
        // text is appended to the prompt after a blank line.
        var item = new ContextItem(true) { HasBeenAdded = true, Content = sentContent };
        client.ContextItems.Add(item);

        await client.Complete("Hi");

        Assert.Equal(expectedPrompt, (string)LastChatMessages().Last()["content"]);
        // In both cases the item's Content ends up as the editor text, so the next comparison is
        // made against what was last sent.
        Assert.Equal("Document text", item.Content);
    }

    [Theory]
    [InlineData("TextFile")]
    [InlineData("Url")]
    [InlineData("AllOpenDocuments")]
    public async Task Complete_SendsTextContextItemAheadOfPrompt(string kind)
    {
        var file = Path.Combine(_folder, "notes.txt");
        File.WriteAllText(file, "File text");
        // Each kind pairs an item with the exact message expected ahead of the prompt. A file
        // gives its contents under its path, a URL with web search on gives a page reference, and
        // all-open-documents gives each editor's text under its filename.
        var (item, expected) = kind switch
        {
            "TextFile" => (new ContextItem(file), $"\n\nIncluded file \"{file}\":\n\nFile text"),
            "Url" => (new ContextItem(false) { Filename = "https://example.com/page", WebSearchEnabled = true },
                "Web page to consider: https://example.com/page"),
            _ => (new ContextItem(false) { IsAllOpenDocuments = true }, "\n\nOpen Document File \"doc.md\":\nDocument text")
        };
        var client = NewClient();
        client.ContextItems.Add(item);

        await client.Complete("Hi");

        Assert.Equal(new[] { expected, "Hi" }, LastChatMessages().Select(m => (string)m["content"]));
        Assert.Empty(client.ContextItems);
    }

    [Fact]
    public async Task Complete_SendsNoSelectionMessage_WhenEditorHasNoSelection()
    {
        var client = NewClient();
        // With nothing selected in the editor, the selection item adds no message, yet it is still
        // removed from the list.
        client.ContextItems.Add(new ContextItem(false) { IsSelection = true });

        await client.Complete("Hi");

        Assert.Equal(new[] { "Hi" }, LastChatMessages().Select(m => (string)m["content"]));
        Assert.Empty(client.ContextItems);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Complete_SendsImageFileOrPastedImageAsImagePart(bool pasted)
    {
        var file = Path.Combine(_folder, "picture.png");
        File.WriteAllBytes(file, PngBytes);
        var client = NewClient();
        // Both branches must produce the same data URL, so FromFile on an image file has to carry
        // its bytes in BinaryContent just as a pasted item does.
        client.ContextItems.Add(pasted ? new ContextItem(false) { BinaryContent = PngBytes } : await ContextItem.FromFile(file, false));

        var answer = await client.Complete("What is it?");

        // Two messages: the first holds the image part and the second holds the prompt, with no
        // system prompt.
        Assert.Equal("Echo: What is it? (messages: 2, images: 1)", answer);
        Assert.Equal("data:image/png;base64," + Convert.ToBase64String(PngBytes),
            (string)LastChatMessages()[0]["content"][0]["image_url"]["url"]);
    }

    [Fact]
    public void ContextImages_IsRaisedWhenAReplacedContextItemsCollectionChanges()
    {
        var client = NewClient();
        // Replacing the collection must move the change subscription to the new one; a single Add
        // should raise exactly one ContextImages notification.
        client.ContextItems = new();
        var raised = 0;
        client.PropertyChanged += (s, e) => raised += e.PropertyName == nameof(client.ContextImages) ? 1 : 0;

        client.ContextItems.Add(new ContextItem(false) { BinaryContent = PngBytes });

        Assert.Equal(1, raised);
    }

    [Fact]
    public async Task Complete_AsksTitleOnFirstPromptOnly_AndAgainAfterClear()
    {
        var client = NewClient();

        await client.Complete("First question", null, includeHistory: true);
        await client.Complete("Second question", null, includeHistory: true);

        // Only the first prompt of a chat triggers a title request; the second finds a title
        // already set.
        Assert.Equal(1, TitleRequests("First question"));
        Assert.Equal(0, TitleRequests("Second question"));
        // The title request is echoed too, so ChatTitle starts with the echoed summarizing
        // instruction and contains the first prompt.
        Assert.StartsWith("Echo: Summarize the following prompt", client.ChatTitle);
        Assert.Contains("First question", client.ChatTitle);

        // Clear resets the title, so the next prompt asks for one again.
        client.Clear();
        await client.Complete("New chat", null, includeHistory: true);

        Assert.Equal(1, TitleRequests("New chat"));
        Assert.Contains("New chat", client.ChatTitle);
    }

    [Fact]
    public async Task Complete_ReturnsNullWithClientError_WhenServerRejects()
    {
        var client = NewClient(modelId: "");

        var answer = await client.Complete("Hi", null, includeHistory: true);

        // A rejected prompt leaves no trace: no answer, the server's message in ErrorMessage, no
        // title yet and an empty history.
        Assert.Null(answer);
        Assert.Equal("You must provide a model parameter.", client.ErrorMessage);
        Assert.Null(client.ChatTitle);
        Assert.Empty(client.AiHttpClient.ChatHistory);
    }

    [Fact]
    public async Task SaveChatThenLoadChat_RestoresHistory_AndAsksNoTitle()
    {
        var client = NewClient();
        await client.Complete("Remember this", "Be brief.", includeHistory: true);
        var file = Path.Combine(_folder, "chat.json");

        // SaveChat returns the path it wrote to.
        Assert.Equal(file, await client.SaveChat(file));

        var loaded = NewClient();
        // A fresh client loads the file, and its role and content pairs must match the saved ones
        // in order.
        Assert.True(loaded.LoadChat(file));
        Assert.Equal(client.AiHttpClient.ChatHistory.Select(m => (m.role, m.content)),
            loaded.AiHttpClient.ChatHistory.Select(m => (m.role, m.content)));

        var answer = await loaded.Complete("And now?", null, includeHistory: true);

        // Four messages: the saved system prompt, "Remember this" and its answer, plus "And now?".
        Assert.Equal("Echo: And now? (messages: 4, images: 0)", answer);
        // A loaded chat already has history, so no title request is made and ChatTitle stays null.
        Assert.Equal(0, TitleRequests("And now?"));
        Assert.Null(loaded.ChatTitle);
    }

    [Fact]
    public async Task SaveChat_WithNothingToSave_ReturnsNullAndSaysSo()
    {
        var client = NewClient();

        // With an empty history and no filename, SaveChat writes nothing, returns null and sets
        // ErrorMessage.
        Assert.Null(await client.SaveChat());
        Assert.Equal("Nothing to save.", client.ErrorMessage);
    }
}
