/*
 * Checks the AI add-in settings: AiConnectionConfigurationModel validating connections, and
 * OpenAiAddinConfiguration writing OpenAiAddin.json to the common folder and reading it back.
 * OpenAiAddinConfiguration.Current is held statically and handed out again until it is set to
 * null. For that reason the constructor and Dispose both clear it, so no test sees an instance
 * left by another. Tests either inject connections through UseConnections or let Current build its
 * defaults when no file exists. The temporary folder is only named here; Write is expected to
 * create it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MarkdownMonster;
using MarkdownMonster.Ai.Configuration;
using Westwind.AI.Configuration;
using Xunit;

namespace MarkdownEditor.Tests;

/// <summary>
/// AI settings: connection validation and writing the configuration file and reading it back.
/// Each test works in its own temporary common folder.
/// </summary>
public class ConfigurationTests : IDisposable
{
    private readonly string _originalCommonFolder = mmApp.Configuration.CommonFolder;
    private readonly string _commonFolder = Path.Combine(Path.GetTempPath(), "ConfigurationTests-" + Guid.NewGuid().ToString("N"));

    public ConfigurationTests()
    {
        mmApp.Configuration.CommonFolder = _commonFolder;
        OpenAiAddinConfiguration.Current = null;
    }

    public void Dispose()
    {
        OpenAiAddinConfiguration.Current = null;
        mmApp.Configuration.CommonFolder = _originalCommonFolder;
        // The folder exists only if a test wrote into it.
        if (Directory.Exists(_commonFolder))
            Directory.Delete(_commonFolder, true);
    }

    private static void UseConnections(params OpenAiConnection[] connections)
    {
        // Setting Current directly skips any file, so validation sees exactly these connections.
        OpenAiAddinConfiguration.Current = new OpenAiAddinConfiguration
        {
            Connections = new MarkdownMonsterOpenAiConfiguration { Connections = new List<OpenAiConnection>(connections) }
        };
    }

    [Fact]
    public void Validate_PassesValidConnectionWithoutApiKey()
    {
        UseConnections(new OpenAiConnection { Name = "Local", Endpoint = "http://localhost:11434/v1", ModelId = "llama3" });
        // The flag picks which connections are checked: false for chat connections, true for
        // image-generation ones.
        var model = new AiConnectionConfigurationModel(false);

        Assert.True(model.Validate());
        // A connection without an ApiKey still validates, and a passing check leaves
        // ValidationErrors empty rather than null.
        Assert.Equal("", model.ValidationErrors);
    }

    [Theory]
    [InlineData(null, "https://api.example.com/v1", "model", "Connection 1: Name is missing.")]
    [InlineData("Test", "", "model", "Test: Endpoint is missing.")]
    [InlineData("Test", "api.example.com/v1", "model", "Test: Endpoint is not an absolute http or https URL.")]
    [InlineData("Test", "ftp://api.example.com/v1", "model", "Test: Endpoint is not an absolute http or https URL.")]
    [InlineData("Test", "https://api.example.com/v1", " ", "Test: ModelId is missing.")]
    public void Validate_NamesMissingOrMalformedField(string name, string endpoint, string modelId, string expected)
    {
        // ApiKey is filled so that the field under test is the only fault. Messages start with the
        // connection name, or with "Connection 1" when the name is null, counting from one.
        UseConnections(new OpenAiConnection { Name = name, Endpoint = endpoint, ModelId = modelId, ApiKey = "key" });
        var model = new AiConnectionConfigurationModel(false);

        Assert.False(model.Validate());
        Assert.Equal(expected, model.ValidationErrors.Trim());
    }

    [Fact]
    public void Validate_ChecksEveryConnectionOfItsKindOnly()
    {
        UseConnections(
            new OpenAiConnection { Name = "Chat", Endpoint = "https://api.example.com/v1", ModelId = "chat-model" },
            new OpenAiConnection { Name = "Second Chat", Endpoint = "https://api.example.com/v1" },
            new OpenAiConnection { Name = "Images", Endpoint = "https://api.example.com/v1", IsImageGeneration = true });

        var chat = new AiConnectionConfigurationModel(false);
        var images = new AiConnectionConfigurationModel(true);

        // Chat validation reports only the second chat connection and ignores the image one, while
        // image validation reports only that one. Each model therefore checks every connection of
        // its own kind, not just the first.
        Assert.False(chat.Validate());
        Assert.Equal("Second Chat: ModelId is missing.", chat.ValidationErrors.Trim());
        Assert.False(images.Validate());
        Assert.Equal("Images: ModelId is missing.", images.ValidationErrors.Trim());
    }

    [Fact]
    public void Current_WithoutFileHasChatAndImageConnections()
    {
        // With no file in the fresh folder, Current supplies one chat connection, one image
        // connection and a default system prompt, and both kinds validate.
        var configuration = OpenAiAddinConfiguration.Current;

        Assert.Single(configuration.Connections.CompletionConnections);
        Assert.Single(configuration.Connections.Connections, c => c.IsImageGeneration);
        Assert.False(string.IsNullOrWhiteSpace(configuration.DefaultSystemPrompt));
        Assert.True(new AiConnectionConfigurationModel(false).Validate());
        Assert.True(new AiConnectionConfigurationModel(true).Validate());
    }

    [Fact]
    public void Write_IsReadBackOnNextUse()
    {
        UseConnections(
            new OpenAiConnection { Name = "Chat", Endpoint = "https://api.example.com/v1", ApiKey = "secret", ModelId = "chat-model" },
            new OpenAiConnection { Name = "Local", Endpoint = "http://localhost:11434/v1", ModelId = "llama3" },
            new OpenAiConnection { Name = "Images", Endpoint = "https://api.example.com/v1", ModelId = "image-model", IsImageGeneration = true });
        var written = OpenAiAddinConfiguration.Current;
        // Index 1 selects the keyless local connection, so reading it back tests both the stored
        // index and how ActiveConnection resolves it.
        written.Connections.ActiveConnectionIndex = 1;
        written.DefaultSystemPrompt = "Answer briefly.";

        Assert.True(written.Write());
        Assert.True(File.Exists(Path.Combine(_commonFolder, "OpenAiAddin.json")));

        // Clearing the cache forces the next Current to read the file just written.
        OpenAiAddinConfiguration.Current = null;
        var read = OpenAiAddinConfiguration.Current;

        Assert.NotSame(written, read);
        Assert.Equal("Answer briefly.", read.DefaultSystemPrompt);
        Assert.Equal(1, read.Connections.ActiveConnectionIndex);
        Assert.Equal("Local", read.Connections.ActiveConnection.Name);
        Assert.Equal(written.Connections.Connections.Count, read.Connections.Connections.Count);
        for (int i = 0; i < written.Connections.Connections.Count; i++)
        {
            var expected = written.Connections.Connections[i];
            var actual = read.Connections.Connections[i];
            // Comparing field tuples at each index checks both the order and that the ApiKey
            // survives the round trip.
            Assert.Equal(
                (expected.Name, expected.Endpoint, expected.ApiKey, expected.ModelId, expected.IsImageGeneration),
                (actual.Name, actual.Endpoint, actual.ApiKey, actual.ModelId, actual.IsImageGeneration));
        }
    }

    [Fact]
    public void Write_ReturnsFalseWhenFolderCantBeMade()
    {
        // A file at the folder's path makes creating the folder fail, and Write must report this
        // by returning false.
        File.WriteAllText(_commonFolder, "a file where the folder should be");
        try
        {
            Assert.False(OpenAiAddinConfiguration.Current.Write());
        }
        finally
        {
            // Deleted here because Dispose only removes a directory at this path.
            File.Delete(_commonFolder);
        }
    }
}
