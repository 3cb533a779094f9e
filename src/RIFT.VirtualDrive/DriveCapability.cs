/*
 * Reports whether a WinFsp folder exists under Program Files (x86). It always marks mounting as
 * unimplemented, with a fixed message. It lists the letters D to Z that no present drive already
 * uses.
 */
using RIFT.Core;
namespace RIFT.VirtualDrive;
public sealed record DriveCapability(bool WinFspInstalled, bool MountImplemented, string Message)
{
 public static DriveCapability Inspect() => new(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"WinFsp")),false,TextCatalog.T("RIFT Drive bu geliştirme sürümünde bağlama sağlamaz. WinFsp tabanlı dosya sistemi, kilitleme ve cache tutarlılığı henüz uygulanmadı. Sürücü kurulmadı, disk harfi ayrılmadı."));
 public static IReadOnlyList<char> AvailableLetters() { var used=System.IO.DriveInfo.GetDrives().Select(x=>x.Name[0]).ToArray(); return Enumerable.Range('D','Z'-'D'+1).Select(x=>(char)x).Except(used).ToArray(); }
}
