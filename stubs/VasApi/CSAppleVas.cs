// Stand-in for the reader maker's CSAppleVasAPI.CSAppleVas (Apple VAS over an ACS reader), which
// cannot be had here. It holds only the members the program calls and works through PC/SC.
// GetVasData: waits up to 3 s for a card, SELECT OSE.VAS.01, GET VAS DATA per pass type, decrypts 9F27.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using VasApiStandIn;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace CSAppleVasAPI
{
    public class CSAppleVas
    {
        public enum ErrorCode
        {
            NoError = 0,
            Timeout = -2,
            NoCard = -3,
            UserCancelled = -4,
            NoCardDetected = -5,
            VasFileNotFound = -7,
            UserIntervention = -8,
            VasAborted = -9,
            VasNoCard = -10,
            VasCardNotConnected = -11,
            VasDecryptError = -12,
            VasCommunicationError = -13,
        }

        public enum TerminalMode { VasPoll }
        public enum TerminalType { Art2 }
        public enum Protocol { Apple, Art2 }

        public delegate void GetVasDataCallback(ErrorCode errorCode, string message, long timeStamp, string vasDataHex, string oseResponseHex);

        private const int PollMs = 3000;
        // Unix time of 2001-01-01 UTC, the phone's epoch.
        private const long AppleEpoch = 978307200L;
        private static readonly X9ECParameters P256 = SecNamedCurves.GetByName("secp256r1");
        private static readonly byte[] SelectOse = Pcsc.FromHex("00A404000A4F53452E5641532E303100");

        private readonly object _lock = new object();
        private readonly Pcsc _pcsc = new Pcsc();
        private readonly List<BigInteger> _keys = new List<BigInteger>();
        private List<string> _passIds = new List<string>();
        private CancellationTokenSource _abort = new CancellationTokenSource();
        private TerminalMode _mode;
        private TerminalType _type;

        private sealed class Outcome
        {
            public ErrorCode Code;
            public string Message = "";
            public long TimeStamp;
            public string VasData = "";
            public string Ose;
        }

        public bool ConnectDirect() { return _pcsc.Connect(true); }

        public bool ConnectShared() { return _pcsc.Connect(false); }

        /// <summary>Releases the connection and the PC/SC context; the next connect opens them again.</summary>
        public void Disconnect() { _pcsc.Dispose(); }

        public void Abort()
        {
            lock (_lock) _abort.Cancel();
        }

        public bool SendEscapeCommand(string commandHex, string expected, out string response)
        {
            response = "";
            byte[] reply;
            try { reply = _pcsc.Escape(Pcsc.FromHex(commandHex)); }
            catch (FormatException) { return false; }
            if (reply == null) return false;
            response = Pcsc.ToHex(reply, " ");
            return true;
        }

        public bool SendApduCommand(string apduHex, string expected, ref string response)
        {
            byte[] reply;
            try { reply = _pcsc.Transmit(Pcsc.FromHex(apduHex)); }
            catch (FormatException) { return false; }
            if (reply == null) return false;
            response = Pcsc.ToHex(reply, " ");
            return true;
        }

        public void ClearPrivateKeys()
        {
            lock (_lock) _keys.Clear();
        }

        /// <summary>
        /// A P-256 private key as PKCS#8 or SEC1 PEM ("\n" may be a literal backslash-n); only the
        /// scalar is kept. NoError when it loads, else VasDecryptError.
        /// </summary>
        public ErrorCode AddPrivateKey(string pem)
        {
            var body = new StringBuilder();
            foreach (var line in (pem ?? "").Replace("\\n", "\n").Split('\n'))
            {
                var trimmed = line.Trim();
                if (trimmed.Length > 0 && !trimmed.StartsWith("-----", StringComparison.Ordinal)) body.Append(trimmed);
            }
            BigInteger d;
            try
            {
                var seq = Asn1Sequence.GetInstance(Convert.FromBase64String(body.ToString()));
                // Version 0 is a PKCS#8 PrivateKeyInfo wrapping the SEC1 ECPrivateKey (version 1).
                var ec = DerInteger.GetInstance(seq[0]).Value.IntValue == 0
                    ? ECPrivateKeyStructure.GetInstance(PrivateKeyInfo.GetInstance(seq).ParsePrivateKey())
                    : ECPrivateKeyStructure.GetInstance(seq);
                d = ec.GetKey();
            }
            catch (Exception) { return ErrorCode.VasDecryptError; }
            if (d.SignValue <= 0 || d.CompareTo(P256.N) >= 0) return ErrorCode.VasDecryptError;
            lock (_lock) _keys.Add(d);
            return ErrorCode.NoError;
        }

        public void SetTerminalConfig(TerminalMode mode, TerminalType type)
        {
            lock (_lock) { _mode = mode; _type = type; }
        }

        public void SetPassTypeIdentifier(ref string id)
        {
            lock (_lock) _passIds = new List<string> { id ?? "" };
        }

        public void SetPassTypeIdentifierMultiple(ref string id1, ref string id2)
        {
            lock (_lock) _passIds = new List<string> { id1 ?? "", id2 ?? "" };
        }

        /// <summary>
        /// Blocking: reads one card or phone and calls cb once. oseResponseHex (and the callback's
        /// last argument) becomes the SELECT OSE reply as hex once one was sent; otherwise it stays.
        /// protocol and flag are not used.
        /// </summary>
        public void GetVasData(GetVasDataCallback cb, Protocol protocol, bool flag, ref string oseResponseHex)
        {
            CancellationToken abort;
            List<string> ids;
            List<BigInteger> keys;
            lock (_lock)
            {
                // An Abort of an earlier call (or while idle) does not carry over.
                if (_abort.IsCancellationRequested) _abort = new CancellationTokenSource();
                abort = _abort.Token;
                ids = new List<string>(_passIds);
                keys = new List<BigInteger>(_keys);
            }
            var o = new Outcome { Ose = oseResponseHex };
            // A connection of this call's own, so the instance's direct/shared one is left alone.
            using (var pcsc = new Pcsc()) o.Code = Read(pcsc, abort, ids, keys, o);
            oseResponseHex = o.Ose;
            cb?.Invoke(o.Code, o.Message, o.TimeStamp, o.VasData, o.Ose);
        }

        private static ErrorCode Read(Pcsc pcsc, CancellationToken abort, List<string> ids, List<BigInteger> keys, Outcome o)
        {
            byte[] atr = pcsc.WaitForCard(PollMs, abort.WaitHandle);
            if (abort.IsCancellationRequested) return ErrorCode.VasAborted;
            // No card, or it left before the shared connect.
            if (atr == null || !pcsc.Connect(false)) return ErrorCode.Timeout;
            byte[] select = pcsc.Transmit(SelectOse);
            if (select == null) return ErrorCode.VasCommunicationError;
            o.Ose = Pcsc.ToHex(select);
            if (!Encoding.ASCII.GetString(select).Contains("ApplePay"))
            {
                o.Message = Pcsc.ToHex(atr);
                return ErrorCode.NoCard;
            }
            bool undecrypted = false;
            for (int i = 0; i < ids.Count; i++)
            {
                if (abort.IsCancellationRequested) return ErrorCode.VasAborted;
                byte[] reply = pcsc.Transmit(GetVasDataApdu(ids[i], i == ids.Count - 1));
                if (reply == null) return ErrorCode.VasCommunicationError;
                string sw = reply.Length >= 2 ? Pcsc.ToHex(reply[^2..]) : "";
                if (sw == "6984") return ErrorCode.UserIntervention;
                byte[] cryptogram = sw == "9000" ? FindTag(reply, 0, reply.Length - 2, 0x9F27) : null;
                if (cryptogram == null) continue;
                o.VasData = Pcsc.ToHex(reply[..^2]);
                if (!TryDecrypt(cryptogram, ids[i], keys, o))
                {
                    undecrypted = true;
                    continue;
                }
                // The remaining pass types are still asked, so the phone does not wait for them.
                for (int j = i + 1; j < ids.Count; j++) pcsc.Transmit(GetVasDataApdu(ids[j], j == ids.Count - 1));
                return ErrorCode.NoError;
            }
            return undecrypted ? ErrorCode.VasDecryptError : ErrorCode.VasFileNotFound;
        }

        /// <summary>GET VAS DATA for one pass type: the same bytes as the program's own host read.</summary>
        private static byte[] GetVasDataApdu(string passTypeId, bool last)
        {
            var d = new List<byte> { 0x80, 0xCA, 0x01, 0x01, 75 };
            d.AddRange(new byte[] { 0x9F, 0x22, 0x02, 0x01, 0x00, 0x9F, 0x25, 0x20 });
            d.AddRange(SHA256.HashData(Encoding.UTF8.GetBytes(passTypeId)));
            d.AddRange(new byte[] { 0x9F, 0x26, 0x04, 0, 0, 0, (byte)(last ? 0x02 : 0x82) });
            d.AddRange(new byte[] { 0x9F, 0x2B, 0x05, 0x01, 0x00, 0x00, 0x00, 0x00, 0x9F, 0x29, 0x11 });
            d.AddRange(Encoding.ASCII.GetBytes("https://apple.com"));
            d.Add(0x00);
            return d.ToArray();
        }

        /// <summary>The value of a BER tag (one or two bytes) anywhere in b[i..end), nested ones included.</summary>
        private static byte[] FindTag(byte[] b, int i, int end, int wanted)
        {
            while (i < end)
            {
                int tag = b[i++];
                bool constructed = (tag & 0x20) != 0;
                if ((tag & 0x1F) == 0x1F && i < end) tag = (tag << 8) | b[i++];
                if (i >= end) return null;
                int len = b[i++];
                if (len >= 0x80)
                {
                    int n = len & 0x7F;
                    if (n == 0 || n > 3 || i + n > end) return null;
                    for (len = 0; n > 0; n--) len = (len << 8) | b[i++];
                }
                if (i + len > end) return null;
                if (tag == wanted) return b[i..(i + len)];
                var nested = constructed ? FindTag(b, i, i + len, wanted) : null;
                if (nested != null) return nested;
                i += len;
            }
            return null;
        }

        /// <summary>
        /// cryptogram = key id(4) ‖ ephemeral public X(32) ‖ ciphertext ‖ tag(16); each key is tried.
        /// Plaintext: BE32 seconds since 2001-01-01 UTC, then the UTF-8 pass message.
        /// </summary>
        private static bool TryDecrypt(byte[] cryptogram, string passTypeId, List<BigInteger> keys, Outcome o)
        {
            if (cryptogram.Length < 56) return false;
            Org.BouncyCastle.Math.EC.ECPoint ephemeral;
            var compressed = new byte[33];
            compressed[0] = 0x02;
            Array.Copy(cryptogram, 4, compressed, 1, 32);
            // Only X is sent; either Y gives the same shared X.
            try { ephemeral = P256.Curve.DecodePoint(compressed); }
            catch (ArgumentException) { return false; }

            var sharedInfo = new List<byte> { 0x0D };
            sharedInfo.AddRange(Encoding.ASCII.GetBytes("id-aes256-GCMApplePay encrypted VAS data"));
            sharedInfo.AddRange(SHA256.HashData(Encoding.UTF8.GetBytes(passTypeId)));
            byte[] sealedData = cryptogram[36..];
            foreach (var d in keys)
            {
                var kdf = new List<byte>(ephemeral.Multiply(d).Normalize().AffineXCoord.GetEncoded());
                kdf.AddRange(new byte[] { 0, 0, 0, 1 });
                kdf.AddRange(sharedInfo);
                var gcm = new GcmBlockCipher(new AesEngine());
                gcm.Init(false, new AeadParameters(new KeyParameter(SHA256.HashData(kdf.ToArray())), 128, new byte[16]));
                var plain = new byte[gcm.GetOutputSize(sealedData.Length)];
                try { gcm.DoFinal(plain, gcm.ProcessBytes(sealedData, 0, sealedData.Length, plain, 0)); }
                catch (InvalidCipherTextException) { continue; }
                o.TimeStamp = AppleEpoch + BinaryPrimitives.ReadUInt32BigEndian(plain);
                o.Message = Encoding.UTF8.GetString(plain, 4, plain.Length - 4);
                return true;
            }
            return false;
        }
    }
}
