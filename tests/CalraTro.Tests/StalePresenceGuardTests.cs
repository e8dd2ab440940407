using System;
using CalraTro;
using Xunit;

namespace CalraTro.Tests
{
    public class StalePresenceGuardTests
    {
        private const string Atr = "3B80800101";
        private static readonly DateTime T0 = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        private static DateTime At(double seconds) => T0.AddSeconds(seconds);

        private static StaleCycleVerdict Decide(StalePresenceGuard g, int seq, double atSeconds, DateTime arrival = default, bool fieldOffPending = false)
        {
            return g.Decide(StaleTrigger.Unanswered, seq, Atr, arrival == default ? DateTime.MinValue : arrival, At(atSeconds), fieldOffPending);
        }

        private static void Attempt(StalePresenceGuard g, int seq, double atSeconds, DateTime arrival = default)
        {
            g.NoteAttempt(StaleTrigger.Unanswered, seq, Atr, arrival == default ? DateTime.MinValue : arrival, At(atSeconds), true);
        }

        [Fact]
        public void Decide_TakesTheEarliestRuleThatApplies()
        {
            var g = new StalePresenceGuard();
            Attempt(g, 1, 0);
            Attempt(g, 2, 1);
            g.NoteOutcome(2, Atr, StaleCycleOutcome.NoEffect, At(1.5));

            Assert.Equal(StaleCycleVerdict.PresenceUnknown, Decide(g, -1, 2, fieldOffPending: true));
            Assert.Equal(StaleCycleVerdict.PresenceUnknown, g.Decide(StaleTrigger.Unanswered, 2, "", DateTime.MinValue, At(2), true));
            Assert.Equal(StaleCycleVerdict.FieldBusy, Decide(g, 2, 2, fieldOffPending: true));
            // Stale, cycled and too soon at once: the stale mark wins.
            Assert.Equal(StaleCycleVerdict.StaleMarked, Decide(g, 2, 2));
            Attempt(g, 3, 2);
            Assert.Equal(StaleCycleVerdict.AlreadyCycled, Decide(g, 3, 3));
            Assert.Equal(StaleCycleVerdict.TooSoon, Decide(g, 4, 3));
        }

        [Fact]
        public void Decide_AllowsOneAttemptPer5sAndFourPerMinute()
        {
            var g = new StalePresenceGuard();
            Assert.Equal(StaleCycleVerdict.Cycle, Decide(g, 1, 0));
            for (int i = 0; i < 4; i++)
            {
                Attempt(g, i + 1, i * 5);
            }

            Assert.Equal(4, g.AttemptsInLastMinute(At(15)));
            Assert.Equal(StaleCycleVerdict.TooSoon, Decide(g, 9, 19.9));
            Assert.Equal(StaleCycleVerdict.MinuteBudget, Decide(g, 9, 40));
            // The first attempt leaves the minute at 60 s.
            Assert.Equal(StaleCycleVerdict.Cycle, Decide(g, 9, 60));
            Assert.Equal(3, g.AttemptsInLastMinute(At(60)));
        }

        [Theory]
        [InlineData(0.5, false, "EpisodeCap")] // back at once, nothing answered: no third
        [InlineData(3.5, false, "Cycle")]      // back after the 3 s window: a new episode
        [InlineData(0.5, true, "Cycle")]       // something answered since the field-on
        public void Decide_CapsAnEpisodeAtTwoCycles(double backAfterSeconds, bool answered, string expected)
        {
            var g = new StalePresenceGuard();
            Attempt(g, 1, 0, At(-20));
            g.NoteFieldOn(At(0.3));
            Assert.Equal(1, g.Episode);

            // The second cycle's field-on is noted before its attempt (the restore thread ran first).
            Assert.Equal(StaleCycleVerdict.Cycle, Decide(g, 2, 6, At(0.8)));
            g.NoteFieldOn(At(6.3));
            Attempt(g, 2, 6, At(0.8));
            Assert.Equal(2, g.Episode);

            if (answered)
            {
                g.NoteAnswer(At(6.5));
            }

            Assert.Equal(Enum.Parse<StaleCycleVerdict>(expected), Decide(g, 3, 12, At(6.3 + backAfterSeconds)));
        }

