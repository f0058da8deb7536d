using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace MarkdownMonster;

/// <summary>
/// Clipboard access for the chat: copying answer text and reading a pasted image.
/// </summary>
public static class ClipboardHelper
{
    /// <summary>
    /// Puts the text on the clipboard. With <paramref name="silent"/> a failure (such as a clipboard
    /// held by another program) is ignored instead of thrown.
    /// </summary>
    public static void SetText(string text, bool silent)
    {
        try
        {
            Clipboard.SetText(text ?? string.Empty);
        }
        catch (Exception) when (silent)
        {
        }
    }

    /// <summary>
    /// True when the clipboard holds an image.
    /// </summary>
    public static bool ContainsImage() => Clipboard.ContainsImage();

    /// <summary>
    /// The clipboard image as a bitmap, or null when there is none. The bitmap reads from a memory
    /// stream that stays open for its lifetime.
    /// </summary>
    public static Bitmap GetImage()
    {
        var image = Clipboard.GetImage();
        if (image == null)
            return null;

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        var stream = new MemoryStream();
        encoder.Save(stream);
        stream.Position = 0;
        return new Bitmap(stream);
    }
}
