/*
 * Tests IsPeakHour, GetUpcomingPeakBlocks, GetStatus and FormatDuration on the template and on
 * edited copies. It covers a window that crosses midnight and holidays keyed to the Beijing date a
 * block starts on. It also covers windows that merge, a pending policy switching in at its
 * effective time, status text and duration rounding. Times are written as UTC strings and parsed
 * by PricingPolicy.Utc, so each assertion can be traced against the UTC hours of the class
 * summary.
 */
using System;
using Xunit;

namespace DeepSeekTray.Tests
{
    /// <summary>
    /// The template peaks on weekdays from 08:30 to 00:30 the next day, China time (00:30-16:30 UTC).
    /// 2026-12-14 is a Monday.
    /// </summary>
    public class ScheduleTests
    {
        private static DateTime At(string utc) { return PricingPolicy.Utc(utc); }

        [Fact]
        public void WindowPastMidnightBelongsToTheDayItStarts()
        {
            // Weekdays uses DayOfWeek numbering, so 1 is Monday and 0 is Sunday.
            PricingPolicy policy = Helpers.Template(); policy.Weekdays = new int[] { 1 };
            // 00:29 UTC is 08:29 on Monday in China, one minute before the window. 00:30 shows
            // that the start is inclusive.
            Assert.False(DeepSeekSchedule.IsPeakHour(policy, At("2026-12-14T00:29:00Z")));
            Assert.True(DeepSeekSchedule.IsPeakHour(policy, At("2026-12-14T00:30:00Z")));
            // 16:00 UTC is already midnight on Tuesday in China. It still counts because the block
            // began on Monday.
            Assert.True(DeepSeekSchedule.IsPeakHour(policy, At("2026-12-14T16:00:00Z")));
            // 16:30 UTC is the end, and the end is exclusive.
            Assert.False(DeepSeekSchedule.IsPeakHour(policy, At("2026-12-14T16:30:00Z")));
            // Tuesday in China is not listed.
            Assert.False(DeepSeekSchedule.IsPeakHour(policy, At("2026-12-15T01:00:00Z")));
        }

        [Fact]
        public void HolidayDropsBlocksStartingOnThatBeijingDate()
        {
            // Holiday dates are matched against the Beijing calendar date on which a block starts.
            PricingPolicy policy = Helpers.Template(); policy.HolidayDates = new string[] { "2026-12-14" };
            // 02:00 UTC is 10:00 on Monday in Beijing, inside the holiday block.
            Assert.False(DeepSeekSchedule.IsPeakHour(policy, At("2026-12-14T02:00:00Z")));
            // The same hour on Tuesday is a normal weekday and is peak.
            Assert.True(DeepSeekSchedule.IsPeakHour(policy, At("2026-12-15T02:00:00Z")));
            // On a UTC clock, Sunday 20:00 UTC is already Monday in Beijing.
            policy.ScheduleTimezone = "UTC"; policy.Weekdays = new int[] { 0 }; policy.Windows = new RateWindow[] { new RateWindow { StartMinute = 1200, EndMinute = 1320 } };
            // The window is 20:00 to 22:00 UTC on Sunday. Its start is 04:00 on Monday in Beijing,
            // which is the listed holiday, so 21:00 is not peak.
            Assert.False(DeepSeekSchedule.IsPeakHour(policy, At("2026-12-13T21:00:00Z")));
            policy.HolidayExempt = false;
            // With the exemption off, holiday dates are ignored and the Sunday window counts.
            Assert.True(DeepSeekSchedule.IsPeakHour(policy, At("2026-12-13T21:00:00Z")));
        }

        [Fact]
        public void OverlappingAndTouchingWindowsMerge()
        {
            PricingPolicy policy = Helpers.Template(); policy.ScheduleTimezone = "UTC"; policy.Weekdays = new int[] { 0, 1, 2, 3, 4, 5, 6 };
            // In minutes these windows are 00:00–10:00, 10:00–12:00 and 11:00–11:40 UTC. The first
            // two touch at 600 and the third lies inside, so together they form one block.
            policy.Windows = new RateWindow[] { new RateWindow { StartMinute = 0, EndMinute = 600 }, new RateWindow { StartMinute = 600, EndMinute = 720 }, new RateWindow { StartMinute = 660, EndMinute = 700 } };
            // The first block returned can be one already running. Here it started at 00:00 and
            // now is 01:00.
            PeakBlock block = DeepSeekSchedule.GetUpcomingPeakBlocks(policy, At("2026-12-14T01:00:00Z"), 4)[0];
            Assert.Equal(At("2026-12-14T00:00:00Z"), block.StartUtc);
            Assert.Equal(At("2026-12-14T12:00:00Z"), block.EndUtc);
            Assert.True(block.IsActiveNow);
            // The block ends at 12:00 and now is 01:00, which leaves 11 hours.
            Assert.Equal(TimeSpan.FromHours(11), block.TimeRemaining);
        }

