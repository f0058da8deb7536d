using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MarkdownMonster.Ai.AiChat;
using MarkdownMonster.Ai.Configuration;
using MarkdownMonster.Controls.Workspace;
using MarkdownMonster.Utilities;
using Microsoft.Win32;

namespace MarkdownMonster;

/// <summary>
/// The document window: a toolbar over a workspace of tab panes. Each tab holds a
/// MarkdownDocumentEditor's view and can be split into a pane or torn out into a floating window.
/// </summary>
public partial class MainWindow : Window
{
    private readonly Dictionary<DocumentWorkspace, Window> _floatingWindows = new();

    private bool _isClosed;

    public VoiceDictationWinH VoiceDictation { get; } = new VoiceDictationWinH();

    public DocumentWorkspaceManager WorkspaceManager { get; }

    public TabDragCoordinator TabDragCoordinator { get; }

    public MainWindow()
    {
        InitializeComponent();
        mmApp.Window = this;

        var workspace = new DocumentWorkspace();
        WorkspaceHost.Content = workspace;

        WorkspaceManager = new DocumentWorkspaceManager(workspace);
        WorkspaceManager.PaneRegistered += (s, pane) => SetupPane(pane);
        WorkspaceManager.ActiveTabChanged += WorkspaceManager_ActiveTabChanged;
        WorkspaceManager.WorkspaceEmptied += (s, emptied) => _floatingWindows[emptied].Close();
        // The manager registered the first pane before these handlers were attached.
        SetupPane(workspace.PrimaryPane);

        TabDragCoordinator = new TabDragCoordinator(WorkspaceManager) { TearOutRequested = TearOutTab };
        Closed += (s, e) => { _isClosed = true; TabDragCoordinator.DisposeOverlay(); };
    }

    /// <summary>
    /// Opens a file, or a new empty document for null, in a new tab of the given or the active pane.
    /// </summary>
    public void OpenDocument(string filename, DocumentTabControl pane = null)
    {
        var editor = new MarkdownDocumentEditor(new MarkdownDocument(filename));
        var tab = new TabItem
        {
            Header = filename == null ? "Untitled" : Path.GetFileName(filename),
            ToolTip = filename ?? "Untitled",
            Tag = editor,
            Content = editor.CreateEditorView()
        };
        mmApp.Model.OpenEditors.Add(editor);

        (pane ?? WorkspaceManager.ActivePane).Items.Add(tab);
        WorkspaceManager.ActivateTab(tab);
    }

    private void SetupPane(DocumentTabControl pane)
    {
        pane.TabHeaderDraggedOut += Pane_TabHeaderDraggedOut;
        pane.TabFileDropRequested += Pane_TabFileDropRequested;
        pane.TabStripDoubleClicked += (s, e) => OpenDocument(null, pane);
        pane.TabToolTipOpening += (s, tab) =>
            tab.ToolTip = (tab.Tag as MarkdownDocumentEditor)?.MarkdownDocument.Filename ?? "Untitled";
        pane.ClosingItemCallback = Pane_ClosingItem;
    }

    #region Tab and workspace events

    private void Pane_TabHeaderDraggedOut(object sender, DocumentTabHeaderDragOutEventArgs e)
    {
        e.Handled = TabDragCoordinator.BeginDrag(e.TabControl, e.TabItem, e.TabItem.Header as string);
    }

    /// <summary>
    /// Drags the document's file out of the window as a file drop.
    /// </summary>
    private void Pane_TabFileDropRequested(object sender, DocumentTabFileDropEventArgs e)
    {
        var filename = (e.TabItem.Tag as MarkdownDocumentEditor)?.MarkdownDocument.Filename;
        if (!File.Exists(filename))
            return;

        e.Handled = true;
        DragDrop.DoDragDrop(e.DragSource, new DataObject(DataFormats.FileDrop, new[] { filename }),
            DragDropEffects.Copy);
    }

    /// <summary>
    /// The tab leaves through the manager so that an emptied pane collapses. The pane's own
    /// removal is cancelled, so the tab is removed once.
    /// </summary>
    private Task Pane_ClosingItem(DocumentTabClosingEventArgs e)
    {
        e.Cancel = true;
        var editor = e.TabItem.Tag as MarkdownDocumentEditor;
        mmApp.Model.OpenEditors.Remove(editor);
        WorkspaceManager.RemoveTabAndCollapseIfEmpty(e.TabItem);
        editor?.WebBrowser?.Dispose();

        // The chat reads the active document, so one document stays open.
        if (WorkspaceManager.TotalTabCount == 0)
            OpenDocument(null);

        return Task.CompletedTask;
    }

    private void WorkspaceManager_ActiveTabChanged(object sender, TabItem tab)
    {
        mmApp.Model.ActiveEditor = tab?.Tag as MarkdownDocumentEditor ?? mmApp.Model.OpenEditors.LastOrDefault();
        Title = tab == null ? "Markdown Editor" : tab.Header + " - Markdown Editor";
    }

    /// <summary>
    /// Opens a floating window with its own workspace and moves the tab into it. Closing the window
    /// closes the documents left in it.
    /// </summary>
    private void TearOutTab(TabItem tab, DocumentTabControl sourcePane, Point screenPoint)
    {
        var workspace = new DocumentWorkspace();
        var window = new Window
        {
            Title = Title,
            Content = workspace,
            Width = 900,
            Height = 700,
            Left = screenPoint.X - 100,
            Top = screenPoint.Y - 20
        };
        WorkspaceManager.RegisterWorkspace(workspace);
        _floatingWindows[workspace] = window;
        window.Closed += (s, e) =>
        {
            foreach (var editor in workspace.Panes.SelectMany(p => p.GetOrderedTabs())
                         .Select(t => t.Tag).OfType<MarkdownDocumentEditor>())
            {
                mmApp.Model.OpenEditors.Remove(editor);
                editor.WebBrowser?.Dispose();
            }

            _floatingWindows.Remove(workspace);
            WorkspaceManager.UnregisterWorkspace(workspace);

            // The chat reads the active document, so one document stays open.
            if (!_isClosed && WorkspaceManager.TotalTabCount == 0)
                OpenDocument(null);
        };

        window.Show();
        WorkspaceManager.MoveTab(tab, workspace.PrimaryPane);
    }

    #endregion

    #region Toolbar

    private void ButtonOpen_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Markdown files (*.md;*.markdown)|*.md;*.markdown|All files (*.*)|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true)
            return;

        foreach (var file in dialog.FileNames)
            OpenDocument(file);
    }

    private void ButtonAiChat_Click(object sender, RoutedEventArgs e)
    {
        new Window { Title = "AI Chat", Content = new ChatUiControl(), Width = 800, Height = 900, Owner = this }.Show();
    }

    private void ButtonAiSettings_Click(object sender, RoutedEventArgs e)
    {
        new OpenAiConfigurationForm { Owner = this }.ShowDialog();
    }

    #endregion
}
