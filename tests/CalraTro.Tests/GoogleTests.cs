using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace CalraTro.Tests
{
    public class GoogleTests
    {
        private const string SetLtpk = "{\"cmd\":\"set_ltpk\",\"collectorId\":12345678,\"ltpkVersion\":1,\"encryptedLtpk\":\"9DA8F09F5EAB37ED7C8A28D5DD87A3A9\"";

        // An Android phone whose wallet holds collector 12345678's pass: issuer "Transit Co",
        // TRANSPORT 0102030405 and LOYALTY AABB.
        private static readonly string[] Phone =
        {
            "atr 3B80800101",
            "apdu 00A404000A4F53452E5641532E3031 6F 10 50 0A 416E64726F6964506179 9F 0C 02 0001 9000",
            "apdu 905000000800BC614E 0A 5472616E73697420436F 02 05 0102030405 01 02 AABB 9000",
        };

        private static string Configure(long collectorId) =>
            "{\"cmd\":\"configure_google\",\"collectorId\":" + collectorId + ",\"locationId\":1,\"terminalId\":2,\"merchantName\":\"Shop\",\"merchantCategory\":5411}";

        /// <summary>Asks again while the reader is still busy with the previous read's cleanup.</summary>
        private static JsonElement Ask(Bridge b, string json)
        {
            for (int i = 0; ; i++)
            {
                var r = b.Ask(json, 20000);
                if ((r.Str("error") ?? r.Str("code")) != "reader_busy" || i == 40) return r;
                Thread.Sleep(250);
            }
        }

        private static JsonElement Read(Bridge b) => Ask(b, "{\"cmd\":\"read_pass\",\"timeout\":2000}");

        private static bool Wrote(Bridge b, string extra = "")
        {
            var r = Ask(b, SetLtpk + extra + "}");
            Assert.Equal("ok", r.Str("status"));
            return r.GetProperty("wrote").GetBoolean();
        }

        private static void AssertDecryptError(JsonElement r) =>
            Assert.Equal(("error", "google_error", "VasDecryptError"), (r.Str("status"), r.Str("error"), r.Str("message")));

        [Fact]
        public void ConfigureGoogle_TakesTheCollectorAndRejectsANegativeId()
        {
            using var b = new Bridge();
            Assert.Equal("Google SmartTap configured for collector 12345678", b.Ask(Configure(12345678)).Str("message"));
            var bad = b.Ask(Configure(-1));
            Assert.Equal(("error", "configure_google_error"), (bad.Str("status"), bad.Str("code")));
        }

        [Fact]
        public void GenEncryptedLtpk_EncryptsUnderTheKekAndRejectsABadOne()
        {
            using var b = new Bridge();
            const string ask = "{{\"cmd\":\"gen_encrypted_ltpk\",\"kek\":\"{0}\",\"iv\":\"00000000000000000000000000000000\",\"ltpk\":\"11223344\",\"collectorId\":12345678,\"ltpkVersion\":1}}";
            // AES-128-CBC/PKCS7 over 00BC614E 00000001 11223344 (checked with openssl enc).
            var ok = b.Ask(string.Format(ask, "000102030405060708090A0B0C0D0E0F"));
            Assert.Equal("9DA8F09F5EAB37ED7C8A28D5DD87A3A9", ok.Str("encryptedLtpk"));
            var bad = b.Ask(string.Format(ask, "0001020304"));
            Assert.Equal(("error", "gen_ltpk_failed"), (bad.Str("status"), bad.Str("code")));
        }

        [Fact]
        public void SetLtpk_SkipsARepeatUnlessForcedOrOnAnotherUnit_AcrossARestart()
        {
            string folder;
            using (var b = new Bridge())
            {
                folder = b.Folder;
                Assert.True(Wrote(b));
                Assert.Equal("00BC614E000000019DA8F09F5EAB37ED7C8A28D5DD87A3A9",
                    System.Convert.ToHexString(File.ReadAllBytes(Path.Combine(folder, "nvm.bin"))));
                // The record lies in the user's local application data (XDG_DATA_HOME here).
                string record = Assert.Single(Directory.GetFiles(Path.Combine(folder, "data"), "ltpk_provisioning.json", SearchOption.AllDirectories));
                Assert.Contains("\"CollectorId\":12345678", File.ReadAllText(record));
                Assert.False(Wrote(b));
                Assert.True(Wrote(b, ",\"force\":true"));
            }
            using (var b = new Bridge(folder: folder))
                Assert.False(Wrote(b));
            using (var b = new Bridge(env: new Dictionary<string, string> { ["WINSCARD_SERIAL"] = "SN000002" }, folder: folder))
                Assert.True(Wrote(b));
        }

        [Theory]
        [InlineData("", false)]
        [InlineData("--no-presence-gate", true)] // Apple VAS asks first and hands its SELECT OSE answer to Google
        public void ReadPass_AndroidPhone_ReadsOnlyWithTheCollectorsLtpkInTheReader(string args, bool apple)
        {
            using var b = new Bridge(args);
            b.Ask(Configure(12345678));
            if (apple)
            {
                string pem = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportPkcs8PrivateKeyPem();
                Assert.Equal("ok", b.Ask(JsonSerializer.Serialize(new { cmd = "configure_apple", passId = "pass.com.example", privateKey = pem })).Str("status"));
            }
            b.PutCard(Phone);
            AssertDecryptError(Read(b)); // no LTPK in the reader yet

            Assert.True(Wrote(b));
            b.PutCard(Phone); // tapped again
            var pass = Read(b);
            Assert.Equal(("ok", "google", "0102030405"), (pass.Str("status"), pass.Str("method"), pass.Str("payload")));
            var record = Assert.Single(pass.GetProperty("service_objects").EnumerateArray());
            Assert.Equal(("Transit Co", 12345678u), (record.Str("issuer"), record.GetProperty("collectorId").GetUInt32()));
            Assert.Equal("TRANSPORT 0102030405 LOYALTY AABB",
                string.Join(" ", record.GetProperty("items").EnumerateArray().Select(i => i.Str("type") + " " + i.Str("data"))));

            b.Ask(Configure(87654321));
            b.PutCard(Phone);
            AssertDecryptError(Read(b)); // the reader's LTPK is for another collector
        }

        [Fact]
        public void ReadPass_SelfHealRewritesTheLtpkAfterThreeDecryptErrorsFollowingASkippedWrite()
        {
            using var b = new Bridge();
            b.Ask(Configure(12345678));
            Assert.True(Wrote(b));
            Assert.False(Wrote(b)); // skipped on the strength of the provisioning record...
            File.Delete(Path.Combine(b.Folder, "nvm.bin")); // ...though the reader has lost its LTPK
            b.PutCard(Phone); // one phone, held still
            for (int i = 0; i < 3; i++) AssertDecryptError(Read(b));
            Assert.Equal("google", Read(b).Str("method"));
        }
    }
}
