using System;
using System.Runtime.InteropServices;

namespace MarkdownMonster.Utilities;

/// <summary>
/// Windows voice typing, which the Win+H keys open and close. The keys are sent as key events, so
/// dictated text goes to the control that has the focus.
/// </summary>
public class VoiceDictationWinH
{
    private const byte VK_LWIN = 0x5B;
    private const byte VK_H = 0x48;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

    /// <summary>
    /// True between Start and Stop.
    /// </summary>
    public bool IsDictating { get; private set; }

    /// <summary>
    /// Opens voice typing.
    /// </summary>
    public void Start()
    {
        SendWinH();
        IsDictating = true;
    }

    /// <summary>
    /// Closes voice typing when it is open; otherwise does nothing.
    /// </summary>
    public void Stop()
    {
        if (!IsDictating)
            return;

        SendWinH();
        IsDictating = false;
    }

    private static void SendWinH()
    {
        keybd_event(VK_LWIN, 0, 0, UIntPtr.Zero);
        keybd_event(VK_H, 0, 0, UIntPtr.Zero);
        keybd_event(VK_H, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        keybd_event(VK_LWIN, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
    }
}
