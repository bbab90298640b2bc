using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace VallaDor.Desktop.Infrastructure.Platform.Windows.Interop;

/// <summary>
/// P/Invoke for virtdisk.dll — the Windows VHDX API.
///
/// All calls go directly into the Windows virtdisk.dll system library.
///
/// Function references:
///   CreateVirtualDisk   — https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/nf-virtdisk-createvirtualdisk
///   OpenVirtualDisk     — https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/nf-virtdisk-openvirtualdisk
///   AttachVirtualDisk   — https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/nf-virtdisk-attachvirtualdisk
///   DetachVirtualDisk   — https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/nf-virtdisk-detachvirtualdisk
///   GetVirtualDiskPhysicalPath — https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/nf-virtdisk-getvirtualdiskphysicalpath
///
/// Struct references:
///   VIRTUAL_STORAGE_TYPE — https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/ns-virtdisk-virtual_storage_type
///   CREATE_VIRTUAL_DISK_PARAMETERS — https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/ns-virtdisk-create_virtual_disk_parameters
///   OPEN_VIRTUAL_DISK_PARAMETERS — https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/ns-virtdisk-open_virtual_disk_parameters
///   ATTACH_VIRTUAL_DISK_PARAMETERS — https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/ns-virtdisk-attach_virtual_disk_parameters
///
/// Source-generated DllImport (LibraryImport) is compatible with Native AOT —
/// no reflection or runtime codegen at call time.
/// </summary>
[SupportedOSPlatform("windows")]
internal static unsafe partial class VirtDisk
{
    /// <summary>
    /// Resolved by name at load time, so the functions are only found on Windows versions that ship
    /// this system library.
    /// </summary>
    private const string Lib = "virtdisk.dll";

    // Device type constant for VHDX (https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/ns-virtdisk-virtual_storage_type#device-id).
    internal const uint DeviceVhdx = 3;

    // Vendor GUID for Microsoft (https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/ns-virtdisk-virtual_storage_type#vendor-id).
    internal static readonly Guid VendorMicrosoft = new("EC984AEC-A0F9-47e9-901F-71415A66345B");

    // ------------------------------------------------------------------
    // Success / failure (https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/).
    // ------------------------------------------------------------------
    internal const int Success = 0;

    // ------------------------------------------------------------------
    // Access mask
    // (https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/ne-virtdisk-virtual_disk_access_mask).
    // ------------------------------------------------------------------
    [Flags]
    internal enum AccessMask : uint
    {
        /// <summary>
        /// None requests no access rights; the access actually requested has to match what later
        /// calls on the handle need, or those calls fail.
        /// </summary>
        None      = 0x0000_0000,
        /// <summary>
        /// Flag values can be OR-ed together; for example AttachRw | Detach | GetInfo gives
        /// 0x000E_0000.
        /// </summary>
        AttachRw  = 0x0002_0000,
        Detach    = 0x0004_0000,
        GetInfo   = 0x0008_0000,
        Create    = 0x0010_0000,
    }

    // ------------------------------------------------------------------
    // Create flags (https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/ne-virtdisk-create_virtual_disk_flag).
    // ------------------------------------------------------------------
    internal enum CreateFlag : uint
    {
        /// <summary>
        /// The only value declared is None, so every create here uses the default behaviour.
        /// </summary>
        None = 0x0000_0000,
    }

    // ------------------------------------------------------------------
    // Open flags
    // (https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/ne-virtdisk-open_virtual_disk_flag).
    // ------------------------------------------------------------------
    internal enum OpenFlag : uint
    {
        /// <summary>
        /// Only None is declared, so opens always use the default behaviour.
        /// </summary>
        None = 0x0000_0000,
    }

    // ------------------------------------------------------------------
    // Attach flags
    // (https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/ne-virtdisk-attach_virtual_disk_flag).
    // ------------------------------------------------------------------
    [Flags]
    internal enum AttachFlag : uint
    {
        None              = 0x0000_0000,
        /// <summary>
        /// Attach flags are OR-ed together; NoDriveLetter | PermanentLifetime gives 0x6. With
        /// PermanentLifetime set, the disk stays attached after the handle is closed, so it has to
        /// be detached explicitly.
        /// </summary>
        NoDriveLetter     = 0x0000_0002,
        /// <summary>
        /// Without PermanentLifetime, closing the SafeFileHandle ends the attachment, so the handle
        /// must outlive any use of the mounted disk.
        /// </summary>
        PermanentLifetime = 0x0000_0004,
    }

