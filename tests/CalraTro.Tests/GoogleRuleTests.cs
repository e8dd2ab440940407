using System;
using CalraTro;
using Xunit;

namespace CalraTro.Tests
{
    public class GoogleRuleTests
    {
        private const string Sha = "AB12";
        private const string Name = "ACS ACR1552 1S CL Reader PICC 0";
        private const string Atr = "3B80800101";

        [Theory]
        [InlineData(false, 7u, 1u, Sha, "", "", Name, null, false)]          // no record
        [InlineData(true, 8u, 1u, Sha, "", "", Name, null, false)]           // another collector
        [InlineData(true, 7u, 2u, Sha, "", "", Name, null, false)]           // another version
        [InlineData(true, 7u, 1u, "", "", "", Name, null, false)]            // invalidated (no hash)
        [InlineData(true, 7u, 1u, "FF00", "", "", Name, null, false)]        // another key
        [InlineData(true, 7u, 1u, "ab12", "", "", Name, null, true)]         // hash compares case-insensitively
        [InlineData(true, 7u, 1u, Sha, "072F:2303:A", Name, Name, "072F:2303:B", false)] // another unit, same name
        [InlineData(true, 7u, 1u, Sha, "072F:2303:A", "old", Name, "072f:2303:a", true)] // same unit wins over the name
        [InlineData(true, 7u, 1u, Sha, "072F:2303:A", "old", Name, null, false)]          // unit unknown: the name decides
        [InlineData(true, 7u, 1u, Sha, "", Name, Name, "072F:2303:B", true)]
        public void ShouldSkipLtpkWrite_OnlyForTheSameKeyOnTheSameReader(bool hasRecord, uint collector, uint version, string sha,
            string unit, string name, string currentName, string currentUnit, bool expected)
        {
            var record = hasRecord ? new LtpkProvisioningRecord { CollectorId = collector, LtpkVersion = version, LtpkSha256 = sha, ReaderUnitId = unit, ReaderName = name } : null;
            Assert.Equal(expected, ReaderLogic.ShouldSkipLtpkWrite(record, 7, 1, Sha, currentName, currentUnit));
        }

        [Theory]
        [InlineData(@"USB\VID_072F&PID_2303\sn01", "072F:2303:SN01")]
        [InlineData(@"USB\VID_072F&PID_2303&MI_00\X|USB\VID_072F&PID_2303&REV_0100\A", "072F:2303:A")]
        [InlineData(@"USB\VID_072F&PID_2303\A|usb\vid_072f&pid_2303\a", "072F:2303:A")]
        [InlineData(@"USB\VID_072F&PID_2303\A|USB\VID_072F&PID_2303\B", null)] // two readers disagree
        [InlineData(@"USB\VID_072F&PID_2303\5&1A2B&0&1|HID\VID_072F&PID_2303\A|USB\VID_04E6&PID_5116\A", null)]
        [InlineData(null, null)]
        public void ReaderUnitIdFromInstanceIds_TakesTheOneAcsSerial(string ids, string expected)
        {
            Assert.Equal(expected, ReaderLogic.ReaderUnitIdFromInstanceIds(ids?.Split('|')));
        }

        [Theory]
        [InlineData("{\"collectorId\":12345678,\"ltpkVersion\":2,\"ltpkSha256\":\"AB\",\"readerUnitId\":\"U\",\"readerName\":\"N\"}", "12345678/2/AB/U/N")]
        [InlineData("{\"CollectorId\":5,\"ReaderName\":null}", "5/0///")]
        [InlineData("{\"CollectorId\":-1}", null)]
        [InlineData("{", null)]
        [InlineData("null", null)]
        [InlineData(" ", null)]
        public void ParseLtpkRecord_ReadsTheRecordOrNothing(string json, string expected)
        {
            var r = ReaderLogic.ParseLtpkRecord(json);
            Assert.Equal(expected, r == null ? null : $"{r.CollectorId}/{r.LtpkVersion}/{r.LtpkSha256}/{r.ReaderUnitId}/{r.ReaderName}");
        }

