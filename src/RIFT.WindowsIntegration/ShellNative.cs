/*
 * The Win32 values and the shell COM interface that ShellDataObject uses, under their Windows SDK names.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace RIFT.WindowsIntegration;

/// <summary>
/// Values are COM HRESULTs. The high bit marks a failure, so codes from 0x80000000 up are beyond
/// int's range and need unchecked to wrap to negative ints: 0x80004001 becomes -2147467263.
/// </summary>
internal enum HResult
{
    S_OK = 0,
    E_NOTIMPL = unchecked((int)0x80004001),
    OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003),
    DV_E_FORMATETC = unchecked((int)0x80040064),
    DV_E_LINDEX = unchecked((int)0x80040068),
    DV_E_TYMED = unchecked((int)0x80040069),
    DV_E_DVASPECT = unchecked((int)0x8004006B),
    STG_E_INVALIDFUNCTION = unchecked((int)0x80030001),
    STG_E_ACCESSDENIED = unchecked((int)0x80030005),
    STG_E_SEEKERROR = unchecked((int)0x80030019),
    STG_E_WRITEFAULT = unchecked((int)0x8003001D),
    STG_E_READFAULT = unchecked((int)0x8003001E),
    STG_E_LOCKVIOLATION = unchecked((int)0x80030021),
}

/// <summary>
/// These bits combine to mark which FILEDESCRIPTOR fields hold data. The underlying type is uint
/// because FD_UNICODE takes the top bit.
/// </summary>
[Flags]
internal enum FILEDESCRIPTORFLAGS : uint
{
    FD_ATTRIBUTES = 0x4,
    FD_WRITESTIME = 0x20,
    FD_FILESIZE = 0x40,
    FD_PROGRESSUI = 0x4000,
    FD_UNICODE = 0x80000000,
}

internal enum FILE_ATTRIBUTE : uint { FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80 }
/// <summary>
/// The type is short to match FORMATETC.cfFormat. CF_HDROP is the shell's file-drop list format.
/// </summary>
internal enum CLIPBOARD_FORMAT : short { CF_HDROP = 15 }
internal enum DROPEFFECT : uint { DROPEFFECT_COPY = 1 }

/// <summary>The shell's IDataObjectAsyncCapability: lets Explorer extract dragged or pasted files on a background thread.</summary>
[ComImport, Guid("3D8B0590-F691-11d2-8EA9-006097DF5BD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDataObjectAsyncCapability
{
    /// <summary>
    /// The methods are declared in COM vtable order, so reordering them would misroute calls. Bool
    /// parameters are marshaled as 4-byte Win32 BOOLs.
    /// </summary>
    void SetAsyncMode([MarshalAs(UnmanagedType.Bool)] bool value);
    void GetAsyncMode([MarshalAs(UnmanagedType.Bool)] out bool value);
    void StartOperation(IBindCtx? reserved);
    void InOperation([MarshalAs(UnmanagedType.Bool)] out bool value);
    /// <summary>
    /// result is an HRESULT and effects a DROPEFFECT mask that report how the extraction ended.
    /// </summary>
    void EndOperation(int result, IBindCtx? reserved, uint effects);
}
