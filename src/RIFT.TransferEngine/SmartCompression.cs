/*
 * Decides whether gzip pays off for a planned archive and how many parallel segments a download
 * should use. SampleNames picks the files to measure, and that measurement reaches Decide as a
 * CompressionSample. SegmentTuning learns from single-stream and segmented downloads under one
 * lock, and Choose moves from 1 to 2 to 4 segments only while each step proves faster.
 */
using RIFT.Core;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using RIFT.Security;

namespace RIFT.TransferEngine;
public sealed record CompressionDecision(bool Enabled, string Reason, CompressionSample? Sample = null, double EstimatedSavedSeconds = 0, double EstimatedCpuSeconds = 0);
public static class SmartCompression {
 static readonly HashSet<string> TextTypes = new(StringComparer.OrdinalIgnoreCase) { ".txt", ".json", ".js", ".ts", ".html", ".htm", ".css", ".sql", ".log", ".py", ".md", ".xml", ".yaml", ".yml", ".csv", ".sh", ".conf", ".ini" };
 /// <summary>
 /// Picks up to 16 of the largest non-empty files with a listed text extension, largest first.
 /// </summary>
 public static IReadOnlyList<string> SampleNames(TarTransferPlan plan) => plan.Members.Where(m => !m.Directory && m.Stamp.Size > 0 && TextTypes.Contains(Path.GetExtension(m.RelativePath))).OrderByDescending(m => m.Stamp.Size).Take(16).Select(m => m.RelativePath).ToArray();
 public static CompressionDecision Decide(TarTransferPlan plan, double recentBytesPerSecond, bool gzipAvailable, CompressionSample? sample = null) {
  if (!gzipAvailable) return new(false, TextCatalog.T("Sunucuda desteklenen gzip bulunamadı."));
  long textBytes = plan.Members.Where(m => !m.Directory && TextTypes.Contains(Path.GetExtension(m.RelativePath))).Sum(m => m.Stamp.Size); if (textBytes == 0 || plan.Bytes == 0) return new(false, TextCatalog.T("Dosya türleri için ek sıkıştırma seçilmedi."));
  if (!double.IsFinite(recentBytesPerSecond) || recentBytesPerSecond <= 0) return new(false, TextCatalog.T("Güncel bağlantı hızı ölçümü yok; sıkıştırma kapalı."));
  if (sample == null || sample.SampleBytes < 4096) return new(false, TextCatalog.T("Sıkıştırma için yeterli ölçüm yok."));
  if (sample.LoadPerCpu >= 0.85) return new(false, TextCatalog.T("Sunucu yükü yüksek; sıkıştırma kapalı."), sample);
  double ratio = (double)sample.CompressedBytes / sample.SampleBytes; if (ratio >= .90) return new(false, TextCatalog.T("Örnekte yeterli sıkıştırma kazancı ölçülmedi."), sample);
  // Saved time counts only text bytes, while CPU cost scales the sample over all plan bytes with a
  // factor of 4. Compression is enabled only when savings exceed twice the CPU cost and 0.1 s. For
  // example, 100 MB of text at ratio 0.3 over 10 MB/s saves 7 s. With 200 MB in total and 0.05 s
  // per 10 MB sample, the cost is 4 s, and since 7 is not above 8, gzip stays off.
  double saved = textBytes * (1 - ratio) / recentBytesPerSecond; double cpu = plan.Bytes * sample.CpuSeconds / sample.SampleBytes * 4; bool enabled = saved > Math.Max(.1, cpu * 2);
  return new(enabled, enabled ? TextCatalog.T("Örnek ölçümü ve bağlantı hızına göre gzip seviye 1 seçildi.") : TextCatalog.T("Ölçülen işlem maliyeti nedeniyle sıkıştırma kapalı."), sample, saved, cpu);
 }
}
/// <summary>
/// The local twin of the server's compression probe, for uploads: at most 1 MiB in all from the start of
/// the sample files, compressed as TarBatchUpload compresses, with this process's CPU time for it and this
/// computer's load per CPU (busy share over 250 ms on Windows, the one-minute load average elsewhere).
/// </summary>
public static class LocalCompressionProbe {
 public static async Task<CompressionSample> SampleAsync(LocalTarPlan plan, CancellationToken ct = default) {
  var names = SmartCompression.SampleNames(plan.Archive); byte[] buffer = new byte[(1 << 20) / Math.Max(1, names.Count)]; using var sample = new MemoryStream();
  foreach (var member in plan.Archive.Members.Where(m => names.Contains(m.RelativePath))) {
   var source = plan.Source(member); Paths.NoReparse(source);
   await using var file = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan | FileOptions.Asynchronous);
   sample.Write(buffer, 0, await file.ReadAtLeastAsync(buffer, buffer.Length, false, ct).ConfigureAwait(false));
  }
  double load = await LoadAsync(ct).ConfigureAwait(false); using var process = Process.GetCurrentProcess(); var cpu = process.TotalProcessorTime; using var packed = new MemoryStream();
  using (var gzip = new GZipStream(packed, CompressionLevel.Fastest, true)) gzip.Write(sample.GetBuffer(), 0, (int)sample.Length);
  process.Refresh(); return new((int)sample.Length, (int)packed.Length, (process.TotalProcessorTime - cpu).TotalSeconds, load);
 }
 [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
 static async Task<double> LoadAsync(CancellationToken ct) {
  if (!OperatingSystem.IsWindows()) return double.Parse(File.ReadAllText("/proc/loadavg").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture) / Environment.ProcessorCount;
  GetSystemTimes(out long idle, out long kernel, out long user); await Task.Delay(250, ct).ConfigureAwait(false); GetSystemTimes(out long idleNow, out long kernelNow, out long userNow);
  // Kernel time includes idle time, so busy is the share of the total that was not idle.
  long total = kernelNow - kernel + userNow - user; return total <= 0 ? 0 : Math.Clamp(1 - (double)(idleNow - idle) / total, 0, 1);
 }
}
public sealed class SegmentTuning(long minimumSegmentBytes = 256L*1024*1024, long minimumSampleBytes = 16L*1024*1024) {
 long segmentThreshold = minimumSegmentBytes, sampleThreshold = minimumSampleBytes; readonly object gate = new();
 double baselineRate, meanReadMilliseconds, twoRate; long measuredAt; int twoSuccesses; bool rejectTwo, rejectFour;
 /// <summary>
 /// Returns 1 unless this is a large enough download with a baseline under five minutes old and
 /// mean reads of at least 3 ms. Two segments are used until two successes, then four unless four
 /// was rejected.
 /// </summary>
 public int Choose(long bytes, TransferMode mode) { lock (gate) { if (mode != TransferMode.Eco || bytes < segmentThreshold || baselineRate <= 0 || meanReadMilliseconds < 3 || Stopwatch.GetElapsedTime(measuredAt).TotalMinutes > 5 || rejectTwo) return 1; return twoSuccesses < 2 || rejectFour ? 2 : 4; } }
 /// <summary>
 /// Each qualifying single-stream measurement sets a new baseline and clears all segment history.
 /// </summary>
 public void ObserveSingle(long bytes, double dataSeconds, double meanReadMs) { if (bytes < sampleThreshold || dataSeconds <= 0 || !double.IsFinite(dataSeconds) || meanReadMs < 0 || !double.IsFinite(meanReadMs)) return; lock(gate) { baselineRate=bytes/dataSeconds; meanReadMilliseconds=meanReadMs; measuredAt=Stopwatch.GetTimestamp(); twoRate=0; twoSuccesses=0; rejectTwo=rejectFour=false; } }
 /// <summary>
 /// Each step must beat the previous one by 10%: with a 50 MB/s baseline, two segments at 54 MB/s
 /// set rejectTwo. twoRate averages each new rate with its previous value.
 /// </summary>
 public void ObserveSegment(int segments, long bytes, double dataSeconds) { if (bytes <= 0 || dataSeconds <= 0 || !double.IsFinite(dataSeconds)) return; double rate=bytes/dataSeconds; lock(gate){ if(segments==2){ if(rate<baselineRate*1.10) rejectTwo=true; else {twoRate=twoRate==0?rate:(twoRate+rate)/2; twoSuccesses++;}} else if(segments==4 && (twoRate<=0 || rate<twoRate*1.10)) rejectFour=true; } }
}
