// Stand-in for the maker's WebView2 helper library, which this build can't get: the base of the
// program's interop classes, calling functions of one object in the page.
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;

namespace Westwind.WebView.Wpf;

public abstract class BaseJavaScriptInterop
{
    private readonly WebView2 _webBrowser;

    /// <summary>
    /// The page object whose functions are called, such as window.chatUi.
    /// </summary>
    private readonly string _baseInvocationTarget;

    protected BaseJavaScriptInterop(WebView2 webBrowser, string baseInvocationTarget)
    {
        _webBrowser = webBrowser;
        _baseInvocationTarget = baseInvocationTarget;
    }

    /// <summary>
    /// Calls {baseInvocationTarget}.{functionName}(args) in the page, each argument passed as JSON,
    /// and returns the script's result as JSON.
    /// </summary>
    protected Task<string> InvokeAsync(string functionName, params object[] args)
    {
        var arguments = string.Join(",", args.Select(arg => JsonConvert.SerializeObject(arg)));
        return _webBrowser.ExecuteScriptAsync($"{_baseInvocationTarget}.{functionName}({arguments})");
    }
}
