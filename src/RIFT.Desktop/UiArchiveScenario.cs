/*
 * Runs two archive-window scenarios, each once in Turkish and once in English, and returns false
 * without doing anything unless "--ui-test" is on the command line. The download half builds a
 * one-file ustar archive in memory and serves it through MemoryArchive. It then checks that the
 * extracted file, its zone value and its SHA-256 hash match the fixture. The upload half writes
 * the same bytes to a local folder and runs TarBatchUpload into MemoryUpload, which extracts the
 * stream and compares hashes. Both halves capture dark and light screenshots, check the window
 * background colour, and close the window even when a check throws.
 */
using System.Formats.Tar;
using System.IO;
using System.Windows;
using RIFT.Core;
using RIFT.Security;
using RIFT.TransferEngine;

namespace RIFT.Desktop;

internal static class UiArchiveScenario
{
    /// <summary>
    /// Set to true only after both upload passes have succeeded, so other code can tell that the
    /// upload window was exercised.
    /// </summary>
    internal static bool UploadUiTested { get; private set; }
    public static async Task<bool> RunAsync(Window owner, string output)
    {
        if (!Environment.GetCommandLineArgs().Contains("--ui-test"))
            return false;
        // Only the start of the 131072-byte buffer holds the text prefix and the rest stays zero,
        // which gives a multi-block file with a predictable hash.
        var data = new byte[131072];
        "owned UI archive fixture"u8.CopyTo(data);
        // A fixed modification time keeps the tar entry, the FileStamp in the plan and the
        // evidence timestamp in agreement.
        var modified = DateTime.UnixEpoch.AddDays(20000);
        var bytes = await Task.Run(() =>
        {
            Directory.CreateDirectory(Paths.DataRoot);
            using var memory = new MemoryStream();
            // leaveOpen is true so the MemoryStream is still usable after the writer is disposed,
            // which finalises the archive, and ToArray can then capture the complete archive.
            using (var writer = new TarWriter(memory, TarEntryFormat.Ustar, true))
                writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, "örnek.txt")
                {
                    DataStream = new MemoryStream(data),
                    ModificationTime = new DateTimeOffset(modified)
                });
            return memory.ToArray();
        });
        // The plan lists the single member with its real size and time, and its wire size estimate
        // is the archive length plus a fixed 10240 bytes.
        var plan = new TarTransferPlan("/owned-ui-fixture", [new("örnek.txt", false, new FileStamp(data.Length, modified))], data.Length,
            bytes.Length + 10240L);
        foreach (var language in new[] { "tr", "en" })
        {
            Localization.Apply(language);
            // A fresh GUID folder per language keeps the second pass from finding the first pass's
            // extracted file.
            var destination = Path.Combine(Paths.DataRoot, "tar-ui-" + Guid.NewGuid().ToString("N"));
            var window = new ArchiveTransferWindow(owner, plan, destination,
                new(false, TextCatalog.T("Güncel bağlantı hızı ölçümü yok; sıkıştırma kapalı.")),
                _ => Task.FromResult<IRemoteArchive>(new MemoryArchive(bytes, new(false, data.Length,
                    new DateTimeOffset(modified).ToUnixTimeSeconds(), System.Security.Cryptography.SHA256.HashData(data)))));
            window.Show();
            try
            {
                ThemeService.Apply(true);
                await UiEvidence.CaptureAsync(window, Path.Combine(output, "archive-" + language + "-dark.png"));
                var background = ((System.Windows.Media.SolidColorBrush)window.Background).Color;
                // A red channel above 50 means the dark background did not take effect.
                if (background.R > 50)
                    throw new InvalidOperationException("Archive dark theme failed");
                // The transfer runs only after the dark screenshot, so that image shows the window
                // before the transfer.
                await window.RunFixtureAsync();
                // The pass needs exactly one file, a zone value of 3 on the extracted file, and a
                // byte-for-byte hash match with the source buffer, and any failure carries
                // window.Failure as the inner exception.
                if (window.Result?.Files != 1
                    || Security.ZonePolicy.ReadZone(Path.Combine(destination, "örnek.txt")) != 3u
                    || System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(Path.Combine(destination, "örnek.txt"))).SequenceEqual(
                        System.Security.Cryptography.SHA256.HashData(data)) is not true)
                    throw new InvalidOperationException("Archive UI publication failed", window.Failure);
                ThemeService.Apply(false);
                await UiEvidence.CaptureAsync(window, Path.Combine(output, "archive-" + language + "-light.png"));
                background = ((System.Windows.Media.SolidColorBrush)window.Background).Color;
                // Below 220 on red means the light theme was not applied after the switch.
                if (background.R < 220)
                    throw new InvalidOperationException("Archive light theme failed");
            }
            finally { window.Close(); }
        }
        foreach (var language in new[] { "tr", "en" })
        {
            Localization.Apply(language);
            // Unlike the download destination, this source folder is named only by language, so
            // reruns overwrite the same file.
            var source = Path.Combine(Paths.DataRoot, "tar-upload-ui-" + language);
            await Task.Run(async () =>
            {
                Directory.CreateDirectory(source);
                await File.WriteAllBytesAsync(Path.Combine(source, "örnek.txt"), data);
            });
            // Prepare reads the folder from disk, so it runs on the thread pool and off the UI
            // thread.
            var upload = await Task.Run(() => LocalTarPlan.Prepare([source]));
            var receiver = new MemoryUpload(upload, Path.Combine(Paths.DataRoot, "tar-upload-published-" + language));
            var destination = "/owned-ui-server/new-project";
            // The window gets no archive opener and instead an execute delegate that uploads
            // into the single in-memory receiver, and upload titles it as an upload.
            var window = new ArchiveTransferWindow(owner, upload.Archive, destination,
                new(false, TextCatalog.T("Güncel bağlantı hızı ölçümü yok; sıkıştırma kapalı.")),
                open: null,
                execute: (progress, ct) => TarBatchUpload.ExecuteAsync(upload, destination, false,
                    _ => Task.FromResult<IRemoteArchiveUpload>(receiver), progress, ct),
                upload: true);
            window.Show();
            try
            {
                ThemeService.Apply(true);
                await UiEvidence.CaptureAsync(window, Path.Combine(output, "archive-upload-" + language + "-dark.png"));
                await window.RunFixtureAsync();
                // Verified becomes true only when the receiver's CompleteAsync finished its hash
                // comparison, so a window that reports success without completing the upload still
                // fails here.
                if (window.Result?.Files != 1 || !receiver.Verified)
                    throw new InvalidOperationException("Archive upload UI failed", window.Failure);
                ThemeService.Apply(false);
                await UiEvidence.CaptureAsync(window, Path.Combine(output, "archive-upload-" + language + "-light.png"));
                var background = ((System.Windows.Media.SolidColorBrush)window.Background).Color;
                if (background.R < 220)
                    throw new InvalidOperationException("Archive upload light theme failed");
            }
            finally { window.Close(); }
        }
        UploadUiTested = true;
        // Leaves the app in Turkish and the dark theme, the state the other scenarios also
        // restore.
        Localization.Apply("tr");
        ThemeService.Apply(true);
        return true;
    }

    /// <summary>
    /// Collects uploaded bytes in memory and, on completion, extracts them into a local folder to
    /// check each file's hash against the evidence it was given.
    /// </summary>
    private sealed class MemoryUpload : IRemoteArchiveUpload
    {
        private LocalTarPlan plan;
        private string destination;
        private readonly MemoryStream content = new();
        public MemoryUpload(LocalTarPlan plan, string destination)
        {
            this.plan = plan;
            this.destination = destination;
        }
        public Stream Content => content;
        /// <summary>
        /// Reports everything written so far, since the uploader only appends to the stream.
        /// </summary>
        public long WireBytes => content.Length;
        public bool Verified { get; private set; }
        public async Task CompleteAsync(IReadOnlyList<ArchiveEvidence> evidence, CancellationToken ct = default)
        {
            Directory.CreateDirectory(destination);
            // The writer leaves the position at the end, so it must be rewound before extraction
            // can read from the start.
            content.Position = 0;
            var members = await TarBatchDownload.ExtractAsync(content, plan.Archive, destination, ct: ct);
            // Evidence entries are matched to archive members by index, so both lists must be in
            // the same order, and directory entries are skipped because they have no hash.
            for (var i = 0; i < evidence.Count; i++)
                if (!evidence[i].Directory && members[plan.Archive.Members[i].RelativePath].SequenceEqual(evidence[i].Sha256) is false)
                    throw new InvalidOperationException("UI receiver SHA failed");
            Verified = true;
        }
        public ValueTask DisposeAsync() => content.DisposeAsync();
    }

    private sealed class MemoryArchive : IRemoteArchive
    {
        private ArchiveEvidence evidence;
        private readonly MemoryStream content;
        public MemoryArchive(byte[] bytes, ArchiveEvidence evidence)
        {
            this.evidence = evidence;
            content = new(bytes, false);
        }
        public Stream Content => content;
        /// <summary>
        /// Reports how far the reader has consumed the stream, not its full length.
        /// </summary>
        public long WireBytes => content.Position;
        public IReadOnlyList<ArchiveEvidence> Evidence => [evidence];
        public Task CompleteAsync(CancellationToken ct = default) => Task.CompletedTask;
        public ValueTask DisposeAsync() => content.DisposeAsync();
    }
}
