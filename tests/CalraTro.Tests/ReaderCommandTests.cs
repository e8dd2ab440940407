using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace CalraTro.Tests
{
    public class ReaderCommandTests
    {
        private const string Picc = "ACS ACR1552 1S CL Reader PICC 0", Sam = "ACS ACR1552 1S CL Reader SAM 0";
        private static readonly string[] PlainCard = { "atr 3B 81 80 01 80 80", "uid 04 A1 B2 C3 D4 E5 F6" };
        // A storage card whose SELECT OSE would answer as ApplePay: only the fast path (no SELECT OSE) reads its UID.
        private static readonly string[] StorageCard =
            { "atr 3B 8F 80 01 80 4F 0C A0 00 00 03 06 03 00 01 00 00 00 00 6A", "uid 11 22 33 44", "apdu 00A40400 6F0A50084170706C65506179 9000" };

        /// <summary>The next answer; every stdout line carries the envelope key.</summary>
        private static JsonElement Ask(Bridge b, string json, int timeoutMs = 15000) => Checked(b.Ask(json, timeoutMs));

        private static JsonElement Checked(JsonElement reply)
        {
            Assert.True(reply.TryGetProperty("status", out _), "no status in " + reply);
            return reply;
        }

        private static void WaitLog(Bridge b, int from, string text)
        {
            var sw = Stopwatch.StartNew();
            while (!b.Log.Substring(from).Contains(text))
            {
                Assert.True(sw.ElapsedMilliseconds < 15000, "no '" + text + "' in stderr:\n" + b.Log);
                Thread.Sleep(20);
            }
        }

        /// <summary>The stand-in's "[reader] …" lines from stderr offset on: what the reader showed and played.</summary>
        private static string[] Played(Bridge b, int from) =>
            b.Log.Substring(from).Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("[reader] ")).Select(l => l.Substring(9)).ToArray();

        private static void AssertCard(JsonElement r, string uid, string atr) =>
            Assert.Equal(("ok", "physical", uid, atr), (r.Str("status"), r.Str("type"), r.Str("uid"), r.Str("atr")));

        [Fact]
        public void ReaderInfoCommands_AnswerFromTheReader()
        {
            using var b = new Bridge();
            var list = Ask(b, "{\"cmd\":\"list_readers\"}");
            Assert.Equal(new[] { Picc, Sam }, list.GetProperty("readers").EnumerateArray().Select(e => e.GetString()));
            Assert.Equal(new[] { "PICC", "SAM" }, list.GetProperty("readersDetail").EnumerateArray().Select(e => e.Str("slot")));
            Assert.Equal(Picc, list.Str("active"));
            Assert.Equal("ok", Ask(b, "{\"cmd\":\"find_reader\"}").Str("status"));
            var set = Ask(b, "{\"cmd\":\"set_active_reader\",\"reader\":\"" + Sam + "\"}");
            Assert.Equal(("ok", Sam, "SAM"), (set.Str("status"), set.Str("reader"), set.Str("slot")));
            var empty = Ask(b, "{\"cmd\":\"set_active_reader\",\"reader\":\"\"}");
            Assert.Equal(("error", "invalid_parameter"), (empty.Str("status"), empty.Str("code")));
            var info = Ask(b, "{\"cmd\":\"get_reader_info\"}");
            Assert.Equal("ACR1552U_V1.04", info.Str("firmware"));
            Assert.True(info.GetProperty("supportsEmulation").GetBoolean());
            var status = Ask(b, "{\"cmd\":\"get_status\"}");
            Assert.True(status.GetProperty("reader_present").GetBoolean());
            Assert.Equal(JsonValueKind.Null, status.GetProperty("presence_poll").ValueKind); // no monitor before a read_pass
            var refresh = Ask(b, "{\"cmd\":\"refresh\"}");
            Assert.Equal(("ok", "refreshed"), (refresh.Str("status"), refresh.Str("message")));
            Assert.True(refresh.GetProperty("success").GetBoolean());
            var beat = Ask(b, "{\"cmd\":\"heartbeat\"}");
            Assert.Equal("ok", beat.Str("status"));
            Assert.False(beat.GetProperty("isReadingPass").GetBoolean());
        }

        [Fact]
        public void Feedback_PlaysItsLedAndBuzzerSteps()
        {
            using var b = new Bridge();
            int from = b.Log.Length;
            Assert.Equal("ok", Ask(b, "{\"cmd\":\"beep\",\"duration\":250}").Str("status"));
            Assert.Equal("ok", Ask(b, "{\"cmd\":\"led\",\"state\":2}").Str("status"));
            Assert.True(Ask(b, "{\"cmd\":\"buzzer\",\"enable\":true}").GetProperty("enabled").GetBoolean());
            Assert.False(Ask(b, "{\"cmd\":\"buzzer\",\"enable\":false}").GetProperty("enabled").GetBoolean());
            b.Send("{\"cmd\":\"reset_led\"}");
            WaitLog(b, from, "[reader] LED 00");
            Assert.Equal(new[] { "buzzer 250 ms", "LED 02", "buzzer on card events 0F", "buzzer on card events 07", "LED 00" }, Played(b, from));
            // FeedbackSteps: green + double beep, red + long beep, blue + beep, each ending LED off.
            foreach (var (type, steps) in new[] {
                ("success", new[] { "LED 02", "buzzer 50 ms", "buzzer 50 ms", "LED 00" }),
                ("error", new[] { "LED 01", "buzzer 1000 ms", "LED 00" }),
                ("warning", new[] { "LED 03", "buzzer 100 ms", "LED 00" }) })
            {
                from = b.Log.Length;
                b.Send("{\"cmd\":\"feedback_" + type + "\"}");
                WaitLog(b, from, "[CLI] Feedback " + type + ":");
                Assert.Equal(steps, Played(b, from));
            }
        }

        [Fact]
        public void Emulation_EntersWritesTheUrlReportsAndExits()
        {
            using var b = new Bridge();
            Assert.Equal("ok", Ask(b, "{\"cmd\":\"enter_emulation\"}").Str("status"));
            var on = Ask(b, "{\"cmd\":\"get_emulation_status\"}");
            Assert.Equal((true, false), (on.GetProperty("activated").GetBoolean(), on.GetProperty("written").GetBoolean()));
            Assert.Equal("missing_url", Ask(b, "{\"cmd\":\"write_emulation_url\"}").Str("code"));
            Assert.Equal("empty_url", Ask(b, "{\"cmd\":\"write_emulation_url\",\"url\":\"\"}").Str("code"));
            var write = Ask(b, "{\"cmd\":\"write_emulation_url\",\"url\":\"https://example.com\"}");
            // CC (4) + NDEF TLV (2 + record 4 + 1 + "example.com") + terminator.
            Assert.Equal(("ok", 19, 23), (write.Str("status"), write.GetProperty("urlLength").GetInt32(), write.GetProperty("ndefLength").GetInt32()));
            Assert.True(Ask(b, "{\"cmd\":\"get_emulation_status\"}").GetProperty("written").GetBoolean());
            Assert.Equal("ok", Ask(b, "{\"cmd\":\"exit_emulation\"}").Str("status"));
            var off = Ask(b, "{\"cmd\":\"get_emulation_status\"}");
            Assert.Equal((false, false), (off.GetProperty("activated").GetBoolean(), off.GetProperty("emulationMode").GetBoolean()));
        }

        [Fact]
        public void ReadPass_PlainCard_ThenBusy_RemovalHold_AndCardParkedOnce()
        {
            using var b = new Bridge();
            b.PutCard(PlainCard);
            AssertCard(Ask(b, "{\"cmd\":\"read_pass\",\"timeout\":3000}"), "04A1B2C3D4E5F6", "3B8180018080");
            var status = Ask(b, "{\"cmd\":\"get_status\"}");
            Assert.True(status.GetProperty("presence_poll").GetBoolean());
            b.Send("{\"cmd\":\"read_pass\",\"timeout\":2000}");
            var busy = Ask(b, "{\"cmd\":\"read_pass\",\"timeout\":2000}");
            Assert.Equal(("error", "reader_busy"), (busy.Str("status"), busy.Str("error")));
            Assert.True(busy.GetProperty("retry_after_ms").GetInt32() >= 200);
            // The same card stays: the first poll is held (timeout), the one over the hold's end reports it once.
            Assert.Equal("timeout", Checked(b.Next()).Str("error"));
            var parked = Ask(b, "{\"cmd\":\"read_pass\",\"timeout\":4000}");
            Assert.Equal(("card_parked", "3B8180018080"), (parked.Str("error"), parked.Str("atr")));
            Assert.Equal("timeout", Ask(b, "{\"cmd\":\"read_pass\",\"timeout\":2000}").Str("error"));
        }

        [Fact]
        public void ReadPass_AbortEndsAPoll_EmptyReaderTimesOut_StorageCardByTheFastPath()
        {
            using var b = new Bridge();
            b.Send("{\"cmd\":\"read_pass\",\"timeout\":30000}");
            WaitLog(b, 0, "PresenceMonitor: watching");
            var sw = Stopwatch.StartNew();
            b.Send("{\"cmd\":\"abort\"}");
            var answers = new[] { Checked(b.Next(5000)), Checked(b.Next(5000)) };
            Assert.Contains(answers, a => a.Str("message") == "Aborted");
            Assert.Contains(answers, a => a.Str("error") == "timeout");
            Assert.True(sw.ElapsedMilliseconds < 5000);
            // A timeout that is not a whole number is refused and leaves the reader free for the next poll.
            var refused = Ask(b, "{\"cmd\":\"read_pass\",\"timeout\":\"2000\"}");
            Assert.Equal(("error", "invalid_parameter"), (refused.Str("status"), refused.Str("error")));
            sw.Restart();
            var timeout = Ask(b, "{\"cmd\":\"read_pass\",\"timeout\":2000}");
            Assert.Equal(("error", "timeout"), (timeout.Str("status"), timeout.Str("error")));
            Assert.InRange(sw.ElapsedMilliseconds, 1900, 6000);
            b.PutCard(StorageCard);
            AssertCard(Ask(b, "{\"cmd\":\"read_pass\",\"timeout\":3000}"), "11223344", "3B8F8001804F0CA000000306030001000000006A");
        }

        [Fact]
        public void ReadPass_LegacyTiming_ReadsThePlainCard_AndCancelFeedbackDropsTheDeferredOne()
        {
            using var b = new Bridge("--legacy-timing");
            // Legacy takes the card's ATR from Apple VAS (NoCard); with no Apple key it answers other_card, no UID.
            string pem = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportPkcs8PrivateKeyPem();
            Ask(b, JsonSerializer.Serialize(new { cmd = "configure_apple", passId = "pass.example", privateKey = pem }));
            // A legacy poll holds the reader while it waits: feedback asked meanwhile is deferred to the next poll.
            b.Send("{\"cmd\":\"read_pass\",\"timeout\":2000}");
            WaitLog(b, 0, "Creating new CSAppleVas instance");
            b.Send("{\"cmd\":\"feedback_success\"}");
            b.Send("{\"cmd\":\"cancel_feedback\"}");
            var timeout = Checked(b.Next());
            Assert.Equal(("error", "No card detected within 2000ms"), (timeout.Str("status"), timeout.Str("message")));
            b.PutCard(PlainCard);
            AssertCard(Ask(b, "{\"cmd\":\"read_pass\",\"timeout\":3000}"), "04A1B2C3D4E5F6", "3B8180018080");
            Assert.DoesNotContain("LED 02", Played(b, 0));
        }
    }
}
