/*
 * Backs the window where the AI connections are edited. It binds an OpenAiConfigurationFormModel
 * over the shared OpenAiAddinConfiguration.Current and takes the two connection controls, chat and
 * image, from the panel by position. Saving validates both controls, shows all errors together and
 * writes the configuration only when both pass. Cancelling discards the in-memory configuration,
 * and the JSON button opens the settings file in its associated program.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using static MarkdownMonster.Windows.WindowsNotifications;
using MarkdownMonster.Annotations;
using MarkdownMonster.Configuration;
using MarkdownMonster.Windows;
using Westwind.AI.Configuration;
using Westwind.Utilities;

namespace MarkdownMonster.Ai.Configuration;

/// <summary>
/// Interaction logic for OpenAiConfigurationForm.xaml
/// </summary>
public partial class OpenAiConfigurationForm : MetroWindow
{
    public StatusBarHelper Status { get; set; }

    public OpenAiConfigurationFormModel Model { get; set; }

    public AiConnectionConfigurationControl ChatConfigurationControl { get; set; }
    public AiConnectionConfigurationControl ImageConfigurationControl { get; set; }


    public OpenAiConfigurationForm()
    {
        InitializeComponent();

        mmApp.SetThemeWindowOverride(this, useInvertedIcons: false);

        Model = new OpenAiConfigurationFormModel(this)
        {
            AddinConfiguration = OpenAiAddinConfiguration.Current,
            AppModel = mmApp.Model
        };

        DataContext = Model;        

        Icon = OpenAiAddinConfiguration.AiIcon;

        Status = new StatusBarHelper(StatusText, StatusIcon);

        // The XAML must keep the chat control first and the image control second inside
        // WrapperStackPanel; any other child in those places makes the as cast yield null.
        ChatConfigurationControl = WrapperStackPanel.Children[0] as AiConnectionConfigurationControl;
        ImageConfigurationControl = WrapperStackPanel.Children[1] as AiConnectionConfigurationControl;
    }


    #region Events

    private void ButtonSaveConfiguration_Click(object sender, RoutedEventArgs e)
    {
        // Errors from both controls are collected into one notification; when both are invalid,
        // the text is the completion heading with its errors, a newline, then the image heading
        // with its errors.
        var errors = "";

        if (!ChatConfigurationControl.Model.Validate())
        {
            errors += "Completion Configuration is invalid.\n" + ChatConfigurationControl.Model.ValidationErrors;
        }

        if (!ImageConfigurationControl.Model.Validate())
        {
            if (!string.IsNullOrEmpty(errors))
            {
                errors += "\n";
            }

            errors += "Image Configuration is invalid.\n" + ImageConfigurationControl.Model.ValidationErrors;
        }

        if (!string.IsNullOrEmpty(errors))
        {
            WindowsNotifications.ShowInAppNotifications("Open AI Configuration Errors", errors,
                WindowsNotifications.NotificationInAppTypes.Info, -1, false, null, this);
            return;
        }

        // save the configuration model
        if (!OpenAiAddinConfiguration.Current.Write())
        {
            // When the write fails, the window stays open with its edits after the notice.
            WindowsNotifications.ShowInAppNotifications("Open AI Configuration Error", "Couldn't save configuration to disk.",
                WindowsNotifications.NotificationInAppTypes.Info, -1, false, null, this);
            return;
        }

        WindowsNotifications.ShowInAppNotifications("Open AI Configuration",
            "Configuration Configuration Settings have been saved.");
        Close();
    }


    private void ButtonCancel_Click(object sender, RoutedEventArgs e)
    {
        // The controls edit the configuration in place, so it is read again from the file.
        OpenAiAddinConfiguration.Current = null;
        Close();
    }

    private void ButtonEditJson_Click(object sender, RoutedEventArgs e)
    {
        // The file is looked up in the application's common folder; when it doesn't exist, the
        // click does nothing.
        var file = Path.Combine(mmApp.Configuration.CommonFolder, "OpenAiAddin.json");
        if (File.Exists(file))
        {
            ShellUtils.ShellExecute(file);
        }
    }

    #endregion
}
