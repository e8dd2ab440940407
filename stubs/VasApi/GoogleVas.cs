// Stand-in for the reader maker's GoogleVasAPI.GoogleVas (Google Smart Tap over an ACS reader), which
// cannot be had here. It holds only the members the program calls and works through PC/SC (Pcsc.cs).
//
// Encrypted LTPK (GenEncryptedLtpk): AES-CBC with PKCS7 padding under the KEK (16, 24 or 32 bytes) and
// the given 16-byte IV over
//     collector id (4 bytes BE) ‖ LTPK version (4 bytes BE) ‖ LTPK
//
// The reader's LTPK slot (SetLtpk writes it, GetData reads it; escapes on a DIRECT connection, see
// stubs/winscard/winscard.c):
//     write  E0 00 00 70 <Lc> <collector id 4 BE> <LTPK version 4 BE> <encrypted LTPK>  → E1 00 00 00 01 00
//     read   E0 00 00 71 00  → E1 00 00 00 08 <collector id 4 BE> <LTPK version 4 BE>, or E1 00 00 00 00 (empty)
//
// GetData, on a SHARED connection to what lies on the PICC reader:
//  1. SELECT OSE  00 A4 04 00 0A 4F53452E5641532E3031 00  (skipped when oseResponseHex is given); the answer
//     must hold the label "AndroidPay" (tag 50, i.e. 50 0A 416E64726F6964506179), else -10 (a plain card).
//  2. The LTPK slot must hold this collector id, else -6.
//  3. The Smart Tap exchange, a plain one (no signatures or session keys):
//       command  90 50 00 00 08 <collector id 4 BE> <LTPK version 4 BE> 00
//       answer   <issuer length 1 byte> <issuer ASCII> { <service type 1 byte> <length 1 byte> <data> }* 90 00
//     service type bytes: 01 LOYALTY, 02 TRANSPORT. The answer makes one Record (issuer, the collector id,
//     the items in order). SW 6984 → -8 (the phone wants its user), SW 6A80 → -4 (the phone rejects the
//     request, e.g. a stale LTPK version); any other answer or a malformed one → -3.
// An Android phone's card file (WINSCARD_CARD), collector id 12345678 (00BC614E), issuer "Transit Co",
// one TRANSPORT item 0102030405:
//     atr 3B80800101
//     apdu 00A404000A4F53452E5641532E3031 6F 10 50 0A 416E64726F6964506179 9F 0C 02 0001 9000
//     apdu 905000000800BC614E 0A 5472616E73697420436F 02 05 0102030405 9000
// Callback codes: 0 records; -2 nothing in the field for about 3 s; -3 communication error or bad answer;
// -4/-8 as above; -5 aborted; -6 no LTPK for this collector in the reader, or the phone left mid-exchange;
// -10 a card that is not an Android wallet.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using VasApiStandIn;

namespace GoogleVasAPI
{
    public class GoogleVas : IDisposable
    {
        public enum ErrorCode
        {
            VasNoError = 0,
            VasTimeout = -2,
            VasCommunicationError = -3,
            VasInvalidParameter = -4,
            VasAborted = -5,
            VasDecryptError = -6,
            VasUserIntervention = -8,
            VasOtherCard = -10,
        }

        public enum ServiceType { LOYALTY = 1, TRANSPORT = 2 }

        public class Record
        {
            public string issuer;
            public uint collectorId;
            public List<KeyValuePair<ServiceType, byte[]>> items = new List<KeyValuePair<ServiceType, byte[]>>();
        }

        public delegate void GetDataCallback(List<Record> records, string status, int errorCode, string oseResponse);

        private const int WaitForPhoneMs = 3000;
        private static readonly byte[] SelectOse = Pcsc.FromHex("00A404000A4F53452E5641532E303100");
        private static readonly byte[] AndroidPayLabel = Pcsc.FromHex("500A416E64726F6964506179");

        private readonly object _lock = new object();
        private readonly Pcsc _pcsc = new Pcsc();
        private readonly ManualResetEvent _abort = new ManualResetEvent(false);
        private bool _disposed;

        public bool SetLtpk(byte[] ltpk, uint collectorId, uint ltpkVersion)
        {
            // Lc is one byte: collector id and version take 8 of its 255.
            if (ltpk == null || ltpk.Length == 0 || ltpk.Length > 255 - 8) return false;
            var command = new byte[5 + 8 + ltpk.Length];
            new byte[] { 0xE0, 0x00, 0x00, 0x70, (byte)(8 + ltpk.Length) }.CopyTo(command, 0);
            PutUInt32(command, 5, collectorId);
            PutUInt32(command, 9, ltpkVersion);
            ltpk.CopyTo(command, 13);
            lock (_lock)
            {
                if (_disposed || !_pcsc.Connect(true)) return false;
                try
                {
                    byte[] reply = _pcsc.Escape(command);
                    return reply != null && Pcsc.ToHex(reply) == "E10000000100";
                }
                finally { _pcsc.Disconnect(); }
            }
        }

        public byte[] GenEncryptedLtpk(byte[] kek, byte[] iv, byte[] ltpk, uint collectorId, uint ltpkVersion)
        {
            if (kek == null || (kek.Length != 16 && kek.Length != 24 && kek.Length != 32)) return null;
            if (iv == null || iv.Length != 16 || ltpk == null || ltpk.Length == 0) return null;
            var plain = new byte[8 + ltpk.Length];
            PutUInt32(plain, 0, collectorId);
            PutUInt32(plain, 4, ltpkVersion);
            ltpk.CopyTo(plain, 8);
            using (var aes = Aes.Create())
            {
                aes.Key = kek;
                return aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);
            }
        }

