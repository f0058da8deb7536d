/*
 * Extends the generic AI chat client with context items that a chat window attaches to a prompt,
 * and with saving and loading chat histories as JSON files. Complete turns each context item not
 * yet sent into extra chat messages. It places an optional system prompt first and the user's
 * prompt last, shows the result to the OnSendingMessages callback, and sends it through
 * AiHttpClient while a title request for a new chat runs alongside. ContextItems is the shared
 * state: Complete flags and removes the items it sends, and every change to the collection is
 * reported as ContextImages. SaveChat and LoadChat write and replace AiHttpClient.ChatHistory.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using MarkdownMonster.Annotations;
using Westwind.AI;
using Westwind.AI.Chat;
using Westwind.AI.Configuration;
using Westwind.Utilities;
using MarkdownMonster.Utilities;


namespace MarkdownMonster.Ai.ChatUi;

/// <summary>
/// Failures of the chat request and of saving are passed to SetError, and the method that failed
/// returns null.
/// </summary>
public class ChatUiClient : GenericAiChatClient, INotifyPropertyChanged
{

    /// <summary>
    /// The backing field starts as an empty collection, so both constructors can subscribe to it at
    /// once; the setter can replace it later.
    /// </summary>
    private ObservableCollection<ContextItem> _contextItems = new();
    public ChatUiClient(OpenAiConnectionConfiguration openAiAuthConfig) : base(openAiAuthConfig)
    {
        // Any add, remove or clear in the collection raises ContextImages, so bindings read the
        // image subset again; both constructors need this line because neither chains to the
        // other.
        ContextItems.CollectionChanged += (s, e) => OnPropertyChanged(nameof(ContextImages));
        // Sets the application name on the shared HTTP client before it makes any request.
        AiHttpClient.ApplicationName = mmApp.Constants.AiApplicationName;
    }

    public ChatUiClient(IOpenAiConnection connection) :  base(connection)
    {
        ContextItems.CollectionChanged += (s, e) => OnPropertyChanged(nameof(ContextImages));
        AiHttpClient.ApplicationName = mmApp.Constants.AiApplicationName;
    }

    public ObservableCollection<ContextItem> ContextItems
    {
        get => _contextItems;
        set
        {
            // Assigning the same instance returns early, which also keeps the change handler from
            // being subscribed a second time.
            if (Equals(value, _contextItems)) return;
            _contextItems = value;
            // A null collection is accepted, and the two filtered views then return empty
            // collections.
            if (_contextItems != null)
                _contextItems.CollectionChanged += (s, e) => OnPropertyChanged(nameof(ContextImages));
            // The property and both derived views are raised, since each view is computed from the
            // collection.
            OnPropertyChanged();
            OnPropertyChanged(nameof(ContextItemsFiltered));
            OnPropertyChanged(nameof(ContextImages));

        }
    }

    /// <summary>
    /// Each read builds a new collection of the non-image items, so it is a snapshot: edits to it
    /// don't reach ContextItems, and it is raised only by the ContextItems setter.
    /// </summary>
    public ObservableCollection<ContextItem> ContextItemsFiltered
    {
        get
        {
            if (ContextItems == null)
                return new ObservableCollection<ContextItem>();

            return new ObservableCollection<ContextItem>(ContextItems.Where( ctx => !ctx.IsImage));
        }
        
    }

    /// <summary>
    /// Uses the same snapshot pattern as ContextItemsFiltered but keeps only image items; unlike
    /// that view, it is also raised on each change of the collection.
    /// </summary>
    public ObservableCollection<ContextItem> ContextImages
    {
        get
        {
            if (ContextItems == null)
                return new ObservableCollection<ContextItem>();

            return new ObservableCollection<ContextItem>(ContextItems.Where(ctx => ctx.IsImage));
        }

    }



    /// <summary>
    /// Optional Title for the chat generated after a conversation
    /// is completed and the first Complete() is called.
    /// </summary>
    public string ChatTitle { get; set; }

    /// <summary>
    /// Builds the messages for one turn, sends them together with the history when includeHistory
    /// is set, and returns the reply text, or null after recording the client's error.
    /// </summary>
    public override async Task<string> Complete(string prompt, string systemPrompt = null,  
        bool includeHistory = false)
    {
        // This is decided before sending, because the request adds to ChatHistory; an empty
        // history marks the first turn, which also gets a generated title.
        bool isNewChat = false;
        if (AiHttpClient.ChatHistory.Count < 1)
            isNewChat = true;

        // Starts from the prompt; changed text of items already sent is appended to it below.
        var inputText = new StringBuilder(prompt);

        // already-sent items whose text changed (the active document) send the new text along
        // with the prompt
        var existingItems = ContextItems.Where(ctx => ctx.HasBeenAdded).ToList();
        // For an item flagged as sent, txt is the editor's current text when the item is the
        // active document and null otherwise; when txt differs from the stored Content, Content is
        // updated and appended after a blank line, so unchanged text is not sent again.
        foreach (var item in existingItems)
        {
            string txt = null;
            if (item.IsActiveDocument)
                txt = mmApp.Model.ActiveDocument.CurrentText;

            if (item.Content != txt)
            {
                item.Content = txt;
                inputText.Append("\n\n" + item.Content);
            }
        }

        // Build user messages for files and active document and selected text
        var includeFiles = ContextItems.Where(ctx => !ctx.HasBeenAdded).ToList();

        // Context messages are collected in the order their items appear in ContextItems.
        var filesAddOnMessages = new List<OpenAiChatMessage>();

        // Attach the appropriate context based on the button settings
        foreach (var contextItem in includeFiles)
        {
            // The item is flagged before the branches, so it counts as sent even when a branch
            // adds nothing, such as an empty selection.
            contextItem.HasBeenAdded = true;

            // This check is a separate if and not part of the else-if chain, so the same item is
            // still tested against the branches below. The web-search branch sends only the URL
            // text and sets no role.
            if (contextItem.IsActiveDocument)
            {
                var aiMessage = new OpenAiChatMessage
                {
                    role = "user",
                    Text = "Current Document:\n" + mmApp.Model.ActiveDocument.CurrentText
                };
                filesAddOnMessages.Add(aiMessage);
            }

            if (contextItem.IsAllOpenDocuments)
            {
                foreach (var editor in mmApp.Model.OpenEditors)
                {
                    var doc = editor.MarkdownDocument;

                    // One message is added per open editor, while Content ends up holding the text
                    // of the last editor in the loop.
                    contextItem.Content = doc.CurrentText;

                    var aiMessage = new OpenAiChatMessage
                    {
                        role = "user",
                        Text = $"\n\nOpen Document File \"{doc.Filename}\":\n{doc.CurrentText}",
                    };
                    filesAddOnMessages.Add(aiMessage);
                }
            }
            else if (contextItem.IsSelection)
            {
                var selectionTask = mmApp.Model.ActiveEditor?.GetSelection();
                // With no active editor, selectionTask is null and the await is skipped, so
                // selection stays null and no message is added.
                var selection = selectionTask == null ? null : await selectionTask;

                if (!string.IsNullOrEmpty(selection))
                {
                    var aiMessage = new OpenAiChatMessage
                    {
                        role = "user",
                        Text = "\n\nCurrent Selection:\n" + selection
                    };
                    filesAddOnMessages.Add(aiMessage);
                }
            }
            else if (contextItem.WebSearchEnabled)
                filesAddOnMessages.Add(new OpenAiChatMessage { Text = "Web page to consider: " + contextItem.Filename });
            else if (contextItem.IsImage)
            {

                var aiMessage = new OpenAiChatMessage();

                // The bytes are used only when no ImageUrl is set, and they are sent as an
                // embedded base64 string; otherwise ImageUrl is passed as it is.
                if (string.IsNullOrEmpty(contextItem.ImageUrl) && contextItem.BinaryContent != null)
                {
                    aiMessage.ImageUrl = HtmlUtils.BinaryToEmbeddedBase64(contextItem.BinaryContent);
                }
                else
                {
                    aiMessage.ImageUrl = contextItem.ImageUrl;
                }
                
                filesAddOnMessages.Add(aiMessage);
            }
            else if (File.Exists(contextItem.Filename))
            {
                // Reached for an existing file that matched none of the flags above; a missing
                // file adds no message. Image files are read as bytes and sent embedded, with no
                // role set.
                if (mmFileUtils.IsImage(contextItem.Filename))
                {
                    var image = await File.ReadAllBytesAsync(contextItem.Filename);
                    var aiMessage = new OpenAiChatMessage
                    {
                        ImageUrl = HtmlUtils.BinaryToEmbeddedBase64(image),
                    };
                    filesAddOnMessages.Add(aiMessage);
                }
                else
                {
                    var content = await File.ReadAllTextAsync(contextItem.Filename);
                    // A text file whose content equals that of an item still flagged as sent is
                    // skipped; continue bypasses the Remove below, so the skipped item stays in
                    // ContextItems with HasBeenAdded set.
                    if (existingItems.Any(ctx => ctx.Content == content))
                        continue;
                    contextItem.Content = content;

                    var aiMessage = new OpenAiChatMessage
                    {
                        role = "user",
                        content = "\n\nIncluded file \"" + contextItem.Filename + "\":\n\n" + contextItem.Content
                    };
                    filesAddOnMessages.Add(aiMessage);
                }
            }

            // Each item is taken out of the collection once its message is built; includeFiles is
            // a separate list, so removing items during the loop does not disturb the enumeration.
            ContextItems.Remove(contextItem);
        }


        // structure the messages together
        if (!string.IsNullOrEmpty(systemPrompt))
        {
            var systemMessage = new OpenAiChatMessage
            {
                role = "system",
                content = systemPrompt
            };
            // Index 0 puts the system message before every context message.
            filesAddOnMessages.Insert(0,systemMessage);
        }

        var userMessage = new OpenAiChatMessage
        {            
            Text = inputText.ToString(),
            role = "user"            
        };

        // Added last, so the user's prompt follows all the context it refers to.
        filesAddOnMessages.Add(userMessage);

        // allow caller to add messages to the chat *after* we added our own
        // This allows user to see entire prompt with context.
        if (OnSendingMessages != null)
        {
            // The callback receives a new list that holds the same message objects, minus the
            // system message; its bool result is not read.
            await OnSendingMessages(filesAddOnMessages.Where(p=> p.role != "system").ToList());
        }
        

        Task<string> chatTitleTask = null;
        if (isNewChat)
        {
            // generate a chat title from the prompt
            var summarizer = new OpenAiHttpClient(AiHttpClient.Connection);
            var titleSystemPrompt = "You are a summarizing editor that creates concise content to create a title string. " +
                                    "Return only the result and remove all punctuation.";
            var chatTitlePrompt = $"Summarize the following prompt into a max of 60 characters:\n\n" + prompt;
            // The title request uses a separate client instance on the same connection and is not
            // awaited here, so it runs while the main request below is in progress.
            chatTitleTask = summarizer.GetChatAiResponse(chatTitlePrompt, titleSystemPrompt);
            

        }

        var result = await AiHttpClient.GetChatAiResponse(filesAddOnMessages, includeHistory);
        if (isNewChat && result != null)
        {
            // The title is awaited only after a non-null reply; when the reply is null, the title
            // task is left unawaited and ChatTitle keeps its old value.
            ChatTitle = await chatTitleTask;
        }

        // Copies the underlying client's error message into this client's error state.
        if (result == null)
            SetError(AiHttpClient.ErrorMessage);

        return result;
    }

    /// <summary>
    /// Complete calls this after the messages are assembled and before they are sent.
    /// </summary>
    public Func<List<OpenAiChatMessage>,Task<bool>> OnSendingMessages { get; set; }


    /// <summary>
    /// Clears the current chat history and context items.
    /// </summary>
    public void Clear()
    {
        // ChatTitle is left as it is; the next successful Complete on the emptied history replaces
        // it.
        AiHttpClient.ChatHistory.Clear();
        ContextItems.Clear();

    }



    #region Save and restore Chat Histories

    /// <summary>
    /// Save the current chat history.
    /// </summary>
    /// <param name="filename"></param>
    /// <returns>the final filename or null</returns>
    public async Task<string> SaveChat(string filename = null)
    {
        // Only an unnamed save creates the folder, builds a suggested name and shows the dialog; a
        // filename that is passed in is written directly.
        if (string.IsNullOrEmpty(filename))
        {
            if (!Directory.Exists(mmApp.Constants.AiChatHistoryPath))
                Directory.CreateDirectory(mmApp.Constants.AiChatHistoryPath);

            // find the last answer and the prior  prompt as long as we find that for filename time
            var lastResponseMessage = AiHttpClient.ChatHistory.FirstOrDefault(c => c.role == "assistant");
            if (lastResponseMessage == null)
            {
                SetError("Nothing to save.");
                return null;
            }

            // The reply found above is the earliest assistant message, because FirstOrDefault
            // scans from the start; the message just before it supplies the prompt for the name.
            var lastAssistantMessageIndex = AiHttpClient.ChatHistory.IndexOf(lastResponseMessage);

            string lastPrompt = null;
            // An assistant message at index 0 has no message before it, so lastPrompt stays null
            // and the name is timestamped, for example ChatHistory-yyyy-MM-ddTHHmmss.json once the
            // colons are stripped.
            if (lastAssistantMessageIndex > 0)
            {
                lastPrompt = AiHttpClient.ChatHistory[lastAssistantMessageIndex - 1].Text;
                
            }

            if (!string.IsNullOrEmpty(lastPrompt))
            {
                // A generated ChatTitle takes precedence; otherwise TextAbstract shortens the
                // prompt with 80 as its limit. Either one goes through SafeFilename before .json
                // is added.
                if (!string.IsNullOrEmpty(ChatTitle))
                    lastPrompt = ChatTitle;
                else
                    lastPrompt = StringUtils.TextAbstract(lastPrompt, 80);

                lastPrompt = FileUtils.SafeFilename(lastPrompt);
                filename = lastPrompt + ".json";
            }
            else
            {
                // no actual reply data in chat - use a timestamped filename
                filename = "ChatHistory-" + DateTime.Now.ToString("s").Replace(":","") + ".json" ;
            }

            // The dialog opens in the history folder with the suggested name; an empty result
            // returns null without writing a file or setting an error.
            filename = FileSaver.GetSaveFilename(filename, mmApp.Constants.AiChatHistoryPath, "Save Chat History As",
                "Json Files (*.json)|*.json|All Files (*.*)|*.*");
            if (string.IsNullOrEmpty(filename))
            {                
                return null;
            }
        }

        try
        {
            // A false return and an exception both lead to the same error message and a null
            // result.
            if (!JsonSerializationUtils.SerializeToFile(AiHttpClient.ChatHistory, filename, false, true, false))
            {
                SetError("Couldn't save Chat History to file.");
                return null;
            }
        }
        catch
        {
            SetError("Couldn't save Chat History to file.");
            return null;
        }

        return filename;
    }


    public bool LoadChat(string filename)
    {
        // A null result returns false and leaves the current history as it was.
        var chatHistory = JsonSerializationUtils.DeserializeFromFile<List<OpenAiChatMessage>>(filename);
        if (chatHistory == null)
            return false;

        // Replaces the history with the loaded list; ContextItems and ChatTitle are not touched.
        AiHttpClient.ChatHistory = chatHistory;        
        
        return true;
    }


    #endregion

    #region INotifyPropertyChanged Implementation

    public event PropertyChangedEventHandler PropertyChanged;

    #endregion

    #region INotifyPropertyChanged

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Assigns the value and raises PropertyChanged only when it differs under the default
    /// comparer, and returns whether it changed.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion

}