        [Fact]
        public void NoteOutcome_MarksOnlyANoEffectPresenceAsStale()
        {
            var g = new StalePresenceGuard();
            g.NoteOutcome(5, Atr, StaleCycleOutcome.Cleared, At(1));
            g.NoteOutcome(6, Atr, StaleCycleOutcome.Replaced, At(1));
            Assert.False(g.IsStale(5, Atr));
            Assert.False(g.IsStale(6, Atr));

            g.NoteOutcome(7, "3b 80 80 01 01", StaleCycleOutcome.NoEffect, At(1));
            Assert.True(g.IsStale(7, Atr));
            Assert.False(g.IsStale(8, Atr));
            Assert.False(g.IsStale(7, "3B8F8001"));
        }

        [Theory]
        [InlineData("Unknown", -1, false)]
        [InlineData("Present", 7, false)]
        [InlineData("Empty", -1, true)]
        [InlineData("Present", 8, true)]
        public void TakeEnded_EndsTheStalePresenceOnlyWhenItIsGone(string now, int seqNow, bool ended)
        {
            var g = new StalePresenceGuard();
            Assert.False(g.TakeEnded(SlotState.Empty, -1, null, At(0), out _, out _, out _, out _));
            g.NoteOutcome(7, Atr, StaleCycleOutcome.NoEffect, At(1));
            g.NoteStalePoll(At(5), out _, out _);
            g.NoteStalePoll(At(9), out _, out _);

            Assert.Equal(ended, g.TakeEnded(Enum.Parse<SlotState>(now), seqNow, seqNow < 0 ? null : Atr, At(11),
                out int staleSeq, out string staleAtr, out double age, out int unanswered));
            Assert.Equal(!ended, g.IsStale(7, Atr));
            if (ended)
            {
                Assert.Equal((7, Atr, 10.0, 2), (staleSeq, staleAtr, age, unanswered));
                Assert.False(g.TakeEnded(SlotState.Empty, -1, null, At(12), out _, out _, out _, out _));
            }
        }

        [Fact]
        public void NoteStalePoll_AsksForASummaryOnceAMinute()
        {
            var g = new StalePresenceGuard();
            Assert.False(g.NoteStalePoll(At(0), out _, out _));

            g.NoteOutcome(7, Atr, StaleCycleOutcome.NoEffect, At(0));
            Assert.False(g.NoteStalePoll(At(10), out int polls, out double since));
            Assert.Equal((1, 10.0), (polls, since));
            Assert.False(g.NoteStalePoll(At(30), out _, out _));
            Assert.True(g.NoteStalePoll(At(61), out polls, out since));
            Assert.Equal((3, 61.0), (polls, since));
            // The poll at 10 s has left the minute.
            Assert.False(g.NoteStalePoll(At(80), out polls, out _));
            Assert.Equal(3, polls);
            Assert.True(g.NoteStalePoll(At(121), out _, out _));
            g.NoteStalePoll(At(130), out _, out _);
            // Only the poll after the last summary is counted.
            g.TakeEnded(SlotState.Empty, -1, null, At(131), out _, out _, out _, out int unanswered);
            Assert.Equal(1, unanswered);
        }

        [Fact]
        public void TakeLogOnce_IsTrueOncePerPresenceAndVerdict()
        {
            var g = new StalePresenceGuard();
            Assert.True(g.TakeLogOnce(4, StaleCycleVerdict.TooSoon));
            Assert.False(g.TakeLogOnce(4, StaleCycleVerdict.TooSoon));
            Assert.True(g.TakeLogOnce(4, StaleCycleVerdict.MinuteBudget));
            Assert.True(g.TakeLogOnce(5, StaleCycleVerdict.TooSoon));
        }
    }
}
