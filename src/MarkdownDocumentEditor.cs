using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Westwind.WebView.Wpf;

namespace MarkdownMonster;

/// <summary>
/// Shows a MarkdownDocument in a WebView2 page with a textarea. The TabItem that hosts the
/// editor's view keeps the editor in its Tag.
/// </summary>
public class MarkdownDocumentEditor
{
    public MarkdownDocumentEditor(MarkdownDocument document)
    {
        MarkdownDocument = document;
    }

    public MarkdownDocument MarkdownDocument { get; set; }

    public WebView2 WebBrowser { get; private set; }

    public EditorJsInterop JsInterop { get; private set; }

    /// <summary>
    /// Creates the browser that shows the document. The page reads the text from the host object
    /// once it loads and hands every edit back to MarkdownDocument.CurrentText.
    /// </summary>
    public WebView2 CreateEditorView()
    {
        WebBrowser = new WebView2();
        JsInterop = new EditorJsInterop(WebBrowser, this);
        var handler = new WebViewHandler(WebBrowser)
        {
            HostWebRootFolder = Path.Combine(App.InitialStartDirectory, "EditorHtml"),
            HostWebHostNameForFolder = "markdowneditor.app",
            JsInterop = JsInterop,
            HostObject = JsInterop,
            HostObjectName = "dotnet"
        };
        _ = handler.Navigate("https://markdowneditor.app/Editor.html");
        return WebBrowser;
    }

    /// <summary>
    /// The text selected in the editor, or null when the editor has no view.
    /// </summary>
    public async Task<string> GetSelection()
    {
        if (JsInterop == null)
            return null;

        return await JsInterop.GetSelection();
    }

    /// <summary>
    /// Lays the browser out again, as after it moved to another pane or window.
    /// </summary>
    public void ResizeWindow()
    {
        WebBrowser?.InvalidateMeasure();
        WebBrowser?.UpdateLayout();
    }
}

/// <summary>
/// Its public methods are callable from the editor page through the "dotnet" host object. Calls
/// into the page target window.editor.
/// </summary>
public class EditorJsInterop : BaseJavaScriptInterop
{
    private readonly MarkdownDocumentEditor _editor;

    public EditorJsInterop(WebView2 webBrowser, MarkdownDocumentEditor editor)
        : base(webBrowser, "window.editor")
    {
        _editor = editor;
    }

    public string GetText() => _editor.MarkdownDocument.CurrentText ?? string.Empty;

    public void SetText(string text) => _editor.MarkdownDocument.CurrentText = text;

    public async Task<string> GetSelection()
    {
        return JsonConvert.DeserializeObject<string>(await InvokeAsync("getSelection"));
    }
}
