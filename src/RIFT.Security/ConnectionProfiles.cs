/*
 * Stores connection profiles as one JSON list in profiles.json under the data root, and runs every
 * read and write inside CredentialVault.Exclusive. Each save or removal first writes an encrypted
 * journal. The journal holds the prior file bytes, a credential snapshot and a SHA-256 hash of the
 * intended new bytes. The code then updates credentials, replaces the file, marks the journal
 * committed and deletes it. Load, Save and Remove call Recover first, so a journal left by an
 * interrupted write is rolled back before anything is read.
 */
using System.Security.Cryptography;
using RIFT.Core;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RIFT.Security;

/// <summary>
/// Raised when rollback finds profiles.json matching neither the journaled old bytes nor the
/// recorded next-bytes hash; the file and the journal are both left untouched.
/// </summary>
public sealed class ProfileRecoveryConflictException() : IOException(TextCatalog.T("Kurtarma kaydından sonra profil dosyası ayrıca değiştirilmiş. Üzerine yazılmadı; mevcut dosya ve şifreli kurtarma kaydı korundu."));

public static class ConnectionProfiles
{
    /// <summary>
    /// Profiles is the file content before the write, or null when no file existed.
    /// NextProfilesHash is the uppercase hex SHA-256 of the bytes about to be written, so rollback
    /// can recognise a write that already landed. Committed means the new file is in place, so
    /// Recover only deletes the journal instead of restoring.
    /// </summary>
    private sealed record Journal(byte[] Profiles, CredentialVault.Snapshot Credentials, bool Committed = false, int Schema = 1, string? NextProfilesHash = null);

    private static string ProfilesPath => Path.Combine(Paths.DataRoot, "profiles.json");
    private static string JournalPath => Path.Combine(Paths.DataRoot, "profile-save-journal.bin");

    public static IReadOnlyList<ConnectionProfile> Load() => CredentialVault.Exclusive(() =>
    {
        Recover();
        return Read();
    });

    /// <summary>
    /// Replaces the entry with the same Id or appends it, then enforces the 1000-profile limit.
    /// Every jump target must exist in the new list and have no jump target of its own, so chains
    /// are at most one hop. Credentials are saved or deleted only inside Commit, after the journal
    /// is written.
    /// </summary>
    public static IReadOnlyList<ConnectionProfile> Save(ConnectionProfile profile, string secret, bool saveSecret) => CredentialVault.Exclusive(() =>
    {
        Paths.Profile(profile);
        if (profile.Id == Guid.Empty) throw new InvalidDataException("Invalid profile identifier");
        Recover();
        var profiles = Read();
        var previous = profiles.SingleOrDefault(p => p.Id == profile.Id);
        var next = profiles.Select(p => p.Id == profile.Id ? profile with { } : p).ToList();
        if (previous is null) next.Add(profile with { });
        if (next.Count > 1000) throw new InvalidDataException("The saved VDS profile limit was reached");
        // Example: if A jumps through B, then B must be in next with a null JumpProfileId,
        // otherwise the save fails before anything is written.
        foreach (var row in next.Where(p => p.JumpProfileId is not null))
        {
            var jump = next.SingleOrDefault(p => p.Id == row.JumpProfileId);
            if (jump is null || jump.JumpProfileId is not null)
                throw new IOException(TextCatalog.T("Jump Host kayıtlı ve doğrudan bağlanan bir profil olmalı. İç içe bağlantı zinciri desteklenmiyor."));
        }
        return Commit(next, profile, previous, () =>
        {
            if (saveSecret) CredentialVault.Save(profile, secret);
            else CredentialVault.Delete(profile);
        });
    });

    /// <summary>
    /// Refuses to delete a profile that another entry uses as its jump host. An Id that is not
    /// present returns the list unchanged, without journaling or touching credentials.
    /// </summary>
    public static IReadOnlyList<ConnectionProfile> Remove(ConnectionProfile profile) => CredentialVault.Exclusive(() =>
    {
        Recover();
        var profiles = Read();
        if (profiles.Any(p => p.JumpProfileId == profile.Id))
            throw new IOException(TextCatalog.T("Bu profil başka bir VDS için Jump Host olarak kullanılıyor. Önce bağlı profillerin Jump Host seçimini değiştirin."));
        var previous = profiles.SingleOrDefault(p => p.Id == profile.Id);
        if (previous is null) return profiles;
        // The stored entry is passed as both profile and previous, so the credential capture and
        // the deletion both use the saved record rather than the caller's copy.
        return Commit([.. profiles.Where(p => p.Id != profile.Id)], previous, previous, () => CredentialVault.Delete(previous));
    });

