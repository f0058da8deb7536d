using System.Collections.Generic;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MarkdownMonster.Controls.Workspace;

/// <summary>
/// Null members are omitted from the JSON, so a session without floating windows writes no
/// FloatingWindows entry.
/// </summary>
public class WorkspaceSessionLayout
{
    /// <summary>
    /// Layout tree for the docked (main window) portion of the multi-document workspace.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public WorkspaceLayoutNode MainWorkspace { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public List<FloatingWindowLayout> FloatingWindows { get; set; }

    /// <summary>
    /// Id of the last pane that had focus in this session.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string ActivePaneId { get; set; }
}

public class FloatingWindowLayout
{
    public double Left { get; set; }
    public double Top { get; set; }
    /// <summary>
    /// When the JSON lacks Width or Height, the 900x700 initializers remain.
    /// </summary>
    public double Width { get; set; } = 900;
    public double Height { get; set; } = 700;

    /// <summary>
    /// Written as the enum name, such as "Maximized", instead of its number.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public WindowState WindowState { get; set; } = WindowState.Normal;

    public WorkspaceLayoutNode Root { get; set; }
}
