using System;
using CalraTro;
using Xunit;

namespace CalraTro.Tests
{
    public class ReaderLogicStaleTests
    {
        private const string Atr = "3B80800101";

        [Theory]
        [InlineData(false, "Present", 7, Atr, "FieldStillOff")]
        [InlineData(true, "Present", 7, "3b 80 80 01 01", "NoEffect")]
        [InlineData(true, "Empty", -1, null, "Cleared")]
        [InlineData(true, "Present", 8, Atr, "Replaced")]
        [InlineData(true, "Unknown", -1, null, "Unknown")]
        public void ClassifyStaleCycle_TellsWhatTheFieldCycleDid(bool fieldOn, string now, int seqNow, string atrNow, string expected)
        {
            Assert.Equal(Enum.Parse<StaleCycleOutcome>(expected), ReaderLogic.ClassifyStaleCycle(fieldOn, Enum.Parse<SlotState>(now), seqNow, atrNow, 7, Atr));
        }

        [Theory]
        [InlineData(true, false, "no_card", true)]            // an unanswered gate pass is a failed connect
        [InlineData(false, false, "no_card", false)]
        [InlineData(true, true, "no_card", false)]            // a known stale presence never is
        [InlineData(false, true, "card_read_failed", false)]
        public void IsFailedConnectObservation_CountsUnansweredGateButNeverAStalePresence(bool gateUnanswered, bool knownStale, string errorCode, bool expected)
        {
            Assert.Equal(expected, ReaderLogic.IsFailedConnectObservation(
                SlotState.Present, 7, Atr, SlotState.Present, 7, Atr,
                errorCode, false, false, AppleOutcome.NotRun, false, gateUnanswered, knownStale));
        }
    }
}
