/*
 * Switches the application's shared brush resources between two fixed palettes and copies them
 * into the system colour keys that menus and popups read. It also updates each open window's
 * native title bar and saves the choice as JSON. ApplyAndSaveAsync applies the theme first and
 * then writes the file behind a single-slot semaphore.
 */
using System.Security;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using RIFT.Security;

namespace RIFT.Desktop;

public static class ThemeService
{
    public static bool IsDark { get; private set; } = true;
    public static event Action? Changed;

    /// <summary>
    /// Keys, Dark and Light are parallel arrays: index i of each palette is the colour for Keys[i].
    /// All three must keep the same length and order.
    /// </summary>
    private static readonly string[] Keys = ["Bg", "Surface", "Raised", "Text", "Muted", "Line", "Accent", "TitleBar", "Selection", "Hover", "RemoteBg", "RemoteText", "GraphBg", "GraphText", "Success", "Error", "PopupBg", "ControlBorder", "TerminalBg", "TitleSecondary", "ScrollThumb", "AccentOnFill"];
    private static readonly string[] Dark = ["#191919", "#222222", "#2C2C2F", "#E8E8EB", "#A8A8B0", "#363639", "#A4A5FF", "#121214", "#363638", "#303034", "#242635", "#B9BDFF", "#19271F", "#9ADEAF", "#8DD6A6", "#EFA6AC", "#272729", "#454549", "#151518", "#85858F", "#737376", "#141419"];
    private static readonly string[] Light = ["#FAFAFC", "#F2F2F5", "#FFFFFF", "#232329", "#64646F", "#DEDEE5", "#5558BF", "#EAEAF0", "#DEDEF5", "#E8E8EF", "#EAEAF9", "#454A98", "#EAF4ED", "#216B3C", "#286F41", "#A82D3B", "#FCFCFE", "#C7C7D0", "#FAFAFC", "#64646F", "#909096", "#FFFFFF"];
    /// <summary>
    /// Allows one file write at a time, so quick repeated toggles do not write at the same time.
    /// </summary>
    private static readonly SemaphoreSlim saveGate = new(1, 1);

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private static string FilePath => System.IO.Path.Combine(Paths.DataRoot, "appearance.json");

    public static async Task ApplyAndSaveAsync(bool dark)
    {
        // Resources change right away on the calling thread; only the file write moves to the
        // thread pool.
        Apply(dark);
        await saveGate.WaitAsync();
        try
        {
            await Task.Run(() => JsonStore.Write(FilePath, dark));
        }
        finally { saveGate.Release(); }
    }
    public static void Apply(bool dark)
    {
        IsDark = dark;
        var colors = dark ? Dark : Light;
        // A new brush is stored for each key, so elements bound with resource references pick up
        // the replacement.
        for (var i = 0; i < Keys.Length; i++)
            System.Windows.Application.Current.Resources[Keys[i]] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[i])!);
        // Popups/menus use SystemColors brushes, not our resource keys. Mirror the
        // palette there too.
        var resources = System.Windows.Application.Current.Resources;
        // Copied after the loop so the system keys point at the brushes just created.
        resources[System.Windows.SystemColors.MenuBrushKey] = resources["PopupBg"];
        resources[System.Windows.SystemColors.MenuTextBrushKey] = resources["Text"];
        resources[System.Windows.SystemColors.ControlBrushKey] = resources["Surface"];
        resources[System.Windows.SystemColors.ControlTextBrushKey] = resources["Text"];
        resources[System.Windows.SystemColors.WindowBrushKey] = resources["Bg"];
        resources[System.Windows.SystemColors.WindowTextBrushKey] = resources["Text"];
        resources[System.Windows.SystemColors.HighlightBrushKey] = resources["Selection"];
        resources[System.Windows.SystemColors.HighlightTextBrushKey] = resources["Text"];
        // Changed is raised only after all resources and title bars are updated.
        foreach (System.Windows.Window window in System.Windows.Application.Current.Windows) NativeTitle(window);
        Changed?.Invoke();
    }
    public static void NativeTitle(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Windows without a handle yet are skipped and keep their current title bar until this is
        // called again.
        if (hwnd == IntPtr.Zero) return;
        var value = IsDark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, 20, ref value, sizeof(int));
    }
}
