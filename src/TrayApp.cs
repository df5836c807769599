using System;
using System.Drawing.Drawing2D;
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
}
