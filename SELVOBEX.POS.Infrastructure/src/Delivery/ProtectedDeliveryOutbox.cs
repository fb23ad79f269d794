/*
 * Stores each job as its own encrypted file, and an exclusive lock file lets only one public call
 * run at a time across processes. A job is queued once, read in batches ordered by ordinal file
 * name and rewritten on retry. It is then renamed with a sent, failed or blocked suffix, so it is
 * neither read nor queued again.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
namespace SELVOBEX.POS.Infrastructure.Delivery;
public sealed class ProtectedDeliveryOutbox<T>(string directory, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect, Func<T, bool> valid)
{
    private readonly string folder=Path.GetFullPath(directory); const int MaximumBytes = 4 * 1024 * 1024;
    private string PathFor(string id) { if(id.Length<1||id.Length>120||id.Any(x=>!char.IsAsciiLetterOrDigit(x)&&x!='-'&&x!='_'))throw new ArgumentException("Invalid outbox identifier",nameof(id)); return Path.Combine(folder,id+".bin"); }
    /// <summary>
    /// The caller holds the lock until it disposes the returned stream, and the private helpers
    /// assume it is held. Only the two listed error codes are retried, every 25 ms, until
    /// cancelled; any other error propagates.
    /// </summary>
    private async Task<FileStream> LockAsync(CancellationToken ct) { Directory.CreateDirectory(folder); while(true){ct.ThrowIfCancellationRequested(); try{ return new FileStream(Path.Combine(folder,".outbox.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException e)when((e.HResult&0xffff)is 32 or 33){await Task.Delay(25,ct);}}}
    /// <summary>
    /// If a readable job already exists, queuing the same id does nothing. A corrupt file is set
    /// aside and replaced with the new job.
    /// </summary>
    public async Task QueueAsync(string id,T job,CancellationToken ct=default){var path=PathFor(id);using var gate=await LockAsync(ct);if(File.Exists(path+".sent")||File.Exists(path+".failed")||File.Exists(path+".blocked"))return;if(File.Exists(path)){try{await ReadAsync(path,ct);return;}catch(Exception error)when(Corrupt(error)){Quarantine(path,"corrupt");}}await WriteAsync(path,job,ct);}
    /// <summary>
    /// Jobs that eligible rejects and corrupt files do not count toward maximum. With maximum 2 and
    /// files a, b and c where b is corrupt, the batch holds a and c, and bad lists b.bin.
    /// </summary>
    public async Task<OutboxBatch<T>> ReadBatchAsync(int maximum=10,CancellationToken ct=default,Func<T,bool>? eligible=null){if(maximum is <1 or >1000)throw new ArgumentOutOfRangeException(nameof(maximum));using var gate=await LockAsync(ct);var items=new List<OutboxItem<T>>();var bad=new List<string>();foreach(var path in Directory.EnumerateFiles(folder,"*.bin").Order(StringComparer.Ordinal)){ct.ThrowIfCancellationRequested();if(items.Count>=maximum)break;try{var job=await ReadAsync(path,ct);if(eligible?.Invoke(job)??true)items.Add(new(Path.GetFileNameWithoutExtension(path),job));}catch(Exception error)when(Corrupt(error)){bad.Add(Path.GetFileName(path));Quarantine(path,"corrupt");}}return new(items,bad);}
    /// <summary>
    /// Only a job that is still pending is rewritten, so a finished id is never revived.
    /// </summary>
    public async Task RetryAsync(string id,T job,CancellationToken ct=default){using var gate=await LockAsync(ct);var path=PathFor(id);if(File.Exists(path))await WriteAsync(path,job,ct);}
    /// <summary>
    /// The new name no longer ends in .bin, so later batches skip it.
    /// </summary>
    public async Task FinishAsync(string id,string state,CancellationToken ct=default){if(state is not ("sent"or "failed"or "blocked"))throw new ArgumentException("Invalid delivery state",nameof(state));using var gate=await LockAsync(ct);var path=PathFor(id);if(File.Exists(path))File.Move(path,path+"."+state,true);}
    private static bool Corrupt(Exception error) => error is CryptographicException or JsonException or InvalidDataException or FormatException;
    private static void Quarantine(string path,string reason)=>File.Move(path,path+"."+reason+"-"+Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The size is checked before the file is read, and the plaintext is zeroed even when parsing
    /// fails.
    /// </summary>
    private async Task<T> ReadAsync(string path,CancellationToken ct){var info=new FileInfo(path);if(info.Length<=0||info.Length>MaximumBytes)throw new InvalidDataException("Invalid outbox size");var enc=await File.ReadAllBytesAsync(path,ct);var plain=unprotect(enc);try{var job=JsonSerializer.Deserialize<T>(plain);if(job is null||!valid(job))throw new InvalidDataException("Invalid outbox job");return job;}finally{CryptographicOperations.ZeroMemory(plain);}}
    /// <summary>
    /// The job is written to a unique temp file, flushed to disk and then moved over the target, so
    /// the .bin file never holds a partial write. A temp file that is left behind is deleted.
    /// </summary>
    private async Task WriteAsync(string path,T job,CancellationToken ct){if(!valid(job))throw new InvalidDataException("Invalid outbox job");var json=JsonSerializer.SerializeToUtf8Bytes(job);byte[] bytes;try{bytes=protect(json);}finally{CryptographicOperations.ZeroMemory(json);}if(bytes.Length>MaximumBytes)throw new InvalidDataException("Outbox job too large");var temp=path+".tmp-"+Guid.NewGuid().ToString("N");try{await using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough|FileOptions.Asynchronous)){await stream.WriteAsync(bytes,ct);await stream.FlushAsync(ct);stream.Flush(true);}ct.ThrowIfCancellationRequested();File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
}