        public void GetData(uint collectorId, ushort locationId, ushort terminalId, string merchantName, ushort merchantCategory,
            List<ServiceType> services, byte[] capabilities, GetDataCallback cb, string oseResponseHex)
        {
            _abort.Reset();
            string ose = oseResponseHex ?? "";
            var records = new List<Record>();
            ErrorCode code;
            string status;
            try
            {
                code = Exchange(collectorId, ref ose, records, out status);
            }
            finally
            {
                lock (_lock)
                {
                    // Dispose may have run while this call unwound: release what it may have reopened.
                    if (_disposed) _pcsc.Dispose(); else _pcsc.Disconnect();
                }
            }
            if (_abort.WaitOne(0) && code != ErrorCode.VasNoError) { code = ErrorCode.VasAborted; status = "aborted"; }
            cb?.Invoke(code == ErrorCode.VasNoError ? records : null, status, (int)code, ose);
        }

        private ErrorCode Exchange(uint collectorId, ref string ose, List<Record> records, out string status)
        {
            status = "aborted";
            if (_disposed) return ErrorCode.VasAborted;
            if (_pcsc.WaitForCard(WaitForPhoneMs, _abort) == null)
            {
                status = "no phone in the field";
                return _abort.WaitOne(0) ? ErrorCode.VasAborted : ErrorCode.VasTimeout;
            }
            if (_abort.WaitOne(0)) return ErrorCode.VasAborted;

            // The LTPK slot, read first on a DIRECT connection; checked once the phone proved to be one.
            byte[] slot = null;
            lock (_lock)
            {
                if (_disposed) return ErrorCode.VasAborted;
                if (_pcsc.Connect(true)) slot = _pcsc.Escape(Pcsc.FromHex("E000007100"));
                if (!_pcsc.Connect(false)) { status = "nothing to connect to"; return ErrorCode.VasTimeout; }
            }
            if (_abort.WaitOne(0)) return ErrorCode.VasAborted;

            byte[] answer;
            if (ose.Length == 0)
            {
                answer = _pcsc.Transmit(SelectOse);
                if (answer == null) { status = "phone left before SELECT OSE"; return ErrorCode.VasDecryptError; }
                ose = Pcsc.ToHex(answer);
            }
            byte[] oseBytes;
            try { oseBytes = Pcsc.FromHex(ose); } catch (FormatException) { oseBytes = new byte[0]; }
            if (IndexOf(oseBytes, AndroidPayLabel) < 0) { status = "not an Android wallet"; return ErrorCode.VasOtherCard; }

            if (slot == null || slot.Length < 5 || slot[0] != 0xE1) { status = "LTPK slot unreadable"; return ErrorCode.VasCommunicationError; }
            if (slot[4] < 8 || slot.Length < 13) { status = "no LTPK in the reader"; return ErrorCode.VasDecryptError; }
            uint storedCollector = GetUInt32(slot, 5), storedVersion = GetUInt32(slot, 9);
            if (storedCollector != collectorId) { status = $"LTPK is for collector {storedCollector}"; return ErrorCode.VasDecryptError; }
            if (_abort.WaitOne(0)) return ErrorCode.VasAborted;

            var command = new byte[14];
            new byte[] { 0x90, 0x50, 0x00, 0x00, 0x08 }.CopyTo(command, 0);
            PutUInt32(command, 5, collectorId);
            PutUInt32(command, 9, storedVersion);
            answer = _pcsc.Transmit(command);
            if (answer == null) { status = "phone left during Smart Tap"; return ErrorCode.VasDecryptError; }
            string sw = answer.Length >= 2 ? Pcsc.ToHex(answer[^2..]) : "";
            status = "SW " + sw;
            if (sw == "6984") return ErrorCode.VasUserIntervention;
            if (sw == "6A80") return ErrorCode.VasInvalidParameter;
            var record = sw == "9000" ? ParseRecord(answer, answer.Length - 2, collectorId) : null;
            if (record == null) { status = "bad Smart Tap answer (" + status + ")"; return ErrorCode.VasCommunicationError; }
            records.Add(record);
            status = "OK";
            return ErrorCode.VasNoError;
        }

        // <issuer length> <issuer ASCII> { <service type> <length> <data> }*; null when malformed.
        private static Record ParseRecord(byte[] data, int end, uint collectorId)
        {
            if (end < 1 || 1 + data[0] > end) return null;
            var record = new Record { issuer = Encoding.ASCII.GetString(data, 1, data[0]), collectorId = collectorId };
            for (int i = 1 + data[0]; i < end; )
            {
                if (i + 2 > end || i + 2 + data[i + 1] > end || !Enum.IsDefined(typeof(ServiceType), (int)data[i])) return null;
                record.items.Add(new KeyValuePair<ServiceType, byte[]>((ServiceType)data[i], data[(i + 2)..(i + 2 + data[i + 1])]));
                i += 2 + data[i + 1];
            }
            return record;
        }

        private static int IndexOf(byte[] data, byte[] part)
        {
            for (int i = 0; i + part.Length <= data.Length; i++)
                if (data.AsSpan(i, part.Length).SequenceEqual(part)) return i;
            return -1;
        }

        private static void PutUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint GetUInt32(byte[] buffer, int offset)
        {
            return (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3]);
        }

        public void Abort()
        {
            _abort.Set();
        }

        public void Dispose()
        {
            _abort.Set();
            lock (_lock)
            {
                _disposed = true;
                _pcsc.Dispose();
            }
        }
    }
}
