/*
 * Serves as the data context of the AI configuration window and exposes the app model, the add-in
 * configuration and its list of connections for binding. ChatConfiguration is read lazily from
 * OpenAiAddinConfiguration.Current on first access and then cached, and Connections passes its
 * list straight through.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using MarkdownMonster.Configuration;
using MarkdownMonster.Windows;
using Westwind.AI.Configuration;

namespace MarkdownMonster.Ai.Configuration;

public class OpenAiConfigurationFormModel : INotifyPropertyChanged
{
    /// <summary>
    /// The owning window, supplied through the constructor.
    /// </summary>
    private readonly OpenAiConfigurationForm _window;
    private MarkdownMonsterOpenAiConfiguration _chatConfiguration;

    public OpenAiConfigurationFormModel(OpenAiConfigurationForm window)
    {
        _window = window;
    }

    public AppModel AppModel { get; set; }

    public OpenAiAddinConfiguration AddinConfiguration { get; set; }

    public MarkdownMonsterOpenAiConfiguration ChatConfiguration
    {
        get
        {
            // Read from the static Current and not from the AddinConfiguration property, then
            // kept, so a later replacement of Current is not seen unless the setter is used.
            if (_chatConfiguration == null)
            {
                _chatConfiguration = OpenAiAddinConfiguration.Current.Connections;
            }

            return _chatConfiguration;
        }
        set
        {
            if (Equals(value, _chatConfiguration)) return;
            _chatConfiguration = value;
            OnPropertyChanged();
        }
    }

    public List<OpenAiConnection> Connections
    {
        // Returns the configuration's own list, so bindings that edit it change the configuration
        // directly.
        get => ChatConfiguration.Connections;
    }

    #region INotifyPropertyChanged Implementation

    public event PropertyChangedEventHandler PropertyChanged;

    #endregion

    #region INotifyPropertyChanged

    public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion
}
