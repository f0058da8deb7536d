using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;

namespace MarkdownMonster.Controls.Workspace;

/// <summary>
/// Fixes WebView2 breakage that happens when a WebView2 control is reparented
/// into a pane hosted by another Window:
///
/// 1. WebView2 caches the window it was created on and hooks only that Window's
///    Closed event. This helper moves the cached parent window and the Closed hook
///    to the new owner Window.
/// 2. After the move, the WebView's layout, HWND position and controller parent
///    window are re-synced.
/// </summary>
public static class WebViewReparentHelper
{
    /// <summary>
    /// Reflection on private WebView2 members, resolved once. Any lookup can come back null; each
    /// user checks for that and then does nothing.
    /// </summary>
    private static readonly FieldInfo WebView2BaseField =
        typeof(WebView2).GetField("m_webview2Base", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly Type WebView2BaseType = WebView2BaseField?.FieldType;
    private static readonly FieldInfo ParentWindowField =
        WebView2BaseType?.GetField("_parentWindow", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo ParentWindowClosedMethod =
        WebView2BaseType?.GetMethod("ParentWindow_Closed", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo SyncControllerMethod =
        typeof(WebView2).GetMethod("SyncControllerWithParentWindow", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Forces WebView2 to re-sync its HWND parent, controller parent-window, and
    /// layout after it has been reparented. The layout sync is queued on the
    /// WebView's Dispatcher so it runs after WPF has applied the visual tree change.
    /// </summary>
    public static void SyncAfterReparent(DependencyObject root, Window newOwnerWindow, Action onLayoutSynced = null)
    {
        if (root is null)
            return;

        WebView2 webView = FindWebView2(root);
        if (webView is null)
        {
            // The callback still runs when no WebView2 is found, but not when root is null.
            onLayoutSynced?.Invoke();
            return;
        }

        // Rebound now so closing the old window before the queued work runs no longer reaches this
        // WebView; the queued work rebinds again.
        RebindParentWindowClosedHook(webView, newOwnerWindow);

        // Loaded priority runs after pending layout work, once the moved content is in its new
        // tree.
        webView.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                if (newOwnerWindow != null)
                    RebindParentWindowClosedHook(webView, newOwnerWindow);

                if (webView.IsVisible)
                {
                    webView.UpdateLayout();

                    // Window position is updated only once the WebView2 HWND exists.
                    if (webView.Handle != System.IntPtr.Zero)
                        webView.UpdateWindowPos();

                    // SyncControllerWithParentWindow rebinds the CoreWebView2Controller
                    // to the new owning Window.
                    try { SyncControllerMethod?.Invoke(webView, null); } catch { }
                }

                // Runs even when the WebView is hidden, but not if anything above throws.
                onLayoutSynced?.Invoke();
            }
            catch
            {
                // Defensive: WebView2 may have been disposed since
                // SyncAfterReparent was called, swallow rather than crash.
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    public static bool RebindParentWindowClosedHook(WebView2 webView, Window newWindow)
    {
        if (webView is null || WebView2BaseField is null || ParentWindowField is null || ParentWindowClosedMethod is null)
            return false;

        try
        {
            object webView2Base = WebView2BaseField.GetValue(webView);
            if (webView2Base is null)
                return false;

            Window oldWindow = ParentWindowField.GetValue(webView2Base) as Window;
            // The same window, including null to null, needs no change and counts as success.
            if (ReferenceEquals(oldWindow, newWindow))
                return true;

            // A delegate for the same instance and method equals the one WebView2 attached, so -=
            // below removes that subscription.
            EventHandler handler = (EventHandler)Delegate.CreateDelegate(
                typeof(EventHandler),
                webView2Base,
                ParentWindowClosedMethod,
                throwOnBindFailure: false);
            if (handler is null)
                return false;

            if (oldWindow != null)
                oldWindow.Closed -= handler;

            ParentWindowField.SetValue(webView2Base, newWindow);

            if (newWindow != null)
                newWindow.Closed += handler;

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Depth-first search through the ContentControl content, then visual children, then logical
    /// children. The first match wins.
    /// </summary>
    public static WebView2 FindWebView2(DependencyObject root)
    {
        if (root is null)
            return null;

        if (root is WebView2 webView)
            return webView;

        if (root is ContentControl content && content.Content is DependencyObject contentObj)
        {
            var match = FindWebView2(contentObj);
            if (match != null)
                return match;
        }

        int visualCount = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < visualCount; i++)
        {
            var match = FindWebView2(VisualTreeHelper.GetChild(root, i));
            if (match != null)
                return match;
        }

        // Logical-tree fallback for content that has not realized into the
        // visual tree yet.
        foreach (object child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is DependencyObject childObj)
            {
                var match = FindWebView2(childObj);
                if (match != null)
                    return match;
            }
        }

        return null;
    }
}
