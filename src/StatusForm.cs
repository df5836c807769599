/*
 * Shows the pricing dashboard window for a PolicyClient whose snapshot may also be shared with the
 * tray. The constructor builds a fixed header (state badge, subtitle, freshness and download
 * lines, model picker, check button) above a scrolling body, then starts a 5-second timer that
 * calls RefreshData. RefreshData reads client.Snapshot once, evaluates it at one UTC instant and
 * rewrites the status labels, the timeline and the peak-window list. The model list and price
 * table are rebuilt only when the key held in priceKey changes. The choosing flag keeps that
 * rebuild from being sent back to the client as a user selection, and the window icon is redrawn
 * only when the rate state changes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace DeepSeekTray
{
    public class StatusForm : Form
    {
        private readonly PolicyClient client;
        private readonly Timer refreshTimer = new Timer();
        private readonly Label badge, subtitle, freshness, downloaded, clock, transition, legend, note, pending;
        private readonly ComboBox models;
        private readonly Button check;
        private readonly TimelineBarPanel timeline;
        private readonly TableLayoutPanel prices;
        private readonly Panel blocks;
        private readonly Font bold = new Font("Segoe UI", 10F, FontStyle.Bold);
        private readonly Font title = new Font("Segoe UI", 16F, FontStyle.Bold);
        /// <summary>
        /// True while RefreshData refills the model list, so the SelectedIndexChanged handler does
        /// not call client.SelectModel for programmatic changes.
        /// </summary>
        private bool choosing;
        /// <summary>
        /// Policy id, selected model and state joined into one string; the price table and model
        /// list are rebuilt only when it differs.
        /// </summary>
        private string priceKey;
        /// <summary>
        /// Icon created by this form and assigned to Icon; released when replaced and in Dispose.
        /// </summary>
        private Icon ownedIcon;
        /// <summary>
        /// State the current window icon was drawn for; null until the first RefreshData.
        /// </summary>
        private RateState? iconState;
        /// <summary>
        /// Guards Dispose so the timer, icon and fonts are released only on the first disposing
        /// call.
        /// </summary>
        private bool resourcesDisposed;

        /// <summary>
        /// Combo item: ToString supplies the displayed name, while Id is what goes to
        /// client.SelectModel.
        /// </summary>
        private class ModelChoice
        {
            public string Id;
            public string Name;
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Without an argument the form creates and uses its own PolicyClient.
        /// </summary>
        public StatusForm() : this(new PolicyClient()) { }

        public StatusForm(PolicyClient policyClient)
        {
            client = policyClient;
            Text = "DeepSeek Primetime · Pricing & Schedule";
            ClientSize = new Size(620, 800);
            MinimumSize = new Size(580, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(22, 24, 28);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9.5F);
            ShowInTaskbar = true;
            // KeyPreview lets the form see key presses before the focused child, so Escape closes
            // the window from any control.
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { Close(); } };

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill; root.ColumnCount = 1; root.RowCount = 2; root.Padding = new Padding(18);
            // The header row sizes to its content and the body row takes all remaining height.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            TableLayoutPanel header = new TableLayoutPanel();
            header.Dock = DockStyle.Top; header.AutoSize = true; header.ColumnCount = 1; header.Padding = new Padding(0, 0, 0, 12);
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            badge = Label("Checking pricing…", title, 40);
            subtitle = Label("", Font, 28);
            freshness = Label("", Font, 25);
            downloaded = Label("", Font, 25);
            header.Controls.Add(badge); header.Controls.Add(subtitle); header.Controls.Add(freshness); header.Controls.Add(downloaded);
            TableLayoutPanel picker = new TableLayoutPanel();
            picker.Dock = DockStyle.Top; picker.AutoSize = true; picker.ColumnCount = 2;
            picker.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); picker.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            models = new ComboBox(); models.Dock = DockStyle.Fill; models.DropDownStyle = ComboBoxStyle.DropDownList; models.BackColor = Color.FromArgb(40,44,52); models.ForeColor = Color.White;
            // Only user picks reach the client; the cast holds because only ModelChoice items are
            // ever added.
            models.SelectedIndexChanged += delegate { if (!choosing && models.SelectedItem != null) { client.SelectModel(((ModelChoice)models.SelectedItem).Id); } };
            check = new Button(); check.Text = "Check pricing updates"; check.Dock = DockStyle.Fill; check.Height = 30; check.FlatStyle = FlatStyle.Flat; check.ForeColor = Color.White;
            // Refresh is followed by an immediate redraw, so the button text switches to
            // "Checking…" while client.IsChecking is true.
            check.Click += delegate { client.Refresh(); RefreshData(); };
            picker.Controls.Add(models, 0, 0); picker.Controls.Add(check, 1, 0); header.Controls.Add(picker);
            FlowLayoutPanel body = new FlowLayoutPanel();
            body.Dock = DockStyle.Fill; body.AutoScroll = true; body.FlowDirection = FlowDirection.TopDown; body.WrapContents = false;
            clock = Label("", Font, 30); transition = Label("", bold, 35); pending = Label("", Font, 42); timeline = new TimelineBarPanel();
            legend = Label("Green: off-peak · Red: peak · Blue: flat · Amber: unknown", Font, 32);
            // Fixed starting height; RefreshData resets it to fit the peak-window labels.
            blocks = new Panel(); blocks.Height = 220; blocks.Margin = new Padding(0, 0, 0, 12);
            prices = new TableLayoutPanel(); prices.Height = 150; prices.ColumnCount = 3; prices.BackColor = Color.FromArgb(28, 30, 36); prices.Padding = new Padding(10); prices.Margin = new Padding(0, 0, 0, 12);
            prices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46)); prices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27)); prices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27));
            note = Label("", Font, 72);
            LinkLabel source = new LinkLabel(); source.Text = "View official DeepSeek pricing"; source.AutoSize = true; source.LinkColor = Color.LightSkyBlue; source.Margin = new Padding(0,4,0,12);
            source.LinkClicked += delegate { OpenPricingPage(); };
            body.Controls.Add(clock); body.Controls.Add(transition); body.Controls.Add(pending);
            body.Controls.Add(Label("Next 24 hours · local clock labels", bold, 30)); body.Controls.Add(timeline); body.Controls.Add(legend);
            body.Controls.Add(Label("Upcoming peak pricing windows", bold, 32)); body.Controls.Add(blocks);
            body.Controls.Add(Label("USD per 1 million tokens", bold, 32)); body.Controls.Add(prices);
            body.Controls.Add(note); body.Controls.Add(source);
            // A top-down, non-wrapping FlowLayoutPanel does not stretch its children, so widths
            // are set by hand: a body 600 wide gives children 574 and block labels 566, never
            // below 480 and 440.
            body.SizeChanged += delegate {
                foreach (Control c in body.Controls) { c.Width = Math.Max(480, body.ClientSize.Width - 26); }
                foreach (Control c in blocks.Controls) { c.Width = Math.Max(440, body.ClientSize.Width - 34); }
            };
            root.Controls.Add(header, 0, 0); root.Controls.Add(body, 0, 1); Controls.Add(root);
            // The timer ticks on the UI thread; the direct call fills every label before the form
            // first appears.
            refreshTimer.Interval = 5000; refreshTimer.Tick += delegate { RefreshData(); }; refreshTimer.Start(); RefreshData();
        }
        /// <summary>
        /// Mono on Linux no longer hands a URL to the desktop's opener, so xdg-open is asked next.
        /// </summary>
        public static void OpenPricingPage()
        {
            // If both attempts throw, the error is swallowed and the click simply does nothing.
            try { Process.Start("https://api-docs.deepseek.com/quick_start/pricing/"); } catch { try { Process.Start("xdg-open", "https://api-docs.deepseek.com/quick_start/pricing/"); } catch { } }
        }

        /// <summary>
        /// Makes a fixed-height, non-autosizing label; its width comes from the body's resize
        /// handler.
        /// </summary>
        private Label Label(string text, Font font, int height)
        {
            return new Label { Text = text, Font = font, AutoSize = false, Height = height, Dock = DockStyle.Top, ForeColor = Color.LightGray, Margin = new Padding(0, 0, 0, 4) };
        }

        private static void ClearControls(Control container)
        {
            // Disposing a control removes it from its parent, so index 0 always reaches the next
            // child and the loop ends when the container is empty.
            while (container.Controls.Count > 0) { container.Controls[0].Dispose(); }
        }

        /// <summary>
        /// Called by the timer, the check button and the tray; reading the snapshot and the clock
        /// once keeps every line consistent with the same moment.
        /// </summary>
        public void RefreshData()
        {
            PolicySnapshot snap = client.Snapshot; DateTime now = DateTime.UtcNow;
            // policy is the version in force at now, which can differ from snap.Policy when a
            // pending policy has taken effect; a non-null problem replaces the normal subtitle.
            PricingPolicy policy = snap.Policy == null ? null : snap.Policy.At(now); ModelPrices current = snap.Model(now); RateState state = snap.State(now); string problem = snap.Problem(now);
            badge.Text = state == RateState.Peak ? "● PEAK PRICING" : state == RateState.Flat ? "● STANDARD PRICING" : state == RateState.OffPeak ? "● OFF-PEAK PRICING" : "● PRICING NEEDS ATTENTION";
            badge.ForeColor = IconGenerator.StateColor(state);
            // Off-peak and unknown states show the savings text; peak and flat show fixed wording.
            subtitle.Text = problem != null ? problem : current.Name + " · " + (state == RateState.Peak ? "Standard peak rates" : state == RateState.Flat ? "No scheduled discount" : snap.Savings(now));
            freshness.Text = snap.Freshness(now);
            // With a known download time, its local short date and time plus any message;
            // otherwise the message alone, or the saved-policy fallback.
            downloaded.Text = snap.DownloadedAtUtc.HasValue ? ("Feed downloaded: " + snap.DownloadedAtUtc.Value.ToLocalTime().ToString("g") + (snap.DownloadMessage == null ? "" : " · " + snap.DownloadMessage)) : (snap.DownloadMessage == null ? "Using saved policy; checking for updates" : snap.DownloadMessage);
            check.Text = client.IsChecking ? "Checking…" : "Check pricing updates";
            // China time is a fixed UTC+8 offset, so 14:30 UTC shows as 22:30.
            clock.Text = string.Format("Local {0:h:mm tt} · UTC {1:HH:mm} · China {2:HH:mm}", now.ToLocalTime(), now, now.AddHours(8));
            transition.Text = state == RateState.Unknown ? "Current rate cannot be confirmed" : DeepSeekSchedule.GetStatus(snap.Policy, now).TransitionDescription;
            // The pending line shows only before the pending policy's effective time, and hides
            // itself once that moment passes.
            // Visible reads false while the form is hidden, so the text follows the computed value.
            bool showPending = snap.Policy != null && snap.Policy.PendingPolicy != null && now < PricingPolicy.Utc(snap.Policy.PendingPolicy.EffectiveFromUtc);
            pending.Visible = showPending;
            // The effective time is converted to local time and shown in the full long-date
            // format.
            pending.Text = showPending ? "New pricing policy activates " + PricingPolicy.Utc(snap.Policy.PendingPolicy.EffectiveFromUtc).ToLocalTime().ToString("f") : "";
            // Invalidate forces the timeline to repaint with the new snapshot.
            timeline.Snapshot = snap; timeline.Invalidate(); legend.Text = state == RateState.Flat ? "Blue: standard pricing · No scheduled discount" : "Green: off-peak · Red: peak · Blue: flat · Amber: unknown";
            // For policy "p1", model "m1" and state Peak the key is "p1m1Peak"; "none" stands in
            // when no policy is in force.
            string key = (policy == null ? "none" : policy.PolicyId) + snap.SelectedModel + state.ToString();
            if (key != priceKey)
            {
                // Set before clearing because both Items.Clear and setting SelectedIndex can raise
                // SelectedIndexChanged.
                priceKey = key; choosing = true; models.Items.Clear();
                if (policy != null) { foreach (ModelPrices m in policy.Models) { models.Items.Add(new ModelChoice { Id = m.Id, Name = m.Name }); } }
                // The loop does not stop at a match, so a duplicated id selects its last
                // occurrence.
                int selected = -1; for (int i = 0; i < models.Items.Count; i++) { if (((ModelChoice)models.Items[i]).Id == snap.SelectedModel) { selected = i; } }
                // A selected model missing from the policy is appended as "(not listed)" so the
                // combo still shows it; Add returns the new index.
                if (selected < 0) { selected = models.Items.Add(new ModelChoice { Id = snap.SelectedModel, Name = snap.SelectedModel + " (not listed)" }); }
                models.SelectedIndex = selected; choosing = false; PopulatePrices(current, policy, state);
            }
            // The block labels are rebuilt on every refresh so their countdowns stay current.
            ClearControls(blocks);
            if (state == RateState.Peak || state == RateState.OffPeak)
            {
                int row = 0;
                foreach (PeakBlock block in DeepSeekSchedule.GetUpcomingPeakBlocks(snap.Policy, now, 4))
                {
                    // First line: a remaining-time countdown for the active block or time until
                    // start, with local weekday and times; second line: the same window in UTC.
                    Label label = Label(string.Format("{0}   {1:ddd h:mm tt} – {2:ddd h:mm tt} local\n{3:HH:mm}–{4:HH:mm} UTC", block.IsActiveNow ? "ACTIVE · " + DeepSeekSchedule.FormatDuration(block.TimeRemaining) + " left" : "In " + DeepSeekSchedule.FormatDuration(block.TimeUntilStart), block.StartLocal, block.EndLocal, block.StartUtc, block.EndUtc), Font, 48);
                    // Labels are placed by hand 54 pixels apart with height 48, so the third block
                    // starts at y=108 with a 6-pixel gap between blocks.
                    label.Dock = DockStyle.None; label.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top; label.BackColor = Color.FromArgb(36, 38, 46); label.Padding = new Padding(8, 3, 8, 3); label.SetBounds(0, row * 54, Math.Max(440, blocks.Width - 8), 48); blocks.Controls.Add(label); row++;
                }
            }
            else { blocks.Controls.Add(Label(state == RateState.Flat ? "No peak windows in this policy" : "Schedule withheld until the policy can be confirmed", Font, 30)); }
            // Flat and unknown show a single message 36 high; otherwise four blocks give 216, and
            // an empty list still gets 36.
            blocks.Height = (state == RateState.Flat || state == RateState.Unknown) ? 36 : Math.Max(36, blocks.Controls.Count * 54);
            // Unknown adds the policy's source message; holiday-exempt policies state the
            // calendar's end date, and other policies get a generic line.
            note.Text = state == RateState.Unknown ? "Displayed prices, if present, are historical reference values.\n" + (snap.Policy == null ? "" : snap.Policy.SourceMessage) : policy.HolidayExempt ? "Weekday peak windows follow the published schedule.\nChinese public holidays and all weekends are off-peak.\nHoliday calendar covers through " + policy.CalendarValidThrough + "." : "Rates follow the published policy shown above.";
            // The new icon is assigned before the old one is disposed, so the form never holds a
            // disposed icon.
            if (!iconState.HasValue || iconState.Value != state)
            {
                Icon icon = IconGenerator.CreateDollarIcon(state, 32);
                Icon old = ownedIcon;
                Icon = icon;
                ownedIcon = icon;
                iconState = state;
                if (old != null) { old.Dispose(); }
            }
        }

        /// <summary>
        /// Fills a 4-row by 3-column grid: a heading row, then cache-hit input, cache-miss input
        /// and output, taken from Values indexes 0, 1 and 2.
        /// </summary>
        private void PopulatePrices(ModelPrices model, PricingPolicy policy, RateState state)
        {
            // Layout is suspended so adding twelve cells triggers one layout pass instead of one
            // per cell.
            prices.SuspendLayout(); ClearControls(prices); prices.RowStyles.Clear(); prices.RowCount = 4;
            // Flat applies only when Mode is exactly "flat"; the comparison is case-sensitive.
            bool flat = policy != null && policy.Mode == "flat"; string suffix = state == RateState.Unknown ? " (historical)" : "";
            string[] labels = { "Input · cache hit", "Input · cache miss", "Output" };
            // In flat mode the peak heading is blank, because the conditional binds looser than
            // the concatenation.
            AddCell("Token type", 0, 0, true); AddCell((flat ? "Standard" : "Off-peak") + suffix, 1, 0, true); AddCell(flat ? "" : "Peak" + suffix, 2, 0, true);
            for (int i = 0; i < 3; i++)
            {
                // "0.######" drops trailing zeros, so 0.070 shows as $0.07 and 1 as $1; without a
                // model the columns read "—" and blank.
                AddCell(labels[i], 0, i + 1, false); AddCell(model == null ? "—" : "$" + (flat ? model.Standard : model.OffPeak).Values[i].ToString("0.######", CultureInfo.InvariantCulture), 1, i + 1, false); AddCell(model == null || flat ? "" : "$" + model.Peak.Values[i].ToString("0.######", CultureInfo.InvariantCulture), 2, i + 1, false);
            }
            prices.ResumeLayout();
        }
        private void AddCell(string text, int column, int row, bool heading)
        {
            prices.Controls.Add(new Label { Text = text, AutoSize = true, Font = heading ? bold : Font, ForeColor = Color.White, Margin = new Padding(3, 5, 3, 5) }, column, row);
        }
        /// <summary>
        /// base.Dispose releases child controls and components first; the form's own icon and the
        /// three fonts follow.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !resourcesDisposed)
            {
                resourcesDisposed = true;
                refreshTimer.Dispose();
                base.Dispose(disposing);
                if (ownedIcon != null) { ownedIcon.Dispose(); ownedIcon = null; }
                bold.Dispose();
                title.Dispose();
                Font.Dispose();
            }
            else { base.Dispose(disposing); }
        }
    }
}
