/*
 * Holds the data root location and the input checks applied before a profile is stored or used to
 * connect. The root defaults to a per-user local application data folder, or a fresh temp folder
 * when started with --ui-test. Tests may switch the root to an owned fixture folder, and Volatile
 * reads and writes let other threads see the switch. Profile validates connection fields, Leaf and
 * NoReparse guard local names and paths, and SshUri builds an address only from a profile that
 * passes Profile.
 */
using RIFT.Core;
using System.Text.RegularExpressions;

namespace RIFT.Security;

public static class Paths
{
    private static string dataRoot = Environment.GetCommandLineArgs().Contains("--ui-test")
        ? Path.Combine(Path.GetTempPath(), "RIFT-UI-fixture", Guid.NewGuid().ToString("N"))
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jallevex", "RIFT");
    public static string DataRoot => Volatile.Read(ref dataRoot);
    /// <summary>
    /// Accepts only an existing folder under the temp RIFT-fixtures folder whose own name is 32
    /// lowercase hex digits, with no reparse point on it or any parent. Its app-data child becomes
    /// the root.
    /// </summary>
    internal static void UseIsolatedTestRoot(string fixtureRoot)
    {
        var root = Path.GetFullPath(fixtureRoot);
        var temp = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "RIFT-fixtures")) + Path.DirectorySeparatorChar;
        if (!root.StartsWith(temp, StringComparison.OrdinalIgnoreCase) ||
            !Regex.IsMatch(Path.GetFileName(root), "^[a-f0-9]{32}$") || !Directory.Exists(root))
            throw new System.Security.SecurityException("An owned test fixture root is required");
        NoReparse(root);
        var app = Path.Combine(root, "app-data");
        Directory.CreateDirectory(app);
        Volatile.Write(ref dataRoot, app);
    }
    public static string Remote(string path) => RemotePaths.Canonical(path);
    /// <summary>
    /// Rejects blank names, . and .., control characters, path and wildcard characters, and
    /// trailing dots or spaces. It then checks the part before the first dot against reserved
    /// device names, so nul.txt and COM1.log fail while console.txt passes.
    /// </summary>
    public static string Leaf(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.Any(char.IsControl) ||
            name.IndexOfAny(['/', '\\', ':', '<', '>', '"', '|', '?', '*']) >= 0 || name.EndsWith('.') || name.EndsWith(' '))
            throw new System.Security.SecurityException(TextCatalog.T("Windows için güvenli olmayan dosya adı."));
        var device = name.Split('.')[0];
        if (Regex.IsMatch(device, @"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])$", RegexOptions.IgnoreCase))
            throw new System.Security.SecurityException(TextCatalog.T("Ayrılmış Windows dosya adı."));
        return name;
    }
    public static string Child(string root, string leaf) => Path.Combine(Path.GetFullPath(root), Leaf(leaf));
    /// <summary>
    /// Walks from the full path up to the root, checking each part that exists. Missing parts are
    /// skipped, so a file not yet created under ordinary folders passes.
    /// </summary>
    public static void NoReparse(string path)
    {
        var current = Path.GetFullPath(path);
        while (current is not null)
        {
            if (File.Exists(current) || Directory.Exists(current))
            {
                var attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new System.Security.SecurityException(TextCatalog.T("Reparse point üzerinden aktarım engellendi."));
            }
            current = Path.GetDirectoryName(current);
        }
    }
    /// <summary>
    /// Host must be 1 to 253 characters of letters, digits and . : % _ -, with no leading dash.
    /// User name must be 1 to 64 characters of letters, digits and _ . @ -, also with no leading
    /// dash. Port must be 1 to 65535. Key-file authentication needs a fully qualified key path, and
    /// a non-empty InitialPath must pass Remote.
    /// </summary>
    public static void Profile(ConnectionProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.Host) || profile.Host.StartsWith('-') ||
            !Regex.IsMatch(profile.Host, @"^[a-zA-Z0-9.:%_-]+\z") || profile.Host.Length > 253)
            throw new System.Security.SecurityException(TextCatalog.T("Geçersiz sunucu adresi."));
        if (!Regex.IsMatch(profile.Username, @"^[a-zA-Z0-9_.@-]{1,64}\z") || profile.Username.StartsWith('-') ||
            profile.Port is < 1 or > 65535)
            throw new System.Security.SecurityException(TextCatalog.T("Geçersiz kullanıcı veya port."));
        if (!Enum.IsDefined(profile.Authentication)) throw new System.Security.SecurityException(TextCatalog.T("Geçersiz kimlik doğrulama yöntemi."));
        if (profile.Authentication == AuthenticationKind.PrivateKey &&
            (string.IsNullOrWhiteSpace(profile.PrivateKeyPath) || !Path.IsPathFullyQualified(profile.PrivateKeyPath)))
            throw new System.Security.SecurityException(TextCatalog.T("Private key için tam dosya yolunu seçin."));
        if (profile.JumpProfileId == profile.Id)
            throw new System.Security.SecurityException(TextCatalog.T("Sunucu kendi Jump Host profili olamaz."));
        if (!string.IsNullOrEmpty(profile.InitialPath)) Remote(profile.InitialPath);
    }
    public static string QuotePosix(string value) => RemotePaths.QuotePosix(value);
    /// <summary>
    /// Hosts containing a colon are bracketed with % escaped, so fe80::1%eth0 becomes
    /// [fe80::1%25eth0]. The user name and each remote path segment are percent-escaped, and the
    /// port is written with invariant digits.
    /// </summary>
    public static string SshUri(ConnectionProfile profile, string remotePath)
    {
        Profile(profile);
        var host = profile.Host.Contains(':') ? "[" + profile.Host.Replace("%", "%25") + "]" : profile.Host;
        return "ssh://" + Uri.EscapeDataString(profile.Username) + "@" + host + ":" + profile.Port.ToString(System.Globalization.CultureInfo.InvariantCulture) +
               string.Join('/', Remote(remotePath).Split('/').Select(Uri.EscapeDataString));
    }
}
