/*
 * Handles three areas of the Desk form: checking how well palette materials map to Hytale blocks,
 * finding and offering app updates, and measuring distances on the 2D plan grid. The confidence
 * label and review dialog read the blueprint `b` together with the `hytaleMatches` and
 * `hytaleVisuals` arrays, indexed by palette id. For updates, `LoadUpdateSettings` runs first and
 * fills `updateAddress`, `updateMessage` and `updatePreferences`; `CheckUpdates` then queries the
 * address on a worker thread and hands the result back to the UI thread for `ShowUpdates`.
 * Measuring keeps `measureA`, `measureB` and `measureHover` in source coordinates and converts
 * them to screen positions when drawing. Plan blocks are drawn through a bitmap cache that lives
 * from `BeginPlanTiles` to `EndPlanTiles`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading.Tasks;

partial class Desk : Form
{
    /// <summary>
    /// Shows the selected palette material's confidence in the side label. When no matches have
    /// been computed yet, it passes a null match to `MatchConfidence.Assess` instead of indexing
    /// `hytaleMatches`.
    /// </summary>
    private void UpdateMaterialConfidence()
    {
        if (b == null || SelectedId() < 0)
        {
            materialConfidence.Text = "Select a material to see its replacement confidence.";
            materialConfidence.ForeColor = StudioTheme.Muted;
            return;
        }
        int id = SelectedId();
        MatchConfidence confidence = MatchConfidence.Assess(b.Palette[id], hytaleMatches == null ? null : hytaleMatches[id]);
        materialConfidence.ForeColor = confidence.Color;
        materialConfidence.Text = confidence.Label.ToUpperInvariant() + "\n" + confidence.Detail;
    }

    /// <summary>
    /// Opens the modal review of uncertain replacements. With `automatic` true, it opens nothing
    /// when `MatchReviewIds` is empty. A manual call still opens the dialog, which then explains
    /// that nothing needs checking. Without connected Hytale textures, it shows a message instead.
    /// </summary>
    private void ReviewReplacements(bool automatic)
    {
        if (b == null) return;
        if (!HytaleAssets.Ensure(null)) { MessageBox.Show(this, "Connect your Hytale textures from Project to check replacements.", "Hytale textures needed"); return; }
        if (automatic && MatchReviewIds().Count == 0) return;
        using (StudioDialog dialog = new StudioDialog())
        {
            dialog.Text = "Review Hytale replacements";
            dialog.Size = new Size(900, 640);
            dialog.MinimumSize = new Size(760, 500);
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.BackColor = StudioTheme.Background;
            dialog.ForeColor = StudioTheme.Text;
            dialog.Font = Font;
            Label intro = new Label { Dock = DockStyle.Top, Height = 74, Padding = new Padding(18, 14, 18, 6), Text = "Replacement confidence\nReview uncertain choices first. Close matches can still differ between games." };
            StudioListBox list = new StudioListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 86, IntegralHeight = false, BorderStyle = BorderStyle.None, BackColor = StudioTheme.Card, ForeColor = StudioTheme.Text };
            Label detail = new Label { Dock = DockStyle.Bottom, Height = 84, Padding = new Padding(16, 8, 16, 8) };
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(16, 8, 0, 0) };
            StudioButton choose = new StudioButton { Text = "Compare replacements", AutoSize = true, Primary = true };
            StudioButton done = new StudioButton { Text = "Continue building", AutoSize = true, DialogResult = DialogResult.OK };
            actions.Controls.Add(choose);
            actions.Controls.Add(done);
            // Rebuilds the list after every successful replacement, because a new choice can
            // change which ids count as uncertain. The previous selection is restored by id, not
            // by index. It falls back to the main window's selected material the first time, when
            // the list has no selection.
            Action populate = delegate
            {
                int selected = list.SelectedItem is MaterialReviewItem ? ((MaterialReviewItem)list.SelectedItem).Id : SelectedId();
                // Suspending redraw keeps the list from repainting once for each cleared and added
                // item.
                list.BeginUpdate();
                list.Items.Clear();
                // Each item reads `hytaleMatches` and `hytaleVisuals` at the same id that
                // `MatchReviewIds` yields.
                foreach (int id in MatchReviewIds()) list.Items.Add(new MaterialReviewItem(id, b, hytaleMatches[id], hytaleVisuals[id]));
                for (int i = 0; i < list.Items.Count; i++)
                {
                    MaterialReviewItem option = (MaterialReviewItem)list.Items[i];
                    if (option.Id == selected) { list.SelectedIndex = i; break; }
                }
                list.EndUpdate();
                // Otherwise the detail text is set by SelectedIndexChanged when a selection is
                // restored; with nothing selected it no longer describes any item.
                if (list.SelectedIndex < 0) detail.Text = list.Items.Count == 0 ? "No materials are uncertain enough to need a check." : "";
                // Also covers the case where the restored selection is missing, because the
                // handler below only runs on an actual index change.
                choose.Enabled = list.SelectedIndex >= 0;
            };
            list.DrawItem += delegate(object s, DrawItemEventArgs e)
            {
                // Owner-draw can be asked to paint index -1, for example when the list is empty,
                // so such indexes are skipped.
                if (e.Index < 0 || e.Index >= list.Items.Count) return;
                Graphics g = e.Graphics;
                StudioTheme.PrepareGraphics(g);
                MaterialReviewItem item = (MaterialReviewItem)list.Items[e.Index];
                bool selected = (e.State & DrawItemState.Selected) != 0;
                Rectangle rect = new Rectangle(e.Bounds.Left + 1, e.Bounds.Top + 1, e.Bounds.Width - 2, e.Bounds.Height - 2);
                using (SolidBrush fill = new SolidBrush(selected ? Color.FromArgb(30, 114, 221, 192) : StudioTheme.Card)) g.FillRectangle(fill, rect);
                // Row layout for the 86-pixel item height: a 46×46 thumbnail at (12,11), a 72×18
                // confidence badge at x+72, and a text column at x+152 with lines at y+11, y+31,
                // y+50 and y+66 for the warning.
                StudioTheme.DrawSurface(g, new Rectangle(rect.X + 12, rect.Y + 11, 46, 46), 1f, StudioTheme.SurfaceGreen);
                // Without a texture image, the thumbnail falls back to the same plan tile drawn on
                // the grid.
                if (item.Image != null) g.DrawImage(item.Image, rect.X + 12, rect.Y + 11, 46, 46); else DrawPlanBlock(g, new Rectangle(rect.X + 12, rect.Y + 11, 46, 46), item.Id, 1f);
                using (SolidBrush badge = new SolidBrush(item.Confidence.Color)) g.FillRectangle(badge, rect.X + 72, rect.Y + 13, 72, 18);
                g.DrawString(item.Confidence.Label.ToUpperInvariant(), StudioTheme.Font(7.5f, FontStyle.Bold), Brushes.Black, rect.X + 80, rect.Y + 16);
                g.DrawString(item.Name, StudioTheme.Font(9.5f, FontStyle.Bold), Brushes.White, rect.X + 152, rect.Y + 11);
                using (SolidBrush muted = new SolidBrush(StudioTheme.Muted))
                {
                    g.DrawString(item.Match.ShortText, StudioTheme.Font(8f), muted, rect.X + 152, rect.Y + 31);
                    // Shows the texture's file name without its extension and with underscores
                    // turned into spaces, so `stone_bricks.png` reads "stone bricks".
                    g.DrawString(item.Texture == null ? "No close texture found" : Path.GetFileNameWithoutExtension(item.Texture.RelativePath).Replace('_', ' '), StudioTheme.Font(8f), muted, rect.X + 152, rect.Y + 50);
                }
                if (item.Warning) using (SolidBrush warning = new SolidBrush(StudioTheme.Warning)) g.DrawString("Uncommon blocks may browse standard terrain when Hytale lists them as heightmap blocks. Check guild and encounter layouts before building.", StudioTheme.Font(7.5f), warning, rect.X + 152, rect.Y + 66);
            };
            list.SelectedIndexChanged += delegate
            {
                MaterialReviewItem item = list.SelectedItem as MaterialReviewItem;
                choose.Enabled = item != null;
                // Builds the explanation under the list. The variant count picks singular or
                // plural wording, so 1 gives "texture variant was" and 3 gives "texture variants
                // were".
                if (item != null) detail.Text = item.Confidence.Detail + (item.Texture == null ? " There is no clear block-texture match, so the existing material is kept." : "\n" + item.Variants + " matching " + (item.Variants == 1 ? "texture variant was" : "texture variants were") + " found.") + (item.Warning ? "\nThis choice has a guild or terrain-placement warning and will ask for confirmation." : "");
            };
            choose.Click += delegate
            {
                MaterialReviewItem item = list.SelectedItem as MaterialReviewItem;
                // Refreshes only when `ChooseHytaleBlock` reports that a choice was made, so
                // cancelling the comparison leaves the list unchanged.
                if (item != null && ChooseHytaleBlock(item.Id, dialog)) populate();
            };
            // Controls are docked in reverse order of adding. The actions bar, added last, takes
            // the bottom edge first, with the detail label above it and the intro at the top. The
            // list host, added first, fills what remains.
            dialog.Controls.Add(new StudioListHost(list));
            dialog.Controls.Add(detail);
            dialog.Controls.Add(intro);
            dialog.Controls.Add(actions);
            // Escape triggers the continue button, which closes the dialog with OK.
            dialog.CancelButton = done;
            populate();
            dialog.ShowDialog(this);
        }
    }

    private string UpdatePreferencesPath
    {
        get { return Path.Combine(saveDir, "update-preferences.json"); }
    }

    private void InitializeUpdates(Control header)
    {
        // Starts hidden and is only shown after a check finds a release that has not been
        // dismissed.
        updateNotice = new StudioButton { Text = "Update available", AutoSize = true, Visible = false, Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(header.Width - 535, 21) };
        header.Controls.Add(updateNotice);
        // Keeps the notice 56 pixels from the header's right edge, measured from the button's
        // current width, whenever the header is resized.
        header.Resize += delegate { updateNotice.Location = new Point(header.Width - updateNotice.Width - 56, 21); };
        updateNotice.Click += delegate { ShowUpdates(); };
        Shown += delegate
        {
            // Waits 5 s after the form appears, then checks only when the preference allows it; the
            // timer is disposed when the form closes.
            StartupCheck check = new StartupCheck { delay = new System.Windows.Forms.Timer { Interval = 5000 }, owner = this };
            // The check object is unsubscribed through `FormClosed`, so its `Tick` and `Closed`
            // handlers share the same timer instance.
            check.delay.Tick += check.Tick;
            FormClosed += check.Closed;
            check.delay.Start();
        };
    }

    /// <summary>
    /// Rereads the update source shipped beside the executable and the user's preferences from
    /// `saveDir`. Any error in the source file leaves `updateAddress` empty and sets an explanatory
    /// `updateMessage`. If the preferences file is missing or larger than 4096 bytes, the current
    /// `updatePreferences` are kept. A read or parse error resets them to defaults, and a file that
    /// deserializes to null also gives defaults.
    /// </summary>
    private void LoadUpdateSettings()
    {
        string previousAddress = updateAddress;
        updateAddress = "";
        updateMessage = "";
        try
        {
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-source.json");
            if (File.Exists(source))
            {
                // An oversized source file is sent into the catch below, so it is reported the
                // same way as invalid JSON.
                if (new FileInfo(source).Length > 4096) throw new InvalidDataException();
                UpdateSource value = json.Deserialize<UpdateSource>(File.ReadAllText(source));
                // `ReleaseCheck.Https` turns the trimmed address into a Uri, and any exception it
                // throws ends in the invalid-connection message.
                if (value != null && !string.IsNullOrWhiteSpace(value.manifestUrl)) updateAddress = ReleaseCheck.Https(value.manifestUrl.Trim()).AbsoluteUri;
            }
        }
        catch { updateMessage = "The update connection is invalid. Download a fresh copy from the publisher."; }
        // When the address has changed, a release found at the old address is forgotten and its
        // notice hidden, so it is never offered under the new source.
        if (previousAddress != updateAddress)
        {
            availableRelease = null;
            if (updateNotice != null) updateNotice.Visible = false;
        }
        try { if (File.Exists(UpdatePreferencesPath) && new FileInfo(UpdatePreferencesPath).Length <= 4096) updatePreferences = json.Deserialize<UpdatePreferences>(File.ReadAllText(UpdatePreferencesPath)) ?? new UpdatePreferences(); }
        catch { updatePreferences = new UpdatePreferences(); }
    }

    /// <summary>
    /// Writes to a `.tmp` file first, then replaces or moves it onto the real name, so the
    /// preferences file is swapped as a whole. A failure is only recorded in `updateMessage` and is
    /// not shown here.
    /// </summary>
    private void SaveUpdatePreferences()
    {
        try { Directory.CreateDirectory(saveDir); string temp = UpdatePreferencesPath + ".tmp"; File.WriteAllText(temp, json.Serialize(updatePreferences)); if (File.Exists(UpdatePreferencesPath)) File.Replace(temp, UpdatePreferencesPath, null); else File.Move(temp, UpdatePreferencesPath); }
        catch { updateMessage = "Could not save the update preference."; }
    }

    /// <summary>
    /// Runs one release check at a time; `checkingUpdate` makes a second call return at once. With
    /// no address configured, a manual check opens the dialog to explain why, while an automatic
    /// one returns quietly. The lookup runs on a worker thread. Its continuation is marshalled back
    /// with `BeginInvoke`, so every field and control below is touched on the UI thread.
    /// </summary>
    private void CheckUpdates(bool manual)
    {
        if (checkingUpdate) return;
        LoadUpdateSettings();
        if (string.IsNullOrEmpty(updateAddress))
        {
            if (manual) ShowUpdates();
            return;
        }
        checkingUpdate = true;
        // The worker captures this local copy, so later changes to `updateAddress` cannot change
        // which address is queried.
        string address = updateAddress;
        Task.Factory.StartNew<ReleaseInfo>(delegate { return ReleaseCheck.Check(address); }).ContinueWith(delegate(Task<ReleaseInfo> task)
        {
            BeginInvoke((Action)delegate
            {
                checkingUpdate = false;
                // A faulted task leaves `availableRelease` as it was and only replaces the
                // message.
                if (task.Exception != null)
                {
                    updateMessage = ReleaseCheck.Friendly(task.Exception);
                    if (manual) ShowUpdates();
                    return;
                }
                availableRelease = task.Result;
                // A null result means the check found no newer release.
                updateMessage = availableRelease == null ? "You’re up to date." : "Version " + availableRelease.version + " is ready to download.";
                updateNotice.Visible = !updatePreferences.Dismissed(availableRelease);
                // An automatic check opens the dialog only for a release the user has not
                // dismissed. A manual check always opens it.
                if (manual || !updatePreferences.Dismissed(availableRelease)) ShowUpdates();
            });
        });
    }

    /// <summary>The download address of the release, as UpdateDialog opens it; null without a release.</summary>
    private static string SourceDownloadAddress(ReleaseInfo release) { return release == null ? null : ReleaseCheck.Https(release.downloadUrl).AbsoluteUri; }

    /// <summary>
    /// Builds the modal updates dialog from the current `availableRelease`, `updateAddress` and
    /// `updateMessage`. Settings are loaded here only when neither the address nor the message has
    /// been set yet, which is the case when no load has filled them.
    /// </summary>
    private void ShowUpdates()
    {
        if (string.IsNullOrEmpty(updateAddress) && string.IsNullOrEmpty(updateMessage)) LoadUpdateSettings();
        using (StudioDialog dialog = new StudioDialog())
        {
            dialog.Text = "Citadel Desk updates"; dialog.ClientSize = new Size(630, 460); dialog.MinimumSize = new Size(646, 499); dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.BackColor = StudioTheme.Background; dialog.ForeColor = StudioTheme.Text; dialog.Font = Font;
            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22) };
            Label title = new Label { Dock = DockStyle.Top, Height = 44, Font = new Font(Font.FontFamily, 19, FontStyle.Bold), Text = availableRelease == null ? "Citadel Desk " + AppRelease.Version : "Version " + availableRelease.version + " is available" };
            // With no address, it shows the load error if there is one, otherwise the
            // not-connected hint. With an address, it shows the last check message if there is
            // one, otherwise the installed-version line.
            Label state = new Label { Dock = DockStyle.Top, Height = 60, ForeColor = StudioTheme.Muted, Text = string.IsNullOrEmpty(updateAddress) ? (updateMessage.Length > 0 ? updateMessage : "Updates haven’t been connected for this release. Check the page where you downloaded the app.") : updateMessage.Length > 0 ? updateMessage : "Installed version: 1.5.2" };
            // Release notes are first reduced to `\n` and then expanded to `\r\n`, because the
            // multiline TextBox only breaks on `\r\n`. Converting in two steps keeps existing
            // `\r\n` pairs from becoming `\r\r\n`.
            TextBox notes = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = StudioTheme.Card, ForeColor = StudioTheme.Text, Text = availableRelease == null ? "Updates keep your saved progress.\r\n\r\nWhen a new version is available, download its ZIP, close Citadel Desk, and replace the app files in your existing folder. Keep your data folder." : availableRelease.releaseNotes.Replace("\r\n", "\n").Replace("\n", "\r\n") };
            StudioToggle automatic = new StudioToggle { Text = "Check when the app starts", Dock = DockStyle.Bottom, Height = 40, Checked = updatePreferences.CheckOnStartup };
            // The preference is saved as soon as the toggle changes, with no separate confirm
            // step.
            automatic.CheckedChanged += delegate { updatePreferences.CheckOnStartup = automatic.Checked; SaveUpdatePreferences(); };
            Label adminHelp = new Label { Dock = DockStyle.Bottom, Height = 47, ForeColor = StudioTheme.Muted, Text = "Checking contacts the publisher’s update address. Your builds and progress are not sent. Downloads open in your browser." };
            body.Controls.Add(notes); body.Controls.Add(state); body.Controls.Add(title); body.Controls.Add(adminHelp); body.Controls.Add(automatic);
            dialog.Controls.Add(body);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(22,10,0,0) };
            // Disabled while a check is running or when there is no address to query.
            StudioButton check = new StudioButton { Text = checkingUpdate ? "Checking…" : "Check now", AutoSize = true, Enabled = !checkingUpdate && !string.IsNullOrEmpty(updateAddress) };
            check.Click += new UpdateDialog { dialog = dialog, owner = this }.CheckAgain;
            StudioButton download = new StudioButton { Text = "Download update", Primary = true, AutoSize = true, Visible = availableRelease != null };
            download.Click += delegate
            {
                string address = SourceDownloadAddress(availableRelease);
                if (availableRelease == null || string.IsNullOrEmpty(address)) return;
                // On .NET Framework, starting a URL opens it with the default handler. Any failure
                // is reported in a warning box owned by the dialog.
                try { Process.Start(address); } catch { MessageBox.Show(dialog, "Could not open the download address.", "Download unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            StudioButton close = new StudioButton { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
            actions.Controls.Add(check); actions.Controls.Add(download); actions.Controls.Add(close);
            dialog.Controls.Add(actions); dialog.CancelButton = close; dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Returns a new bitmap the caller owns. It prefers the embedded `brand.png`. Copying into `new
    /// Bitmap` matters because an image loaded with `Image.FromStream` needs its stream to stay
    /// open, and this stream is disposed. Without that resource, it falls back to a 32×32 bitmap of
    /// the embedded icon.
    /// </summary>
    private static Image BrandImage()
    {
        using (var resource = typeof(Desk).Assembly.GetManifestResourceStream("brand.png")) if (resource != null) using (Image image = Image.FromStream(resource)) return new Bitmap(image);
        using (Icon icon = new Icon(typeof(Desk).Assembly.GetManifestResourceStream("CitadelDesk.ico"), 32, 32)) return icon.ToBitmap();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Passes `dark = 1` as a 4-byte int for window attribute 20. Any exception is swallowed so
        // that creating the handle never fails over the title-bar styling.
        try { int dark = 1; DwmSetWindowAttribute(Handle, 20, ref dark, 4); } catch { }
    }

    /// <summary>
    /// Turns measuring on or off; it is forced off when no blueprint is loaded. Turning it on
    /// switches to view 0 and clears the other grid tools first: tool mode, anchor, section
    /// picking, check mode and the connected toggle. This way only measuring reacts to clicks.
    /// Either way, the points are reset and the button and navigation are refreshed.
    /// </summary>
    private void SetMeasuring(bool enabled)
    {
        if (b == null) enabled = false;
        if (enabled)
        {
            mode.SelectedIndex = 0;
            toolMode = "";
            toolAnchor = null;
            selectingSection = false;
            sectionA = sectionHover = null;
            checkMode.Checked = false;
            // `syncingToolSwitches` is true only while this code sets the toggle, and is lowered
            // right after.
            if (connectedToggle != null) { syncingToolSwitches = true; connectedToggle.Checked = false; syncingToolSwitches = false; }
            ClearConnectedHover();
        }
        measuring = enabled;
        ResetMeasurement();
        UpdateMeasureButton();
        RefreshNavigationUi();
        if (enabled) status.Text = "Measure · click two points, including empty grid cells. Right-drag to pan; Escape clears.";
    }

    private void InitializeMeasure()
    {
        measureButton = (StudioButton)Add(mode.Parent, "Measure", delegate { SetMeasuring(!measuring); });
        Hint(measureButton, "Measure between two cells in the 2D grid. Right-drag to pan. Escape clears the measurement.");
        // Check mode and measuring exclude each other. Turning check mode on cancels any
        // half-picked section and ends a running measurement.
        checkMode.CheckedChanged += delegate
        {
            if (checkMode.Checked)
            {
                selectingSection = false;
                sectionA = sectionHover = null;
            }
            if (checkMode.Checked && measuring)
            {
                measuring = false;
                ResetMeasurement();
                UpdateMeasureButton();
            }
        };
        // Removes the hover preview line when the pointer leaves the view.
        view.MouseLeave += delegate { measureHover = null; view.Invalidate(); };
        KeyDown += delegate(object s, KeyEventArgs e)
        {
            // Escape clears the points but leaves measuring on, and only while view 0 is shown.
            if (e.KeyCode == Keys.Escape && measuring && mode.SelectedIndex == 0) { ResetMeasurement(); e.Handled = true; }
        };
    }

    private void UpdateMeasureButton()
    {
        if (measureButton == null) return;
        measureButton.Primary = measuring;
        measureButton.Text = measuring ? "Measuring" : "Measure";
        // The button only appears in view 0, which is the only view where measuring clicks are
        // accepted.
        measureButton.Visible = mode.SelectedIndex == 0;
        view.Cursor = measuring ? Cursors.Cross : Cursors.Default;
        measureButton.Invalidate();
        RefreshNavigationUi();
    }

    private void ResetMeasurement()
    {
        ClearConnectedHover();
        measureA = measureB = measureHover = null;
        HideBlockTip();
        view.Invalidate();
    }

    /// <summary>
    /// Converts a mouse position to a blueprint cell in source coordinates. It divides the offset
    /// from the grid origin by the cell size and rounds down. For example, with `ox` 10 and cell 8,
    /// `mouse.X` 35 gives floor(25/8) = 3. `Math.Floor` makes points left of the origin give -1
    /// instead of 0. Cells outside the rotated `RW`×`RL` area are rejected before `ToOriginal`
    /// undoes the rotation.
    /// </summary>
    private bool MeasurementPoint(Point mouse, out Point source)
    {
        source = Point.Empty;
        if (b == null || cell <= 0 || mode.SelectedIndex != 0) return false;
        int x = (int)Math.Floor((mouse.X - ox) / cell), z = (int)Math.Floor((mouse.Y - oy) / cell);
        if (x < 0 || z < 0 || x >= RW || z >= RL) return false;
        int sx, sz;
        ToOriginal(x, z, out sx, out sz);
        source = new Point(sx, sz);
        return true;
    }

    /// <summary>
    /// Same conversion as `MeasurementPoint`, but without the bounds check. Clicks beyond the
    /// blueprint still give coordinates, so empty space around it can be measured.
    /// </summary>
    private bool MeasurementGridPoint(Point mouse, out Point source)
    {
        source = Point.Empty;
        if (b == null || mode.SelectedIndex != 0 || cell <= 0) return false;
        int x = (int)Math.Floor((mouse.X - ox) / cell), z = (int)Math.Floor((mouse.Y - oy) / cell);
        int sx, sz;
        ToOriginal(x, z, out sx, out sz);
        source = new Point(sx, sz);
        return true;
    }

    private void MeasureClick(Point mouse)
    {
        Point p;
        if (!MeasurementGridPoint(mouse, out p)) return;
        // Clicks cycle between points: the first sets A, the second sets B, and a third starts a
        // new measurement from that cell as A.
        if (!measureA.HasValue || measureB.HasValue) { measureA = p; measureB = null; }
        else measureB = p;
        measureHover = p;
        HideBlockTip();
        view.Invalidate();
    }

    /// <summary>
    /// Returns whether measuring took the move. When it is off, it returns false and changes
    /// nothing.
    /// </summary>
    private bool MeasureMove(Point mouse)
    {
        if (!measuring) return false;
        Point p;
        measureHover = MeasurementGridPoint(mouse, out p) ? (Point?)p : null;
        HideBlockTip();
        view.Invalidate();
        return true;
    }

    /// <summary>
    /// Maps a source cell to the screen center of its rotated grid cell. For example, with rotation
    /// 1, `b.L` 20 and p (3,5), the view cell is x = 20-1-5 = 14 and z = 3. That centers at `ox` +
    /// 14.5·cell. Any rotation value other than 0, 1 or 2 takes the last branch.
    /// </summary>
    private PointF MeasurementScreen(Point p)
    {
        int x, z;
        if (rotation == 0) { x = p.X; z = p.Y; }
        else if (rotation == 1) { x = b.L - 1 - p.Y; z = p.X; }
        else if (rotation == 2) { x = b.W - 1 - p.X; z = b.L - 1 - p.Y; }
        else { x = p.Y; z = b.W - 1 - p.X; }
        return new PointF(ox + (x + 0.5f) * cell, oy + (z + 0.5f) * cell);
    }

    private void DrawGraphGrid(Graphics g, Size size, int u0, int u1, int v0, int v1)
    {
        if (!grid.Checked || cell <= 0) return;
        // The range parameters are overwritten with the visible cell range, so the values passed
        // in are not used.
        u0 = (int)Math.Floor(-ox / cell); u1 = (int)Math.Ceiling((size.Width - ox) / cell);
        v0 = (int)Math.Floor(-oy / cell); v1 = (int)Math.Ceiling((size.Height - oy) / cell);
        // Picks a line spacing of at least 6 pixels. Cell 3 gives step 5, which is 15 px apart.
        // Cell 0.5 starts at 10, which is only 5 px, so it doubles to 20.
        int step = cell >= 6 ? 1 : cell >= 1.2f ? 5 : 10;
        while (cell * step < 6) step *= 2;
        SmoothingMode mode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.None;
        using (Pen normal = new Pen(Color.FromArgb(48, 145, 205, 209)))
        using (Pen major = new Pen(Color.FromArgb(105, 137, 205, 204)))
        {
            // Every tenth coordinate is drawn with the brighter major pen. In C#, -10 % 10 is 0,
            // so negative multiples of 10 count as major too.
            for (int x = u0 / step * step; x <= u1; x += step) g.DrawLine(x % 10 == 0 ? major : normal, ox + x * cell, oy + v0 * cell, ox + x * cell, oy + v1 * cell);
            for (int z = v0 / step * step; z <= v1; z += step) g.DrawLine(z % 10 == 0 ? major : normal, ox + u0 * cell, oy + z * cell, ox + u1 * cell, oy + z * cell);
        }
        // Labels sit at least 65 pixels apart. For example, cell 2 takes `labelStep` from 10 to
        // 20, 40, then 80, since 40·2 = 80 is at least 65.
        int labelStep = 10;
        while (labelStep * cell < 65) labelStep *= 2;
        using (Font small = new Font("Segoe UI Variable Text", 8f))
        using (SolidBrush plate = new SolidBrush(Color.FromArgb(210, 12, 18, 25)))
        using (SolidBrush text = new SolidBrush(StudioTheme.Muted))
        {
            // Rounds the first label up to a multiple of `labelStep`. For example, `u0` 13 with
            // step 10 starts at 20. Column labels sit on a fixed row at y 34.
            for (int x = (u0 + labelStep - 1) / labelStep * labelStep; x < u1; x += labelStep)
            {
                float sx = ox + x * cell;
                g.FillRectangle(plate, sx + 2, 34, 38, 17);
                g.DrawString(x.ToString(), small, text, sx + 4, 34);
            }
            for (int z = (v0 + labelStep - 1) / labelStep * labelStep; z < v1; z += labelStep)
            {
                float sy = oy + z * cell;
                // Row labels above y 58 are skipped so they do not overlap the column labels.
                if (sy < 58) continue;
                g.FillRectangle(plate, 2, sy + 2, 38, 17);
                g.DrawString(z.ToString(), small, text, 4, sy + 2);
            }
        }
        g.SmoothingMode = mode;
    }

    private void DrawMeasurement(Graphics g, Size size)
    {
        if (!measuring) return;
        string title = "Click the first cell";
        string detail = "Then click a second cell. Empty spaces can be measured too.";
        string instruction = "Right-drag to pan  ·  Escape to clear";
        // The end point is the locked second point, or otherwise the cell under the pointer, which
        // gives a live preview.
        Point? end = measureB.HasValue ? measureB : measureHover;
        if (measureA.HasValue)
        {
            title = "Click the second cell";
            if (end.HasValue)
            {
                Point start = measureA.Value, finish = end.Value;
                BlockDistance result = BlockDistance.From(start, finish);
                title = result.Aligned ? (result.Span + "-block span") : ("X: " + result.DX + " blocks   ·   Z: " + result.DZ + " blocks");
                detail = result.Aligned ? (result.Apart + " blocks apart  ·  " + result.Between + " cells between") : ("Direct: " + result.Direct.ToString("0.##") + " blocks  ·  Grid path: " + result.Apart + " steps");
                if (result.Aligned)
                {
                    int occupied = 0;
                    // Counts solid cells strictly between the two points on the current layer `Y`,
                    // so the endpoints are not counted. Each step moves one cell by the sign of
                    // the difference. On an aligned line, one sign is 0, so that coordinate stays
                    // fixed. For example, (2,5) to (6,5) checks x = 3, 4 and 5.
                    for (int i = 1; i < result.Apart; i++)
                    {
                        int x = start.X + Math.Sign(finish.X - start.X) * i, z = start.Y + Math.Sign(finish.Y - start.Y) * i;
                        if (b.Solid(b.At(x, Y, z))) occupied++;
                    }
                    detail += "\nBetween: " + (result.Between - occupied) + " empty  ·  " + occupied + " occupied";
                }
                instruction = (measureB.HasValue ? "Click again for a new measurement" : "Click to lock this measurement") + "  ·  Esc clears";
                // Named `b2` because `b` already names the blueprint field used above.
                PointF a = MeasurementScreen(start), b2 = MeasurementScreen(finish);
                SmoothingMode edge = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
                // Draws a dark, wider stroke under the accent line so it stands out on any tile.
                // Unaligned pairs also get a dashed path that runs along X to the elbow (finish.X,
                // start.Y) and then along Z.
                using (Pen shadow = new Pen(Color.FromArgb(220, 7, 18, 24), 5)) using (Pen pen = new Pen(StudioTheme.Accent, 2)) { g.DrawLine(shadow, a, b2); g.DrawLine(pen, a, b2); if (!result.Aligned) { pen.DashStyle = DashStyle.Dash; PointF elbow = MeasurementScreen(new Point(finish.X, start.Y)); g.DrawLines(pen, new[] { a, elbow, b2 }); } }
                // Highlights both end cells with a filled, outlined square one cell wide and a
                // white dot at the center.
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(70, 109, 213, 190))) using (Pen pen = new Pen(StudioTheme.Accent, 2)) foreach (PointF p in new[] { a, b2 }) { g.FillRectangle(fill, p.X - cell / 2, p.Y - cell / 2, cell, cell); g.DrawRectangle(pen, p.X - cell / 2, p.Y - cell / 2, cell, cell); g.FillEllipse(Brushes.White, p.X - 3, p.Y - 3, 6, 6); }
                g.SmoothingMode = edge;
            }
        }
        // Raises the card while the materials rail is visible. The lift is 124 px at progress 0
        // and 0 at progress 1, so a progress of 0.5 gives 62.
        int lift = materialsRail != null && materialsRail.Visible ? (int)Math.Round(124 * (1 - materialsSlide.Progress)) : 0;
        // The card's top is kept at y 60 or lower, and its width is capped at 440 and narrows with
        // small views.
        RectangleF card = new RectangleF(112, Math.Max(60, size.Height - 144 - lift), Math.Min(440, size.Width - 150), 100);
        using (GraphicsPath path = StudioTheme.Round(card, 9))
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(242, 24, 35, 44)))
        using (Pen edge = new Pen(Color.FromArgb(75, 121, 121)))
        {
            g.FillPath(fill, path); g.DrawPath(edge, path);
        }
        using (Font bold = new Font("Segoe UI Variable Text", 11, FontStyle.Bold))
        using (Font small = new Font("Segoe UI Variable Text", 9))
        using (Font tiny = new Font("Segoe UI Variable Text", 8))
        using (SolidBrush text = new SolidBrush(StudioTheme.Text))
        using (SolidBrush muted = new SolidBrush(StudioTheme.Muted))
        {
            g.DrawString(title, bold, text, card.X + 12, card.Y + 9);
            g.DrawString(detail, small, text, card.X + 12, card.Y + 33);
            g.DrawString(instruction, tiny, muted, card.X + 12, card.Y + 77);
        }
    }

    private bool PartialPlan(int id)
    {
        // Because `&&` binds tighter than `||`, the block counts as partial if any one of these
        // holds: a stairs placement, a partial shape, or a Hytale model. Null tables are skipped.
        return placement != null && placement[id].Kind == "stairs" || blockShapes != null && blockShapes[id].Partial ||
            (hytaleVisuals != null && hytaleVisuals[id] != null && hytaleVisuals[id].Model != null);
    }

    /// <summary>
    /// Starts a tile cache for one cell size, rounded up to at least 1 pixel. Any previous cache is
    /// disposed first. Above 128 pixels no cache is made, and `DrawPlanBlock` draws each block
    /// directly.
    /// </summary>
    private void BeginPlanTiles(float size)
    {
        EndPlanTiles();
        planTileSize = Math.Max(1, (int)Math.Ceiling(size));
        if (planTileSize <= 128) planTiles = new Dictionary<long, Bitmap>();
    }

    private void EndPlanTiles()
    {
        // Every cached bitmap is disposed. Later draws go uncached until `BeginPlanTiles` runs
        // again.
        if (planTiles == null) return;
        foreach (Bitmap tile in planTiles.Values) tile.Dispose();
        planTiles = null;
    }

    private void DrawPlanBlock(Graphics g, RectangleF rect, int id, float opacity = 1f)
    {
        if (planTiles == null) { DrawPlanBlockRaw(g, rect, id, opacity); return; }
        // Puts the id in the high 32 bits and the raw bits of the opacity float in the low 32
        // bits, so the same id at 1f and 0.5f gets separate tiles. The `uint` cast stops a
        // negative bit pattern from sign-extending over the id bits.
        long key = ((long)id << 32) | (uint)BitConverter.ToInt32(BitConverter.GetBytes(opacity), 0);
        Bitmap tile;
        if (!planTiles.TryGetValue(key, out tile))
        {
            // Premultiplied ARGB makes repeated `DrawImage` calls of these tiles cheaper to blend.
            tile = new Bitmap(planTileSize, planTileSize, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics tileGraphics = Graphics.FromImage(tile))
            {
                tileGraphics.PixelOffsetMode = PixelOffsetMode.Half;
                DrawPlanBlockRaw(tileGraphics, new RectangleF(0, 0, planTileSize, planTileSize), id, opacity);
            }
            planTiles[key] = tile;
        }
        // The tile is up to one pixel larger than `rect` because of the ceiling. Nearest-neighbor
        // sampling with half-pixel offset keeps the scaled tile sharp, with no blurred edges.
        // These modes are left set on the caller's Graphics.
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(tile, rect, new RectangleF(0, 0, tile.Width, tile.Height), GraphicsUnit.Pixel);
    }
}
