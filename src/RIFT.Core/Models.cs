/*
 * Holds saved connection profiles, remote listing entries with display text, and server key and
 * session records, plus helpers that derive identifiers from a profile. Canonical joins route
 * fields with newlines, and Token hashes that text with SHA-256 into hex. CredentialKey hashes a
 * different field set and turns part of the hash into a Guid.
 */
namespace RIFT.Core;
using System.Security.Cryptography;

public sealed record ConnectionProfile
{
    public Guid Id { get; init; } = Guid.NewGuid(); public string Name { get; set; } = "Ubuntu VDS"; public string Host { get; set; } = ""; public int Port { get; set; } = 22; public string Username { get; set; } = ""; public AuthenticationKind Authentication { get; set; } public string? PrivateKeyPath { get; set; } public string InitialPath { get; set; } = ""; public string? JumpHost { get; set; } public string? AgentFingerprint { get; set; } public Guid? JumpProfileId { get; set; }
    /// <summary>
    /// What a connect does with a host key the trust store does not know yet: Ask puts it to the
    /// user, Reject refuses it without asking.
    /// </summary>
    public VerificationPolicy Policy { get; set; }
}

public enum VerificationPolicy { Ask, Reject }

public sealed record RemoteEntry(string Name, string FullPath, bool IsDirectory, bool IsSymlink, long Size, DateTime ModifiedUtc, string Permissions)
{
    /// <summary>
    /// Directory is checked first, so an entry flagged as both directory and symlink shows the
    /// folder icon.
    /// </summary>
    public string Icon => IsDirectory ? "📁" : IsSymlink ? "↗" : "◇";
    /// <summary>
    /// Symlink is checked before directory here, the reverse of Icon, and the extension is
    /// lowercased first, so "A.JSON" takes the ".json" case.
    /// </summary>
    public string Type => IsSymlink ? TextCatalog.T("Sembolik bağlantı") : IsDirectory ? TextCatalog.T("Dosya klasörü") : Path.GetExtension(Name).ToLowerInvariant() switch { ".js" => "JavaScript", ".json" => TextCatalog.T("JSON dosyası"), ".py" => "Python", ".log" => TextCatalog.T("Günlük"), _ => TextCatalog.T("Dosya") };
    public string SizeText => IsDirectory ? "" : Units.Bytes(Size);
    public string DateText => ModifiedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
}

public sealed record FileStamp(long Size, DateTime ModifiedUtc);
public sealed record PeerKey(string Host, int Port, string Algorithm, string Fingerprint, string PublicKey);
public sealed record SessionSecurity(string Host, int Port, string Fingerprint, string Algorithm, string Cipher, string KeyExchange);

public static class ConnectionIdentity
{
    /// <summary>
    /// Host is lowercased but Username is not, so "Root" and "root" give different tokens; a null
    /// JumpProfileId becomes empty text.
    /// </summary>
    public static string Canonical(ConnectionProfile profile, string fingerprint) =>
        $"{profile.Id}\n{profile.Host.ToLowerInvariant()}\n{profile.Port}\n{profile.Username}\n{fingerprint}\n{profile.JumpProfileId}";

    public static string Token(ConnectionProfile profile, string fingerprint) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Canonical(profile, fingerprint))));

    public static bool SameRoute(ConnectionProfile a, ConnectionProfile b) =>
        a.Id == b.Id && a.Host.Equals(b.Host, StringComparison.OrdinalIgnoreCase) && a.Port == b.Port && a.Username == b.Username && a.JumpProfileId == b.JumpProfileId;

    public static Guid CredentialKey(ConnectionProfile profile)
    {
        // Changing the auth kind changes the key, and the key path is made absolute and uppercased
        // so differently cased spellings match.
        var material = profile.Id + "\n" + profile.Host.ToLowerInvariant() + "\n" + profile.Port + "\n" + profile.Username + "\n" + profile.Authentication + "\n" +
                       (profile.Authentication == AuthenticationKind.PrivateKey && !string.IsNullOrWhiteSpace(profile.PrivateKeyPath) ? Path.GetFullPath(profile.PrivateKeyPath).ToUpperInvariant() : "");
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material));
        // Only the first 16 of the 32 hash bytes are kept.
        return new Guid(bytes.AsSpan(0, 16));
    }
}
