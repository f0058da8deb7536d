using System;
using System.Net;
using System.Net.Sockets;
using OpenAiServer;
using Xunit;

// The tests share static application state (mmApp), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarkdownEditor.Tests;

/// <summary>
/// Runs the stand-in chat server on a free local port for the tests of a class.
/// </summary>
public sealed class TestServer : IDisposable
{
    public TestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        Server = new ChatCompletionsServer(port);
        Server.Start();
    }

    public ChatCompletionsServer Server { get; }

    public void Dispose() => Server.Dispose();
}
