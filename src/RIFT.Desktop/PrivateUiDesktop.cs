/*
 * Tells whether this process runs on a private Windows desktop. The --ui-test scenarios click, type,
 * use the clipboard and take screenshots, so they may run only on a desktop made for them, never on
 * the one the user works on. Verified is true only when this thread's desktop has a name, is not
 * the interactive "Default" desktop and is not the desktop that receives input; whatever cannot be
 * read counts as not verified. It is read once, on first use.
 */
using System.Runtime.InteropServices;

namespace RIFT.Desktop;

internal static class PrivateUiDesktop
{
    internal static bool Verified { get; } = Check();

    private static bool Check()
    {
        if (!OperatingSystem.IsWindows()) return false;
        var own = Name(GetThreadDesktop(GetCurrentThreadId()));
        if (own is null || own.Equals("Default", StringComparison.OrdinalIgnoreCase)) return false;
        var input = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
        if (input == 0) return false;
        try { return Name(input) is { } active && !active.Equals(own, StringComparison.OrdinalIgnoreCase); }
        finally { CloseDesktop(input); }
    }

    private static string? Name(nint desktop)
    {
        if (desktop == 0) return null;
        var buffer = new char[256];
        if (!GetUserObjectInformation(desktop, UOI_NAME, buffer, buffer.Length * sizeof(char), out var needed) || needed < sizeof(char)) return null;
        var name = new string(buffer, 0, needed / sizeof(char) - 1);
        return name.Length == 0 ? null : name;
    }

    private const int UOI_NAME = 2;
    private const uint DESKTOP_READOBJECTS = 0x1;
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern nint GetThreadDesktop(uint threadId);
    [DllImport("user32.dll")] private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll")] private static extern bool CloseDesktop(nint desktop);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetUserObjectInformationW")]
    private static extern bool GetUserObjectInformation(nint handle, int index, [Out] char[] buffer, int length, out int needed);
}
