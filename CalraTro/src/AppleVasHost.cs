/*
 * Reads an Apple VAS pass in three steps: build a command APDU from the pass type identifier, scan
 * the card's BER-TLV reply for the cryptogram, and have TryDecrypt turn that cryptogram into a
 * timestamp and a message. TryDecrypt needs the scalar that TryParsePrivateKey extracts from PEM.
 * Decryption chains hand-written P-256 point arithmetic, a one-block SHA-256 key derivation, and
 * an AES-GCM built from single-block AES encryptions plus GHASH. The class holds no mutable state;
 * the curve constants are static readonly. The key derivation hashes the pass type identifier, so
 * decryption only succeeds with the identifier whose pass produced the cryptogram.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace CalraTro
{
    /// <summary>
    /// Client side of Apple VAS: build GET VAS DATA, find the cryptogram in the
    /// response, and decrypt it with the merchant's private key.
    ///
    ///   cryptogram = 4 bytes || ephemeralPublicX(32) || ciphertext || tag16
    ///
    ///   ECDH:        Z = x( d_merchant * ephemeral_public )
    ///   KDF:         SHA-256( Z || 00 00 00 01 || sharedInfo )
    ///                sharedInfo = 0D || "id-aes256-GCM" || "ApplePay encrypted VAS data" || SHA256(passTypeId)
    ///   AES-GCM:     key computed above, 16-byte zero IV
    ///   Plaintext:   BE32 seconds since 2001-01-01 UTC, then UTF-8 message
    /// </summary>
    internal static class AppleVasHost
    {
        /// <summary>
        /// Builds a case-4 command: header 80 CA 01 01, a one-byte Lc, a run of TLVs, then Le.
        /// Passing last=false changes only the final byte of the 9F26 value.
        /// </summary>
        public static byte[] BuildGetVasDataApdu(string passTypeId, bool last = true)
        {
            // Identifier is the SHA-256 hash of the Pass Type ID.
            byte[] passHash;
            // A null identifier is hashed as the empty string, so a null argument does not throw
            // here.
            using (var sha = SHA256.Create()) passHash = sha.ComputeHash(Encoding.UTF8.GetBytes(passTypeId ?? ""));

            var apdu = new List<byte> { 0x80, 0xCA, 0x01, 0x01 };
            // Lc counts the data field: 5 (9F22 TLV) + 3 (9F25 header) + 32 (hash) + 7 (9F26 TLV)
            // + 8 (9F2B TLV) + 3 (9F29 header) + 17 (URL) = 75, which is 0x4B. Changing any TLV or
            // the URL length means changing this sum too.
            apdu.Add((byte)(5 + 3 + 32 + 7 + 8 + 3 + 17));             // Lc
            apdu.AddRange(new byte[] { 0x9F, 0x22, 0x02, 0x01, 0x00 });
            apdu.AddRange(new byte[] { 0x9F, 0x25, 0x20 });
            apdu.AddRange(passHash);
            apdu.AddRange(new byte[] { 0x9F, 0x26, 0x04, 0, 0, 0,
                                    (byte)(last ? 0x02 : 0x82) });   // COMPLETE or WAIT_FOR_MORE
            apdu.AddRange(new byte[] { 0x9F, 0x2B, 0x05, 0x01, 0x00, 0x00, 0x00, 0x00 });
            // Length 0x11 is 17, the ASCII length of the URL on the next line, so the two must
            // change together.
            apdu.AddRange(new byte[] { 0x9F, 0x29, 0x11 });             // fixed "https://apple.com"
            string url = "https://apple.com";
            apdu.AddRange(Encoding.ASCII.GetBytes(url));
            // A trailing Le of 00 asks the card for up to 256 response bytes.
            apdu.Add(0x00);
            return apdu.ToArray();
        }

        /// <summary>
        /// Returns the last two bytes as four uppercase hex digits; for example, a reply ending 90
        /// 00 gives "9000". A null reply or one shorter than two bytes yields "".
        /// </summary>
        public static string StatusWord(byte[] response)
        {
            return response != null && response.Length >= 2
                ? response[response.Length - 2].ToString("X2") + response[response.Length - 1].ToString("X2")
                : "";
        }

        /// <summary>
        /// Find tag 9F27 anywhere inside a response with status word 9000, including
        /// nested data in constructed tags.
        /// </summary>
        public static byte[] FindCryptogram(byte[] response)
        {
            // Passing this check also guarantees at least two bytes, so Length - 2 below is never
            // negative.
            if (StatusWord(response) != "9000") return null;
            // The scan excludes the trailing status word. Example: 9F 27 02 AA BB 90 00 scans
            // indices 0 to 4, reads tag 9F27 with length 2 and returns AA BB.
            return FindTag(response, 0, response.Length - 2, 0x9F27);
        }

        /// <summary>
        /// Walks the TLVs between start and end depth-first and returns a copy of the first value
        /// whose tag matches. A malformed length or an overrun at this level ends the search at
        /// this level with null.
        /// </summary>
        static byte[] FindTag(byte[] b, int start, int end, int wanted)
        {
            int i = start;
            while (i < end)
            {
                int before = i;
                int tag = b[i++];
                // Bit 0x20 of the first tag byte marks a constructed TLV, whose value is itself a
                // TLV list and is searched recursively.
                bool constructed = (tag & 0x20) != 0;
                // Low five bits all set means a two-byte tag. Only one following byte is read,
                // which covers tags such as 9F27.
                if ((tag & 0x1F) == 0x1F)
                {
                    if (i >= end) return null;
                    tag = (tag << 8) | b[i++];
                }
                int len;
                // The value must fit inside the current range, so a nested search cannot read past
                // its parent's bounds.
                if (!TryReadLength(b, ref i, end, out len) || i + len > end) return null;
                if (tag == wanted) { var v = new byte[len]; Array.Copy(b, i, v, 0, len); return v; }
                if (constructed)
                {
                    // If the nested search finds nothing or hits a malformed child, the outer scan
                    // continues with the following siblings.
                    var nested = FindTag(b, i, i + len, wanted);
                    if (nested != null) return nested;
                }
                i += len;
                // Stops if the index did not advance, so the loop cannot spin in place.
                if (i <= before) return null;
            }
            return null;
        }

        /// <summary>
        /// Reads a BER length at i and advances i past it. Short form is a single byte below 0x80;
        /// long form is 0x81 to 0x83 followed by that many big-endian bytes, so 82 01 00 gives 256.
        /// Indefinite form 0x80, more than three length bytes, or running past end returns false.
        /// Callers check that the value fits.
        /// </summary>
        static bool TryReadLength(byte[] b, ref int i, int end, out int len)
        {
            len = 0;
            if (i >= end) return false;
            int first = b[i++];
            if (first < 0x80) { len = first; return true; }
            int bytes = first & 0x7F;
            if (bytes == 0 || bytes > 3 || i + bytes > end) return false;
            for (int k = 0; k < bytes; k++) len = (len << 8) | b[i++];
            return true;
        }

        /// <summary>True with the message and its timestamp as Unix seconds.</summary>
        public static bool TryDecrypt(byte[] cryptogram, string passTypeId, BigInteger privateScalar,
                                      out string message, out long unixSeconds)
        {
            message = null; unixSeconds = 0;
            // 56 = 4 header bytes + 32 ephemeral X bytes + the 16-byte tag + the 4-byte timestamp
            // the plaintext must hold.
            if (cryptogram == null || cryptogram.Length < 56) return false;

            var ephemeral = new byte[32];
            Array.Copy(cryptogram, 4, ephemeral, 0, 32);
            // Everything after the ephemeral key, the ciphertext followed by its 16-byte tag, goes
            // to AesGcmDecrypt as one sealed buffer.
            var encrypted = new byte[cryptogram.Length - 36];
            Array.Copy(cryptogram, 36, encrypted, 0, encrypted.Length);

            Point e;
            // Only X is transmitted, and TryDecompress picks one of the two Y roots. Multiplying
            // (x, y) or (x, -y) by the same scalar gives results with the same X, so the shared
            // secret does not depend on the choice.
            if (!TryDecompress(FromBytes(ephemeral), out e)) return false;
            var z = Multiply(privateScalar, e);
            // An infinity result has no X to derive a key from; this happens, for example, when
            // the scalar is zero or a multiple of the curve order.
            if (z.Infinity) return false;

            var key = DeriveKey(ToBytes32(z.X), SharedInfo(passTypeId));
            // The 16-byte zero IV is not 12 bytes long, so AesGcmDecrypt derives J0 through GHASH.
            // A null result means the tag did not verify.
            var plain = AesGcmDecrypt(key, new byte[16], encrypted);
            if (plain == null || plain.Length < 4) return false;

            // Assembled as a big-endian uint, so counts of 2^31 or more stay positive.
            uint secs = ((uint)plain[0] << 24) | ((uint)plain[1] << 16) | ((uint)plain[2] << 8) | plain[3];
            // Adding 978307200, the Unix time of the epoch named in the class summary, rebases the
            // count; for example, secs 86400 gives 978393600.
            unixSeconds = 978307200L + secs;
            message = Encoding.UTF8.GetString(plain, 4, plain.Length - 4);
            return true;
        }

        /// <summary>
        /// 0x0D is the length of the 13-character algorithm name that follows. Next come the
        /// 27-byte purpose string and the 32-byte identifier hash, for 1 + 13 + 27 + 32 = 73 bytes
        /// in total.
        /// </summary>
        public static byte[] SharedInfo(string passTypeId)
        {
            var info = new List<byte> { 0x0D };
            info.AddRange(Encoding.ASCII.GetBytes("id-aes256-GCM"));
            info.AddRange(Encoding.ASCII.GetBytes("ApplePay encrypted VAS data"));
            using (var sha = SHA256.Create())
                info.AddRange(sha.ComputeHash(Encoding.UTF8.GetBytes(passTypeId ?? "")));
            return info.ToArray();
        }

        /// <summary>One SHA-256 single-step KDF output block, counter 00000001, no trailing bytes.</summary>
        public static byte[] DeriveKey(byte[] z, byte[] sharedInfo)
        {
            // Layout is z, then a 4-byte big-endian counter, then sharedInfo. The new array is
            // zero-filled, so setting only the last counter byte yields 00 00 00 01. The 32-byte
            // SHA-256 output serves directly as the AES-256 key.
            var input = new byte[z.Length + 4 + sharedInfo.Length];
            Array.Copy(z, input, z.Length);
            input[z.Length + 3] = 0x01;
            Array.Copy(sharedInfo, 0, input, z.Length + 4, sharedInfo.Length);
            using (var sha = SHA256.Create()) return sha.ComputeHash(input);
        }

        /// <summary>
        /// Import a P-256 private key. Supports PKCS#8 PEM and SEC1 "EC PRIVATE KEY" PEM.
        /// Reads the DER directly and pulls out the scalar.
        /// </summary>
        public static bool TryParsePrivateKey(string pem, out BigInteger d)
        {
            d = BigInteger.Zero;
            if (string.IsNullOrWhiteSpace(pem)) return false;

            var body = new StringBuilder();
            // Literal backslash-n sequences become newlines first, so a PEM stored on one escaped
            // line still splits into its lines.
            foreach (var line in pem.Replace("\\n", "\n").Split('\n'))
            {
                var trimmed = line.Trim();
                // Dropping blank lines and every line starting with five dashes leaves only the
                // base64 body, whatever the label says.
                if (trimmed.Length == 0 || trimmed.StartsWith("-----", StringComparison.Ordinal)) continue;
                body.Append(trimmed);
            }

            try
            {
                byte[] der = Convert.FromBase64String(body.ToString());
                // The scalar must lie in 1..N-1, the valid range for a P-256 private key, so zero
                // and larger values are rejected.
                return TryReadScalar(der, out d) && d > BigInteger.Zero && d < N;
            }
            catch (Exception)
            {
                // Invalid base64 and any other exception are reported as false, with d reset to
                // zero.
                d = BigInteger.Zero;
                return false;
            }
        }

        /// <summary>
        /// Parses just enough DER to reach the private key octets: an outer SEQUENCE, then a
        /// one-byte version INTEGER. Version 1 is followed by the SEC1 OCTET STRING. Version 0
        /// (PKCS#8) is followed by an AlgorithmIdentifier, which is skipped, and an OCTET STRING
        /// wrapping a SEC1 structure that is parsed recursively.
        /// </summary>
        static bool TryReadScalar(byte[] der, out BigInteger d)
        {
            d = BigInteger.Zero;
            int i = 0;

            int seqLen;
            if (der.Length < 2 || der[i++] != 0x30 || !TryReadLength(der, ref i, der.Length, out seqLen)) return false;
            // Clamping to the buffer means a declared SEQUENCE length longer than the data cannot
            // push later reads past the array.
            int rangeEnd = Math.Min(der.Length, i + seqLen);

            if (i >= rangeEnd || der[i++] != 0x02) return false;   // version INTEGER
            int verLen;
            // Only single-byte versions are accepted, which covers both 0 and 1.
            if (!TryReadLength(der, ref i, rangeEnd, out verLen) || verLen != 1 || i >= rangeEnd) return false;
            int version = der[i++];

            if (i >= rangeEnd) return false;

            if (version == 0x01 && der[i] == 0x04)                  // SEC1: privateKey OCTET STRING
            {
                i++;
                int scalarLen;
                // At most 32 bytes for P-256. Shorter strings are accepted and read as big-endian
                // with leading zeros implied.
                if (!TryReadLength(der, ref i, rangeEnd, out scalarLen) || scalarLen == 0 || scalarLen > 32
                    || i + scalarLen > rangeEnd) return false;
                var scalar = new byte[scalarLen];
                Array.Copy(der, i, scalar, 0, scalarLen);
                d = FromBytes(scalar);
                return true;
            }

            if (version == 0x00 && der[i] == 0x30)                  // PKCS#8: PrivateKeyInfo
            {
                i++;
                int innerLen;
                if (!TryReadLength(der, ref i, rangeEnd, out innerLen)) return false;
                // This skip is not checked here; if innerLen overshoots, the i >= rangeEnd test
                // below rejects it.
                i += innerLen;                                      // skip AlgorithmIdentifier

                int wrapLen;
                if (i >= rangeEnd || der[i++] != 0x04 || !TryReadLength(der, ref i, rangeEnd, out wrapLen)
                    || i + wrapLen > rangeEnd) return false;

                var wrapped = new byte[wrapLen];
                Array.Copy(der, i, wrapped, 0, wrapLen);
                // The wrapped bytes start their own SEQUENCE, so the recursive call applies the
                // same version checks to them.
                return TryReadScalar(wrapped, out d);
            }

            return false;
        }

        /// <summary>
        /// The leading 0 keeps BigInteger.Parse from reading a top hex digit of 8 to F as a
        /// negative two's-complement value.
        /// </summary>
        static BigInteger Hex(string hex) { return BigInteger.Parse("0" + hex, System.Globalization.NumberStyles.HexNumber); }
        /// <summary>
        /// Reverses to little-endian and appends a zero byte so BigInteger treats the value as
        /// unsigned; for example, FF becomes {FF, 00}, which is 255 instead of -1.
        /// </summary>
        public static BigInteger FromBytes(byte[] bigEndian)
        {
            var le = new byte[bigEndian.Length + 1];
            for (int i = 0; i < bigEndian.Length; i++) le[i] = bigEndian[bigEndian.Length - 1 - i];
            return new BigInteger(le);
        }
        public static byte[] ToBytes32(BigInteger v)
        {
            var raw = v.ToByteArray();                 // little-endian signed
            var be = new byte[32];
            // Copies the low 32 bytes into big-endian order and left-pads short values with zeros,
            // so 1 gives 31 zero bytes then 01. The extra sign byte a full-width value carries
            // falls beyond index 31 and is dropped.
            for (int i = 0; i < 32 && i < raw.Length; i++) be[31 - i] = raw[i];
            return be;
        }

        // P-256 (secp256r1).
        static readonly BigInteger P = Hex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
        /// <summary>
        /// The curve coefficient a is -3 mod P, written as P - 3 so it stays non-negative.
        /// </summary>
        static readonly BigInteger A = P - 3;
        static readonly BigInteger B = Hex("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");
        static readonly BigInteger N = Hex("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
        public static readonly Point G = new Point(
            Hex("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296"),
            Hex("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5"));

        /// <summary>
        /// Holds affine coordinates, or the identity flagged by Infinity with zero coordinates.
        /// default(Point) is the finite point (0, 0), so the identity must come from AtInfinity.
        /// </summary>
        internal readonly struct Point { public readonly BigInteger X, Y; public readonly bool Infinity;
            public Point(BigInteger x, BigInteger y) { X = x; Y = y; Infinity = false; }
            private Point(bool infinity)             { X = BigInteger.Zero; Y = BigInteger.Zero; Infinity = infinity; }
            public static readonly Point AtInfinity = new Point(true);
        }

        /// <summary>
        /// BigInteger % keeps the sign of the dividend, so negative remainders are shifted up into
        /// 0..P-1.
        /// </summary>
        static BigInteger Mod(BigInteger a) { var r = a % P; return r.Sign < 0 ? r + P : r; }
        /// <summary>
        /// Computes the Fermat inverse a^(P-2) mod P, which is valid because P is prime. A zero
        /// input yields zero rather than throwing.
        /// </summary>
        static BigInteger Inverse(BigInteger a) { return BigInteger.ModPow(Mod(a), P - 2, P); }

        /// <summary>
        /// Recovers a point from X alone. It rejects X outside 0..P-1, computes y² = x³ + ax + b,
        /// and takes a square root by raising to (P+1)/4, which works because P ≡ 3 mod 4.
        /// </summary>
        public static bool TryDecompress(BigInteger x, out Point point)
        {
            point = Point.AtInfinity;
            if (x.Sign < 0 || x >= P) return false;
            BigInteger y2 = Mod(x * x * x + A * x + B);
            BigInteger y = BigInteger.ModPow(y2, (P + 1) / 4, P);
            // When y² has no square root, the exponentiation returns some other value, so squaring
            // back detects an X that is not on the curve.
            if (Mod(y * y) != y2) return false;
            point = new Point(x, y);
            return true;
        }

        /// <summary>
        /// Affine chord addition. Equal X means either inverse points, which sum to infinity, or
        /// the same point, which needs the tangent formula in Double.
        /// </summary>
        static Point Add(Point p, Point q)
        {
            if (p.Infinity) return q;
            if (q.Infinity) return p;
            if (p.X == q.X)
            {
                if (Mod(p.Y + q.Y) == BigInteger.Zero) return Point.AtInfinity;
                return Double(p);
            }
            BigInteger slope = Mod((q.Y - p.Y) * Inverse(q.X - p.X));
            BigInteger x = Mod(slope * slope - p.X - q.X);
            return new Point(x, Mod(slope * (p.X - x) - p.Y));
        }

        static Point Double(Point p)
        {
            // A point with Y = 0 has a vertical tangent, so doubling it gives infinity; this also
            // avoids inverting zero.
            if (p.Infinity || p.Y.IsZero) return Point.AtInfinity;
            // Tangent slope (3x² + a) / 2y.
            BigInteger slope = Mod(((3 * p.X * p.X + A) * Inverse(2 * p.Y)));
            BigInteger x = Mod(slope * slope - 2 * p.X);
            return new Point(x, Mod(slope * (p.X - x) - p.Y));
        }

        /// <summary>
        /// Right-to-left double-and-add over the bits of k. For k = 5 (binary 101), it adds P,
        /// doubles to 2P and then 4P, and adds 4P to reach 5P. A k of zero or less returns
        /// infinity.
        /// </summary>
        public static Point Multiply(BigInteger k, Point p)
        {
            Point result = Point.AtInfinity, addend = p;
            while (k > BigInteger.Zero)
            {
                if (!k.IsEven) result = Add(result, addend);
                addend = Double(addend);
                k >>= 1;
            }
            return result;
        }

        /// <summary>
        /// Verifies the 16-byte trailing tag before producing any plaintext. Returns null on a tag
        /// mismatch or on input shorter than a tag. There is no additional authenticated data.
        /// </summary>
        public static byte[] AesGcmDecrypt(byte[] key, byte[] iv, byte[] sealedData)
        {
            if (sealedData == null || sealedData.Length < 16) return null;
            int ctLen = sealedData.Length - 16;
            var ct = new byte[ctLen]; Array.Copy(sealedData, ct, ctLen);
            var tag = new byte[16];   Array.Copy(sealedData, ctLen, tag, 0, 16);
            using (var aes = Aes.Create())
            {
                // GCM uses the ENCRYPT direction even while decrypting — emulated here.
                aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None; aes.Key = key;
                var enc = aes.CreateEncryptor();
                // E encrypts one 16-byte block with the shared encryptor; ECB without padding
                // makes it the raw AES block function that GCM builds on.
                Func<byte[], byte[]> E = delegate(byte[] block) {
                    var o = new byte[16]; enc.TransformBlock(block, 0, 16, o, 0); return o; };
                using (enc)
                {
                    // The hash subkey H is the encryption of the all-zero block.
                    byte[] H = E(new byte[16]);
                    byte[] J0;
                    // A 12-byte IV gives J0 = IV || 00000001 directly.
                    if (iv.Length == 12)
                    {
                        J0 = new byte[16]; Array.Copy(iv, J0, 12); J0[15] = 1;
                    }
                    else
                    {
                        // NIST SP 800-38D unusual-IV case: J0 = GHASH(H, IV padded to a 16-byte boundary, 64-bit IV bit length)
                        int ivLen = (iv.Length + 15) / 16 * 16;
                        // For the 16-byte IV used by TryDecrypt, ivLen is 16, ivBlock is 32 bytes,
                        // and the 128-bit length lands at offsets 24 to 31.
                        var ivBlock = new byte[ivLen + 16];
                        Array.Copy(iv, ivBlock, iv.Length);
                        WriteBitLength(ivBlock, ivLen + 8, iv.Length);
                        J0 = GHash(H, ivBlock);
                    }

                    // tag = GHASH(H, ciphertext || lengths) ^ E(K, J0); no AAD
                    int paddedLen = (ctLen + 15) / 16 * 16;
                    // The buffer holds the ciphertext zero-padded to 16 bytes, then a lengths
                    // block whose first half (AAD bits) stays zero. For example, ctLen 20 gives
                    // paddedLen 32, a 48-byte buffer, and the bit count 160 at offset 40.
                    var gcmInput = new byte[paddedLen + 16];
                    Array.Copy(ct, gcmInput, ctLen);
                    WriteBitLength(gcmInput, paddedLen + 8, ctLen);
                    byte[] s = GHash(H, gcmInput);
                    byte[] tagMask = E(J0);
                    int diff = 0;
                    // All 16 bytes are folded into diff before deciding, so the comparison does
                    // the same work whichever byte differs.
                    for (int i = 0; i < 16; i++) diff |= s[i] ^ tagMask[i] ^ tag[i];
                    if (diff != 0) return null;

                    // CTR keystream starting at J0+1
                    var plain = new byte[ctLen];
                    // Cloning keeps J0 intact. Increment32 runs before each block, so the first
                    // keystream block uses J0+1, and J0 itself is used only for the tag mask.
                    var ctr = (byte[])J0.Clone();
                    for (int off = 0; off < ctLen; off += 16)
                    {
                        Increment32(ctr);
                        byte[] ks = E(ctr);
                        // The last block may be partial, so only the needed keystream bytes are
                        // used.
                        for (int j = 0; j < 16 && off + j < ctLen; j++)
                            plain[off + j] = (byte)(ct[off + j] ^ ks[j]);
                    }
                    return plain;
                }
            }
        }

        /// <summary>
        /// Mirrors AesGcmDecrypt and returns ciphertext || tag, the layout AesGcmDecrypt expects,
        /// so a round trip with the same key and IV returns the input.
        /// </summary>
        public static byte[] AesGcmEncrypt(byte[] key, byte[] iv, byte[] plain)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None; aes.Key = key;
                var enc = aes.CreateEncryptor();
                Func<byte[], byte[]> E = delegate(byte[] block) { var o = new byte[16]; enc.TransformBlock(block, 0, 16, o, 0); return o; };
                using (enc)
                {
                    byte[] H = E(new byte[16]);
                    byte[] J0;
                    if (iv.Length == 12) { J0 = new byte[16]; Array.Copy(iv, J0, 12); J0[15] = 1; }
                    else
                    {
                        // NIST SP 800-38D unusual-IV case, same as the decrypt path above.
                        int ivLen = (iv.Length + 15) / 16 * 16;
                        var ivBlock = new byte[ivLen + 16];
                        Array.Copy(iv, ivBlock, iv.Length);
                        WriteBitLength(ivBlock, ivLen + 8, iv.Length);
                        J0 = GHash(H, ivBlock);
                    }
                    int n = plain.Length;
                    var ct = new byte[n];
                    var ctr = (byte[])J0.Clone();
                    for (int off = 0; off < n; off += 16)
                    {
                        Increment32(ctr); byte[] ks = E(ctr);
                        for (int j = 0; j < 16 && off + j < n; j++) ct[off + j] = (byte)(plain[off + j] ^ ks[j]);
                    }
                    // The tag input is padded and length-suffixed exactly as in the decrypt path.
                    int pad = (n + 15) / 16 * 16; var tmp = new byte[pad + 16];
                    Array.Copy(ct, tmp, n); WriteBitLength(tmp, pad + 8, n);
                    byte[] tag = GHash(H, tmp); byte[] tagMask = E(J0);
                    var result = new byte[n + 16];
                    Array.Copy(ct, result, n);
                    for (int i = 0; i < 16; i++) result[n + i] = (byte)(tag[i] ^ tagMask[i]);
                    return result;
                }
            }
        }

        /// <summary>Write a 64-bit big-endian bit length at byte offset 'at'.</summary>
        static void WriteBitLength(byte[] buffer, int at, int byteLength)
        {
            // Writes the bit count big-endian into the eight bytes from at; for example, 20 bytes
            // gives 160, so 0xA0 goes at at+7 and the rest are zero.
            ulong bits = (ulong)byteLength * 8;
            for (int i = 7; i >= 0; i--) { buffer[at + i] = (byte)bits; bits >>= 8; }
        }

        /// <summary>
        /// Increments only the last four bytes as a big-endian counter, wrapping from FFFFFFFF to
        /// 00000000 without touching the first twelve bytes.
        /// </summary>
        static void Increment32(byte[] counter)
        {
            for (int i = 15; i >= 12; i--) { if (++counter[i] != 0) break; }
        }

        /// <summary>
        /// Folds each 16-byte block into y and then multiplies by H. The data length must be a
        /// multiple of 16, which the callers above ensure by padding.
        /// </summary>
        static byte[] GHash(byte[] h, byte[] data)
        {
            var y = new byte[16];
            for (int off = 0; off < data.Length; off += 16)
            {
                for (int i = 0; i < 16; i++) y[i] ^= data[off + i];
                y = GfMultiply(y, h);
            }
            return y;
        }

        /// <summary>
        /// Multiplies in GCM's bit-reflected GF(2^128). Bits of x are read most significant first,
        /// v shifts right one bit per step, and a bit shifted out is reduced by XORing 0xE1 into
        /// the first byte.
        /// </summary>
        static byte[] GfMultiply(byte[] x, byte[] y)
        {
            var r = new byte[16];
            var v = (byte[])y.Clone();
            for (int i = 0; i < 128; i++)
            {
                if (((x[i >> 3] >> (7 - (i & 7))) & 1) == 1)
                    for (int k = 0; k < 16; k++) r[k] ^= v[k];
                bool lsb = (v[15] & 1) == 1;
                for (int k = 15; k > 0; k--) v[k] = (byte)((v[k] >> 1) | (v[k - 1] << 7));
                v[0] >>= 1;
                if (lsb) v[0] ^= 0xE1;
            }
            return r;
        }
    }
}
