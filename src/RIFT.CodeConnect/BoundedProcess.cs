/*
 * Runs one process to its end with a time limit and a cap on the output kept; a timeout or a
 * cancellation kills the whole process tree.
 */
using System.Diagnostics;
using System.Text;

namespace RIFT.CodeConnect;

public sealed record BoundedResult(int ExitCode, string Output);

public static class BoundedProcess
{
    /// <summary>
    /// Standard output and error are both drained to their end, so the child never blocks on a full
    /// pipe; only the first maxOutputChars characters of the two together are kept.
    /// </summary>
    public static async Task<BoundedResult> RunAsync(ProcessStartInfo start, TimeSpan timeout, int maxOutputChars, CancellationToken ct)
    {
        using var process = Process.Start(start) ?? throw new IOException("Process did not start: " + start.FileName);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        var output = new StringBuilder();
        async Task Drain(StreamReader reader)
        {
            var buffer = new char[4096];
            for (int n; (n = await reader.ReadAsync(buffer, limit.Token)) > 0;)
                lock (output) output.Append(buffer, 0, Math.Min(n, Math.Max(0, maxOutputChars - output.Length)));
        }
        try
        {
            await Task.WhenAll(Drain(process.StandardOutput), Drain(process.StandardError), process.WaitForExitAsync(limit.Token));
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException("Process timed out: " + Path.GetFileName(start.FileName));
        }
        return new(process.ExitCode, output.ToString());
    }
}
