/*
 * Record types for the per-path baseline and for each planned sync action with its user-facing
 * label.
 */
using System.Text.Json.Serialization;
using RIFT.Core;
using RIFT.Security;
namespace RIFT.Sync;
/// Absence from Entries intentionally distinguishes an intentional local delete from a first baseline.
public sealed record SyncBaselineEntry(FileStamp Local,FileStamp Remote,string? Hash=null);
public sealed record SyncItem(string RelativePath,FileStamp? Local,FileStamp? Remote,SyncAction Kind,bool Conflict,string? Reason=null)
{
    /// <summary>
    /// The label depends on Kind and on whether the other side exists: an upload with no remote
    /// copy is a plain upload, otherwise it is an update. Unlisted kinds get the conflict label.
    /// </summary>
    public string Action=>TextCatalog.T(Kind switch{SyncAction.Upload=>Remote==null?"Yükle":"Güncelle (yükle)",SyncAction.Download=>Local==null?"İndir":"Güncelle (indir)",SyncAction.Keep=>"Koru",SyncAction.DeleteLocal=>"Yerelde çöp klasörüne taşı",SyncAction.DeleteRemote=>"Sunucuda çöp klasörüne taşı",_=>"Çakışma — kullanıcı kararı gerekli"});
}
