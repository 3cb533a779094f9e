/*
 * Lists the keys held by a local SSH agent over a Windows named pipe and wraps each accepted key
 * as a signing algorithm. The constructor keeps ssh-ed25519 keys with flag 0, and ssh-rsa keys
 * whose modulus has at least 2048 bits under the rsa-sha2-512 name with flag 4. Optionally it
 * keeps only the key matching a SHA256 fingerprint. Each Exchange, including every later Sign,
 * opens a new pipe connection and sends one length-prefixed message.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security;
using RIFT.Core;
using Renci.SshNet;
using Renci.SshNet.Security;

namespace RIFT.Sftp;

/// <summary>Windows-native OpenSSH agent adapter. Agent formats use length-prefixed SSH strings.</summary>
public sealed class AgentKeySource : IPrivateKeySource
{
    public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms { get; }
    public AgentKeySource(string pipeName="openssh-ssh-agent",string? fingerprint=null)
    {
        // The request body is a single message byte; Exchange adds the big-endian length prefix.
        using var reader=new BinaryReader(new MemoryStream(Exchange(pipeName,new byte[]{11})));
        if(reader.ReadByte()!=12) throw new SecurityException(TextCatalog.T("SSH Agent anahtar listesi vermedi."));
        // Capping the count at 64 bounds the loop before any per-key reads. The count is a uint,
        // so the loop compares it as a long.
        uint count=ReadUInt(reader);if(count>64)throw new SecurityException(TextCatalog.T("SSH Agent anahtar sayısı sınırı aşıldı."));
        var algorithms=new List<HostAlgorithm>();
        for(int i=0;i<count;i++)
        {
            // Each identity is a key blob of up to 16 KiB followed by a comment of up to 8 KiB.
            // The comment is read only to move the reader past it.
            var blob=ReadString(reader,16*1024);ReadString(reader,8*1024);
            using var entry=new BinaryReader(new MemoryStream(blob));var type=System.Text.Encoding.ASCII.GetString(ReadString(entry,128));
            // The fingerprint is built as "SHA256:" plus the unpadded base64 of the blob's SHA-256
            // hash. The comparison is exact and case-sensitive, and a blank fingerprint accepts
            // every key.
            var computed="SHA256:"+Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=');
            if(!string.IsNullOrWhiteSpace(fingerprint)&&computed!=fingerprint)continue;
            if(type=="ssh-ed25519"){algorithms.Add(new AgentAlgorithm(type,blob,pipeName,0));continue;}
            // The RSA blob holds the exponent and then the modulus. A leading zero byte is not
            // counted, so a 257-byte modulus that starts with 0 counts as 256 bytes, which is 2048
            // bits, and is accepted.
            if(type=="ssh-rsa"){ReadString(entry,1024);var modulus=ReadString(entry,16*1024);if((modulus.Length-(modulus.Length>0&&modulus[0]==0?1:0))*8>=2048)algorithms.Add(new AgentAlgorithm("rsa-sha2-512",blob,pipeName,4));}
        }
        // A constructed instance therefore always has at least one algorithm.
        if(algorithms.Count==0)throw new SecurityException(TextCatalog.T("SSH Agent içinde uygun Ed25519 / RSA-SHA2 anahtarı bulunamadı."));HostKeyAlgorithms=algorithms;
    }
    static byte[] Exchange(string pipeName,byte[] payload)
    {
        if(payload.Length>1024*1024)throw new SecurityException(TextCatalog.T("SSH Agent ileti sınırı aşıldı."));
        // Task.Run moves the async pipe I/O off the caller's context before the call blocks on the
        // result. One 5-second token bounds the connect, the writes and both reads together.
        return Task.Run(async()=>{using var cts=new CancellationTokenSource(TimeSpan.FromSeconds(5));await using var pipe=new NamedPipeClientStream(".",pipeName,PipeDirection.InOut,PipeOptions.Asynchronous);
            await pipe.ConnectAsync(cts.Token);var header=new byte[4];BinaryPrimitives.WriteUInt32BigEndian(header,(uint)payload.Length);
            await pipe.WriteAsync(header,cts.Token);await pipe.WriteAsync(payload,cts.Token);await pipe.FlushAsync(cts.Token);
            // A reply length of zero or over 1 MiB is rejected before any buffer is allocated.
            var lenBytes=new byte[4];await pipe.ReadExactlyAsync(lenBytes,cts.Token);var length=BinaryPrimitives.ReadUInt32BigEndian(lenBytes);if(length>1024*1024||length==0)throw new SecurityException(TextCatalog.T("Geçersiz SSH Agent yanıt uzunluğu."));
            var reply=new byte[(int)length];await pipe.ReadExactlyAsync(reply,cts.Token);return reply;}).GetAwaiter().GetResult();
    }
    public static uint ReadUInt(BinaryReader reader){var bytes=reader.ReadBytes(4);if(bytes.Length!=4)throw new EndOfStreamException();return BinaryPrimitives.ReadUInt32BigEndian(bytes);}
    /// <summary>
    /// The count is checked against the maximum before the int cast, so a large uint cannot turn
    /// negative or drive a large read.
    /// </summary>
    public static byte[] ReadString(BinaryReader reader,int maximum){var count=ReadUInt(reader);if(count>maximum)throw new SecurityException(TextCatalog.T("SSH Agent alan sınırı aşıldı."));var bytes=reader.ReadBytes((int)count);if(bytes.Length!=count)throw new EndOfStreamException();return bytes;}
    public static void WriteUInt(Stream stream,uint value){Span<byte> b=stackalloc byte[4];BinaryPrimitives.WriteUInt32BigEndian(b,value);stream.Write(b);}
    public static void WriteString(Stream stream,byte[] value){WriteUInt(stream,(uint)value.Length);stream.Write(value);}
    sealed class AgentAlgorithm : HostAlgorithm
    {
        readonly byte[] key;readonly string pipe;readonly uint flags;
        public AgentAlgorithm(string name,byte[] key,string pipe,uint flags):base(name){this.key=key;this.pipe=pipe;this.flags=flags;}
        public override byte[] Data=>key;
        // Exactly the OpenSSH SSH2_AGENTC_SIGN_REQUEST shape: u32 length + magic + blob + data + u32 flags.
        public override byte[] Sign(byte[] data){using var request=new MemoryStream();request.WriteByte(13);WriteString(request,key);WriteString(request,data);WriteUInt(request,flags);using var reader=new BinaryReader(new MemoryStream(Exchange(pipe,request.ToArray())));if(reader.ReadByte()!=14)throw new SecurityException(TextCatalog.T("SSH Agent imzalama isteğini reddetti."));return ReadString(reader,16*1024);}
        public override bool VerifySignature(byte[] data,byte[] signature)=>throw new NotSupportedException("This adapter exposes agent signing, not host verification.");
    }
}
