/*
 * Drives TrayApplicationContext and StatusForm on a live Windows Forms message loop, reading their
 * private controls through Helpers.Field and Helpers.Call. Start points the data folder at a fresh
 * temporary directory and the feed setting at a loopback port nothing listens on. Each context
 * therefore begins with no saved policy, and its checks fail without a network. The tests cover
 * the startup icon and dashboard, status and balloon changes, and the menu's startup, pricing-page
 * and exit items. They also cover dashboard drawing, the saved model choice, and the generated
 * icon. A finally block ends each context even when an assertion fails.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DeepSeekTray.Tests
{
    /// <summary>
    /// The tray and the dashboard as the program joins them; these need an X display.
    /// </summary>
    public class TrayTests
    {
        /// <summary>
        /// With dashboard true the context opens one StatusForm at once. With false it opens none.
        /// </summary>
        private static TrayApplicationContext Start(bool dashboard)
        {
            // The program keeps its data under LocalApplicationData and checks the feed the setting names.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Helpers.NewFolder());
            // FreeUrl has already released its port, so every feed request from this context fails
            // to connect.
            Environment.SetEnvironmentVariable("DEEPSEEK_PRIMETIME_FEED_URL", Helpers.FreeUrl());
            return new TrayApplicationContext(dashboard);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // The loop waits up to 300 × 50 ms, about 15 seconds. It pumps messages so work queued
            // to this thread can run, then checks the condition once more so a timeout fails the
            // test.
            for (int i = 0; i < 300 && !condition(); i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.True(condition());
        }

        /// <summary>
        /// Counting open StatusForm windows shows whether showing the dashboard again reuses the
        /// same window.
        /// </summary>
        private static int Dashboards() { int count = 0; foreach (Form form in Application.OpenForms) if (form is StatusForm) count++; return count; }

        /// <summary>
        /// The texts passed in use "&amp;&amp;", which Windows Forms uses to show a literal
        /// ampersand. An unknown text returns null.
        /// </summary>
        private static ToolStripItem MenuItem(TrayApplicationContext tray, string text) { foreach (ToolStripItem item in Helpers.Field<ContextMenuStrip>(tray, "menu").Items) if (item.Text == text) return item; return null; }

        [Fact]
        public void StartShowsTheIconOpensTheDashboardAndChecksAtOnce()
        {
            TrayApplicationContext tray = Start(true);
            try
            {
                NotifyIcon icon = Helpers.Field<NotifyIcon>(tray, "notifyIcon");
                Assert.True(icon.Visible);
                // With no policy yet, the tooltip starts with the unconfirmed state.
                Assert.StartsWith("DeepSeek: Pricing unconfirmed", icon.Text);
                Assert.Equal(1, Dashboards());
                PolicyClient client = Helpers.Field<PolicyClient>(tray, "client");
                // The first check runs at start and fails against the dead port.
                WaitFor(() => client.Snapshot.DownloadMessage == "Update unavailable; previous data retained");
                // Showing again brings the same window forward.
                MenuItem(tray, "Show pricing && schedule").PerformClick();
                Assert.Equal(1, Dashboards());
            }
            finally { tray.ExitThread(); }
            TrayApplicationContext background = Start(false);
            try { Assert.Equal(0, Dashboards()); } finally { background.ExitThread(); }
        }

        [Fact]
        public void StatusFollowsTheRateAndBalloonsOnlyOnChanges()
        {
            TrayApplicationContext tray = Start(false);
            try
            {
                NotifyIcon icon = Helpers.Field<NotifyIcon>(tray, "notifyIcon");
                int balloons = 0; icon.BalloonTipShown += delegate { balloons++; };
                PolicyClient client = Helpers.Field<PolicyClient>(tray, "client");
                // The test waits for the startup check to finish, so its failure cannot arrive
                // after the policy accepted below.
                WaitFor(() => !client.IsChecking);
                DateTime now = DateTime.UtcNow;
                client.Accept(Helpers.Signed(Helpers.Template(), now), now, false);
                Helpers.Call(tray, "UpdateStatus", true);
                // The expected header depends on whether the current time falls in a peak window,
                // so the test derives it instead of fixing it.
                RateState state = client.Snapshot.State(DateTime.UtcNow);
                ToolStripMenuItem header = Helpers.Field<ToolStripMenuItem>(tray, "statusHeader");
                Assert.Equal(state == RateState.Peak ? "Peak pricing" : "Off-peak pricing", header.Text);
                Assert.Equal(IconGenerator.StateColor(state), header.ForeColor);
                Assert.Equal("DeepSeek: " + header.Text, icon.Text);
                // Leaving Unconfirmed is silent; a new policy id shows one balloon.
                Application.DoEvents(); Assert.Equal(0, balloons);
                PricingPolicy next = Helpers.Template(); next.PolicyId = "next";
                // Signing one second later gives a higher revision, so the new PolicyId is
                // accepted.
                client.Accept(Helpers.Signed(next, now.AddSeconds(1)), now.AddSeconds(1), false);
                // Both updates run, and the wait below needs the count to be exactly one.
                Helpers.Call(tray, "UpdateStatus", true); Helpers.Call(tray, "UpdateStatus", true);
                WaitFor(() => balloons == 1);
            }
            finally { tray.ExitThread(); }
        }

        [Fact]
        public void MenuTogglesStartupOpensPricingAndExits()
        {
            // A stand-in browser on PATH records the page it is asked to open.
            string folder = Helpers.NewFolder(), opened = Path.Combine(folder, "opened");
            // The script writes its first argument to a file. Putting its folder first on PATH
            // means this copy is found before any other xdg-open.
            File.WriteAllText(Path.Combine(folder, "xdg-open"), "#!/bin/sh\necho \"$1\" > " + opened + "\n");
            Process.Start("chmod", "+x " + Path.Combine(folder, "xdg-open")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
            TrayApplicationContext tray = Start(false);
            bool ended = false; tray.ThreadExit += delegate { ended = true; };
            ToolStripMenuItem startup = Helpers.Field<ToolStripMenuItem>(tray, "startup");
            // The starting state is read rather than assumed, and two clicks return it to that
            // state.
            bool before = startup.Checked;
            startup.PerformClick();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal(before ? null : "\"" + Application.ExecutablePath + "\" --background", key == null ? null : key.GetValue("DeepSeekTray"));
            Assert.NotEqual(before, startup.Checked);
            startup.PerformClick();
            Assert.Equal(before, startup.Checked);
            MenuItem(tray, "View official DeepSeek pricing").PerformClick();
            WaitFor(() => File.Exists(opened));
            Assert.Equal("https://api-docs.deepseek.com/quick_start/pricing/", File.ReadAllText(opened).Trim());
            MenuItem(tray, "Exit DeepSeek Primetime").PerformClick();
            // ThreadExit was raised during the click itself, so no waiting is needed.
            Assert.True(ended);
            Assert.False(Helpers.Field<NotifyIcon>(tray, "notifyIcon").Visible);
        }

        [Fact]
        public void DashboardShowsBadgeTimelineWindowsAndPrices()
        {
            PolicyClient client = new PolicyClient(Helpers.NewFolder(), Helpers.PublicKey, Helpers.FreeUrl());
            using (StatusForm form = new StatusForm(client))
            {
                form.Show();
                // A client with no policy shows the attention badge and a single label in place of
                // schedule blocks.
                Assert.Equal("● PRICING NEEDS ATTENTION", Helpers.Field<Label>(form, "badge").Text);
                Assert.Equal("Schedule withheld until the policy can be confirmed", Helpers.Field<Panel>(form, "blocks").Controls[0].Text);
                // Peak every day, so any 24 hours hold both rates.
                PricingPolicy policy = Helpers.Template(); policy.Weekdays = new int[] { 0, 1, 2, 3, 4, 5, 6 }; policy.HolidayExempt = false;
                DateTime now = DateTime.UtcNow;
                client.Accept(Helpers.Signed(policy, now), now, false);
                // RefreshData reads the client's snapshot again after the Accept.
                form.RefreshData();
                RateState state = client.Snapshot.State(DateTime.UtcNow);
                Assert.Equal(state == RateState.Peak ? "● PEAK PRICING" : "● OFF-PEAK PRICING", Helpers.Field<Label>(form, "badge").Text);
                Assert.Equal(4, Helpers.Field<Panel>(form, "blocks").Controls.Count);
                // Column 2, row 1 of the prices table holds a template price for the selected
                // model.
                Assert.Equal("$0.07", Helpers.Field<TableLayoutPanel>(form, "prices").GetControlFromPosition(2, 1).Text);
                TimelineBarPanel timeline = Helpers.Field<TimelineBarPanel>(form, "timeline");
                using (Bitmap bitmap = new Bitmap(timeline.Width, timeline.Height))
                {
                    timeline.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                    // The test expects the bar's left edge, at row 5, to be drawn in the colour of
                    // the current state.
                    Assert.Equal(IconGenerator.StateColor(state).ToArgb(), bitmap.GetPixel(0, 5).ToArgb());
                    int red = 0, green = 0;
                    // Only pixels exactly matching the peak or off-peak colour are counted.
                    // Anti-aliased edges match neither.
                    for (int x = 0; x < bitmap.Width; x++) { int colour = bitmap.GetPixel(x, 5).ToArgb(); if (colour == IconGenerator.StateColor(RateState.Peak).ToArgb()) red++; if (colour == IconGenerator.StateColor(RateState.OffPeak).ToArgb()) green++; }
                    Assert.True(red > 0 && green > 0);
                }
                // Escape closes the shown form, and closing a modeless form disposes it. The using
                // block then disposes it again, which does nothing more.
                Helpers.Call(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void ModelChoiceSwitchesPricesAndIsSavedForTheNextStart()
        {
            string folder = Helpers.NewFolder(), url = Helpers.FreeUrl();
            PolicyClient client = new PolicyClient(folder, Helpers.PublicKey, url);
            DateTime now = DateTime.UtcNow;
            byte[] signed = Helpers.Signed(Helpers.Template(), now);
            client.Accept(signed, now, false);
            using (StatusForm form = new StatusForm(client))
            {
                // Choosing the second model is written to the folder, so a new client reads it
                // back.
                Helpers.Field<ComboBox>(form, "models").SelectedIndex = 1;
                form.RefreshData();
                Assert.Equal("$0.14", Helpers.Field<TableLayoutPanel>(form, "prices").GetControlFromPosition(2, 1).Text);
            }
            Assert.Equal("deepseek-reasoner", new PolicyClient(folder, Helpers.PublicKey, url).Snapshot.SelectedModel);
            // model.txt holds the saved choice. Here it names a model the policy does not list.
            File.WriteAllText(Path.Combine(folder, "model.txt"), "retired-model");
            PolicyClient again = new PolicyClient(folder, Helpers.PublicKey, url);
            again.Accept(signed, now, false);
            using (StatusForm form = new StatusForm(again))
                Assert.Equal("retired-model (not listed)", Helpers.Field<ComboBox>(form, "models").Text);
        }

        [Fact]
        public void DollarIconIsACircleInTheStateColour()
        {
            using (Icon icon = IconGenerator.CreateDollarIcon(RateState.Peak, 32))
            using (Bitmap bitmap = icon.ToBitmap())
            {
                Assert.Equal(new Size(32, 32), icon.Size);
                // The corner lies outside the circle and is fully transparent.
                Assert.Equal(0, bitmap.GetPixel(0, 0).A);
                // The point (4, 16) is inside the circle's left edge, halfway down, and has the
                // peak colour.
                Assert.Equal(IconGenerator.StateColor(RateState.Peak).ToArgb(), bitmap.GetPixel(4, 16).ToArgb());
            }
        }
    }
}