    // ------------------------------------------------------------------
    // Detach flags (https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/ne-virtdisk-detach_virtual_disk_flag).
    // ------------------------------------------------------------------
    internal enum DetachFlag : uint
    {
        /// <summary>
        /// Only None is declared, so detaches always use the default behaviour.
        /// </summary>
        None = 0x0000_0000,
    }

    // ============================================================
    // Structs — layout must exactly match the Win32 declarations.
    // ============================================================

    /// <summary>VIRTUAL_STORAGE_TYPE (https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/ns-virtdisk-virtual_storage_type).</summary>
    internal struct VirtualStorageType
    {
        // DWORD DeviceId
        public uint DeviceId;
        // GUID  VendorId
        public Guid VendorId;

        // Convenience factory for VHDX with Microsoft vendor ID.
        internal static VirtualStorageType Vhdx => new()
        {
            DeviceId = VirtDisk.DeviceVhdx,
            VendorId = VendorMicrosoft,
        };
    }

    /// <summary>CREATE_VIRTUAL_DISK_PARAMETERS (https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/ns-virtdisk-create_virtual_disk_parameters).</summary>
    internal enum CreateVersion : uint { Version2 = 2 }

    /// <summary>V2 body fields (https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/ns-virtdisk-create_virtual_disk_parameters#create_virtual_disk_parameters_v2).</summary>
    internal struct CreateParametersV2
    {
        /// <summary>
        /// Field order and types must mirror the native V2 struct exactly, since the struct is
        /// passed by ref with no marshalling; inserting, reordering or resizing any field moves
        /// every later offset.
        /// </summary>
        public Guid UniqueId;         // GUID UniqueId
        /// <summary>
        /// This is in bytes; for a new disk it has to be non-zero.
        /// </summary>
        public ulong MaximumSize;      // ULONGLONG MaximumSize
        /// <summary>
        /// A zero value here lets the library pick its default, and the same applies to the two
        /// sector-size fields below.
        /// </summary>
        public uint BlockSizeInBytes;  // DWORD BlockSizeInBytes
        public uint SectorSizeInBytes; // DWORD SectorSizeInBytes
        public uint PhysicalSectorSizeInBytes; // DWORD PhysicalSectorSizeInBytes
        // nint = PCWSTR — raw pointers, not marshalled.
        public nint ParentPath;        // PCWSTR ParentPath (null)
        /// <summary>
        /// Zero means no source path is supplied; any non-zero value must be a pointer to a UTF-16
        /// string that stays pinned for the whole call.
        /// </summary>
        public nint SourcePath;        // PCWSTR SourcePath (null)
        // Open flags.
        public OpenFlag OpenFlags;
        // Parent/Source vendor type (zeroed) —
        // i.e. all-zero GUID = no parent/source VHD.
        public VirtualStorageType ParentVirtualStorageType;
        /// <summary>
        /// Left zeroed by default, which matches the zeroed parent type above and means no source
        /// disk.
        /// </summary>
        public VirtualStorageType SourceVirtualStorageType;
        /// <summary>
        /// Left zeroed unless a resiliency identity is needed; a zero GUID makes no request.
        /// </summary>
        public Guid ResiliencyGuid;  // GUID ResiliencyGuid
    }

    // ============================================================
    // P/Invoke declarations.
    //
    // CreateVirtualDisk, OpenVirtualDisk, AttachVirtualDisk and
    // DetachVirtualDisk use [LibraryImport] (source-generated).
    //
    // GetVirtualDiskPhysicalPath uses the classic DllImport marshaler
    // for its StringBuilder buffer.
    // ============================================================

    // CreateVirtualDisk — creates a new VHDX backing file on the default
    // filesystem. The virtualDiskAccessMask parameter controls what access
    // flags the caller requests after creation.
    // See VirtDisk.AccessMask for the valid values.
    [LibraryImport(Lib, EntryPoint = "CreateVirtualDisk", StringMarshalling = StringMarshalling.Utf16)]
    internal static partial int CreateVirtualDisk(
        ref VirtualStorageType virtualStorageType,
        [MarshalAs(UnmanagedType.LPWStr)] string path,
        AccessMask virtualDiskAccessMask,
        nint securityDescriptor,
        CreateFlag flags,
        uint providerSpecificFlags,
        ref CreateParameters parameters,
        nint overlapped,
        out SafeFileHandle handle);

