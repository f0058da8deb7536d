/*
 * Represents one piece of context that the chat UI can attach to a prompt: a file, an image, a
 * URL, or a marker for the active document, all open documents, all topics, the current folder or
 * the selection. Its setters raise PropertyChanged for the property itself and for the computed
 * DisplayName and IsImage that depend on it, so a bound list updates its labels and image
 * grouping. ChatUiClient.Complete reads the flags to choose what to send, stores the sent text in
 * Content and sets HasBeenAdded.
 */
using System.ComponentModel;
using System.IO;
using Newtonsoft.Json;
using Westwind.Utilities;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;


namespace MarkdownMonster.Ai.ChatUi;

public class ContextItem : INotifyPropertyChanged
{
    /// <summary>
    /// Each instance gets a new unique id when it is constructed; the public setter lets a
    /// deserialized item keep its stored id.
    /// </summary>
    private string _id = DataUtils.GenerateUniqueId();
    private string _filename;
    private string _toolTip;
    private bool _isActiveDocument;
    private bool _isAllOpenDocuments;
    private bool _isAllTopics;
    private bool _isCurrentDocumentFolder;
    private bool _isSelection;
    private string _content;

    private string _imageUrl;

    private byte[] _binaryContent;
    private bool _hasBeenAdded;

    public ContextItem(string filename, bool isActiveDocument = false)
    {
        Filename = filename;
        IsActiveDocument = isActiveDocument;
    }

    /// <summary>
    /// Newtonsoft.Json uses this constructor when it reads an item and then sets the remaining
    /// properties.
    /// </summary>
    [JsonConstructor]
    public ContextItem(bool isActiveDocument = false)
    {        
        IsActiveDocument = isActiveDocument;
    }

    /// <summary>
    /// An item for an existing file, or null when the file doesn't exist. The tooltip shows the
    /// full path. An image file's bytes go into BinaryContent: ChatUiClient.Complete sends an image
    /// item from its bytes.
    /// </summary>
    public static async Task<ContextItem> FromFile(string file, bool isActiveDocument)
    {
        if (!File.Exists(file))
            return null;

        var item = new ContextItem(file, isActiveDocument) { ToolTip = Path.GetFullPath(file) };
        if (item.IsImage)
            item.BinaryContent = await File.ReadAllBytesAsync(file);
        return item;
    }

    public string Id
    {
        get => _id;
        set
        {
            if (value == _id) return;
            _id = value;
            OnPropertyChanged(nameof(Id));
        }
    }

    public string Filename
    {
        get => _filename;
        set
        {
            if (value == _filename) return;
            _filename = value;
            OnPropertyChanged(nameof(Filename));
            // A new filename also changes the derived DisplayName and IsImage, so both are raised.
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(IsImage));

        }
    }

    public string ToolTip
    {
        get => _toolTip;
        set
        {
            if (value == _toolTip) return;
            _toolTip = value;
            OnPropertyChanged(nameof(ToolTip));
        }
    }

    /// <summary>
    /// Computed with no backing field: a non-empty filename decides by the name alone, and only an
    /// item without a filename is checked by its bytes; an item with neither is not an image.
    /// </summary>
    public bool IsImage
    {
        get
        {
            if (!string.IsNullOrEmpty(_filename))
            {
                return ImageUtils.IsImage(_filename);
            }
            return BinaryContent != null && ImageUtils.IsImage(BinaryContent);
        }
    }

    public bool IsActiveDocument
    {
        get => _isActiveDocument;
        set
        {
            if (value == _isActiveDocument) return;
            _isActiveDocument = value;
            OnPropertyChanged(nameof(IsActiveDocument));
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    public bool IsAllOpenDocuments
    {
        get => _isAllOpenDocuments;
        set
        {
            if (value == _isAllOpenDocuments) return;
            _isAllOpenDocuments = value;
            // Turning this on clears the active-document flag through the field, bypassing its
            // setter, so IsActiveDocument is raised by hand below; turning it off leaves the other
            // flag unchanged.
            if (_isAllOpenDocuments)
            {
                _isActiveDocument = false;
            }

            OnPropertyChanged(nameof(IsAllOpenDocuments));
            OnPropertyChanged(nameof(IsActiveDocument));
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    public bool IsAllTopics
    {
        get => _isAllTopics;
        set
        {
            if (value == _isAllTopics) return;
            _isAllTopics = value;
            OnPropertyChanged(nameof(IsAllTopics));
            OnPropertyChanged(nameof(DisplayName));
        }
    }


    public bool IsCurrentDocumentFolder
    {
        get => _isCurrentDocumentFolder;
        set
        {
            if (value == _isCurrentDocumentFolder) return;
            _isCurrentDocumentFolder = value;
            // Follows the same rule as IsAllOpenDocuments: enabling this flag clears the
            // active-document flag and raises it.
            if (_isCurrentDocumentFolder)
            {
                _isActiveDocument = false;
            }
            OnPropertyChanged(nameof(IsCurrentDocumentFolder));
            OnPropertyChanged(nameof(IsActiveDocument));
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    public bool IsSelection
    {
        get => _isSelection;
        set
        {
            if (value == _isSelection) return;
            _isSelection = value;
            OnPropertyChanged(nameof(IsSelection));
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    public string Content
    {
        get => _content;
        set
        {
            // Complete stores the text it last sent for the item here and compares against it to
            // decide whether to send the text again.
            if (value == _content) return;
            _content = value;
            OnPropertyChanged(nameof(Content));
        }
    }

    public string ImageUrl
    {
        get => _imageUrl;
        set
        {
            if (value == _imageUrl) return;
            _imageUrl = value;
            OnPropertyChanged(nameof(ImageUrl));
        }
    }

    public byte[] BinaryContent
    {
        get => _binaryContent;
        set
        {
            // Arrays compare by reference here, so a new array with the same bytes still counts as
            // a change.
            if (Equals(value, _binaryContent)) return;
            _binaryContent = value;
            OnPropertyChanged(nameof(BinaryContent));
        }
    }


    /// <summary>
    /// Marks a dropped http(s) URL, which is sent to the model as a message naming it.
    /// </summary>
    public bool WebSearchEnabled { get; set; }

    /// <summary>
    /// Transient flag to avoid sending duplicated context items
    /// to the AI server
    /// </summary>
    public bool HasBeenAdded
    {
        get => _hasBeenAdded;
        set
        {
            if (value == _hasBeenAdded) return;
            _hasBeenAdded = value;
            OnPropertyChanged(nameof(HasBeenAdded));
        }
    }


    /// <summary>
    /// The flags are checked in a fixed order, so an item with several set shows the first one: all
    /// open documents, all topics, current folder, active document, selection. Otherwise the label
    /// is the file name without its folder, so docs\notes.md shows notes.md, or No File when there
    /// is no name.
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (IsAllOpenDocuments)
                return "All Open Documents";
            if (IsAllTopics)
                return "All Topics";
            if (IsCurrentDocumentFolder)
                return "Current Folder";
            if (IsActiveDocument)
                return "Active Document";
            if (IsSelection)
                return "Selected Text";

            if (string.IsNullOrEmpty(Filename))
                return "No File";

            return Path.GetFileName(Filename);
        }
    }

    /// <summary>
    /// Returns DisplayName, so controls that show an item without a template use the same label.
    /// </summary>
    public override string ToString()
    {
        return DisplayName;
    }

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;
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
