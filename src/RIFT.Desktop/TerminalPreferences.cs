/*
 * Stores the terminal font size and family as JSON in the data folder, normalising whatever is
 * read so callers always get a size from 10 to 30 and a family from Fonts.
 */
using System.IO;
using RIFT.Security;

namespace RIFT.Desktop;

internal sealed record TerminalPreferences(int FontSize = 14, string FontFamily = "Cascadia Mono")
{
    /// <summary>
    /// Serialises saves so that two quick font changes cannot write the file at the same time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Allowed families, checked both on load and by the pane before a family change.
    /// </summary>
    public static readonly string[] Fonts = ["Cascadia Mono", "Consolas", "Courier New"];
    private static string FilePath => Path.Combine(Paths.DataRoot, "terminal.json");

    public static Task<TerminalPreferences> LoadAsync() => Task.Run(() =>
    {
        var value = JsonStore.Read(FilePath, new TerminalPreferences());
        // Out-of-range values are corrected, not rejected: a stored size of 50 loads as 30, and an
        // unknown family loads as the first list entry.
        return value with
        {
            FontSize = Math.Clamp(value.FontSize, 10, 30),
            FontFamily = Fonts.Contains(value.FontFamily) ? value.FontFamily : Fonts[0],
        };
    });
    public static async Task SaveAsync(TerminalPreferences value)
    {
        await Gate.WaitAsync();
        try { await Task.Run(() => JsonStore.Write(FilePath, value)); }
        finally { Gate.Release(); }
    }
}
