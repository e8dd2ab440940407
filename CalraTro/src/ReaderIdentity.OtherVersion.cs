/*
 * Lists the instance IDs of the USB devices currently present by calling the Windows SetupAPI, and
 * passes that list to ReaderLogic.ReaderUnitIdFromInstanceIds to derive the reader unit ID. The
 * device info set is freed in a finally block, and ResolveUnitId turns any exception into null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace CalraTro
{
    /// <summary>
    /// Identifies the reader unit from the USB devices present on the machine.
    /// </summary>
    internal static class ReaderIdentity
    {
        // Setup API device info set flags (setupapi.h)
        private const uint DIGCF_PRESENT = 2u;
        /// <summary>
        /// DIGCF_PRESENT limits the set to devices that are attached now. DIGCF_ALLCLASSES includes
        /// every setup class, so together with the "USB" enumerator the set covers all
        /// USB-enumerated devices.
        /// </summary>
        private const uint DIGCF_ALLCLASSES = 4u;

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW",
            CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(
            IntPtr classGuid, string enumerator, IntPtr hwndParent, uint flags);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(
            IntPtr deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInstanceIdW",
            CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInstanceId(
            IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
            StringBuilder deviceInstanceId, int deviceInstanceIdSize, out int requiredSize);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <summary>
        /// Instance IDs of every USB device present right now. Empty on the
        /// error paths.
        /// </summary>
        public static List<string> PresentUsbInstanceIds()
        {
            var ids = new List<string>();
            // The class GUID is null because DIGCF_ALLCLASSES is given. A failed call returns
            // INVALID_HANDLE_VALUE, and the method then returns the empty list.
            IntPtr deviceSet = SetupDiGetClassDevs(IntPtr.Zero, "USB", IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            if (deviceSet == IntPtr.Zero || deviceSet == INVALID_HANDLE_VALUE)
                return ids;

            try
            {
                // SetupAPI rejects the structure unless cbSize matches its marshaled size, which
                // depends on pointer width through Reserved.
                var info = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA)) };
                // Holds 512 characters. If an instance ID needs more, the call returns false and
                // that device is skipped, because the required size is discarded.
                var buffer = new StringBuilder(512);
                uint index = 0;
                // Ends when enumeration returns false after the last device, or after 4096 indexes
                // as a hard cap.
                while (index < 4096u && SetupDiEnumDeviceInfo(deviceSet, index, ref info))
                {
                    buffer.Clear();
                    if (SetupDiGetDeviceInstanceId(deviceSet, ref info, buffer, buffer.Capacity, out _))
                        ids.Add(buffer.ToString());
                    index++;
                }
            }
            finally
            {
                // Runs even if the loop throws, so the native device info set is always released.
                SetupDiDestroyDeviceInfoList(deviceSet);
            }
            return ids;
        }

        public static string ResolveUnitId()
        {
            try
            {
                return ReaderLogic.ReaderUnitIdFromInstanceIds(PresentUsbInstanceIds());
            }
            catch (Exception)
            {
                // Any exception, whether from P/Invoke or from ReaderLogic, yields null. An empty
                // device list is not an error: it still goes to ReaderLogic.
                return null;
            }
        }

        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Mirrors the native SP_DEVINFO_DATA with sequential layout, so the field order must stay
        /// as it is.
        /// </summary>
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }
    }
}
