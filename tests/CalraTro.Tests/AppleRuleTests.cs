using System;
using System.Linq;
using System.Numerics;
using Xunit;

namespace CalraTro.Tests
{
    public class AppleRuleTests
    {
        private const string PassId = "pass.com.example.member";

        [Theory]
        [InlineData("70059F2702AABB9000", "AABB")]          // nested in a constructed tag
        [InlineData("5002AABB9F2702CCDD9000", "CCDD")]      // after another tag, at the top level
        [InlineData("9F278102AABB9000", "AABB")]            // long-form length
        [InlineData("70059F2702AABB6A82", null)]            // not 90 00
        [InlineData("70059F2705AABB9000", null)]            // value runs past the end
        [InlineData("5002AABB9000", null)]                  // no 9F27
        [InlineData("90", null)]
        public void FindCryptogram_TakesTag9F27FromA9000Answer(string response, string expected)
        {
            byte[] found = AppleVasHost.FindCryptogram(Convert.FromHexString(response));
            Assert.Equal(expected, found == null ? null : Convert.ToHexString(found));
        }

        [Theory]
        [InlineData("sound", true)]
        [InlineData("null", false)]
        [InlineData("55 bytes", false)]
        [InlineData("X not on the curve", false)]
        [InlineData("another key", false)]
        [InlineData("zero scalar", false)]
        public void TryDecrypt_OpensOnlyASoundCryptogramForItsKey(string kind, bool expected)
        {
            using var key = IPhone.NewKey();
            using var other = IPhone.NewKey();
            byte[] cryptogram = IPhone.Cryptogram(kind == "another key" ? other : key, PassId, kind == "55 bytes" ? "" : "Member 4711", 86400);
            if (kind == "55 bytes") cryptogram = cryptogram[..55];
            if (kind == "X not on the curve") Array.Fill(cryptogram, (byte)0xFF, 4, 32);
            if (kind == "null") cryptogram = null;
            var d = kind == "zero scalar" ? BigInteger.Zero : new BigInteger(key.ExportParameters(true).D, isUnsigned: true, isBigEndian: true);

            Assert.Equal(expected, AppleVasHost.TryDecrypt(cryptogram, PassId, d, out string message, out long unixSeconds));
            Assert.Equal(expected ? ("Member 4711", IPhone.AppleEpoch + 86400) : (null, 0), (message, unixSeconds));
        }

        [Theory]
        [InlineData("PKCS#8", true)]
        [InlineData("SEC1", true)]
        [InlineData("PKCS#8 with literal \\n", true)]
        [InlineData("blank", false)]
        [InlineData("not base64", false)]
        [InlineData("scalar 0", false)]
        [InlineData("scalar above the order", false)]
        [InlineData("unknown version", false)]
        public void TryParsePrivateKey_TakesTheScalarOfAP256Pem(string kind, bool expected)
        {
            using var key = IPhone.NewKey();
            static string Pem(byte[] der) => "-----BEGIN EC PRIVATE KEY-----\n" + Convert.ToBase64String(der) + "\n-----END EC PRIVATE KEY-----";
            static byte[] Sec1(byte fill) => [0x30, 0x25, 0x02, 0x01, 0x01, 0x04, 0x20, .. Enumerable.Repeat(fill, 32)];
            string pem = kind switch
            {
                "PKCS#8" => key.ExportPkcs8PrivateKeyPem(),
                "SEC1" => key.ExportECPrivateKeyPem(),
                "PKCS#8 with literal \\n" => key.ExportPkcs8PrivateKeyPem().Replace("\n", "\\n"),
                "blank" => " \n ",
                "not base64" => "-----BEGIN PRIVATE KEY-----\n@@@@\n-----END PRIVATE KEY-----",
                "scalar 0" => Pem(Sec1(0x00)),
                "scalar above the order" => Pem(Sec1(0xFF)),
                _ => Pem([0x30, 0x03, 0x02, 0x01, 0x02]),
            };

            Assert.Equal(expected, AppleVasHost.TryParsePrivateKey(pem, out BigInteger d));
            if (expected) Assert.Equal(new BigInteger(key.ExportParameters(true).D, isUnsigned: true, isBigEndian: true), d);
        }

        [Theory]
        [InlineData("6700", true)]
        [InlineData("6A80", true)]
        [InlineData("6B00", true)]
        [InlineData("6340", true)]
        [InlineData("6D00", true)]
        [InlineData("6984", false)]   // the user has to act on the phone
        [InlineData("6A82", false)]   // no pass of this type
        [InlineData("9000", false)]
        public void AppleRejectedCommand_KnowsTheStatusWordsOfARejectedGetVasData(string sw, bool expected)
        {
            Assert.Equal(expected, ReaderLogic.AppleRejectedCommand(sw));
        }

        [Theory]
        [InlineData("apple_error", "VasDecryptError", "apple")]
        [InlineData("google_error", "VasCommunicationError", "google")]
        [InlineData("apple_error", "VasFileNotFound", null)]
        [InlineData("apple_error", null, null)]
        [InlineData("no_card", "VasDecryptError", null)]
        public void IsVasProtocolFailure_IsAWalletErrorCarryingADecryptOrCommunicationError(string code, string message, string protocol)
        {
            Assert.Equal(protocol != null, ReaderLogic.IsVasProtocolFailure(code, message, out string type));
            Assert.Equal(protocol, type);
        }
    }
}
