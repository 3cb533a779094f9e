/*
 * Tests saved connection profiles and the credential vault under the shared data root. It covers
 * saving with and without a password, editing away a saved password, removing a profile, refusing
 * a tampered vault file, and recovering from an interrupted save. Vault rebuilds the path of a
 * profile's stored password file from its credential key, so the tests can read or alter the bytes
 * directly.
 */
using System.Security;
using RIFT.Core;
using RIFT.Security;
using Xunit;

namespace RIFT.Tests;

/// <summary>Profiles and the vault share one data root, and the journal test leaves it in conflict for a moment.</summary>
[CollectionDefinition(nameof(ProfileTests), DisableParallelization = true), Collection(nameof(ProfileTests))]
public class ProfileTests
{
    static string Vault(ConnectionProfile p) => Path.Combine(Paths.DataRoot, "credentials", ConnectionIdentity.CredentialKey(p) + ".bin");

    [Fact]
    public void ProfilesSaveLoadAndRemoveWithAndWithoutASavedPassword()
    {
        ConnectionProfile saved = Fixture.Profile("saved"), bare = Fixture.Profile("bare");
        ConnectionProfiles.Save(saved, "s3cret", true);
        ConnectionProfiles.Save(bare, "ignored", false);
        // Load keeps the save order; the filter leaves out profiles that other tests saved to the
        // same data root.
        Assert.Equal(["saved", "bare"], ConnectionProfiles.Load().Where(p => p.Id == saved.Id || p.Id == bare.Id).Select(p => p.Name));
        Assert.Equal("s3cret", CredentialVault.Read(saved));
        Assert.Null(CredentialVault.Read(bare));
        // The password must not appear in the stored file as readable Latin-1 text.
        Assert.DoesNotContain("s3cret", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(Vault(saved))));
        // A host containing a newline is refused with a SecurityException.
        Assert.Throws<SecurityException>(() => ConnectionProfiles.Save(bare with { Host = "127.0.0.1\n" }, "", false));

        // Saving again with the flag off removes the password that was stored earlier.
        ConnectionProfiles.Save(saved with { Name = "edited" }, "", false);
        Assert.Null(CredentialVault.Read(saved));
        Assert.DoesNotContain(ConnectionProfiles.Remove(saved), p => p.Id == saved.Id);
        Assert.DoesNotContain(ConnectionProfiles.Load(), p => p.Id == saved.Id);
    }

    [Fact]
    public void ATamperedVaultBlobIsRefused()
    {
        var profile = Fixture.Profile();
        CredentialVault.Save(profile, "s3cret");
        // Flipping one bit in the last byte is enough for Read to refuse the whole blob.
        var blob = File.ReadAllBytes(Vault(profile)); blob[^1] ^= 1; File.WriteAllBytes(Vault(profile), blob);
        Assert.Throws<SecurityException>(() => CredentialVault.Read(profile));
    }

    [Fact]
    public void AnInterruptedSaveRollsBackAndAConflictIsRestoredOnlyWhenAcknowledged()
    {
        var kept = Fixture.Profile("kept");
        ConnectionProfiles.Save(kept, "", false);
        var lost = Fixture.Profile("lost");
        // The next Load rolls the interrupted save back, so neither the profile nor its password
        // is left.
        ConnectionProfiles.PrepareInterruptedFixture(lost, "s3cret");
        Assert.DoesNotContain(ConnectionProfiles.Load(), p => p.Id == lost.Id);
        Assert.Null(CredentialVault.Read(lost));

        ConnectionProfiles.PrepareInterruptedFixture(lost, "s3cret");
        // Replacing profiles.json after the interrupted save creates a conflict that Load refuses
        // to settle by itself.
        File.WriteAllText(Path.Combine(Paths.DataRoot, "profiles.json"), "[]");
        Assert.Throws<ProfileRecoveryConflictException>(() => ConnectionProfiles.Load());
        // Without acknowledgement the restore is refused. With it, the path of an existing file is
        // returned and the earlier list, including kept, is back.
        Assert.Throws<InvalidOperationException>(() => ConnectionProfiles.RestorePreviousAfterConflict(false));
        Assert.True(File.Exists(ConnectionProfiles.RestorePreviousAfterConflict(true)));
        var profiles = ConnectionProfiles.Load();
        Assert.Contains(profiles, p => p.Id == kept.Id);
        Assert.DoesNotContain(profiles, p => p.Id == lost.Id);
        Assert.Null(CredentialVault.Read(lost));
    }
}
