/*
 * Runs an embedded bridge script under python3 over one SSH command and exchanges messages with
 * it. Input goes out as newline-terminated JSON control messages. Output comes back as binary
 * frames that carry a sequence number and are acknowledged one by one. A single linked lifetime
 * token ties everything together: cancelling it disposes the SSH client, and both read failures
 * and buffer overruns cancel it. OpenAsync must send the start message before the caller reads or
 * sends.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;
using RIFT.Core;

namespace RIFT.SshBridge;

public sealed partial class SshProcessSession:IRemoteProcess,IAsyncDisposable{
 private readonly Action cleanup;private readonly SshClient client;private readonly SshCommand command;
 private readonly Stream input;private readonly Task execution,watch;private readonly CancellationTokenSource lifetime;private readonly CancellationTokenRegistration abort;
 /// <summary>
 /// The send semaphore keeps JSON lines from interleaving. The reading flag allows one reader for
 /// the whole session. The disposal task is created once under disposalGate.
 /// </summary>
 private readonly SemaphoreSlim send=new(1,1);private int reading;private Task disposal;private readonly object disposalGate=new();
 private SshProcessSession(SshClient client,string script,Action cleanup,CancellationToken ct){
  this.cleanup=cleanup;this.client=client;lifetime=CancellationTokenSource.CreateLinkedTokenSource(ct);
  // Run the embedded bridge script in an isolated interpreter; the SSH command
  // has a finite wall-clock timeout.
  command=client.CreateCommand("/usr/bin/python3 -I -c "+RemotePaths.QuotePosix(script));
  command.CommandTimeout=TimeSpan.FromHours(2);
  // Cancellation of the lifetime token, whether from the caller or internally, tears down the
  // whole SSH connection rather than just the command.
  abort=lifetime.Token.Register(()=>{try{client.Dispose();}catch{}});
  // Execution starts before the input stream is created, and the watcher is started last because
  // it reads execution.
  execution=command.ExecuteAsync(lifetime.Token);input=command.CreateInputStream();
  watch=WatchAsync();
 }
 public static async Task<SshProcessSession> OpenAsync(SshClient connected,RemoteAppStart start,Action cleanup,CancellationToken ct=default){SshProcessSession session=null;try{
  // The canonicalisation calls run only for their exceptions, which reject bad paths before any
  // remote work starts.
  RemotePaths.Canonical(start.WorkingDirectory);if(start.Executable!=null)RemotePaths.Canonical(start.Executable);if(!Enum.IsDefined(start.Kind))throw new ArgumentException("Unsupported remote application");if(!connected.IsConnected)throw new IOException("An authenticated, pinned SSH connection is required");using var resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("RIFT.SshBridge.RemoteAppBridge.py")??throw new InvalidOperationException("Remote application bridge missing");using var reader=new StreamReader(resource);var script=await reader.ReadToEndAsync(ct).ConfigureAwait(false);
  // Isolated browser account preparation is only accepted for the browser kind.
  if(start.PrepareIsolatedBrowserAccount&&start.Kind!=RemoteAppKind.Chrome)throw new ArgumentException("Isolated browser consent is only valid for Chrome");
  // If construction or the start message fails, a built session disposes itself. Otherwise the
  // connection is disposed and cleanup runs here, and the original exception is rethrown either
  // way.
  session=new SshProcessSession(connected,script,cleanup,ct);await session.WriteControlAsync(new{kind=start.Kind.ToString().ToLowerInvariant(),cwd=RemotePaths.Canonical(start.WorkingDirectory),executable=start.Executable,width=start.Width,height=start.Height,prepareIsolatedBrowserAccount=start.PrepareIsolatedBrowserAccount},ct).ConfigureAwait(false);return session;}catch{if(session!=null)await session.DisposeAsync();else{connected.Dispose();cleanup();}throw;}}
 /// <summary>
 /// Each message is one UTF-8 JSON line of at most 400000 bytes, and the semaphore covers the
 /// write, the newline and the flush.
 /// </summary>
 private async Task WriteControlAsync(object message,CancellationToken ct){var bytes=JsonSerializer.SerializeToUtf8Bytes(message);if(bytes.Length>400000)throw new IOException("Remote process input limit");using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,lifetime.Token);await send.WaitAsync(linked.Token).ConfigureAwait(false);try{await input.WriteAsync(bytes,linked.Token).ConfigureAwait(false);await input.WriteAsync("\n"u8.ToArray(),linked.Token).ConfigureAwait(false);await input.FlushAsync(linked.Token).ConfigureAwait(false);}finally{send.Release();}}
 /// <summary>
 /// A full 262144-byte input becomes 349528 Base64 characters plus 12 bytes of JSON wrapper, which
 /// stays under the 400000-byte control limit.
 /// </summary>
 public Task SendAsync(ReadOnlyMemory<byte> bytes,CancellationToken ct=default){if(bytes.Length>256*1024)throw new IOException("Remote application input limit");return WriteControlAsync(new{input=Convert.ToBase64String(bytes.Span)},ct);}
 /// <summary>
 /// A header is 9 bytes: a channel byte from 1 to 5, then a big-endian sequence number and a
 /// big-endian length. Sequence numbers must run 1, 2, 3 with no gaps, and payloads may not exceed
 /// 262144 bytes. Each frame is handed to receive before it is acknowledged. Channel 5 raises its
 /// payload as an error, and channel 4 waits for the command to finish. Any failure cancels the
 /// lifetime.
 /// </summary>
 public async Task ReadAsync(Func<RemoteProcessFrame,CancellationToken,Task> receive,CancellationToken ct=default){if(Interlocked.Exchange(ref reading,1)!=0)throw new InvalidOperationException("Remote process already has a reader");using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,lifetime.Token);var header=new byte[9];uint previous=0;try{while(true){await command.OutputStream.ReadExactlyAsync(header,linked.Token).ConfigureAwait(false);byte channel=header[0];uint seq=BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(1));uint length=BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(5));if(channel<1||channel>5||seq!=previous+1||length>256*1024)throw new SecurityException("Invalid remote application frame");previous=seq;var payload=new byte[(int)length];await command.OutputStream.ReadExactlyAsync(payload,linked.Token).ConfigureAwait(false);await receive(new RemoteProcessFrame(channel,payload),linked.Token).ConfigureAwait(false);if(channel==5)throw new IOException(Encoding.UTF8.GetString(payload));if(channel==4){await execution.WaitAsync(linked.Token).ConfigureAwait(false);return;}await WriteControlAsync(new{ack=seq},linked.Token).ConfigureAwait(false);}}catch{lifetime.Cancel();throw;}}
 /// <summary>
 /// Every 25 ms it checks the unread output, and more than 2 MiB on stdout or 64 KiB on stderr
 /// cancels the lifetime and faults this task. Completion of the command or cancellation ends the
 /// watch normally.
 /// </summary>
 private async Task WatchAsync(){using var timer=new PeriodicTimer(TimeSpan.FromMilliseconds(25));try{while(await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false)){if(command.OutputStream.Length>2*1024*1024||command.ExtendedOutputStream.Length>64*1024){lifetime.Cancel();throw new IOException("Remote application buffer limit exceeded");}if(execution.IsCompleted)return;}}catch(OperationCanceledException){}}
 /// <summary>
 /// Every call returns the same disposal task, so repeated or concurrent disposal runs
 /// DisposeCoreAsync once.
 /// </summary>
 public ValueTask DisposeAsync(){lock(disposalGate)return new ValueTask(disposal??=DisposeCoreAsync());}
 private async Task DisposeCoreAsync(){
  try{lifetime.Cancel();}catch(ObjectDisposedException){}
  CloseQuietly(input.Dispose);CloseQuietly(command.Dispose);CloseQuietly(client.Dispose);
  try{await execution.ConfigureAwait(false);}catch{}try{await watch.ConfigureAwait(false);}catch{}
  abort.Dispose();lifetime.Dispose();send.Dispose();cleanup();
 }
 // Only an incomplete/forced-close condition is suppressed; every other
 // exception (for example corruption of a managed object) propagates.
 internal static void CloseQuietly(Action close){
  try{close();}catch(Exception ex)when(ex is IOException or ObjectDisposedException or NullReferenceException or SshException){}
 }
}
