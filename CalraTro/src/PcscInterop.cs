/*
 * Declares the winscard.dll entry points, return codes, state flags and structures used to talk to
 * PC/SC readers, plus helpers that wrap common call sequences. A helper that opens a context or
 * card handle releases it in a finally block, so callers get back copied byte arrays or names and
 * a raw return code, which FormatRc formats for display. Transmit and Control need a card handle
 * the caller already holds. ListReaders and the reader-name overload of Escape establish and
 * release their own context, while the context overload of Escape reuses the caller's.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CalraTro
{
    /// <summary>
    /// Narrow P/Invoke subset for the Windows smart card service.
    /// </summary>
    internal static class PcscInterop
    {
        /// <summary>
        /// Scope values for SCardEstablishContext: ListReaders uses the user scope and Escape the
        /// system scope.
        /// </summary>
        public const uint SCARD_SCOPE_USER = 0;
        public const int SCARD_S_SUCCESS = 0;
        /// <summary>
        /// These codes exceed int.MaxValue, so unchecked casts keep their bit patterns as the int
        /// the API returns.
        /// </summary>
        public const int SCARD_E_CANCELLED = unchecked((int)0x80100002);
        public const int SCARD_E_INVALID_HANDLE = unchecked((int)0x80100003);
        public const int SCARD_E_UNKNOWN_READER = unchecked((int)0x80100009);
        public const int SCARD_E_TIMEOUT = unchecked((int)0x8010000A);
        public const int SCARD_E_READER_UNAVAILABLE = unchecked((int)0x80100017);
        public const int SCARD_E_NO_SERVICE = unchecked((int)0x8010001D);
        public const int SCARD_E_SERVICE_STOPPED = unchecked((int)0x8010001E);
        public const int SCARD_E_NO_READERS_AVAILABLE = unchecked((int)0x8010002E);

        /// <summary>
        /// Reader state bits as they appear in dwCurrentState and dwEventState; all of them fit in
        /// the low 16 bits.
        /// </summary>
        public const uint SCARD_STATE_UNAWARE = 0x0000;
        public const uint SCARD_STATE_IGNORE = 0x0001;
        public const uint SCARD_STATE_CHANGED = 0x0002;
        public const uint SCARD_STATE_UNKNOWN = 0x0004;
        public const uint SCARD_STATE_UNAVAILABLE = 0x0008;
        public const uint SCARD_STATE_EMPTY = 0x0010;
        public const uint SCARD_STATE_PRESENT = 0x0020;
        public const uint SCARD_STATE_EXCLUSIVE = 0x0080;
        public const uint SCARD_STATE_INUSE = 0x0100;
        public const uint SCARD_STATE_MUTE = 0x0200;

        public const uint SCARD_SCOPE_SYSTEM = 0x00000002;
        /// <summary>
        /// Direct sharing connects to the reader itself, which lets Escape reach it with no card
        /// present; it is paired with SCARD_PROTOCOL_UNDEFINED.
        /// </summary>
        public const uint SCARD_SHARE_SHARED = 0x00000002;
        public const uint SCARD_SHARE_DIRECT = 0x00000003;
        public const uint SCARD_PROTOCOL_UNDEFINED = 0x00000000;
        public const uint SCARD_PROTOCOL_T0 = 0x00000001;
        public const uint SCARD_PROTOCOL_T1 = 0x00000002;
        public const int SCARD_LEAVE_CARD = 0;

        // SCARD_CTL_CODE(3500), FILE_ANY_ACCESS, METHOD_BUFFERED.
        public const uint IOCTL_ACS_ESCAPE = 0x003136B0;

        /// <summary>
        /// Protocol header passed to SCardTransmit; Transmit sets cbPciLength to this struct's
        /// marshalled size of 8 bytes.
        /// </summary>
        public struct SCARD_IO_REQUEST
        {
            public uint dwProtocol;
            public uint cbPciLength;
        }

        /// <summary>
        /// The field order must match the native wide-character reader state structure, because
        /// arrays of it are marshalled in and out of SCardGetStatusChange.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SCARD_READERSTATE
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string szReader;
            public IntPtr pvUserData;
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)] public byte[] rgbAtr; // 32 + 4 reserved on Windows
        }

        [DllImport("winscard.dll")]
        public static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);
        [DllImport("winscard.dll")]
        public static extern int SCardReleaseContext(IntPtr hContext);
        /// <summary>
        /// With the W entry point, pcchReaders counts UTF-16 characters. Byte arrays are passed so
        /// the caller decodes the multi-string itself.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
        public static extern int SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref int pcchReaders);
        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Unicode)]
        public static extern int SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);
        [DllImport("winscard.dll", EntryPoint = "SCardConnectW", CharSet = CharSet.Unicode)]
        public static extern int SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);
        [DllImport("winscard.dll")]
        public static extern int SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, int cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref int pcbRecvLength);
        [DllImport("winscard.dll")]
        public static extern int SCardDisconnect(IntPtr hCard, int dwDisposition);
        [DllImport("winscard.dll")]
        public static extern int SCardControl(IntPtr hCard, uint dwControlCode, byte[] lpInBuffer, int cbInBufferSize, byte[] lpOutBuffer, int cbOutBufferSize, out int lpBytesReturned);

        /// <summary>
        /// Returns the upper 16 bits of an event state; the state flags above all sit in the lower
        /// 16.
        /// </summary>
        public static int EventCountOf(uint eventState) { return (int)(eventState >> 16); }

        /// <summary>
        /// Sends one APDU under the given active protocol and returns a copy trimmed to the
        /// received length. Any failure returns null, with the code in rc.
        /// </summary>
        public static byte[] Transmit(IntPtr card, uint protocol, byte[] apdu, out int rc)
        {
            var send = new SCARD_IO_REQUEST { dwProtocol = protocol, cbPciLength = (uint)Marshal.SizeOf(typeof(SCARD_IO_REQUEST)) };
            var recv = new byte[1024];
            // recvLen goes in as the buffer capacity and comes back as the number of bytes
            // received.
            int recvLen = recv.Length;
            rc = SCardTransmit(card, ref send, apdu, apdu.Length, IntPtr.Zero, recv, ref recvLen);
            if (rc != SCARD_S_SUCCESS) return null;
            var duplicate = new byte[recvLen];
            Array.Copy(recv, duplicate, recvLen);
            return duplicate;
        }

        /// <summary>
        /// Send reader escape commands over a direct connection. A failed command leaves
        /// its result null and its code in rc.
        /// </summary>
        public static byte[][] Escape(string reader, byte[][] commands, out int rc)
        {
            IntPtr context;
            rc = SCardEstablishContext(SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out context);
            // Without a context no command is sent, so every entry in the returned array is null
            // and rc holds the establish error.
            if (rc != SCARD_S_SUCCESS) return new byte[commands.Length][];
            try { return Escape(context, reader, commands, out rc); }
            finally { SCardReleaseContext(context); }
        }

        /// <summary>
        /// Escape on the caller's context, which stays open.
        /// </summary>
        public static byte[][] Escape(IntPtr context, string reader, byte[][] commands, out int rc)
        {
            // Entries stay null for commands that fail, or for all of them if the connect fails.
            var results = new byte[commands.Length][];
            {
                IntPtr card; uint active;
                rc = SCardConnect(context, reader, SCARD_SHARE_DIRECT, SCARD_PROTOCOL_UNDEFINED, out card, out active);
                if (rc != SCARD_S_SUCCESS) return results;
                try
                {
                    for (int i = 0; i < commands.Length; i++)
                    {
                        int controlRc;
                        results[i] = Control(card, commands[i], out controlRc);
                        // rc keeps the connect result unless a command fails; it then holds the
                        // code of the last failing command, and later successes do not overwrite
                        // it.
                        if (controlRc != SCARD_S_SUCCESS) rc = controlRc;
                    }
                }
                finally { SCardDisconnect(card, SCARD_LEAVE_CARD); }
            }
            return results;
        }

        /// <summary>
        /// One escape command on an open handle. null when it fails, its code in rc.
        /// </summary>
        public static byte[] Control(IntPtr card, byte[] command, out int rc)
        {
            // Replies are limited to this 258-byte buffer, and outLen reports how many bytes were
            // written.
            var output = new byte[258];
            int outLen;
            rc = SCardControl(card, IOCTL_ACS_ESCAPE, command, command.Length, output, output.Length, out outLen);
            if (rc != SCARD_S_SUCCESS) return null;
            var result = new byte[outLen];
            Array.Copy(output, result, outLen);
            return result;
        }

        /// <summary>
        /// Prints the code as eight unsigned hex digits; for example, SCARD_E_TIMEOUT gives
        /// rc=8010000A.
        /// </summary>
        public static string FormatRc(int rc) { return "rc=" + ((uint)rc).ToString("X8"); }

        /// <summary>Readers visible in the user scope. Empty names are omitted.</summary>
        public static System.Collections.Generic.List<string> ListReaders(out int rc)
        {
            var names = new System.Collections.Generic.List<string>();
            IntPtr context;
            rc = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out context);
            if (rc != SCARD_S_SUCCESS) return names;
            try
            {
                int len = 0;
                // The first call passes a null buffer to get only the required length in
                // characters, terminators included.
                rc = SCardListReaders(context, null, null, ref len);
                if (rc != SCARD_S_SUCCESS || len == 0) return names;
                // Two bytes per UTF-16 character.
                var buffer = new byte[len * 2];
                rc = SCardListReaders(context, null, buffer, ref len);
                if (rc != SCARD_S_SUCCESS) return names;
                // The result is a multi-string of names separated by NUL and ended by an extra
                // NUL, so trimming and skipping empty parts leaves only the names.
                foreach (var part in Encoding.Unicode.GetString(buffer).Trim('\0').Split('\0'))
                    if (!string.IsNullOrEmpty(part)) names.Add(part);
            }
            finally { SCardReleaseContext(context); }
            return names;
        }
    }
}
