/*
 * The Windows shell's small icon for a folder or a file extension, asked of SHGetFileInfo with
 * SHGFI_USEFILEATTRIBUTES so that no file has to exist, turned into a frozen ImageSource and cached
 * per folder or extension. Where the shell gives no icon, a plain drawn page stands in and
 * NativeLoaded stays false. PreloadAsync fills the cache for the common kinds on an STA thread.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RIFT.Core;

namespace RIFT.WindowsIntegration;

public sealed class ShellIcon(ImageSource image, bool nativeLoaded)
{
    public ImageSource Image { get; } = image;
    public bool NativeLoaded { get; } = nativeLoaded;
}

public static class ShellIcons
{
    private const string Folder = "/";
    /// <summary>
    /// The kinds RemoteEntry.Type names, plus plain text and files without an extension.
    /// </summary>
    private static readonly string[] Common = [Folder, "", ".txt", ".json", ".log", ".py", ".js"];
    private static readonly ConcurrentDictionary<string, ShellIcon> cache = new(StringComparer.OrdinalIgnoreCase);
    private static ShellIcon? fallback;

    public static ShellIcon For(RemoteEntry entry) =>
        cache.GetOrAdd(entry.IsDirectory ? Folder : Path.GetExtension(entry.Name).ToLowerInvariant(), Load);

    public static Task PreloadAsync()
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The shell wants COM initialized on the calling thread, which an STA thread has.
        var thread = new Thread(() =>
        {
            try { foreach (var key in Common) cache.GetOrAdd(key, Load); done.SetResult(); }
            catch (Exception exception) { done.SetException(exception); }
        }) { IsBackground = true, Name = "RIFT shell icons" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private static ShellIcon Load(string key)
    {
        var info = new SHFILEINFO();
        var found = SHGetFileInfo(key == Folder ? "folder" : "file" + key, (uint)(key == Folder ? FILE_ATTRIBUTE.FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL),
            ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES);
        if (found == 0 || info.hIcon == 0) return fallback ??= new(Page(), false);
        try
        {
            var image = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return new(image, true);
        }
        finally { DestroyIcon(info.hIcon); }
    }

    private static ImageSource Page()
    {
        var drawing = new GeometryDrawing(Brushes.WhiteSmoke, new Pen(Brushes.Gray, 1), Geometry.Parse("M3,1 L10,1 L13,4 L13,15 L3,15 Z"));
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    private const uint SHGFI_ICON = 0x100, SHGFI_SMALLICON = 0x1, SHGFI_USEFILEATTRIBUTES = 0x10;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);
}
