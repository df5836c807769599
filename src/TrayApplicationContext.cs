/*
 * Runs the program as a notification-area icon with a context menu, sharing one PolicyClient with
 * the dashboard. A 10-second timer refreshes the tooltip, menu header and icon, and asks the
 * client for a policy check once the hourly nextCheck deadline has passed. Resuming from sleep
 * also forces a check. Client change events and resume events pass through Dispatch, which queues
 * work onto the hidden dispatcher control's thread. Balloon tips appear when the known rate state
 * or policy id changes, and ExitThreadCore unhooks events and releases every resource.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeepSeekTray
{
    public class TrayApplicationContext : ApplicationContext
    {
        /// <summary>
        /// Per-user Run key; Windows starts each program listed there when the user signs in.
        /// </summary>
        private const string RunRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AppName = "DeepSeekTray";

        private readonly PolicyClient client = new PolicyClient();
        /// <summary>
        /// Hidden control used only as a BeginInvoke target.
        /// </summary>
        private readonly Control dispatcher = new Control();
        private readonly NotifyIcon notifyIcon = new NotifyIcon();
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly ToolStripMenuItem statusHeader;
        private readonly ToolStripMenuItem startup;
        private readonly ToolStripMenuItem check;
        private readonly Timer updateTimer = new Timer();
        private StatusForm details;
        /// <summary>
        /// CheckPolicy pushes this one hour ahead; the timer checks again once it passes.
        /// </summary>
        private DateTime nextCheck = DateTime.MinValue;
        /// <summary>
        /// State and policy id from the previous update, compared to decide whether a balloon is
        /// shown.
        /// </summary>
        private RateState? lastState;
        private string lastPolicyId;
        private bool exiting;

        public TrayApplicationContext(bool showDashboard = false)
        {
            // Reading Handle creates the window handle now, on this thread, so later BeginInvoke
            // calls have a target.
            IntPtr dispatcherHandle = dispatcher.Handle;

            statusHeader = new ToolStripMenuItem("Checking pricing…") { Enabled = false };
            menu.Items.Add(statusHeader);
            menu.Items.Add(new ToolStripSeparator());
            // "&&" shows a literal ampersand, since a single & marks a menu mnemonic.
            menu.Items.Add("Show pricing && schedule", null, delegate { ShowDetails(); });
            check = new ToolStripMenuItem("Check for pricing updates", null, delegate { CheckPolicy(); });
            menu.Items.Add(check);
            startup = new ToolStripMenuItem("Start with Windows", null, ToggleStartup) { Checked = IsStartupEnabled() };
            menu.Items.Add(startup);
            menu.Items.Add("View official DeepSeek pricing", null, delegate { StatusForm.OpenPricingPage(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit DeepSeek Primetime", null, delegate { ExitThread(); });
            notifyIcon.ContextMenuStrip = menu;
            notifyIcon.MouseClick += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { ShowDetails(); } };
            client.Changed += PolicyChanged;
            SystemEvents.PowerModeChanged += PowerChanged;
            updateTimer.Interval = 10000;
            updateTimer.Tick += delegate { if (DateTime.UtcNow >= nextCheck) { CheckPolicy(); } UpdateStatus(true); };
            // The first update passes notify false, and with no lastState yet it could not show a
            // balloon anyway.
            UpdateStatus(false);
            notifyIcon.Visible = true;
            updateTimer.Start();
            CheckPolicy();
            if (showDashboard) { ShowDetails(); }
        }

        /// <summary>
        /// Queues the action without waiting; once exiting starts, or if the control is gone, the
        /// action is dropped.
        /// </summary>
        private void Dispatch(Action action)
        {
            if (exiting || dispatcher.IsDisposed) { return; }
            try { dispatcher.BeginInvoke(action); } catch (InvalidOperationException) { }
        }

        private void PolicyChanged()
        {
            Dispatch(delegate { UpdateStatus(true); });
        }

        private void PowerChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume) { Dispatch(CheckPolicy); }
        }

        private void CheckPolicy()
        {
            // The deadline is set first, so manual, resume and timer checks all postpone the next
            // automatic check by an hour.
            nextCheck = DateTime.UtcNow.AddHours(1);
            client.Refresh(); UpdateStatus(true);
        }

        private void UpdateStatus(bool notify)
        {
            PolicySnapshot snap = client.Snapshot; DateTime now = DateTime.UtcNow;
            RateState state = snap.State(now);
            PricingPolicy policy = snap.Policy == null ? null : snap.Policy.At(now);
            string label = state == RateState.Peak ? "Peak pricing" : state == RateState.OffPeak ? "Off-peak pricing" : state == RateState.Flat ? "Standard pricing · no scheduled discount" : "Pricing unconfirmed";
            string tip = "DeepSeek: " + label + (snap.Offline ? " (cached)" : "");
            // NotifyIcon.Text accepts at most 63 characters; the longest text built here, flat
            // with " (cached)", is 59.
            notifyIcon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
            statusHeader.Text = label; statusHeader.ForeColor = IconGenerator.StateColor(state); check.Enabled = !client.IsChecking;
            // Each update draws a new icon and then disposes the replaced one.
            Icon old = notifyIcon.Icon;
            notifyIcon.Icon = IconGenerator.CreateDollarIcon(state, 32);
            if (old != null) { old.Dispose(); }
            // The first status and any change into or out of Unknown stay silent.
            if (notify && lastState.HasValue && state != RateState.Unknown && lastState.Value != RateState.Unknown)
            {
                // A policy id change takes precedence, so at most one balloon appears per update.
                if (lastPolicyId != null && policy != null && lastPolicyId != policy.PolicyId) { notifyIcon.ShowBalloonTip(4000, "DeepSeek pricing policy updated", "The rates and schedule now use the latest verified policy.", ToolTipIcon.Info); }
                else if (state != lastState.Value) { notifyIcon.ShowBalloonTip(3000, "DeepSeek: " + label, state == RateState.Flat ? "No scheduled discount" : DeepSeekSchedule.GetStatus(snap.Policy, now).TransitionDescription, ToolTipIcon.Info); }
            }
            lastState = state; lastPolicyId = policy == null ? null : policy.PolicyId;
            // A dashboard that is open is refreshed alongside the tray.
            if (details != null && !details.IsDisposed) { details.RefreshData(); }
        }

        private void ShowDetails()
        {
            // Closing a non-modal form disposes it, so a fresh form is built after the user closes
            // the previous one.
            if (details == null || details.IsDisposed)
            {
                details = new StatusForm(client); details.Show();
            }
            else { details.Show(); details.BringToFront(); details.Activate(); }
        }

        private bool IsStartupEnabled()
        {
            // Accepts the executable path, quoted or bare, or the quoted path plus --background,
            // ignoring case; any registry error reads as disabled.
            try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunRegistryKey, false)) { string value = key == null ? null : key.GetValue(AppName) as string; return value != null && (value.Trim('"').Equals(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) || value.Equals("\"" + Application.ExecutablePath + "\" --background", StringComparison.OrdinalIgnoreCase)); } }
            catch { return false; }
        }

        private void ToggleStartup(object sender, EventArgs e)
        {
            // The check mark flips only after the registry write succeeds; on failure it stays as
            // it was and a message is shown.
            try { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunRegistryKey)) { if (startup.Checked) { key.DeleteValue(AppName, false); } else { key.SetValue(AppName, "\"" + Application.ExecutablePath + "\" --background"); } startup.Checked = !startup.Checked; } }
            catch (Exception ex) { MessageBox.Show("Windows startup could not be updated: " + ex.Message, "DeepSeek Primetime"); }
        }

        protected override void ExitThreadCore()
        {
            // Set first so Dispatch drops any further queued work during teardown.
            exiting = true;
            updateTimer.Stop();
            updateTimer.Dispose();
            SystemEvents.PowerModeChanged -= PowerChanged;
            client.Changed -= PolicyChanged;
            if (details != null) { details.Dispose(); }
            // The icon is hidden before disposal so it leaves the tray, and it is detached before
            // being released.
            notifyIcon.Visible = false; Icon icon = notifyIcon.Icon; notifyIcon.Icon = null; notifyIcon.Dispose(); if (icon != null) { icon.Dispose(); }
            menu.Dispose(); dispatcher.Dispose(); base.ExitThreadCore();
        }
    }
}
