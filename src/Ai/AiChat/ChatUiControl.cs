/*
 * Hosts the chat page in a WebView2 browser and connects it to a ChatUiViewModel through a
 * ChatUiJsInterop. .NET calls page functions such as addMessage, and the page calls back into the
 * same interop object. To send a prompt, the control first echoes it into the page and marks the
 * page busy. The view model then runs the completion, and the control renders the returned
 * Markdown to HTML with Markdig, or shows the client's error message instead. Context items come
 * from the option buttons, pasted clipboard images and dropped files or URLs, and are collected in
 * Model.ChatClient.ContextItems. ContextItemToImageSourceConverter turns such an item into a
 * bitmap preview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FontAwesome6;
using Markdig;
using MarkdownMonster.Ai.ChatUi;
using MarkdownMonster.Utilities;
using MarkdownMonster.Windows;
using Westwind.AI.Configuration;
using MarkdownMonster.Ai.Configuration;
using Westwind.Utilities;
using Westwind.WebView.Wpf;

namespace MarkdownMonster.Ai.AiChat;

public partial class ChatUiControl : UserControl
{

    /// <summary>
    /// Created in the constructor and also used as DataContext. The same instance is handed to the
    /// interop, so page callbacks search the same ReceivedChatMessages.
    /// </summary>
    public ChatUiViewModel Model { get; set; }

    /// <summary>
    /// Looked up on the main window at every access, and null when there is no main window, so
    /// callers use ?. on it.
    /// </summary>
    private VoiceDictationWinH VoiceDictation => mmApp.Window?.VoiceDictation;


    /// <summary>
    /// WebView handler that provies all the Web related functionality
    /// for this control
    /// </summary>
    public WebViewHandler WebViewHandler { get; set; }


    /// <summary>
    /// Assigned only in the Loaded handler, so it is null before the control loads. SendPromptAsync
    /// and ButtonNewChat_Click both set its Title.
    /// </summary>
    public Window ParentWindow { get; set; }

    /// <summary>
    /// Null when no handler exists yet or when its interop isn't a ChatUiJsInterop.
    /// </summary>
    public ChatUiJsInterop JsInterop => WebViewHandler?.JsInterop as ChatUiJsInterop;

    public ChatUiControl()
    {
        InitializeComponent();

        // ViewModel
        Model = new ChatUiViewModel(this);

        // "window.chatUi" is the script object on which InvokeAsync calls functions such as
        // addMessage, clearMessages and setBusy.
        var chatJsInterop = new ChatUiJsInterop(WebBrowser, "window.chatUi");
        chatJsInterop.ChatUiControl = this;
        chatJsInterop.Model = Model;

        // The host name is mapped to HostWebRootFolder, so the Navigate URL below loads
        // ChatUi.html from that local folder. The interop is also exposed to page script under the
        // name "dotnet".
        WebViewHandler = new WebViewHandler(WebBrowser)
        {
            HostWebRootFolder = Path.Combine(App.InitialStartDirectory, "Ai/PreviewHtml/ChatUi"),
            HostWebHostNameForFolder = "mmchatclient.app",
            JsInterop = chatJsInterop,
            HostObject = chatJsInterop,
            HostObjectName = "dotnet"
        };
        WebViewHandler.Navigate("https://mmchatclient.app/ChatUi.html");
        
        DataContext = Model;

        Loaded += (s, e) =>
        {
            // The window background is copied into the browser's default background, so the
            // browser area matches the window before the page draws.
            ParentWindow = WindowUtilities.FindAncestor<Window>(this);
            WebBrowser.DefaultBackgroundColor = WindowUtilities.BrushToColor(ParentWindow.Background);
        };
        Unloaded += (s, e) =>
        {
            // Configuration is written on unload only when a connection is active.
            if (OpenAiAddinConfiguration.Current?.Connections?.ActiveConnection != null)
            {
                OpenAiAddinConfiguration.Current.Write(); // if there's an ActiveConnection save changes
            }
        };

        SetupInitialData();

        // Focus is queued at ApplicationIdle rather than set directly, so it runs after the
        // pending layout and loading work.
        Dispatcher.InvokeAsync(() => TextPrompt.Focus(), DispatcherPriority.ApplicationIdle);
    }


   private void SetupInitialData()
   {
        // Starts with a fresh client state and the default system prompt. Unlike
        // ButtonNewChat_Click, no greeting is added to the page.
        Model.NewChat();
   }


    private async void ButtonSend_Click(object sender, RoutedEventArgs e)
    {
        await SendPromptAsync();
    }

    /// <summary>
    /// Shows the prompt in the page and sends it with its context and the history; then shows the
    /// answer rendered from Markdown, or the client's error when no answer came back.
    /// </summary>
    public async Task SendPromptAsync()
    {
        // Encoding makes typed markup show as plain text. Message ids are "_" plus an 8-character
        // unique id. Model.Prompt is read here, before SendCompletionRequest clears it.
        await JsInterop.AddMessage(WebUtility.HtmlEncode(Model.Prompt), false, "_" + DataUtils.GenerateUniqueId(8));
        await JsInterop.SetBusy(true);
        Model.IsBusy = true;

        // Null means the response was empty, and in that case the client's error message is shown
        // instead.
        var message = await Model.SendCompletionRequest();
        // The answer's Id goes to the page, so the page's Copy button can find its Markdown in
        // Model.ReceivedChatMessages. Error messages get a fresh id that isn't in that list, so
        // copying one returns false.
        if (message != null)
            await JsInterop.AddMessage(Markdown.ToHtml(message.ResponseMarkdown), true, message.Id);
        else
            await JsInterop.AddMessage(WebUtility.HtmlEncode(Model.ChatClient.ErrorMessage), true, "_" + DataUtils.GenerateUniqueId(8));

        // The window title changes only when the client produced a non-empty chat title.
        if (!string.IsNullOrEmpty(Model.ChatClient.ChatTitle))
            ParentWindow.Title = Model.ChatClient.ChatTitle;

        Model.IsBusy = false; // also hides the page's busy indicator
    }


    private async void ButtonHandleContextFiles_Click(object sender, RoutedEventArgs e)
    {
        // Voice dictation is stopped before the context options are handled.
        VoiceDictation?.Stop();

        // Show the Context Files Flyout
        await Dispatcher.InvokeAsync(async () =>
        {

            await ProcessContextFile(sender);

        });
    }
    

    /// <summary>
    /// The Context button shows or hides the options. An option button (its Tag names it) adds
    /// its item, File... one for a file picked in a dialog, and hides the options.
    /// </summary>
    private async Task ProcessContextFile(object sender)
    {
        // A null Tag means the sender is the Context button itself, which only toggles the options
        // panel.
        var tag = (sender as Button)?.Tag as string;
        if (tag == null)
        {
            Model.AreContextOptionsVisible = !Model.AreContextOptionsVisible;
            return;
        }

        // A tag matching none of the branches adds nothing, but the options are still hidden.
        var items = Model.ChatClient.ContextItems;
        if (tag == "ActiveDocument")
            items.Add(new ContextItem(true));
        else if (tag == "AllOpenDocuments")
            items.Add(new ContextItem(false) { IsAllOpenDocuments = true });
        else if (tag == "Selection")
            items.Add(new ContextItem(false) { IsSelection = true });
        else if (tag == "File")
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Add a File to the Chat Context" };
            // A cancelled dialog adds nothing and still hides the options. The file goes through
            // ProcessDroppedFiles, so a file already in the list is skipped.
            if (dialog.ShowDialog() == true)
                await ProcessDroppedFiles(new[] { dialog.FileName });
        }

        Model.AreContextOptionsVisible = false;
    }

    private void ButtonDeleteContextItem_Click(object sender, RoutedEventArgs e)
    {
        var button = sender as Button;
        // The button's DataContext is the item it is bound to in the list. A non-button sender or
        // another DataContext does nothing.
        var item = button?.DataContext as ContextItem;
        if (item == null)
            return;

        Model.ChatClient.ContextItems.Remove(item);
    }

    /// <summary>
    /// Start a new chat session
    /// </summary>
    internal void ButtonNewChat_Click(object sender, RoutedEventArgs e)
    {
        // Neither page call is awaited, so the greeting is queued straight after the clear
        // request.
        Model.NewChat();
        ParentWindow.Title = "Markdown Monster AI Chat";
        AsyncUtils.FireAndForget(JsInterop.ClearMessages());

        AsyncUtils.FireAndForget(JsInterop.AddMessage(
            $"<b>Hello</b>. How can I help you today?",
            true, "_" + DataUtils.GenerateUniqueId(8)));
    }

    private void ButtonClearText_Click(object sender, RoutedEventArgs e)
    {
        TextPrompt.Text = string.Empty;
    }

    private void ButtonMicrophone_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles dictation. It does nothing when no main window or dictation object
        // exists.
        var dictation = mmApp.Window?.VoiceDictation;
        if (dictation == null)
            return;

        if (!dictation.IsDictating)
        {
            TextPrompt.Focus(); // make sure we're focused

            // Start is queued at Background priority rather than called directly, so it runs after
            // the focus change has been processed.
            AsyncUtils.FireAndForget(Dispatcher.InvokeAsync(() => { dictation.Start();}, DispatcherPriority.Background).Task);
        }
        else
        {
            dictation.Stop();
        }
    }

    private void TextPrompt_TextChanged(object sender, TextChangedEventArgs e)
    {
    }

    /// <summary>
    /// Any key stops dictation unless LWin or H is held. Win+H, the Windows dictation shortcut,
    /// therefore leaves it running.
    /// </summary>
    private void TextPrompt_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // stop any voice input
        if (!Keyboard.IsKeyDown(Key.LWin) && !Keyboard.IsKeyDown(Key.H))
            VoiceDictation?.Stop();

        // Ctrl-V with an image on the clipboard adds the image as a context item
        if (Keyboard.IsKeyDown(Key.LeftCtrl) && e.Key == Key.V && ClipboardHelper.ContainsImage())
        {
            // Clipboard or encoding failures are swallowed. The key is never marked handled, so
            // the normal paste still reaches the TextBox.
            try
            {
                var bitmap = ClipboardHelper.GetImage();
                if (bitmap == null)
                    return;

                using (var ms = new MemoryStream())
                {
                    // The image is re-encoded as JPEG. The same bytes are stored both as a data
                    // URL and as BinaryContent, which the preview converter uses first.
                    bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    ms.Flush();
                    ms.Position = 0;

                    var contextItem = new ContextItem(false)
                    {
                        ImageUrl = HtmlUtils.BinaryToEmbeddedBase64(ms.ToArray(), "image/jpeg"),
                        BinaryContent = ms.ToArray()
                    };

                    Model.ChatClient.ContextItems.Add(contextItem);
                }
            }
            catch (Exception)
            {
            }            
        }
    }

    private void TextPrompt_PreviewDrop(object sender, DragEventArgs e)
    {
        // The preview drop is left unhandled so it continues on to the regular drop handlers.
        e.Handled = false;
    }

    private void Prompt_PreviewDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
            e.Effects = DragDropEffects.Copy | DragDropEffects.Move;
        else if (e.Data.GetDataPresent(DataFormats.Text))
        {
            var txt = e.Data.GetData(DataFormats.Text) as string;
            if (string.IsNullOrEmpty(txt) || !txt.StartsWithAny("file://","http://", "https://"))
                e.Effects = DragDropEffects.None;
            else
                e.Effects = DragDropEffects.Copy | DragDropEffects.Move;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }

        e.Handled = true;
    }

    private void Prompt_Drop(object sender, DragEventArgs e)
    {
        // The drop is marked handled at once; reading the data and adding items happens in the
        // queued callback.
        e.Handled = true;

        // dispatch to allow for Explorer launch race condition
        Dispatcher.InvokeAsync(async () =>
        {
            // test for files
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];

            // A file list takes precedence, and the dropped text is used only when no file list is
            // present.
            if (files == null)
            {
                var url = e.Data.GetData(DataFormats.Text) as string;
                if (string.IsNullOrEmpty(url))
                {
                    return;
                }

                // A file:// URL is added like a dropped file.
                if (url.StartsWith("file://"))
                {
                    await ProcessDroppedFiles(new[] { new Uri(url).LocalPath });
                    return;
                }

                // Any other text becomes an item with the text as Filename. WebSearchEnabled is
                // set only for http and https URLs.
                var contextItem = new ContextItem(false)
                {
                    Filename = url,
                    WebSearchEnabled = url.StartsWith("http://") || url.StartsWith("https://"),
                };
                Model.ChatClient.ContextItems.Add(contextItem);
                return;
            }

            await ProcessDroppedFiles(files);
        });
    }

    /// <summary>
    /// Adds an item for each existing file that isn't in the context items yet.
    /// </summary>
    private async Task ProcessDroppedFiles(string[] files)
    {
        // The duplicate check compares Filename strings exactly, so the same file written with a
        // different case or form is added again. A file repeated in the array is skipped the
        // second time if its first copy was added. Files for which FromFile returns null are
        // skipped.
        foreach (var file in files)
        {
            // If the file is already in the context items then don't add it
            if (Model.ChatClient.ContextItems.Any(i => i.Filename == file))
                continue;

            var item = await ContextItem.FromFile(file, false);
            if (item != null)
                Model.ChatClient.ContextItems.Add(item);
        }
    }

    /// <summary>
    /// Allows external callers (such as MainWindow) to add 
    /// context items from a dropped file or URL.
    /// </summary>
    public Task AddDroppedFilesAsync(string[] files)
    {
        // A null or empty array returns a completed task and adds nothing.
        if (files == null || files.Length == 0)
            return Task.CompletedTask;

        return ProcessDroppedFiles(files);
    }

    private void ButtonRemoveImage_Click(object sender, RoutedEventArgs e)
    {
        Button button = sender as Button;
        // Same removal as ButtonDeleteContextItem_Click, used for image items.
        ContextItem item = button?.DataContext as ContextItem;
        if (item == null)
            return;

        Model.ChatClient.ContextItems.Remove(item);
    }    
}

/// <summary>
/// Holds an answer's Markdown under an id that uses the same "_" plus 8-character format as the
/// other page messages. Instances live in Model.ReceivedChatMessages so CopyAsMarkdownCallback can
/// find them by id.
/// </summary>
public class ReceivedChatMessage
{
    public string Id { get; set; } = "_" + DataUtils.GenerateUniqueId(8);

    public string ResponseMarkdown { get; set; }
}

public class ContextItemToImageSourceConverter : IValueConverter
{
    /// <summary>
    /// BinaryContent, such as a pasted image, is tried first, then an existing file path. Anything
    /// else, or any decode error, gives null. OnLoad reads the image fully during EndInit so the
    /// stream or file is no longer needed, and Freeze makes the bitmap usable across threads.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null)
            return null;

        var item = value as ContextItem;
        if (item == null)
            return null;

        try
        {
            if (item.BinaryContent is { Length: > 0 })
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = new MemoryStream(item.BinaryContent);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }

            if (!string.IsNullOrEmpty(item.Filename) && File.Exists(item.Filename))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // A relative Filename throws here, and the catch turns that into null.
                bmp.UriSource = new Uri(item.Filename, UriKind.Absolute);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
        }
        catch
        {
            // swallow and fall through to null
        }

        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // One-way binding only; converting back always throws.
        throw new NotSupportedException();
    }
}
