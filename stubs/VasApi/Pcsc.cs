// Part of the stand-in for the reader maker's SDK: the PC/SC calls that CSAppleVas and GoogleVas
// make, through the same winscard.dll the program imports (here the stand-in in stubs/winscard).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace VasApiStandIn
{
    /// <summary>
    /// One PC/SC context and at most one connection to the reader the SDK picks itself: the first
    /// ACS-family reader whose name marks the PICC slot, else the first ACS-family reader.
    /// </summary>
    internal sealed class Pcsc : IDisposable
    {
        public const int SCARD_S_SUCCESS = 0;
        public const int SCARD_E_TIMEOUT = unchecked((int)0x8010000A);
        public const uint SCARD_SHARE_SHARED = 2;
        public const uint SCARD_SHARE_DIRECT = 3;
        public const uint SCARD_PROTOCOL_T0 = 1;
        public const uint SCARD_PROTOCOL_T1 = 2;
        public const uint SCARD_STATE_PRESENT = 0x0020;
        public const uint IOCTL_ACS_ESCAPE = 0x003136B0;

        [StructLayout(LayoutKind.Sequential)]
        private struct SCARD_IO_REQUEST { public uint dwProtocol; public uint cbPciLength; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SCARD_READERSTATE
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string szReader;
            public IntPtr pvUserData;
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)] public byte[] rgbAtr;
        }

        [DllImport("winscard.dll")]
        private static extern int SCardEstablishContext(uint dwScope, IntPtr r1, IntPtr r2, out IntPtr phContext);
        [DllImport("winscard.dll")]
        private static extern int SCardReleaseContext(IntPtr hContext);
        [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
        private static extern int SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref int pcchReaders);
        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Unicode)]
        private static extern int SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] states, uint cReaders);
        [DllImport("winscard.dll", EntryPoint = "SCardConnectW", CharSet = CharSet.Unicode)]
        private static extern int SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);
        [DllImport("winscard.dll")]
        private static extern int SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, int cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref int pcbRecvLength);
        [DllImport("winscard.dll")]
        private static extern int SCardDisconnect(IntPtr hCard, int dwDisposition);
        [DllImport("winscard.dll")]
        private static extern int SCardControl(IntPtr hCard, uint dwControlCode, byte[] inBuffer, int inSize, byte[] outBuffer, int outSize, out int bytesReturned);

        private readonly object _lock = new object();
        private IntPtr _context;
        private IntPtr _card;
        private uint _protocol;

        public string Reader { get; private set; }
        public bool Connected { get { lock (_lock) return _card != IntPtr.Zero; } }

        /// <summary>Opens the context and picks the reader; false when there is none.</summary>
        private bool Open()
        {
            if (_context == IntPtr.Zero && SCardEstablishContext(0, IntPtr.Zero, IntPtr.Zero, out _context) != SCARD_S_SUCCESS)
            {
                _context = IntPtr.Zero;
                return false;
            }
            if (Reader == null)
            {
                int len = 0;
                if (SCardListReaders(_context, null, null, ref len) != SCARD_S_SUCCESS || len == 0) return false;
                var buffer = new byte[len * 2];
                if (SCardListReaders(_context, null, buffer, ref len) != SCARD_S_SUCCESS) return false;
                string fallback = null;
                foreach (var name in Encoding.Unicode.GetString(buffer).Split('\0'))
                {
                    if (!(name.Contains("ACS") || name.Contains("ACR"))) continue;
                    if (name.Contains(" PICC ")) { Reader = name; break; }
                    if (fallback == null) fallback = name;
                }
                Reader = Reader ?? fallback;
            }
            return Reader != null;
        }

        /// <summary>Connects DIRECT (no card needed) or SHARED T0|T1 (a card must lie there).</summary>
        public bool Connect(bool direct)
        {
            lock (_lock)
            {
                Disconnect();
                if (!Open()) return false;
                uint share = direct ? SCARD_SHARE_DIRECT : SCARD_SHARE_SHARED;
                uint protocols = direct ? 0 : SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1;
                if (SCardConnect(_context, Reader, share, protocols, out _card, out _protocol) != SCARD_S_SUCCESS)
                {
                    _card = IntPtr.Zero;
                    return false;
                }
                return true;
            }
        }

        public void Disconnect()
        {
            lock (_lock)
            {
                if (_card != IntPtr.Zero) SCardDisconnect(_card, 0);
                _card = IntPtr.Zero;
            }
        }

        /// <summary>An APDU on the connection; null when it fails.</summary>
        public byte[] Transmit(byte[] apdu)
        {
            lock (_lock)
            {
                if (_card == IntPtr.Zero) return null;
                var send = new SCARD_IO_REQUEST { dwProtocol = _protocol, cbPciLength = 8 };
                var recv = new byte[1024];
                int len = recv.Length;
                if (SCardTransmit(_card, ref send, apdu, apdu.Length, IntPtr.Zero, recv, ref len) != SCARD_S_SUCCESS) return null;
                Array.Resize(ref recv, len);
                return recv;
            }
        }

        /// <summary>A reader escape command on the connection; null when it fails.</summary>
        public byte[] Escape(byte[] command)
        {
            lock (_lock)
            {
                if (_card == IntPtr.Zero) return null;
                var output = new byte[258];
                if (SCardControl(_card, IOCTL_ACS_ESCAPE, command, command.Length, output, output.Length, out int len) != SCARD_S_SUCCESS) return null;
                Array.Resize(ref output, len);
                return output;
            }
        }

        /// <summary>
        /// Waits until a card lies on the reader, the abort event is set or timeoutMs pass; returns
        /// its ATR, or null.
        /// </summary>
        public byte[] WaitForCard(int timeoutMs, WaitHandle abort)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            var states = new SCARD_READERSTATE[1];
            lock (_lock)
            {
                if (!Open()) return null;
                states[0] = new SCARD_READERSTATE { szReader = Reader, rgbAtr = new byte[36] };
            }
            while (!abort.WaitOne(0))
            {
                int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0) return null;
                int rc = SCardGetStatusChange(_context, (uint)Math.Min(left, 100), states, 1);
                if (rc == SCARD_S_SUCCESS)
                {
                    if ((states[0].dwEventState & SCARD_STATE_PRESENT) != 0)
                    {
                        var atr = new byte[states[0].cbAtr];
                        Array.Copy(states[0].rgbAtr, atr, atr.Length);
                        return atr;
                    }
                    states[0].dwCurrentState = states[0].dwEventState & ~2u;
                }
                else if (rc != SCARD_E_TIMEOUT)
                {
                    abort.WaitOne(50);
                }
            }
            return null;
        }

        public static byte[] FromHex(string hex)
        {
            hex = (hex ?? "").Replace(" ", "").Replace("-", "");
            return Convert.FromHexString(hex);
        }

        public static string ToHex(byte[] data, string separator = "")
        {
            return data == null ? "" : BitConverter.ToString(data).Replace("-", separator);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                Disconnect();
                if (_context != IntPtr.Zero) SCardReleaseContext(_context);
                _context = IntPtr.Zero;
            }
        }
    }
}
