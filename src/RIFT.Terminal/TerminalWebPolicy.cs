/*
 * Fixed allow-lists for the terminal page and its assets, plus the size limit that Send and
 * SendBinary enforce.
 */
namespace RIFT.Terminal;
public static class TerminalWebPolicy {
    public const string Origin = "https://terminal.rift.invalid/"; private static readonly HashSet<string> Files = new(StringComparer.Ordinal) { "/index.html","/xterm.js","/xterm.css","/addon-fit.js","/terminal.js","/terminal.css" };
    public static bool IsDocument(string? value) => Uri.TryCreate(value, UriKind.Absolute, out Uri? u) && u.Scheme == "https" && u.Host == "terminal.rift.invalid" && u.IsDefaultPort && u.UserInfo.Length == 0 && u.AbsolutePath == "/index.html" && u.Query.Length == 0 && u.Fragment.Length == 0;
    public static string? Asset(string? value) => Uri.TryCreate(value, UriKind.Absolute, out Uri? u) && u.Scheme == "https" && u.Host == "terminal.rift.invalid" && u.IsDefaultPort && u.UserInfo.Length == 0 && u.Query.Length == 0 && u.Fragment.Length == 0 && Files.Contains(u.AbsolutePath) ? u.AbsolutePath[1..] : null;
    public static bool ValidInput(string? text) => text is { Length: > 0 and <= 65536 };
}