        [Fact]
        public void PendingPolicyTakesOverAtItsEffectiveTime()
        {
            PricingPolicy policy = Helpers.Template(), pending = Helpers.Template();
            // From midnight UTC on Tuesday, the pending policy replaces the template with one UTC
            // window, 600–660 minutes, which is 10:00–11:00.
            pending.EffectiveFromUtc = "2026-12-15T00:00:00Z"; pending.ScheduleTimezone = "UTC"; pending.Windows = new RateWindow[] { new RateWindow { StartMinute = 600, EndMinute = 660 } };
            policy.PendingPolicy = pending;
            // Under the template, 01:00 UTC on Tuesday would be 09:00 in China and peak. The
            // pending policy now in force has no window then.
            Assert.False(DeepSeekSchedule.IsPeakHour(policy.At(At("2026-12-15T01:00:00Z")), At("2026-12-15T01:00:00Z")));
            Assert.True(DeepSeekSchedule.IsPeakHour(policy.At(At("2026-12-15T10:30:00Z")), At("2026-12-15T10:30:00Z")));
            // Monday's block ended at 16:30 UTC. The next start is the pending policy's 10:00 on
            // Tuesday, not the template's 00:30, so GetStatus looks past the switch.
            Assert.Equal(At("2026-12-15T10:00:00Z"), DeepSeekSchedule.GetStatus(policy, At("2026-12-14T17:00:00Z")).NextTransitionUtc);
        }

        [Fact]
        public void StatusNamesTheNextTransition()
        {
            PricingPolicy policy = Helpers.Template();
            // 14:25 UTC lies in the block ending at 16:30, 2 hours 5 minutes away.
            ScheduleStatus peak = DeepSeekSchedule.GetStatus(policy, At("2026-12-14T14:25:00Z"));
            Assert.True(peak.IsPeak);
            Assert.Equal(At("2026-12-14T16:30:00Z"), peak.NextTransitionUtc);
            Assert.StartsWith("Peak pricing until ", peak.TransitionDescription);
            Assert.EndsWith(" local · off-peak in 2h 05m", peak.TransitionDescription);
            // At 23:45 UTC on Monday, Tuesday's block starts at 00:30, in 45 minutes.
            ScheduleStatus off = DeepSeekSchedule.GetStatus(policy, At("2026-12-14T23:45:00Z"));
            Assert.False(off.IsPeak);
            Assert.Equal(TimeSpan.FromMinutes(45), off.TimeUntilTransition);
            Assert.EndsWith(" local · peak in 45m", off.TransitionDescription);
            // With no weekdays listed, the search finds no block in its horizon.
            policy.Weekdays = new int[0];
            Assert.Equal("No peak window in the next 14 days", DeepSeekSchedule.GetStatus(policy, At("2026-12-14T14:25:00Z")).TransitionDescription);
            // The flat-mode text appears even though Weekdays is still empty.
            policy.Mode = "flat";
            Assert.Equal("No scheduled discount", DeepSeekSchedule.GetStatus(policy, At("2026-12-14T14:25:00Z")).TransitionDescription);
        }

        [Fact]
        public void DurationsRoundUpToWholeMinutes()
        {
            // 44 minutes 1 second rounds up to 45 minutes.
            Assert.Equal("45m", DeepSeekSchedule.FormatDuration(new TimeSpan(0, 44, 1)));
            // Minutes are zero-padded to two digits once hours are shown.
            Assert.Equal("2h 05m", DeepSeekSchedule.FormatDuration(new TimeSpan(2, 5, 0)));
            // 27 hours 20 minutes is shown as days and hours, with the minutes dropped.
            Assert.Equal("1d 3h", DeepSeekSchedule.FormatDuration(new TimeSpan(1, 3, 20, 0)));
        }
    }
}
