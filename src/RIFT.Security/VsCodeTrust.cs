/*
 * Checks files before the tool uses them. SignedExecutable accepts an editor executable only if
 * its name is one of two expected names, its Authenticode signature verifies through
 * WinVerifyTrust, and its signing certificate names the expected publisher. ZonePolicy reads a
 * file's Zone.Identifier alternate data stream and copies that stream onto another file.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using RIFT.Core;

namespace RIFT.Security;

public static class SignedExecutable
{
    /// <summary>
    /// Data and FileInfo mirror the native WinTrust structures, so their field order and types must
    /// stay as declared, because the native call reads them by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Data { public uint Size; public IntPtr Policy, Client; public uint Ui, Revocation, Choice; public IntPtr File; public uint State; public IntPtr StateData; [MarshalAs(UnmanagedType.LPWStr)] public string? Url; public uint Flags, Context; public IntPtr Signature; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public IntPtr File, Subject; }
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref Data data);

    public static void MicrosoftCode(string path)
    {
        path = System.IO.Path.GetFullPath(path); Paths.NoReparse(path);
        // && binds tighter than ||, so this throws when the file is missing or when its name
        // matches neither allowed name.
        if (!System.IO.File.Exists(path) || !System.IO.Path.GetFileName(path).Equals("Code.exe", StringComparison.OrdinalIgnoreCase) && !System.IO.Path.GetFileName(path).Equals("Code - Insiders.exe", StringComparison.OrdinalIgnoreCase)) throw new System.Security.SecurityException(TextCatalog.T("Resmi VS Code executable seçin."));
        var info = new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), Path = path };
        // StructureToPtr copies the path string into unmanaged memory, which DestroyStructure in
        // the finally block releases.
        IntPtr pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>()); try { Marshal.StructureToPtr(info, pInfo, false);
        var data = new Data { Size = (uint)Marshal.SizeOf<Data>(), Ui = 2, Choice = 1, File = pInfo, Flags = 0x00001000 };
        // Any non-zero result counts as failure, and the publisher check runs only after
        // verification succeeds.
        Guid action = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); if (WinVerifyTrust(IntPtr.Zero, ref action, ref data) != 0) throw new System.Security.SecurityException(TextCatalog.T("VS Code Authenticode imzası doğrulanamadı."));
        using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
        // Compares the signer certificate's simple name against the expected publisher, ignoring
        // case.
        if (!cert.GetNameInfo(X509NameType.SimpleName, false).Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase)) throw new System.Security.SecurityException(TextCatalog.T("VS Code yayıncısı Microsoft değil."));
        } finally { Marshal.DestroyStructure<FileInfo>(pInfo); Marshal.FreeHGlobal(pInfo); }
    }
}

public static class ZonePolicy
{
    public static uint? ReadZone(string source)
    {
        Paths.NoReparse(source);
        // Returns null when the file has no zone stream. A stream over 64 KiB, or one with no line
        // of the form ZoneId=0 to 4, yields 3; for example, "ZoneId=2" gives 2 and "ZoneId=9"
        // gives 3.
        try { using var input = new FileStream(source + ":Zone.Identifier", FileMode.Open, FileAccess.Read, FileShare.Read); if (input.Length > 65536) return 3; using var reader = new StreamReader(input);
        var match = System.Text.RegularExpressions.Regex.Match(reader.ReadToEnd(), @"^ZoneId\s*=\s*([0-4])\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase); return match.Success ? Convert.ToUInt32(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 3; }
        catch (FileNotFoundException) { return null; }
    }
    public static async Task CopyAsync(string source, string destination, CancellationToken ct = default)
    {
        Paths.NoReparse(source); Paths.NoReparse(destination);
        FileStream input;
        try { input = new FileStream(source + ":Zone.Identifier", FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous); }
        catch (FileNotFoundException) { return; }
        // ownedInput takes ownership so the input is disposed. A source without the stream copies
        // nothing, and one over 64 KiB throws. CreateNew makes the copy fail if the destination
        // already has a zone stream.
        await using var ownedInput = input; if (input.Length > 65536) throw new IOException("Zone.Identifier exceeds the safety limit."); await using var output = new FileStream(destination + ":Zone.Identifier", FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous);
        await input.CopyToAsync(output, 4096, ct); await output.FlushAsync(ct);
    }
}
