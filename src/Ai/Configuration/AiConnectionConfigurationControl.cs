using System.Windows.Controls;

namespace MarkdownMonster.Ai.Configuration;

/// <summary>
/// Edits the configured connections of one kind: pick one, then change its Name, Endpoint, ApiKey
/// and ModelId. The edits go straight into OpenAiAddinConfiguration.Current.
/// </summary>
public partial class AiConnectionConfigurationControl : UserControl
{
    public AiConnectionConfigurationModel Model { get; private set; }

    /// <summary>
    /// Set in XAML on the control that edits the image-generation connections; without it the
    /// control edits the chat connections.
    /// </summary>
    public bool IsImageGeneration
    {
        get => _isImageGeneration;
        set
        {
            _isImageGeneration = value;
            DataContext = Model = new AiConnectionConfigurationModel(value);
            GroupConnections.Header = value ? "Image Generation Connections" : "Chat Connections";
        }
    }
    private bool _isImageGeneration;

    public AiConnectionConfigurationControl()
    {
        InitializeComponent();
        DataContext = Model = new AiConnectionConfigurationModel(false);
    }
}
