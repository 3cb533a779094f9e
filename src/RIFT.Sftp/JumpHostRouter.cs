using System.Collections.Concurrent;
using RIFT.Core;
using RIFT.Security;
using Renci.SshNet;

namespace RIFT.Sftp;
/// <summary>Explicit single-hop router; never accepts remote-host overrides from the caller.</summary>
public sealed class JumpHostRouter:IDisposable{readonly ConnectionFactory gateway;readonly string destination;readonly uint port;SshClient? client;ForwardedPortLocal? forward;bool disposed;readonly SemaphoreSlim gate=new(1,1);
 /// <summary>
 /// Rejects a jump profile that is the target itself or that has its own jump profile, so every
 /// route has exactly one hop.
 /// </summary>
 public JumpHostRouter(ConnectionProfile jump,string secret,ConnectionProfile target,TrustStore trust,Func<PeerKey,bool>approve){if(jump.Id==target.Id||jump.JumpProfileId!=null)throw new InvalidOperationException(TextCatalog.T("Döngüsel veya iç içe Jump Host zinciri desteklenmiyor."));Paths.Profile(jump);Paths.Profile(target);gateway=new(jump,secret,trust,approve);destination=target.Host;port=(uint)target.Port;}
 /// <summary>
 /// The factory for a profile whose JumpProfileId names jump: every connect goes through this router, which the factory disposes.
 /// </summary>
 public static ConnectionFactory Factory(ConnectionProfile jump,string jumpSecret,ConnectionProfile target,string? secret,TrustStore trust,Func<PeerKey,bool>approve){var router=new JumpHostRouter(jump,jumpSecret,target,trust,approve);return new(target,secret,trust,approve,route:router.ResolveAsync,routeLifetime:router);}
 /// <summary>
 /// A running forward is reused. Otherwise any leftover client is closed first, and the forward
 /// start may take at most 30 seconds or until cancellation.
 /// </summary>
 public async Task<(string Host,int Port)> ResolveAsync(CancellationToken ct){await gate.WaitAsync(ct);try{if(forward!=null)return("127.0.0.1",(int)forward.BoundPort);Close();client=await gateway.ConnectTerminalAsync(ct);forward=new("127.0.0.1",destination,port);client.AddForwardedPort(forward);await Task.Run(forward.Start,ct).WaitAsync(TimeSpan.FromSeconds(30),ct);return("127.0.0.1",(int)forward.BoundPort);}finally{gate.Release();}}
 void Close(){try{forward?.Dispose();}finally{forward=null;if(client!=null){var info=client.ConnectionInfo;client.Dispose();gateway.Release(info);client=null;}}}
 /// <summary>
 /// The disposed flag turns repeat calls into no-ops.
 /// </summary>
 public void Dispose(){gate.Wait();try{if(disposed)return;disposed=true;Close();gateway.Dispose();}finally{gate.Release();}}
}
