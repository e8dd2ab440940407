using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace CalraTro.Tests
{
    /// <summary>An iPhone with Apple passes, as the reader stand-in's card file, and its cryptograms.</summary>
    internal static class IPhone
    {
        public const long AppleEpoch = 978307200;

        public static ECDiffieHellman NewKey() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        public static string Pem(ECDiffieHellman key) => key.ExportPkcs8PrivateKeyPem();

        /// <summary>key id(4) ‖ ephemeral X(32) ‖ AES-256-GCM(BE32 seconds since 2001 ‖ message) ‖ tag(16).</summary>
        public static byte[] Cryptogram(ECDiffieHellman merchant, string passId, string message, uint seconds)
        {
            using var ephemeral = NewKey();
            byte[] z = ephemeral.DeriveRawSecretAgreement(merchant.PublicKey);
            byte[] info = [0x0D, .. Encoding.ASCII.GetBytes("id-aes256-GCMApplePay encrypted VAS data"), .. SHA256.HashData(Encoding.UTF8.GetBytes(passId))];
            byte[] key = SHA256.HashData([.. z, 0, 0, 0, 1, .. info]);
            byte[] plain = [(byte)(seconds >> 24), (byte)(seconds >> 16), (byte)(seconds >> 8), (byte)seconds, .. Encoding.UTF8.GetBytes(message)];
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(true, new AeadParameters(new KeyParameter(key), 128, new byte[16]));
            var sealedData = new byte[gcm.GetOutputSize(plain.Length)];
            gcm.DoFinal(sealedData, gcm.ProcessBytes(plain, 0, plain.Length, sealedData, 0));
            byte[] keyId = SHA256.HashData(merchant.ExportParameters(false).Q.X)[..4];
            return [.. keyId, .. ephemeral.ExportParameters(false).Q.X, .. sealedData];
        }

        /// <summary>Card-file lines: the phone ATR, SELECT OSE.VAS.01 → ApplePay, then GET VAS DATA answers.</summary>
        public static string[] Lines(params (string PassId, string Answer)[] passes) =>
            new[] { "atr 3B80800101", "apdu 00A404000A4F53452E5641532E3031 6F0F50084170706C655061799F21020101 9000" }
                .Concat(passes.Select(p => "apdu 80CA01014B9F220201009F2520" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(p.PassId))) + " " + p.Answer))
                .ToArray();

        /// <summary>70 { 9F27 cryptogram } 90 00 (short lengths: messages stay short).</summary>
        public static string Answer(byte[] cryptogram) =>
            Convert.ToHexString([0x70, (byte)(cryptogram.Length + 3), 0x9F, 0x27, (byte)cryptogram.Length, .. cryptogram, 0x90, 0x00]);

        public static string Json(object command) => JsonSerializer.Serialize(command);

        public static void WaitForLog(Bridge bridge, string text, int timeoutMs = 15000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!bridge.Log.Contains(text))
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("no \"" + text + "\" in stderr:\n" + bridge.Log);
                Thread.Sleep(50);
            }
        }
    }

    public class AppleTests
    {
        private const string Pass1 = "pass.com.example.member";
        private const string Pass2 = "pass.com.example.coupon";
        private const string Read = "{\"cmd\":\"read_pass\",\"timeout\":2500}";

        [Theory]
        [InlineData("1")]   // the program's own host path (AppleVasHost, ReadAppleHostV2)
        [InlineData("0")]   // the SDK path (CSAppleVas.GetVasData)
        public void ReadsThePassOfOneAndOfTheSecondConfiguredType(string host)
        {
            using var key1 = IPhone.NewKey();
            using var key2 = IPhone.NewKey();
            using var bridge = new Bridge(env: new Dictionary<string, string> { ["CYTENO_APPLE_HOST"] = host });
            var configured = bridge.Ask(IPhone.Json(new { cmd = "configure_apple", passId = Pass1, privateKey = IPhone.Pem(key1) }));
            Assert.Equal("ok", configured.Str("status"));

            bridge.PutCard(IPhone.Lines((Pass1, IPhone.Answer(IPhone.Cryptogram(key1, Pass1, "Member 4711", 700000000)))));
            var first = bridge.Ask(Read);
            Assert.Equal(("ok", "apple", "Member 4711"), (first.Str("status"), first.Str("method"), first.Str("payload")));
            Assert.Equal(IPhone.AppleEpoch + 700000000, first.GetProperty("transaction_id").GetInt64());
            Assert.Equal(host == "1", bridge.Log.Contains("result=VasNoError, host read (pass type 1"));

            IPhone.WaitForLog(bridge, "Read timings: outcome=read");   // that read has let go of the reader
            bridge.LiftCard();
            Assert.Equal("ok", bridge.Ask(IPhone.Json(new
            {
                cmd = "configure_apple", passId1 = Pass1, privateKey1 = IPhone.Pem(key1), passId2 = Pass2, privateKey2 = IPhone.Pem(key2),
            })).Str("status"));
            bridge.PutCard(IPhone.Lines((Pass2, IPhone.Answer(IPhone.Cryptogram(key2, Pass2, "Coupon ü 5%", 1)))));
            var second = bridge.Ask(Read);
            Assert.Equal(("ok", "Coupon ü 5%"), (second.Str("status"), second.Str("payload")));
            Assert.Equal(IPhone.AppleEpoch + 1, second.GetProperty("transaction_id").GetInt64());

            // configure_apple is logged as "(payload redacted)": the key never reaches stderr.
            Assert.Contains("(payload redacted)", bridge.Log);
            Assert.DoesNotContain(IPhone.Pem(key1).Split('\n')[1], bridge.Log);
            Assert.DoesNotContain(IPhone.Pem(key2).Split('\n')[1], bridge.Log);
        }

        [Theory]
        [InlineData("{\"cmd\":\"configure_apple\",\"passId\":5}")]
        [InlineData("{\"cmd\":\"configure_apple\",\"passId1\":\"p\",\"privateKey1\":{\"pem\":\"x\"}}")]
        public void ConfigureAppleRejectsAValueThatIsNotAString(string command)
        {
            using var bridge = new Bridge();
            var answer = bridge.Ask(command);
            Assert.Equal(("error", "configure_apple_error"), (answer.Str("status"), answer.Str("code")));
        }

        [Theory]
        [InlineData("6984", "ok", "user_intervention", "Please check the phone for instruction")]
        [InlineData("other key", "error", "apple_error", "VasDecryptError")]
        // Not configured: Apple gives no_config, Google finds no Android wallet on the iPhone.
        [InlineData("unconfigured", "error", "other_card", "Physical NFC card detected")]
        public void AnswersAnIphoneItCannotRead(string phone, string status, string error, string message)
        {
            using var key = IPhone.NewKey();
            using var otherKey = IPhone.NewKey();
            using var bridge = new Bridge();
            if (phone != "unconfigured")
                Assert.Equal("ok", bridge.Ask(IPhone.Json(new { cmd = "configure_apple", passId = Pass1, privateKey = IPhone.Pem(key) })).Str("status"));
            bridge.PutCard(IPhone.Lines((Pass1, phone == "6984" ? "6984" : IPhone.Answer(IPhone.Cryptogram(phone == "other key" ? otherKey : key, Pass1, "Member 4711", 5)))));
            var answer = bridge.Ask(Read);
            Assert.Equal((status, error, message), (answer.Str("status"), answer.Str("error"), answer.Str("message")));
            Assert.Null(answer.Str("payload"));
        }

        [Fact]
        public void PlaysFeedbackQueuedWhileTheReaderIsBusyOnceTheReadLetsGo()
        {
            using var key = IPhone.NewKey();
            // Without the presence gate a read holds the reader while the SDK waits for a phone.
            using var bridge = new Bridge(env: new Dictionary<string, string> { ["WALLETAP_NO_PRESENCE_GATE"] = "1" });
            bridge.Ask(IPhone.Json(new { cmd = "configure_apple", passId = Pass1, privateKey = IPhone.Pem(key) }));
            bridge.Send("{\"cmd\":\"read_pass\",\"timeout\":3000}");
            IPhone.WaitForLog(bridge, "Creating new CSAppleVas instance");
            bridge.Send("{\"cmd\":\"feedback_success\"}");   // no answer of its own
            IPhone.WaitForLog(bridge, "reader busy, will play deferred at next read_pass");
            Assert.DoesNotContain("[reader] LED 02", bridge.Log);

            Assert.Equal("timeout", bridge.Next().Str("error"));
            IPhone.WaitForLog(bridge, "[CLI] Feedback success: started");
            string played = bridge.Log[bridge.Log.IndexOf("will play deferred")..];
            Assert.Contains("[reader] LED 02", played);
            Assert.Contains("[reader] buzzer 50 ms", played);
        }
    }
}
