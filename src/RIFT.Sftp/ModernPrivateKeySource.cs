/*
 * Wraps a loaded private key and keeps only its newer signature algorithms. It rejects RSA keys
 * under 2048 bits and drops the ssh-rsa, ssh-dss and ssh-rsa-cert names. The wrapper owns the key
 * and disposes it on rejection or on Dispose.
 */
using System.Security;
using RIFT.Core;
using Renci.SshNet;
using Renci.SshNet.Security;

namespace RIFT.Sftp;

/// <summary>Exposes only modern host-key/signature algorithms, rejecting legacy RSA SHA-1/DSA.</summary>
public sealed class ModernPrivateKeySource:IPrivateKeySource,IDisposable{readonly PrivateKeyFile key;
 public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms{get;}
 public ModernPrivateKeySource(PrivateKeyFile key){this.key=key;if(key.Key is RsaKey rsa&&rsa.KeyLength<2048){key.Dispose();throw new SecurityException(TextCatalog.T("RSA anahtarı en az 2048 bit olmalı."));}
  // OrderBy is stable, so names starting with rsa-sha2-512 move to the front and the rest keep
  // their order.
  HostKeyAlgorithms=key.HostKeyAlgorithms.Where(x=>x.Name!="ssh-rsa"&&x.Name!="ssh-dss"&&!x.Name.StartsWith("ssh-rsa-cert",StringComparison.Ordinal)).OrderBy(x=>x.Name.StartsWith("rsa-sha2-512",StringComparison.Ordinal)?0:1).ToArray();if(HostKeyAlgorithms.Count==0){key.Dispose();throw new SecurityException(TextCatalog.T("Bu anahtar güvenli bir imza algoritması sağlamıyor."));}}
 public void Dispose()=>key.Dispose();
}
