using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CalraTro
{
    /// <summary>
    /// Reader identity from the OS, never from libPiccFns64. Cold start enumerates
    /// the USB branch of the device tree (DIGCF_PRESENT | DIGCF_ALLCLASSES — ALLCLASSES
    /// matters because the PC/SC-lite driver does not always present USB\VID_072F*)
    /// and keeps the VID_072F rows. Pure decision logic lives in ReaderLogic (tested).
    /// </summary>
    internal static class ReaderIdentity
    {
        private const uint DIGCF_PRESENT = 0x00000002;
        private const uint DIGCF_ALLCLASSES = 0x00000004;
        /// <summary>
        /// SetupDiGetClassDevs reports failure as INVALID_HANDLE_VALUE, which is -1 as a pointer.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Must mirror the native SP_DEVINFO_DATA layout. Reserved is pointer-sized, so the struct
        /// size differs between 32- and 64-bit processes and cbSize has to be measured at run time.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// Unicode binds the wide entry point, so the "USB" enumerator is passed as UTF-16.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SetupDiGetClassDevs(
            IntPtr classGuid, string enumerator, IntPtr hwndParent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(
            IntPtr deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// Unicode here means the StringBuilder receives the instance ID as wide characters.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceInstanceId(
            IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
            StringBuilder deviceInstanceId, int deviceInstanceIdSize, out int requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <summary>Present USB device instance IDs (e.g. USB\VID_072F&amp;PID_2200\9207…001).</summary>
        public static System.Collections.Generic.List<string> PresentUsbInstanceIds()
        {
            var ids = new System.Collections.Generic.List<string>();
            // A null class GUID with ALLCLASSES and the "USB" enumerator lists every present
            // device under the USB branch, whatever its setup class.
            IntPtr set = SetupDiGetClassDevs(IntPtr.Zero, "USB", IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            // Failure to open the set yields an empty list rather than an exception.
            if (set == IntPtr.Zero || set == INVALID_HANDLE_VALUE) return ids;
            try
            {
                var data = new SP_DEVINFO_DATA();
                // cbSize must hold the marshalled size before the first enumeration call, or that
                // call fails.
                data.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                // One 512-character buffer is reused for every device. An ID that does not fit
                // makes the call return false, and that device is skipped.
                var buf = new StringBuilder(512);
                // 4096 only bounds the loop. It normally ends when enumeration returns false after
                // the last device.
                for (uint i = 0; i < 4096; i++)
                {
                    if (!SetupDiEnumDeviceInfo(set, i, ref data)) break;
                    // Clear resets Length but keeps Capacity, so buf.Capacity still passes the
                    // full buffer size.
                    buf.Clear();
                    if (SetupDiGetDeviceInstanceId(set, ref data, buf, buf.Capacity, out _))
                        ids.Add(buf.ToString());
                }
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
            return ids;
        }

        /// <summary>The connected Cyteno reader's serial scheme ("<descriptor17>-<driver4>"),
        /// or null if not determinable — callers then keep their previous unit id.</summary>
        public static string ResolveUnitId()
        {
            // Any failure, including one during enumeration, becomes null so callers keep their
            // previous unit id.
            try { return ReaderLogic.ReaderUnitIdFromInstanceIds(PresentUsbInstanceIds()); }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// Durable record of the provisioned collector config + LTPK version, keyed by hardware
    /// identity (reader unit serial), so every connect starts from a known LTPK state and
    /// cold start can tell "this RalriVik is already provisioned" from "recovery needed".
    /// Stored as JSON under %LOCALAPPDATA% — anything the user can delete just means the CLI
    /// falls back to the wire scan. Pure parse/serialize logic lives in ReaderLogic (tested).
    /// </summary>
    internal sealed class LtpkProvisioningRecord
    {
        /// <summary>Hardware serial scheme of the reader the record describes (e.g. A04B9BD9816B-0301).</summary>
        public string ReaderUnitId { get; set; } = "";
        /// <summary>Collector ID whose LTPK is currently stored (probably) in the reader.</summary>
        public uint CollectorId { get; set; }
        /// <summary>LTPK version currently stored (probably) in the reader.</summary>
        public uint LtpkVersion { get; set; }
        /// <summary>SHA-256 hex of the full installed LTPK bytes (collector ID + version included).</summary>
        public string LtpkSha256 { get; set; } = "";
        /// <summary>USB product string at provisioning time (diagnostic only, never an identity key).</summary>
        public string ReaderName { get; set; } = "";
    }

    internal static class LtpkProvisioningStore
    {
        /// <summary>
        /// This is a per-user location, so another Windows account sees no record.
        /// </summary>
        public static string DefaultPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                    "Cyteno", "ltpk_provisioning.json");
            }
        }

        /// <summary>Null when missing or unreadable — never throws (presence is best-effort).</summary>
        public static LtpkProvisioningRecord Load(string path, out string error)
        {
            // A missing file returns null with error still null, so callers can tell "no record"
            // apart from "unreadable record".
            error = null;
            try
            {
                if (!File.Exists(path)) return null;
                LtpkProvisioningRecord record = ReaderLogic.ParseLtpkRecord(File.ReadAllText(path));
                // Content that does not parse is reported, but is then treated like a missing
                // record.
                if (record == null) error = "ltpk_provisioning.json is unreadable — treating LTPK as not provisioned";
                return record;
            }
            catch (Exception e) { error = "could not read ltpk_provisioning.json: " + e.Message; return null; }
        }

        /// <summary>Write-then-replace so a crash mid-write can't leave a truncated record.</summary>
        public static bool Save(string path, LtpkProvisioningRecord record, out string error)
        {
            error = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The temporary file sits beside the target so the replace or move stays on one
                // volume.
                string tmp = path + ".tmp";
                // UTF-8 without a byte-order mark.
                File.WriteAllText(tmp, ReaderLogic.SerializeLtpkRecord(record), new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    // Swaps the new file in; the null backup argument means no copy of the old
                    // record is kept. If Replace throws IOException, the target is overwritten by
                    // a copy instead and the temp file is removed.
                    try { File.Replace(tmp, path, null); }
                    catch (IOException) { File.Copy(tmp, path, true); File.Delete(tmp); }
                }
                else
                {
                    // File.Move throws if the destination exists, which is why it only runs when
                    // there is no record yet.
                    File.Move(tmp, path);
                }
                return true;
            }
            catch (Exception e) { error = "could not write ltpk_provisioning.json: " + e.Message; return false; }
        }
    }
}
