/*
 * Declares the two WIA automation types Form1 uses, matched to the WIA library by their GUID and
 * TypeIdentifier attributes instead of a referenced interop assembly.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WIA
{
    /// <summary>
    /// Members take implicit values from 0, so ScannerDeviceType is 1.
    /// </summary>
    [Guid("E1FCB780-C848-4076-9637-7609156F47A2")]
    [TypeIdentifier("94a0e92d-43c0-494e-ac29-fd45948a5221", "WIA.WiaDeviceType")]
    public enum WiaDeviceType
    {
        UnspecifiedDeviceType,
        ScannerDeviceType,
        CameraDeviceType,
        VideoDeviceType
    }

    [ComImport]
    [Guid("B4760F13-D9F3-4DF8-94B5-D225F86EE9A1"),
     TypeIdentifier]
    public interface ICommonDialog
    {
        /// <summary>
        /// Calls go through the listed DispId, and the defaults mirror the optional COM parameters.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(3)]
        Device ShowSelectDevice([In] WiaDeviceType DeviceType = WiaDeviceType.UnspecifiedDeviceType,
            [In] bool AlwaysSelectDevice = false,
            [In] bool CancelError = false);

        /// <summary>
        /// The result is a VARIANT, so callers cast it to the type they expect.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        [DispId(7)]
        object ShowTransfer([In] [MarshalAs(UnmanagedType.Interface)] Item Item,
            [In] [MarshalAs(UnmanagedType.BStr)] string FormatID = "{00000000-0000-0000-0000-000000000000}",
            [In] bool CancelError = false);
    }
}
