/*
 * Opens a file for exclusive read-write use, creating it if missing, and retries every 25 ms while
 * another handle holds it, until the token is cancelled.
 */
using RIFT.Security;
namespace RIFT.VirtualDrive;
internal static class DriveFileLease
{
    internal static async Task<FileStream>AcquireAsync(string path,CancellationToken ct)
    {
        while(true)
        {
            ct.ThrowIfCancellationRequested();
            Paths.NoReparse(path);
            try
            {
                return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None,1,FileOptions.None);
            }
            catch(IOException ex)when((ex.HResult&0xFFFF)is 32 or 33)
            {
                // A low HResult word of 32 or 33 is a Win32 sharing or lock violation; all other
                // IO errors propagate.
                await Task.Delay(25,ct).ConfigureAwait(false);
            }
        }
    }
}
