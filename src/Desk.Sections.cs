/*
 * Adds build sections to the desk form: a named, inclusive X/Y/Z box that, once active, narrows
 * the scene, the block counts, the progress display and the layer range to that box. ActiveSection
 * looks up state.ActiveSectionId on every call. sectionScene, cachedSection, sectionTotals and
 * sectionLayerTotals are lazy caches that ValidateSections and SetSection clear whenever the scope
 * changes. Progress stays build-wide: whole layers are kept in state.Done and single blocks in
 * checkedBlocks as linear indices x + z*W + y*W*L, so section actions tick or untick blocks
 * without touching marks outside the box. The same class part also holds the Hytale asset dialog,
 * the stair plan overlay, the view-distance menu and the material confidence label.
 */
using System; using System.Collections.Generic; using System.IO; using System.Windows.Forms; using System.Drawing; using System.Drawing.Drawing2D; using System.Linq;

internal partial class Desk : Form
{
    /// <summary>
    /// Shows the connection dialog even when Ensure already succeeded, and returns whether the
    /// assets are connected when it closes. A successful connection stores the archive path in
    /// saveDir.
    /// </summary>
    bool ConnectHytaleAssets()
    {
        bool connected = HytaleAssets.Ensure(null);
        using (StudioDialog dialog = new StudioDialog { Text = "Connect Hytale textures", Size = new Size(760, 510), MinimumSize = new Size(650, 460), StartPosition = FormStartPosition.CenterParent, BackColor = BackColor, ForeColor = ForeColor, Font = Font })
        {
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(22) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            Label status = new Label { Dock = DockStyle.Fill, Font = new Font(Font, FontStyle.Bold) };
            TextBox location = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, TabStop = false, Multiline = true, BackColor = StudioTheme.Card, ForeColor = ForeColor, BorderStyle = BorderStyle.None };
            // The closure reads the captured connected variable, so a successful pick updates the
            // status text. The location shows the connected archive, or why the last choice failed.
            Action refresh = delegate { status.Text = connected ? "✓ Hytale textures connected" : "Hytale textures are not connected"; location.Text = connected && HytaleAssets.Error == null ? HytaleAssets.ArchivePath : HytaleAssets.Error ?? ""; };
            Label help = new Label
            {
                Dock = DockStyle.Fill,
                TabStop = false,
                AutoSize = false,
                BackColor = BackColor,
                ForeColor = ForeColor,
                Text = "Citadel Desk reads textures and block icons from your own installed Hytale game. You only need to connect it once.\r\n\r\n1. Install or update Hytale through its launcher.\r\n" +
                "2. The usual installation is detected automatically. If it is not found, click Choose Assets.zip below.\r\n" +
                "3. In your Hytale folder, open install → release → package → game → latest, then select Assets.zip. Do not extract it.\r\n\r\nTypical location:\r\n%APPDATA%\\Hytale\\install\\release\\package\\game\\latest\\Assets.zip\r\n\r\n" +
                "For a custom installation, browse to that installation's game folder. This connects the base game assets, not an arbitrary mod texture-pack ZIP. Your game files are only read, never changed."
            };
            refresh();
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(18, 8, 0, 0) };
            StudioButton choose = new StudioButton { Text = "Choose Assets.zip…", AutoSize = true };
            StudioButton open = new StudioButton { Text = "Open Hytale folder", AutoSize = true };
            // The button text is chosen once, from the state at the moment the dialog opens.
            StudioButton done = new StudioButton { Text = connected ? "Done" : "Set up later", AutoSize = true, DialogResult = DialogResult.OK };
            buttons.Controls.Add(choose);
            buttons.Controls.Add(open);
            buttons.Controls.Add(done);
            choose.Click += delegate
            {
                using (OpenFileDialog picker = new OpenFileDialog { Title = "Choose the Hytale Assets.zip", Filter = "Hytale assets (Assets.zip)|Assets.zip|ZIP archives (*.zip)|*.zip" })
                    if (picker.ShowDialog(dialog) == DialogResult.OK) { if (HytaleAssets.ChoosePath(picker.FileName)) connected = true; refresh(); }
            };
            open.Click += delegate { HytaleAssets.OpenFolder(); };
            layout.Controls.Add(status, 0, 0);
            layout.Controls.Add(help, 0, 1);
            layout.Controls.Add(location, 0, 2);
            dialog.Controls.Add(layout);
            dialog.Controls.Add(buttons);
            // Escape closes the dialog through the same button as Done, so both ways out reach the
            // save step below.
            dialog.CancelButton = done;
            dialog.ShowDialog(this);
        }
        // The path is written only when connected is true, so a dialog that is dismissed
        // unconnected never overwrites an earlier saved path.
        if (connected) { Directory.CreateDirectory(saveDir); File.WriteAllText(Path.Combine(saveDir, "hytale-assets-path.txt"), HytaleAssets.ArchivePath);
        }
        return connected;
    }

    /// <summary>
    /// Draws the top view of a stairs block as four quadrants, using the occupancy of the upper
    /// half, or of the lower half when the stairs are upside down. Lines mark the borders between
    /// filled and empty quadrants. Nothing is drawn when there is no placement data, when the block
    /// is not stairs, or when rect is narrower than 6 pixels.
    /// </summary>
    void DrawStairPlan(Graphics g, RectangleF rect, int id, float opacity)
    {
        if (placement == null || placement[id].Kind != "stairs" || rect.Width < 6)
            return;
        BlockPlacement p = placement[id];
        bool inverted = p.Position == "upside down";
        int highLayer = inverted ? 0 : 1;
        bool[,] filled = new bool[2, 2];
        // filled[x, z] is indexed with x first; the loops below use the same order when they
        // compare neighbours.
        for (int z = 0; z < 2; z++)
            for (int x = 0; x < 2; x++)
                filled[x, z] = FlyView.Filled(p, x, highLayer, z);
        // Saving the graphics state lets the Restore at the end undo the SmoothingMode change, so
        // later drawing keeps its own settings.
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.None;
        for (int zi = 0; zi < 2; zi++)
            for (int xi = 0; xi < 2; xi++)
                {
                    // Each quadrant is a half-block box, rotated with the view, whose footprint is
                    // a fraction of the block. It is scaled into rect; for example, with rotation
                    // 0 the quadrant xi=1, zi=0 covers the right half of the top row.
                    RectangleF cell = BlockShape.Footprint(new ShapeBox(xi * 0.5f, 0, zi * 0.5f, 0.5f, 1, 0.5f), rotation);
                    RectangleF r = new RectangleF(rect.X + cell.X * rect.Width,
                        rect.Y + cell.Y * rect.Height,
                        cell.Width * rect.Width,
                        cell.Height * rect.Height);
                    // opacity scales every alpha. At 1, filled quadrants get a faint white of
                    // alpha 30 and empty ones a dark tint of alpha 115.
                    using (SolidBrush fill = new SolidBrush(filled[xi, zi] ? Color.FromArgb((int)(30 * opacity), 255, 255, 255) : Color.FromArgb((int)(115 * opacity), 9, 17, 24)))
                        g.FillRectangle(fill, r);
                }
        Color accent = inverted ? Color.FromArgb(255, 195, 96) : StudioTheme.Accent;
        // Pen widths follow the cell size but have floors of 2 and 1 pixels, so the lines stay
        // visible on small cells.
        using (Pen backShadow = new Pen(Color.FromArgb((int)(225 * opacity), 8, 16, 23), Math.Max(2f, rect.Width * 0.085f)))
        using (Pen edge = new Pen(Color.FromArgb((int)(255 * opacity), accent), Math.Max(1f, rect.Width * 0.035f)))
        {
            // Upside-down stairs get a dashed line only from 18 pixels wide, where the dashes can
            // still be told apart.
            if (inverted && rect.Width >= 18) edge.DashStyle = DashStyle.Dash;
            Action<float, float, float, float> line = delegate (float x0, float z0, float x1, float z1)
            {
                PointF a = StairPoint(rect, x0, z0);
                PointF c = StairPoint(rect, x1, z1);
                g.DrawLine(backShadow, a, c);
                g.DrawLine(edge, a, c);
            };
            // A border is drawn only where a quadrant differs from the quadrant in column 0 of its
            // row (a vertical line at x = 0.5) or from the quadrant in row 0 of its column (a
            // horizontal line at z = 0.5). Only x=1 or z=1 can differ, so each inner half-edge is
            // drawn at most once.
            for (int z = 0; z < 2; z++)
                for (int x = 0; x < 2; x++)
                    {
                        if (filled[x, z] != filled[0, z]) line(.5f, z * .5f, .5f, (z + 1) * .5f);
                        if (filled[x, z] != filled[x, 0]) line(x * .5f, .5f, (x + 1) * .5f, .5f);
                    }
        }
        // The inset of 0.6 pixels keeps the outline stroke inside rect.
        using (Pen outline = new Pen(Color.FromArgb((int)(180 * opacity), accent), Math.Max(1f, rect.Width * 0.025f)))
        g.DrawRectangle(outline, rect.X + .6f, rect.Y + .6f, rect.Width - 1.2f, rect.Height - 1.2f);
        g.Restore(state);
    }

    /// <summary>
    /// Maps a point given in block fractions (0 to 1 on x and z) through the current view rotation
    /// and into pixel coordinates inside rect.
    /// </summary>
    PointF StairPoint(RectangleF rect, float x, float z)
    {
        PointF local = BlockPlacement.RotatePlanPoint(new PointF(x, z), rotation);
        return new PointF(rect.X + local.X * rect.Width, rect.Y + local.Y * rect.Height);
    }

    void InitializeDistance()
    {
        // The button starts hidden in ghost's container; InitializeSections later moves it into
        // the extra tool row.
        distanceButton = (StudioButton)Add(ghost.Parent, "Distance: All", DistanceMenu);
        distanceButton.Visible = false;
    }

    void DistanceMenu()
    {
        StudioMenu menu = new StudioMenu();
        // 0 stands for no distance limit and is shown as "All distances".
        int[] values = new[] { 64, 128, 256, 512, 0 };
        foreach (int value in values)
        {
            // Each loop pass declares its own value, so every menu item's delegate sets the
            // distance listed on that item.
            ToolStripMenuItem item = (ToolStripMenuItem)menu.Items.Add(value == 0 ? "All distances" : value + " blocks", null, delegate { fly.ViewDistance = value; view.Invalidate(); UpdateDistanceLabel(); });
            item.Checked = fly.ViewDistance == value;
        }
        menu.Show(Cursor.Position);
    }

    void UpdateDistanceLabel()
    {
        if (distanceButton != null) distanceButton.Text = "Distance: " + (fly.ViewDistance == 0 ? "All" : fly.ViewDistance.ToString());
    }

    BuildSection ActiveSection
    {
        // Returns null when there are no sections or when none matches the active id; callers read
        // null as "the whole build".
        get { return state.Sections == null ? null : state.Sections.FirstOrDefault(s => s.Id == state.ActiveSectionId); }
    }

    /// <summary>
    /// With no active section every position counts as in scope.
    /// </summary>
    bool InSection(int x, int y, int z)
    {
        BuildSection section = ActiveSection;
        return section == null || section.Contains(x, y, z);
    }

    /// <summary>
    /// Must run after InitializeDistance, because it moves distanceButton into the new row. The
    /// tool area grows by the row's 42 pixels so the existing controls keep their space.
    /// </summary>
    void InitializeSections()
    {
        FlowLayoutPanel extra = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, WrapContents = false };
        workspaceTools.Height += 42;
        workspaceTools.Controls.Add(extra);
        extra.BringToFront();
        sectionsButton = (StudioButton)Add(extra, "Sections", SectionMenu);
        extra.Controls.Add(distanceButton);
        // Escape only cancels a corner pick that is under way, dropping the first corner and the
        // hover preview.
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape && selectingSection) { selectingSection = false; sectionA = sectionHover = null; view.Cursor = Cursors.Default; view.Invalidate(); e.Handled = true; } };
    }

    void ValidateSections()
    {
        // Drops null sections and sections that do not fit the current build b, and keeps only the
        // first of several sections sharing an Id, so lookups by Id are unambiguous.
        state.Sections = (state.Sections ?? new List<BuildSection>()).Where(s => s != null && s.Valid(b)).GroupBy(s => s.Id).Select(g => g.First()).ToList();
        if (!state.Sections.Any(s => s.Id == state.ActiveSectionId)) state.ActiveSectionId = null;
        // Every cache depends on the build and on the active section, so all of them are cleared
        // here.
        sectionScene = null; cachedSection = null; sectionTotals = sectionLayerTotals = null;
        selectingSection = false; sectionA = sectionHover = null;
    }

    /// <summary>
    /// With a section active, returns a second Build that shares b's arrays and adds Clip =
    /// section. It is rebuilt only when the section object changes or b.Data is replaced by another
    /// array; if no section is active, b itself is returned.
    /// </summary>
    Build BaseSceneBuild()
    {
        BuildSection section = ActiveSection;
        if (section == null) return b;
        if (sectionScene == null || cachedSection != section || sectionScene.Data != b.Data)
        {
            sectionScene = new Build { W = b.W, H = b.H, L = b.L, Data = b.Data, Palette = b.Palette, Air = b.Air, Key = b.Key, Name = b.Name, Clip = section };
            cachedSection = section;
        }
        return sectionScene;
    }

    /// <summary>
    /// Fills both section caches in one pass over the active section's solid blocks: the totals per
    /// palette entry, and the totals per layer taken from index / (W * L). Only callers that have
    /// checked for an active section use it.
    /// </summary>
    void EnsureSectionCounts()
    {
        if (sectionTotals != null && sectionLayerTotals != null) return;
        sectionTotals = new int[b.Palette.Length]; sectionLayerTotals = new int[b.H];
        foreach (int i in SectionIndices(null)) { sectionTotals[b.Data[i]]++; sectionLayerTotals[i / (b.W * b.L)]++; }
    }

    /// <summary>
    /// Returns counts per palette entry for the current scope, either all layers (y null) or a
    /// single layer. With a section, the layer is clamped to the section's Y range, so a layer
    /// outside it yields all zeros: for section Y 3–7 and y = 10, y0 = 10 and y1 = 7, and the loop
    /// never runs.
    /// </summary>
    int[] ScopeCounts(int? y)
    {
        if (y == null && ActiveSection != null) { EnsureSectionCounts(); return sectionTotals; }
        int[] counts = new int[b.Palette.Length];
        BuildSection section = ActiveSection;
        if (section == null) return y == null ? totals : Counts(y.Value);
        int y0 = y == null ? section.Y0 : Math.Max(y.Value, section.Y0), y1 = y == null ? section.Y1 : Math.Min(y.Value, section.Y1);
        for (int level = y0; level <= y1; level++)
            for (int z = section.Z0; z <= section.Z1; z++)
                for (int x = section.X0; x <= section.X1; x++) { int index = b.At(x, level, z); if (b.Solid(index)) counts[index]++; }
        return counts;
    }

    /// <summary>
    /// Yields the linear indices of solid blocks in scope, lazily, for the whole build or for one
    /// layer only. For example, with W = 10 and L = 8, the block x = 2, z = 3, y = 1 gives 2 + 30 +
    /// 80 = 112. The active section is read when enumeration starts.
    /// </summary>
    IEnumerable<int> SectionIndices(int? layerOnly)
    {
        BuildSection section = ActiveSection;
        if (section == null)
        {
            int start = layerOnly == null ? 0 : layerOnly.Value * b.W * b.L, end = layerOnly == null ? b.Data.Length : (layerOnly.Value + 1) * b.W * b.L;
            for (int i = start; i < end; i++) if (b.Solid(b.Data[i])) yield return i;
            yield break;
        }
        int y0 = layerOnly == null ? section.Y0 : Math.Max(section.Y0, layerOnly.Value), y1 = layerOnly == null ? section.Y1 : Math.Min(section.Y1, layerOnly.Value);
        for (int y = y0; y <= y1; y++) for (int z = section.Z0; z <= section.Z1; z++) for (int x = section.X0; x <= section.X1; x++)
        { int id = b.At(x, y, z); if (b.Solid(id)) yield return x + z * b.W + y * b.W * b.L; }
    }

    /// <summary>
    /// A block counts as placed if it was ticked on its own or if its whole layer is in state.Done.
    /// </summary>
    bool BlockDone(int index) { return checkedBlocks.Contains(index) || state.Done.Contains(index / (b.W * b.L)); }
    bool ScopeLayerDone()
    {
        if (ActiveSection == null) return state.Done.Contains(Y);
        bool any = false;
        foreach (int i in SectionIndices(Y)) { any = true; if (!BlockDone(i)) return false; }
        // A layer with no solid blocks inside the section is reported as not done.
        return any;
    }
    /// <summary>
    /// Turns a whole-layer mark into single ticks for every solid block on that layer, across the
    /// full width and not only inside the section. Afterwards unticking part of the layer leaves
    /// the rest still marked.
    /// </summary>
    void ExpandDoneLayer(int y)
    {
        if (!state.Done.Remove(y)) return;
        for (int i = y * b.W * b.L; i < (y + 1) * b.W * b.L; i++) if (b.Solid(b.Data[i])) checkedBlocks.Add(i);
    }
    void ToggleScopeLayer()
    {
        if (b == null) return;
        if (ActiveSection == null) { if (state.Done.Contains(Y)) state.Done.Remove(Y); else state.Done.Add(Y); }
        else { bool done = ScopeLayerDone(); if (done) ExpandDoneLayer(Y); foreach (int i in SectionIndices(Y)) if (done) checkedBlocks.Remove(i); else checkedBlocks.Add(i); }
        Save(); RefreshAll();
    }
    void CompleteScopeThrough()
    {
        if (b == null) return;
        // With no section, every layer from 0 up to the current one is marked done, with no
        // duplicates because of Union.
        if (ActiveSection == null) state.Done = state.Done.Union(Enumerable.Range(0, Y + 1)).ToList();
        else foreach (int i in SectionIndices(null)) if (i / (b.W * b.L) <= Y) checkedBlocks.Add(i);
        Save(); RefreshAll();
    }
    void SetSection(BuildSection s)
    {
        HideBlockTip();
        ResetMeasurement();
        state.ActiveSectionId = s == null ? null : s.Id;
        sectionScene = null; cachedSection = null; sectionTotals = sectionLayerTotals = null; shownBuild = null; selectingSection = false; sectionA = sectionHover = null; view.Cursor = Cursors.Default;
        // layer.Value is 1-based while section Y values are 0-based, so the value is clamped to
        // Y0+1 through Y1+1; for example, a section at Y 4–9 moves layer 2 to 5.
        if (s != null) layer.Value = Math.Max(s.Y0 + 1, Math.Min(s.Y1 + 1, layer.Value));
        RefreshAll(); Fit(); Save();
    }
    void SectionMenu()
    {
        if (b == null) return;
        StudioMenu menu = new StudioMenu();
        ToolStripMenuItem whole = (ToolStripMenuItem)menu.Items.Add("Entire build", null, delegate { SetSection(null); });
        whole.Checked = ActiveSection == null;
        foreach (BuildSection s in state.Sections)
        {
            // A separate local for each item so that each delegate activates its own section.
            BuildSection chosen = s;
            ToolStripMenuItem item = (ToolStripMenuItem)menu.Items.Add(s.Name, null, delegate { SetSection(chosen); });
            item.Checked = ActiveSection == chosen;
        }
        menu.Items.Add(new ToolStripSeparator());
        // Clears the active section first so the whole build is shown, and turns off measuring and
        // check mode so that clicks in the view go to SectionClick.
        menu.Items.Add("Select a new section in 2D…", null, delegate { SetSection(null); mode.SelectedIndex = 0; measuring = false; checkMode.Checked = false; UpdateMeasureButton(); selectingSection = true; sectionA = sectionHover = null; view.Cursor = Cursors.Cross; status.Text = "Click two opposite corners of your section. Escape cancels."; view.Invalidate(); });
        // The coordinates start as the whole build, since the new section has all minima at 0 and
        // all maxima at the build's edges.
        menu.Items.Add("Create section by coordinates…", null, delegate { EditSection(new BuildSection { X1 = b.W - 1, Y1 = b.H - 1, Z1 = b.L - 1 }, false); });
        // Removing a section leaves state.Done and checkedBlocks unchanged, because they are
        // stored as build-wide indices.
        if (ActiveSection != null) { menu.Items.Add("Edit this section…", null, delegate { EditSection(ActiveSection, true); }); menu.Items.Add("Remove section (keep progress)", null, delegate { state.Sections.Remove(ActiveSection); SetSection(null); }); }
        menu.Show(Cursor.Position);
    }
    /// <summary>
    /// Returns true to consume the click whenever a corner pick is under way, including clicks that
    /// miss the grid. The first hit stores one corner; the second builds a box from the minimum and
    /// maximum of both corners, using the point's Y as plan Z and spanning the full height, then
    /// opens the editor.
    /// </summary>
    bool SectionClick(Point mouse)
    {
        if (!selectingSection) return false;
        Point point;
        if (!MeasurementPoint(mouse, out point)) return true;
        if (sectionA == null) { sectionA = point; sectionHover = point; }
        else { Point first = sectionA.Value; selectingSection = false; view.Cursor = Cursors.Default; EditSection(new BuildSection { X0 = Math.Min(first.X, point.X), X1 = Math.Max(first.X, point.X), Z0 = Math.Min(first.Y, point.Y), Z1 = Math.Max(first.Y, point.Y), Y0 = 0, Y1 = b.H - 1 }, false); sectionA = sectionHover = null; }
        view.Invalidate();
        return true;
    }
    /// <summary>
    /// Keeps the hover corner for the live rectangle, or null when the pointer is off the grid.
    /// </summary>
    bool SectionMove(Point mouse)
    {
        if (!selectingSection) return false;
        Point point;
        sectionHover = MeasurementPoint(mouse, out point) ? (Point?)point : null;
        HideBlockTip(); view.Invalidate(); return true;
    }
    /// <summary>
    /// Returns the scope's plan rectangle in rotated block units. For rotation 1 with L = 20, a
    /// section at X 2–4 and Z 5–9 gives (19 - 9, 2, 5, 3) = (10, 2, 5, 3), with width and length
    /// swapped.
    /// </summary>
    RectangleF ScopeFootprint()
    {
        BuildSection section = ActiveSection;
        if (section == null) return new RectangleF(0, 0, RW, RL);
        int w = section.X1 - section.X0 + 1, l = section.Z1 - section.Z0 + 1;
        return rotation == 0 ? new RectangleF(section.X0, section.Z0, w, l) :
            rotation == 1 ? new RectangleF(b.L - 1 - section.Z1, section.X0, l, w) :
            rotation == 2 ? new RectangleF(b.W - 1 - section.X1, b.L - 1 - section.Z1, w, l) :
            new RectangleF(section.Z0, b.W - 1 - section.X1, l, w);
    }
    void DrawSectionSelection(Graphics g)
    {
        if (!selectingSection) return;
        g.DrawString(sectionA == null ? "SECTION · Click the first corner · Esc cancels" : "SECTION · Click the opposite corner · Esc cancels", Font, Brushes.White, 12, 60);
        if (sectionA == null || sectionHover == null) return;
        PointF p0 = MeasurementScreen(sectionA.Value), p1 = MeasurementScreen(sectionHover.Value);
        // The rectangle is grown by half a cell on every side, so two equal corners still give a
        // box one cell wide.
        RectangleF r = new RectangleF(Math.Min(p0.X, p1.X) - cell / 2, Math.Min(p0.Y, p1.Y) - cell / 2, Math.Abs(p1.X - p0.X) + cell, Math.Abs(p1.Y - p0.Y) + cell);
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(45, StudioTheme.Accent))) g.FillRectangle(fill, r);
        using (Pen pen = new Pen(StudioTheme.Accent, 2)) g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
    }
    void RefreshSectionUi()
    {
        if (sectionsButton == null) return;
        if (b == null) { sectionsButton.Primary = false; sectionsButton.Text = "Sections"; whole.Text = "Entire build"; return; }
        sectionsButton.Primary = ActiveSection != null; sectionsButton.Text = ActiveSection == null ? "Sections" : "Section active"; sectionsButton.Invalidate();
        whole.Text = ActiveSection == null ? "Entire build" : "Entire section";
        BuildSection section = ActiveSection;
        bool wasRefreshing = refreshing; refreshing = true;
        // The ranges are first opened to the full build and then narrowed, so the new minimum
        // never meets the old maximum, or the other way round, partway through. refreshing is
        // raised during this and then restored to its earlier value.
        layer.Minimum = 1; layer.Maximum = b.H; layer.Minimum = section == null ? 1 : section.Y0 + 1; layer.Maximum = section == null ? b.H : section.Y1 + 1;
        slider.Minimum = 0; slider.Maximum = b.H - 1; slider.Minimum = (int)layer.Minimum - 1; slider.Maximum = (int)layer.Maximum - 1; slider.Value = Y; state.Layer = Y;
        refreshing = wasRefreshing;
        if (section == null) return;
        EnsureSectionCounts();
        // Layers marked done add their section layer totals, which are zero outside the section's
        // Y range. Ticked blocks count only inside the section and when their layer is not already
        // in Done, so no block is counted twice.
        int total = sectionTotals.Sum(), done = state.Done.Sum(y => sectionLayerTotals[y]) + checkedBlocks.Count(i => { int y = i / (b.W * b.L); return section.Contains(i % b.W, y, i / b.W % b.L) && !state.Done.Contains(y); });
        projectMeta.Text = section.Name + "  /  X " + section.X0 + "–" + section.X1 + " · Y " + section.Y0 + "–" + section.Y1 + " · Z " + section.Z0 + "–" + section.Z1;
        // For example, 150 of 600 blocks gives "25%" and a fill a quarter of the track's width. An
        // empty section shows 0 rather than dividing by zero.
        progressNumber.Text = (total == 0 ? 0d : 100.0 * done / total).ToString("0") + "%";
        progressDetail.Text = done.ToString("N0") + " of " + total.ToString("N0") + " section blocks placed";
        progressFill.Width = total == 0 ? 0 : (int)(progressTrack.Width * (double)done / total);
        completeButton.Text = ScopeLayerDone() ? "Section layer done ✓" : "Mark layer done";
    }
    /// <summary>
    /// Edits a copy of source. Saving with editing true keeps source.Id and so replaces that
    /// section; otherwise a new GUID adds a section. The saved section then becomes active.
    /// </summary>
    void EditSection(BuildSection source, bool editing)
    {
        using (StudioDialog dlg = new StudioDialog { Text = editing ? "Edit build section" : "New build section", ClientSize = new Size(560, 390), MinimumSize = new Size(576, 429), StartPosition = FormStartPosition.CenterParent, BackColor = StudioTheme.Background, ForeColor = StudioTheme.Text, Font = Font })
        {
            Label h = new Label { Text = "Focus on one part of your build", Font = new Font(Font.FontFamily, 17, FontStyle.Bold), AutoSize = true, Location = new Point(24, 18) }; dlg.Controls.Add(h);
            TextBox name = new TextBox { Text = source.Name, Location = new Point(24, 66), Width = 510 }; StyleText(name); dlg.Controls.Add(name);
            dlg.Controls.Add(new Label { Text = "Inclusive coordinates · Y = 0 is layer 1", ForeColor = StudioTheme.Muted, Location = new Point(24, 111), AutoSize = true });
            StudioNumber[] fields = new StudioNumber[6];
            int[] values = new[] { source.X0, source.X1, source.Y0, source.Y1, source.Z0, source.Z1 };
            int[] maxima = new[] { b.W - 1, b.W - 1, b.H - 1, b.H - 1, b.L - 1, b.L - 1 };
            for (int i = 0; i < 6; i++)
            {
                // Six fields in two columns and three rows: i = 3 ("Y to") lands at x = 289, y =
                // 199.
                int x = 24 + (i % 2) * 265, y = 148 + (i / 2) * 51;
                dlg.Controls.Add(new Label { Text = new[] { "X from", "X to", "Y from", "Y to", "Z from", "Z to" }[i], Location = new Point(x, y + 7), Width = 65 });
                // Each maximum is the last index on that axis.
                fields[i] = new StudioNumber { Location = new Point(x + 70, y), Size = new Size(160, 34), Maximum = maxima[i], Value = values[i] };
                dlg.Controls.Add(fields[i]);
            }
            Label note = new Label { Text = "Shared blocks share progress. Collected materials remain build-wide.", ForeColor = StudioTheme.Muted, AutoSize = true, Location = new Point(24, 304) };
            dlg.Controls.Add(note);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(24, 6, 0, 0) };
            StudioButton save = new StudioButton { Text = "Save section", Primary = true, AutoSize = true }, cancel = new StudioButton { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(save); buttons.Controls.Add(cancel); dlg.Controls.Add(buttons); dlg.CancelButton = cancel;
            save.Click += delegate
            {
                BuildSection s = new BuildSection { Id = editing ? source.Id : Guid.NewGuid().ToString(), Name = name.Text, X0 = (int)fields[0].Value, X1 = (int)fields[1].Value, Y0 = (int)fields[2].Value, Y1 = (int)fields[3].Value, Z0 = (int)fields[4].Value, Z1 = (int)fields[5].Value };
                // On failure the message goes to the main window's status line and the dialog
                // stays open.
                if (!s.Valid(b) || s.Width < 1 || s.Height < 1 || s.Depth < 1) { status.Text = "That section needs positive width, height, and depth."; return; }
                // Any section with the same Id is removed before the new one is added, so an edit
                // never leaves two entries.
                BuildSection existing = state.Sections.FirstOrDefault(x => x.Id == s.Id); if (existing != null) state.Sections.Remove(existing); state.Sections.Add(s);
                state.Sections = state.Sections.OrderBy(x => x.Name).ToList();
                dlg.DialogResult = DialogResult.OK;
                // The dialog closes with OK after this handler returns; by then the new section is
                // already active.
                SetSection(s);
            };
            dlg.ShowDialog(this);
        }
    }
    void InitializeConfidence()
    {
        // The label sits at the bottom of the side panel, at a fixed height, with text cut off by
        // an ellipsis.
        materialConfidence.Dock = DockStyle.Bottom; materialConfidence.Height = 92; materialConfidence.Padding = new Padding(3, 8, 3, 2); materialConfidence.Font = new Font("Segoe UI", 9F); materialConfidence.AutoEllipsis = true;
        side.Controls.Add(materialConfidence); materialConfidence.BringToFront();
        // The text is recomputed each time the selection in the materials grid changes.
        materials.SelectionChanged += (s, e) => UpdateMaterialConfidence();
    }
}
