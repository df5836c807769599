using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeepSeekTray
{
    /// <summary>
    /// These are plain data holders filled by callers. UTC and local copies of the same instants
    /// are kept side by side.
    /// </summary>
    public class ScheduleStatus
    {
        public bool IsPeak;
        public DateTime UtcNow;
        public DateTime LocalNow;
        public DateTime? NextTransitionUtc;
        public DateTime? NextTransitionLocal;
        public TimeSpan TimeUntilTransition;
        public string TransitionDescription;
    }

    public class PeakBlock
    {
        public DateTime StartUtc;
        public DateTime EndUtc;
        public DateTime StartLocal;
        public DateTime EndLocal;
        public bool IsActiveNow;
        public TimeSpan TimeUntilStart;
        public TimeSpan TimeRemaining;
        public TimeSpan Duration;
        public string Name;
    }

    /// <summary>
    /// Peak windows on the policy's schedule clock. China Standard Time is a fixed UTC+8, as
    /// elsewhere here, since Mono on Linux lacks that zone id and China keeps no daylight saving.
    /// </summary>
    public static class DeepSeekSchedule
    {
        private const int DaysAhead = 14;

        public static bool IsPeakHour(PricingPolicy active, DateTime utcNow)
        {
            foreach (DateTime[] block in Blocks(active, utcNow, 0)) if (block[0] <= utcNow && utcNow < block[1]) return true;
            return false;
        }

        public static ScheduleStatus GetStatus(PricingPolicy policy, DateTime utcNow)
        {
            PricingPolicy active = policy.At(utcNow);
            ScheduleStatus status = new ScheduleStatus { UtcNow = utcNow, LocalNow = utcNow.ToLocalTime(), IsPeak = active.Mode == "scheduled" && IsPeakHour(active, utcNow) };
            // While peak the transition is the end of the active block, otherwise the next start.
            foreach (PeakBlock block in GetUpcomingPeakBlocks(policy, utcNow, 2))
                if (status.IsPeak || !block.IsActiveNow) { status.NextTransitionUtc = status.IsPeak ? block.EndUtc : block.StartUtc; break; }
            if (status.NextTransitionUtc.HasValue) { status.NextTransitionLocal = status.NextTransitionUtc.Value.ToLocalTime(); status.TimeUntilTransition = status.NextTransitionUtc.Value - utcNow; }
            status.TransitionDescription = active.Mode == "flat" ? "No scheduled discount" : !status.NextTransitionUtc.HasValue ? String.Format("No peak window in the next {0} days", DaysAhead)
                : String.Format(status.IsPeak ? "Peak pricing until {0:h:mm tt} local · off-peak in {1}" : "Off-peak until {0:h:mm tt} local · peak in {1}", status.NextTransitionLocal, FormatDuration(status.TimeUntilTransition));
            return status;
        }

        public static List<PeakBlock> GetUpcomingPeakBlocks(PricingPolicy policy, DateTime utcNow, int count)
        {
            List<PeakBlock> result = new List<PeakBlock>();
            foreach (DateTime[] block in Blocks(policy, utcNow, DaysAhead))
            {
                if (result.Count == count || block[0] > utcNow.AddDays(DaysAhead)) break;
                if (block[1] <= utcNow) continue;
                bool active = block[0] <= utcNow;
                result.Add(new PeakBlock { StartUtc = block[0], EndUtc = block[1], StartLocal = block[0].ToLocalTime(), EndLocal = block[1].ToLocalTime(), IsActiveNow = active, TimeUntilStart = active ? TimeSpan.Zero : block[0] - utcNow, TimeRemaining = active ? block[1] - utcNow : TimeSpan.Zero, Duration = block[1] - block[0], Name = "Peak pricing" });
            }
            return result;
        }

        public static string FormatDuration(TimeSpan span)
        {
            // Whole minutes rounded up, so a window never reads "0m" before it starts.
            int minutes = (int)Math.Ceiling(span.TotalMinutes);
            return minutes < 60 ? minutes + "m" : minutes < 1440 ? String.Format("{0}h {1:00}m", minutes / 60, minutes % 60) : String.Format("{0}d {1}h", minutes / 1440, minutes % 1440 / 60);
        }

        /// <summary>
        /// Merged [start, end) UTC blocks starting on the schedule dates from the day before utcNow
        /// through days after it. Each block comes from the policy in force at its start.
        /// </summary>
        private static List<DateTime[]> Blocks(PricingPolicy policy, DateTime utcNow, int days)
        {
            List<DateTime[]> blocks = new List<DateTime[]>();
            foreach (PricingPolicy source in new PricingPolicy[] { policy, policy.PendingPolicy })
            {
                if (source == null || source.Mode != "scheduled") continue;
                TimeSpan offset = TimeSpan.FromHours(source.ScheduleTimezone == "UTC" ? 0 : 8);
                DateTime today = (utcNow + offset).Date;
                for (DateTime day = today.AddDays(-1); day <= today.AddDays(days); day = day.AddDays(1))
                {
                    if (Array.IndexOf(source.Weekdays, (int)day.DayOfWeek) < 0) continue;
                    foreach (RateWindow window in source.Windows)
                    {
                        // A window that ends before it starts runs into the next day but belongs to its start day.
                        DateTime start = day.AddMinutes(window.StartMinute) - offset;
                        DateTime end = day.AddMinutes(window.EndMinute + (window.EndMinute < window.StartMinute ? 1440 : 0)) - offset;
                        // Holiday dates are Beijing dates whatever the schedule clock.
                        if (source.HolidayExempt && Array.IndexOf(source.HolidayDates, start.AddHours(8).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) >= 0) continue;
                        if (policy.At(start) == source) blocks.Add(new DateTime[] { start, end });
                    }
                }
            }
            blocks.Sort(delegate(DateTime[] a, DateTime[] b) { return a[0].CompareTo(b[0]); });
            // Blocks that overlap or touch become one.
            List<DateTime[]> merged = new List<DateTime[]>();
            foreach (DateTime[] block in blocks)
            {
                DateTime[] last = merged.Count == 0 ? null : merged[merged.Count - 1];
                if (last != null && block[0] <= last[1]) { if (block[1] > last[1]) last[1] = block[1]; }
                else merged.Add(block);
            }
            return merged;
        }
    }

    public static class IconGenerator
    {
        public static Color StateColor(RateState state)
        {
            // Mid tones, readable as text on the dark dashboard and on the light tray menu.
            return state == RateState.Peak ? Color.FromArgb(220, 50, 50) : state == RateState.OffPeak ? Color.FromArgb(30, 160, 80) : state == RateState.Flat ? Color.FromArgb(50, 125, 230) : Color.FromArgb(215, 140, 0);
        }

        /// <summary>
        /// The icon is read from an icon file built in memory, so it owns its data and Dispose frees
        /// it; one from GetHicon would leak its handle on every refresh.
        /// </summary>
        public static Icon CreateDollarIcon(RateState state, int size)
        {
            using (Bitmap bitmap = new Bitmap(size, size))
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                using (SolidBrush fill = new SolidBrush(StateColor(state)))
                using (Font font = new Font(FontFamily.GenericSansSerif, size * 0.62F, FontStyle.Bold, GraphicsUnit.Pixel))
                using (StringFormat centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    graphics.SmoothingMode = SmoothingMode.AntiAlias; graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                    graphics.FillEllipse(fill, 0, 0, size - 1, size - 1);
                    graphics.DrawString("$", font, Brushes.White, new RectangleF(0, 0, size, size), centre);
                }
                // One 32-bit image: directory, bitmap header of doubled height, bottom-up BGRA rows,
                // then an all-zero AND mask, since the alpha channel decides transparency.
                int pixels = size * size * 4, mask = (size + 31) / 32 * 4 * size;
                writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
                writer.Write((byte)size); writer.Write((byte)size); writer.Write((short)0); writer.Write((short)1); writer.Write((short)32); writer.Write(40 + pixels + mask); writer.Write(22);
                writer.Write(40); writer.Write(size); writer.Write(size * 2); writer.Write((short)1); writer.Write((short)32); writer.Write(0); writer.Write(pixels + mask); writer.Write(0L); writer.Write(0L);
                for (int y = size - 1; y >= 0; y--) for (int x = 0; x < size; x++) writer.Write(bitmap.GetPixel(x, y).ToArgb());
                writer.Write(new byte[mask]);
                stream.Position = 0;
                return new Icon(stream);
            }
        }
    }

    /// <summary>
    /// The next 24 hours from now, left to right, each moment in the colour of its rate state.
    /// </summary>
    public class TimelineBarPanel : Panel
    {
        public PolicySnapshot Snapshot;

        public TimelineBarPanel() { DoubleBuffered = true; Height = 50; Margin = new Padding(0, 0, 0, 4); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Snapshot == null) return;
            DateTime now = DateTime.UtcNow, local = now.ToLocalTime(); int width = ClientSize.Width, bar = Height - 20;
            using (SolidBrush brush = new SolidBrush(ForeColor))
            {
                // State per pixel column, so a pending policy or an expiry inside the day shows too.
                for (int x = 0; x < width; x++) { brush.Color = IconGenerator.StateColor(Snapshot.State(now.AddHours(24.0 * x / width))); e.Graphics.FillRectangle(brush, x, 0, 1, bar); }
                brush.Color = ForeColor;
                for (DateTime hour = local.Date.AddHours(local.Hour + 1); hour < local.AddHours(24); hour = hour.AddHours(1))
                {
                    if (hour.Hour % 3 != 0) continue;
                    float x = (float)((hour.ToUniversalTime() - now).TotalHours / 24 * width);
                    e.Graphics.FillRectangle(brush, x, bar, 1, 4); e.Graphics.DrawString(hour.ToString("h tt"), Font, brush, x - 10, bar + 4);
                }
            }
        }
    }
}