        [Theory]
        [InlineData(false, "google", true, null, null, "NotReached")]
        [InlineData(true, "google", true, null, null, "Read")]
        [InlineData(true, "apple", true, null, null, "OtherReached")]
        [InlineData(true, null, false, "google_error", "Google VasDecryptError", "DecryptError")]
        [InlineData(true, null, false, "google_error", "VasNoError", "DecryptError")]
        [InlineData(true, null, false, "google_error", "VasNoError (0 records)", "OtherReached")]
        [InlineData(true, null, false, "google_error", "VasUserIntervention", "OtherReached")]
        [InlineData(true, null, false, "timeout", "VasDecryptError", "OtherReached")]
        public void GoogleOutcomeOf_TellsDecryptErrorsApart(bool reached, string wallet, bool isRead, string code, string message, string expected)
        {
            Assert.Equal(Enum.Parse<GoogleOutcome>(expected), ReaderLogic.GoogleOutcomeOf(reached, wallet, isRead, code, message));
        }

        [Theory]
        [InlineData(true, true, "Empty", 5, Atr, "AlreadyRetried")]
        [InlineData(false, true, "Empty", 5, Atr, "Cancelled")]
        [InlineData(false, false, "Empty", 5, Atr, "PhoneLifted")]
        [InlineData(false, false, "Unknown", 5, Atr, "PresenceUnknown")]
        [InlineData(false, false, "Present", -1, Atr, "PresenceUnknown")]
        [InlineData(false, false, "Present", 6, Atr, "NewPresence")]
        [InlineData(false, false, "Present", 5, "3B8F8001", "NewPresence")]
        [InlineData(false, false, "Present", 5, "3b 80 80 01 01", "RetrySamePhone")]
        public void DecideGoogleStall_RetriesOnlyTheSamePhone(bool retried, bool cancelled, string now, int seqNow, string atrNow, string expected)
        {
            Assert.Equal(Enum.Parse<GoogleStallVerdict>(expected),
                ReaderLogic.DecideGoogleStall(retried, cancelled, 5, Atr, Enum.Parse<SlotState>(now), seqNow, atrNow));
        }

        // Outcomes: D decrypt error with the phone held still, d one with the phone moved,
        // N not reached, O another answer, R a read. fireAt is the outcome that starts the rewrite.
        [Theory]
        [InlineData(true, "DDDDD", 2)]
        [InlineData(true, "DNdDD", 4)]     // neither counts nor breaks the run
        [InlineData(true, "DDODDD", 5)]    // another answer breaks the run
        [InlineData(true, "DDRDDD", -1)]   // a read proves the key
        [InlineData(false, "DDDDD", -1)]   // not armed: no set_ltpk skipped the write
        public void LtpkSelfHeal_FiresOnceAfterThreeDecryptErrorsInARow(bool arm, string outcomes, int fireAt)
        {
            var heal = new LtpkSelfHeal();
            if (arm) heal.Arm();
            for (int i = 0; i < outcomes.Length; i++)
            {
                char c = outcomes[i];
                var outcome = c == 'N' ? GoogleOutcome.NotReached : c == 'O' ? GoogleOutcome.OtherReached : c == 'R' ? GoogleOutcome.Read : GoogleOutcome.DecryptError;
                Assert.Equal(i == fireAt, heal.Observe(outcome, c != 'd'));
            }
            heal.Arm(); // once used, it stays disarmed for the process
            Assert.Equal(fireAt < 0, heal.Armed);
        }

        [Fact]
        public void LtpkRewrite_GivesUpAfterThreeAttemptsAndCountsOnlyWhilePending()
        {
            var rewrite = new LtpkRewrite();
            rewrite.NoteAttempt();
            Assert.False(rewrite.TakeAttemptSinceReview());
            Assert.Equal(0, rewrite.Attempts);

            rewrite.Begin();
            for (int i = 1; i <= LtpkRewrite.MaxAttempts; i++)
            {
                Assert.True(rewrite.MayWrite);
                rewrite.NoteAttempt();
                Assert.True(rewrite.TakeAttemptSinceReview());
                Assert.False(rewrite.TakeAttemptSinceReview());
                Assert.Equal(i == LtpkRewrite.MaxAttempts, rewrite.Failed());
            }
            Assert.False(rewrite.MayWrite);
            Assert.False(rewrite.Failed()); // gives up once

            rewrite.Begin(); // the next self-heal starts afresh; a set_ltpk write hands it over
            Assert.True(rewrite.MayWrite);
            rewrite.HandOver();
            Assert.False(rewrite.Pending);
            Assert.True(rewrite.MayWrite);
        }
    }
}
