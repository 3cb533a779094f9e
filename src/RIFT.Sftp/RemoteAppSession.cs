/*
 * Opens a remote application of a defined kind over a new terminal connection from the factory.
 * Sending, reading and disposal all pass straight through to the wrapped process session.
 */
using RIFT.Core;
using RIFT.Security;
using RIFT.SshBridge;
using Renci.SshNet;

namespace RIFT.Sftp;
/// <summary>Fixed typed remote app opened over a separate authenticated SSH channel.</summary>
public sealed class RemoteAppSession:IRemoteProcess,IAsyncDisposable{readonly SshProcessSession process;
 RemoteAppSession(SshProcessSession process)=>this.process=process;
 /// <summary>
 /// The paths and the kind are checked before any connection is made. The connection info is taken
 /// first so the release callback can return it to the factory once the process session ends.
 /// </summary>
 public static async Task<RemoteAppSession> OpenAsync(ConnectionFactory factory,RemoteAppStart start,CancellationToken ct=default){Paths.Remote(start.WorkingDirectory);if(start.Executable!=null)Paths.Remote(start.Executable);if(!Enum.IsDefined(start.Kind))throw new ArgumentException("Unsupported remote application");var client=await factory.ConnectTerminalAsync(ct).ConfigureAwait(false);var info=client.ConnectionInfo;return new RemoteAppSession(await SshProcessSession.OpenAsync(client,start,()=>factory.Release(info),ct).ConfigureAwait(false));}
 public Task SendAsync(ReadOnlyMemory<byte> bytes,CancellationToken ct=default)=>process.SendAsync(bytes,ct);
 public Task ReadAsync(Func<RemoteProcessFrame,CancellationToken,Task> receive,CancellationToken ct=default)=>process.ReadAsync(receive,ct);
 public ValueTask DisposeAsync()=>process.DisposeAsync();}
