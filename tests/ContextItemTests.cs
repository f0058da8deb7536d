/*
 * Pins down ContextItem's own rules without any server: which label DisplayName picks, how the
 * all-open-documents and current-folder flags switch off IsActiveDocument, how IsImage chooses
 * between filename and bytes, and what FromFile returns for an existing or a missing path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MarkdownMonster.Ai.ChatUi;
using Xunit;

namespace MarkdownEditor.Tests;

/// <summary>
/// ContextItem: what the lists show, what counts as an image, how the flags combine, FromFile.
/// </summary>
public class ContextItemTests
{
    /// <summary>
    /// Counted as an image only when no filename overrides them.
    /// </summary>
    private static readonly byte[] PngBytes = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0 };

    [Theory]
    [InlineData(true, false, false, null, "Active Document")]
    [InlineData(true, true, false, null, "All Open Documents")]
    [InlineData(false, false, true, "notes.md", "Selected Text")]
    [InlineData(false, false, false, "docs/notes.md", "notes.md")]
    [InlineData(false, false, false, null, "No File")]
    public void DisplayName_FirstFlagWinsThenFileName(bool active, bool allOpen, bool selection, string filename, string expected)
    {
        // Rows show the precedence: all open documents overrides the active document, selection
        // beats a filename, then only the file name part of Filename is shown, and "No File" is
        // the fallback.
        var item = new ContextItem(active) { IsAllOpenDocuments = allOpen, IsSelection = selection, Filename = filename };

        Assert.Equal(expected, item.DisplayName);
    }

    [Fact]
    public void AllOpenDocumentsAndCurrentFolder_ClearActiveDocument()
    {
        Assert.False(new ContextItem(true) { IsAllOpenDocuments = true }.IsActiveDocument);
        Assert.False(new ContextItem(true) { IsCurrentDocumentFolder = true }.IsActiveDocument);
        // Selection, unlike the other two flags, leaves IsActiveDocument set.
        Assert.True(new ContextItem(true) { IsSelection = true }.IsActiveDocument);
    }

    [Theory]
    [InlineData("photo.PNG", false, true)]
    [InlineData("notes.md", false, false)]
    [InlineData(null, true, true)]
    [InlineData("notes.md", true, false)]
    [InlineData(null, false, false)]
    public void IsImage_FilenameDecidesElseBytes(string filename, bool withPngBytes, bool expected)
    {
        // A filename decides by its extension alone, regardless of case and even against image
        // bytes; the bytes are examined only when there is no filename.
        var item = new ContextItem(false) { Filename = filename, BinaryContent = withPngBytes ? PngBytes : null };

        Assert.Equal(expected, item.IsImage);
    }

    [Theory]
    [InlineData(".md", null)]
    [InlineData(".png", new byte[] { 0x89, 0x50, 0x4E, 0x47 })]
    public async Task FromFile_SetsFilenameToolTipAndImageBytes_NullWhenMissing(string extension, byte[] expectedBytes)
    {
        var file = Path.Combine(Path.GetTempPath(), "ContextItemTests-" + Guid.NewGuid().ToString("N") + extension);
        // Both files get the same bytes, but only the .png file has them loaded into
        // BinaryContent, while the .md file leaves it null.
        File.WriteAllBytes(file, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        try
        {
            var item = await ContextItem.FromFile(file, false);

            Assert.Equal(file, item.Filename);
            Assert.Equal(Path.GetFullPath(file), item.ToolTip);
            Assert.Equal(expectedBytes, item.BinaryContent);
            // A path that does not exist gives null rather than an exception.
            Assert.Null(await ContextItem.FromFile(file + ".missing", false));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