    // Version2 parameters.
    [StructLayout(LayoutKind.Explicit)]
    internal struct CreateParameters
    {
        /// <summary>
        /// Version is a 4-byte uint, yet the body starts at offset 8 because the V2 body begins
        /// with a Guid, which needs 8-byte alignment here; placing V2 at offset 4 would shift every
        /// field and the native call would read garbage.
        /// </summary>
        [FieldOffset(0)] public CreateVersion Version;  // uint
        [FieldOffset(8)] public CreateParametersV2 V2;  // CREATE_VIRTUAL_DISK_PARAMETERS_V2
    }

    // OpenVirtualDisk — opens an existing VHDX backing file on the default
    // filesystem. The virtualDiskAccessMask parameter controls what access
    // flags the caller requests (e.g. AttachRw | Detach | GetInfo).
    [LibraryImport(Lib, EntryPoint = "OpenVirtualDisk", StringMarshalling = StringMarshalling.Utf16)]
    internal static partial int OpenVirtualDisk(
        ref VirtualStorageType virtualStorageType,
        [MarshalAs(UnmanagedType.LPWStr)] string path,
        AccessMask virtualDiskAccessMask,
        OpenFlag flags,
        ref OpenParametersV2 parameters,
        out SafeFileHandle handle);

    // OPEN_VIRTUAL_DISK_PARAMETERS — Version2.
    // (https://learn.microsoft.com/en-us/windows/win32/api/virtdisk/ns-virtdisk-open_virtual_disk_parameters).
    internal struct OpenParametersV2
    {
        /// <summary>
        /// Must be set to OpenVersion.Version2 before the call, because the native side picks which
        /// body layout to read from this value.
        /// </summary>
        public OpenVersion Version;
        /// <summary>
        /// BOOL is a 4-byte int in Win32, so int is used here rather than bool, whose default
        /// marshalled size would not match inside a blittable struct.
        /// </summary>
        public int GetInfoOnly;            // BOOL — 0 for RW
        public int ReadOnly;               // BOOL — 0 for RW
        /// <summary>
        /// Version2 open parameters end with this GUID; leaving it zeroed requests no resiliency
        /// identity.
        /// </summary>
        public Guid ResiliencyGuid;        // GUID
    }

    // Version2 enum value.
    internal enum OpenVersion : uint { Version2 = 2 }

    // AttachVirtualDisk — mounts the VHDX.
    // Overlapped=0 means synchronous (blocks until the disk is ready).
    [LibraryImport(Lib, EntryPoint = "AttachVirtualDisk")]
    internal static partial int AttachVirtualDisk(
        SafeFileHandle virtualDiskHandle,
        nint securityDescriptor,
        AttachFlag flags,
        uint providerSpecificFlags,
        ref AttachParameters parameters,
        nint overlapped);

    /// <summary>
    /// Version1 attach parameters: a version followed by one reserved DWORD that must stay 0.
    /// </summary>
    internal struct AttachParameters
    {
        /// <summary>
        /// Must be AttachVersion.Version1; no other body layout is declared here.
        /// </summary>
        public AttachVersion Version;  // uint
        public uint Reserved;          // uint (default: 0)
    }

    // Version1 enum value.
    internal enum AttachVersion : uint { Version1 = 1 }

    // DetachVirtualDisk — removes the disk from the Windows I/O manager.
    [LibraryImport(Lib, EntryPoint = "DetachVirtualDisk")]
    internal static partial int DetachVirtualDisk(
        SafeFileHandle virtualDiskHandle,
        DetachFlag flags,
        uint providerSpecificFlags);

    // GetVirtualDiskPhysicalPath — returns the physical device path of an
    // attached virtual disk into the supplied buffer.
    [DllImport(Lib, EntryPoint = "GetVirtualDiskPhysicalPath", CharSet = CharSet.Unicode)]
    internal static extern int GetVirtualDiskPhysicalPath(
        SafeFileHandle virtualDiskHandle,
        ref int diskPathSizeInBytes,
        StringBuilder diskPath);
}
