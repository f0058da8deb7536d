// A small stand-in for an OpenAI-compatible chat server, for tests and local tries: runs the server
// until Enter is pressed or the process is stopped (Ctrl+C).
using System;
using System.Threading;

namespace OpenAiServer;

internal static class Program
{
    /// <summary>
    /// Usage: OpenAiServer [port] (default 5199).
    /// </summary>
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5199;
        using var server = new ChatCompletionsServer(port);
        server.Start();
        Console.WriteLine($"Chat completions endpoint: {server.Endpoint} (press Enter or Ctrl+C to stop)");

        // Without console input (stdin closed) it keeps running until the process is stopped.
        if (Console.ReadLine() == null)
            Thread.Sleep(Timeout.Infinite);
    }
}
