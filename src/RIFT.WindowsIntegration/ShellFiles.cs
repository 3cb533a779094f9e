/*
 * Hands files to the Windows shell and reads them back: a copy puts a ShellDataObject on the OLE
 * clipboard through WPF, a drag starts a native drag with one, and ReadSelection reads the shell's
 * file list and whether it was cut. An in-app cut leaves a token of its own on the clipboard, so a
 * later copy anywhere else replaces it. Remote items reach the shell through fresh cache folders
 * under the data root, which CleanCache removes after seven days. Every clipboard call runs on the
 * UI thread.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using RIFT.Security;

namespace RIFT.WindowsIntegration;

public static class ShellFiles
{
    private const string CutFormat = "RIFT.CutToken";
    private static string CacheRoot => Path.Combine(Paths.DataRoot, "shell-cache");
    /// <summary>The object RIFT last put on the clipboard; PrepareForExit flushes it while it is still current.</summary>
    private static DataObject? placed;

    public static async Task CopyAsync(IEnumerable<string> paths, CancellationToken ct = default)
    {
        var data = new DataObject(await ShellDataObject.CreateAsync(paths, ct));
        ct.ThrowIfCancellationRequested();
        Clipboard.SetDataObject(data, false); placed = data;
    }
    /// <summary>
    /// False when the left button was released while the files were prepared: a drag can only
    /// start from a held button, so the caller asks the user to drag again.
    /// </summary>
    public static async Task<bool> DragAsync(IEnumerable<string> paths, CancellationToken ct = default)
    {
        var data = new DataObject(await ShellDataObject.CreateAsync(paths, ct));
        ct.ThrowIfCancellationRequested();
        if (Mouse.LeftButton != MouseButtonState.Pressed || Application.Current?.MainWindow is not { } source) return false;
        DragDrop.DoDragDrop(source, data, DragDropEffects.Copy);
        return true;
    }
    /// <summary>The shell's file list and whether its preferred drop effect is a move (a cut in Explorer).</summary>
    public static (IReadOnlyList<string> Paths, bool IsCut) ReadSelection()
    {
        if (Clipboard.GetDataObject() is not { } data || !data.GetDataPresent(DataFormats.FileDrop) || data.GetData(DataFormats.FileDrop) is not string[] paths) return ([], false);
        var cut = data.GetDataPresent("Preferred DropEffect") && data.GetData("Preferred DropEffect") is MemoryStream effect && effect.Length >= 4 && (new BinaryReader(effect).ReadInt32() & (int)DragDropEffects.Move) != 0;
        return (paths, cut);
    }
    public static void SetCutToken(string token)
    {
        var data = new DataObject(CutFormat, token);
        Clipboard.SetDataObject(data, false); placed = data;
    }
    public static bool HasCutToken(string token) => Clipboard.GetDataObject() is { } data && data.GetDataPresent(CutFormat) && data.GetData(CutFormat) as string == token;
    public static string NewCache()
    {
        var folder = Path.Combine(CacheRoot, DateTime.UtcNow.ToString("yyyyMMdd") + "-" + Guid.NewGuid().ToString("N"));
        Paths.NoReparse(folder); Directory.CreateDirectory(folder);
        return folder;
    }
    /// <summary>Removes cache folders older than seven days; one still in use stays and is retried next time.</summary>
    public static void CleanCache()
    {
        if (!Directory.Exists(CacheRoot)) return;
        Paths.NoReparse(CacheRoot);
        foreach (var folder in Directory.GetDirectories(CacheRoot))
            if (DateTime.UtcNow - Directory.GetCreationTimeUtc(folder) > TimeSpan.FromDays(7))
                try { Directory.Delete(folder, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// The clipboard holds RIFT's object only while the process lives; flushing leaves the shell a
    /// copy of its file list after exit. A cut token is cleared instead, since no RIFT remains to
    /// finish that move.
    /// </summary>
    public static void PrepareForExit()
    {
        if (placed is null || !Clipboard.IsCurrent(placed)) return;
        if (placed.GetDataPresent(CutFormat)) Clipboard.Clear(); else Clipboard.Flush();
        placed = null;
    }
}