    /// <summary>
    /// A missing file yields an empty list. JSON null, parse errors, more than 1000 entries, null
    /// or empty Ids, duplicate Ids and any entry failing Paths.Profile all become
    /// InvalidDataException.
    /// </summary>
    private static List<ConnectionProfile> Read()
    {
        List<ConnectionProfile>? profiles;
        try
        {
            var raw = RawProfiles();
            profiles = raw is null ? [] : JsonSerializer.Deserialize<List<ConnectionProfile>>(raw) ?? throw new InvalidDataException("profiles.json is empty");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("profiles.json contains invalid profile data", exception);
        }
        if (profiles.Count > 1000 || profiles.Any(p => p is null || p.Id == Guid.Empty) ||
            profiles.Select(p => p.Id).Distinct().Count() != profiles.Count)
            throw new InvalidDataException("profiles.json contains too many or invalid profiles");
        foreach (var profile in profiles)
            try { Paths.Profile(profile); }
            catch (Exception exception) when (exception is ArgumentException or System.Security.SecurityException)
            { throw new InvalidDataException("profiles.json contains an invalid profile", exception); }
        return profiles;
    }

    /// <summary>
    /// Returns the exact bytes, or null when the file or its folder is missing. The reparse check
    /// on the file and each parent runs first. Files over 4 MiB are rejected, the same limit Commit
    /// applies to writes.
    /// </summary>
    private static byte[]? RawProfiles()
    {
        Paths.NoReparse(ProfilesPath);
        try
        {
            using var stream = new FileStream(ProfilesPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > 4 * 1024 * 1024) throw new InvalidDataException("Saved profile size limit");
            var raw = new byte[checked((int)stream.Length)];
            stream.ReadExactly(raw);
            return raw;
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// Serialises the journal, seals it through CredentialVault.SealJournal and writes it
    /// atomically. The plaintext buffer is zeroed even when sealing or writing throws.
    /// </summary>
    private static void SaveJournal(Journal journal)
    {
        Directory.CreateDirectory(Paths.DataRoot);
        var raw = JsonSerializer.SerializeToUtf8Bytes(journal);
        if (raw.Length > 8 * 1024 * 1024) throw new InvalidDataException("Profile recovery capsule size limit");
        try { CredentialVault.AtomicBytes(JournalPath, CredentialVault.SealJournal(raw, false)); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }
    /// <summary>
    /// Delete failures are swallowed. A leftover committed journal is simply deleted by the next
    /// Recover. A leftover uncommitted journal whose file already equals its bytes passes the Same
    /// check and is restored again.
    /// </summary>
    private static void ClearJournal()
    {
        try { Paths.NoReparse(JournalPath); File.Delete(JournalPath); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// True when both are null (no file then and none now) or both hold identical bytes; one null
    /// and one present counts as a difference.
    /// </summary>
    private static bool Same(byte[]? first, byte[]? second) =>
        first is null && second is null || first is not null && second is not null && first.AsSpan().SequenceEqual(second);

    /// <summary>
    /// Unless reviewed, restores only when the current file still equals the journaled bytes or
    /// hashes to NextProfilesHash. Anything else throws the conflict exception, including a file
    /// that was deleted after the journal recorded a next hash. Profile bytes are written back
    /// before credentials.
    /// </summary>
    private static void Restore(Journal journal, bool reviewed = false)
    {
        var current = RawProfiles();
        if (!reviewed && !Same(current, journal.Profiles))
        {
            if (current is null || journal.NextProfilesHash is null ||
                Convert.ToHexString(SHA256.HashData(current)) != journal.NextProfilesHash)
                throw new ProfileRecoveryConflictException();
        }
        CredentialVault.RestoreBytes(ProfilesPath, journal.Profiles);
        CredentialVault.Restore(journal.Credentials);
    }

    /// <summary>
    /// Preserves the current conflicting profile and credentials as an
    /// encrypted recovery point, then restores the interrupted transaction.
    /// Nothing is overwritten without explicit caller acknowledgement.
    /// </summary>
    public static string RestorePreviousAfterConflict(bool acknowledged) => CredentialVault.Exclusive(() =>
    {
        if (!acknowledged) throw new InvalidOperationException("Explicit recovery approval is required");
        var journal = ReadJournal() ?? throw new FileNotFoundException("The profile recovery record was not found");
        if (journal.Committed) throw new InvalidDataException("This profile capsule cannot be restored");
        var conflict = new Journal(RawProfiles(), CredentialVault.CaptureExact(journal.Credentials.Files.Keys), true, 1, null);
        var folder = Path.Combine(Paths.DataRoot, "recovery");
        Paths.NoReparse(folder); Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "profile-conflict-" + Guid.NewGuid().ToString("N") + ".bin");
        var raw = JsonSerializer.SerializeToUtf8Bytes(conflict);
        try { CredentialVault.AtomicBytes(file, CredentialVault.SealJournal(raw, false)); }
        finally { CryptographicOperations.ZeroMemory(raw); }
        if (!Same(RawProfiles(), conflict.Profiles)) throw new ProfileRecoveryConflictException();
        Restore(journal, true);
        ClearJournal();
        return file;
    });

    /// <summary>
    /// Steps run in this order: journal, credentials, a check that no other writer changed
    /// profiles.json since the capture, atomic replace, then the committed mark. Any failure
    /// restores from the journal. If the restore also fails, both exceptions are wrapped and the
    /// journal stays for the next Recover.
    /// </summary>
    private static IReadOnlyList<ConnectionProfile> Commit(
        List<ConnectionProfile> next, ConnectionProfile profile,
        ConnectionProfile? previous, Action updateCredentials)
    {
        byte[] raw = JsonSerializer.SerializeToUtf8Bytes(next);
        if (raw.Length > 4 * 1024 * 1024)
            throw new InvalidDataException("Saved profile size limit");
        // The credential snapshot is taken before updateCredentials runs, so it holds the state to
        // roll back to.
        var journal = new Journal(RawProfiles(), CredentialVault.Capture(profile, previous), false, 1, Convert.ToHexString(SHA256.HashData(raw)));
        SaveJournal(journal);
        try
        {
            updateCredentials();
            if (!Same(RawProfiles(), journal.Profiles))
                throw new IOException(TextCatalog.T("Profil dosyası kaydetme sırasında başka bir işlem tarafından değiştirildi. Kayıt durduruldu."));
            CredentialVault.AtomicBytes(ProfilesPath, raw);
            // From this point a crash leaves a committed journal, which Recover only deletes.
            SaveJournal(journal with { Committed = true });
        }
        catch (Exception original)
        {
            try { Restore(journal); ClearJournal(); }
            catch (Exception restoreException)
            {
                throw new IOException(TextCatalog.T("Profil kaydı tamamlanamadı. Şifreli kurtarma kaydı korundu; uygulama yeniden açıldığında tekrar denenecek."), new AggregateException(original, restoreException));
            }
            // After a successful rollback the original exception propagates unchanged.
            throw;
        }
        ClearJournal();
        return next;
    }

    /// <summary>
    /// A missing journal is the normal case. A restore conflict propagates with the journal still
    /// in place, so Load, Save and Remove keep failing until RestorePreviousAfterConflict resolves
    /// it.
    /// </summary>
    private static void Recover()
    {
        var journal = ReadJournal();
        if (journal is null) return;
        if (!journal.Committed)
            Restore(journal);
        ClearJournal();
    }

    /// <summary>
    /// Reads up to 16 MiB of sealed bytes and opens them through SealJournal with true. It then
    /// requires schema 1, a credential snapshot of at most 1024 files of at most 1 MiB each,
    /// profile bytes within 4 MiB, an index within 1 MiB, and a 64-hex-digit hash when one is
    /// present. The opened buffer is zeroed on every path.
    /// </summary>
    private static Journal? ReadJournal()
    {
        Paths.NoReparse(JournalPath);
        byte[] encrypted;
        try
        {
            using var stream = new FileStream(JournalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > 16 * 1024 * 1024) throw new InvalidDataException("Profile recovery capsule size limit");
            encrypted = new byte[checked((int)stream.Length)]; stream.ReadExactly(encrypted);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        byte[]? raw = null;
        try
        {
            raw = CredentialVault.SealJournal(encrypted, true);
            var journal = JsonSerializer.Deserialize<Journal>(raw) ?? throw new InvalidDataException("Empty profile recovery capsule");
            if (journal.Schema != 1 || journal.Credentials is null || journal.Credentials.Files is null ||
                journal.Credentials.Files.Count > 1024 ||
                journal.Profiles is { Length: > 4 * 1024 * 1024 } ||
                journal.Credentials.Index is { Length: > 1024 * 1024 } ||
                journal.Credentials.Files.Values.Any(v => v is { Length: > 1024 * 1024 }) ||
                journal.NextProfilesHash is not null &&
                (journal.NextProfilesHash.Length != 64 || !journal.NextProfilesHash.All(Uri.IsHexDigit)))
                throw new InvalidDataException("Invalid profile recovery capsule");
            return journal;
        }
        catch (Exception exception) when (exception is JsonException or System.Security.SecurityException)
        {
            throw new InvalidDataException(TextCatalog.T("Profil kurtarma kaydı okunamadı; mevcut profiller ve kimlik bilgileri korunuyor."), exception);
        }
        finally { if (raw is not null) CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>
    /// Recreates an interrupted profile transaction inside an isolated test root.
    /// </summary>
    internal static void PrepareInterruptedFixture(ConnectionProfile profile, string secret)
    {
        var temp = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "RIFT-fixtures")) + Path.DirectorySeparatorChar;
        if (!Paths.DataRoot.StartsWith(temp, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Only isolated owned test roots may prepare recovery fixtures");
        CredentialVault.Exclusive(() =>
        {
            Recover();
            var previous = Read().SingleOrDefault(p => p.Id == profile.Id);
            var raw = JsonSerializer.SerializeToUtf8Bytes(new[] { profile });
            SaveJournal(new Journal(RawProfiles(), CredentialVault.Capture(profile, previous), false, 1,
                Convert.ToHexString(SHA256.HashData(raw))));
            CredentialVault.Save(profile, secret);
            CredentialVault.AtomicBytes(ProfilesPath, raw);
            return true;
        });
    }
}
