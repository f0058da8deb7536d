// Stands in for the maker's utility library (Westwind.Utilities): only the members this program calls.
using System.Diagnostics;
using System.Threading.Tasks;

namespace Westwind.Utilities;

/// <summary>
/// Task helpers.
/// </summary>
public static class AsyncUtils
{
    /// <summary>
    /// Lets a task run without awaiting it; a fault is observed and written to the trace.
    /// </summary>
    public static void FireAndForget(Task task)
    {
        task?.ContinueWith(t => Trace.WriteLine("FireAndForget task failed: " + t.Exception?.GetBaseException()),
            TaskContinuationOptions.OnlyOnFaulted);
    }
}
