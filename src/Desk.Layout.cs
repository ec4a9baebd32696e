/*
 * Builds the main window's whole control tree in code and keeps its state in step with the loaded
 * build. The window has a header with project actions, a footer status line, a right column with
 * build progress, notes and a materials grid, and a centre workspace with a view-mode toolbar, a
 * canvas and layer navigation. After creating those controls, InitializeLayout calls the feature
 * initializers in a fixed order and ends with RefreshStudio. RefreshStudio recomputes titles,
 * progress and which inputs are enabled from the shared fields b, state, totals and checkedBlocks.
 * SaveSession copies the current view settings into the session object and writes it as JSON,
 * reporting whether the write failed or succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal partial class Desk : Form
{
    void InitializeLayout()
    {
        // The icon comes from an embedded resource; when the resource is absent the stream is null
        // and the form keeps its default icon. A clone is assigned because sourceIcon is disposed
        // when its using block ends.
        using (Stream iconStream = typeof(Desk).Assembly.GetManifestResourceStream("CitadelDesk.ico"))
            if (iconStream != null) using (Icon sourceIcon = new Icon(iconStream)) Icon = (Icon)sourceIcon.Clone();
        ShowIcon = true;
        Text = "Citadel Desk — Hytale Studio";
        Width = 1460; Height = 940; MinimumSize = new Size(1120, 760);
        Font = new Font("Segoe UI Variable Text", 10f);
        BackColor = StudioTheme.Background; ForeColor = StudioTheme.Text;
        KeyPreview = true;

        // Children use fixed Locations inside this 86-pixel-high header, so moving one means
        // adjusting the others by hand.
        var header = new Panel { Dock = DockStyle.Top, Height = 86, Padding = new Padding(24, 16, 24, 12), BackColor = StudioTheme.Background };
        var title = new Label { Text = "Citadel Desk", Font = new Font("Segoe UI Variable Display", 20f, FontStyle.Bold), AutoSize = true, Location = new Point(80, 9), ForeColor = StudioTheme.Text };
        header.Controls.Add(title);
        var brand = new PictureBox { Image = BrandImage(), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(42, 42), Location = new Point(25, 19) };
        header.Controls.Add(brand);
        header.Controls.Add(new Label { Text = "Hytale building studio  ·  v" + AppRelease.Version, Font = new Font("Segoe UI Variable Text", 8.0f), ForeColor = StudioTheme.Muted, AutoSize = true, Location = new Point(83, 49) });
        var actions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 354, Padding = new Padding(0, 6, 0, 0) };
        // Primary marks the open button as the highlighted action; the cast throws at runtime if
        // Add returns anything other than a StudioButton.
        var openButton = Add(actions, "Open schematic", Open); ((StudioButton)(object)openButton).Primary = true;
        Add(actions, "Project  ▾", ProjectMenu); Add(actions, "Help", Help);
        header.Controls.Add(actions);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(24, 5, 12, 0) };
        status.Dock = DockStyle.Fill; status.Font = new Font("Segoe UI Variable Text", 9f); status.ForeColor = StudioTheme.Muted;
        status.Text = "Ready when you are  •  Files and progress stay on this PC";
        footer.Controls.Add(status);

        var main = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 0, 24, 0) };
        var rightScroll = new Panel { Dock = DockStyle.Right, Width = 360, Padding = new Padding(16, 0, 0, 0) };
        var progressCard = new StudioCard { Dock = DockStyle.Top, Height = 170 };
        progressCard.Controls.Add(new Label { Text = "BUILD PROGRESS", ForeColor = StudioTheme.Muted, Font = new Font("Segoe UI Variable Text Semibold", 9.0f), Location = new Point(16, 16), AutoSize = true });
        progressNumber.Text = "—"; progressNumber.Font = new Font("Segoe UI Variable Text Semibold", 28f); progressNumber.Location = new Point(14, 30); progressNumber.Size = new Size(180, 50);
        progressCard.Controls.Add(progressNumber);
        progressDetail.Text = "Open a schematic to get started"; progressDetail.ForeColor = StudioTheme.Muted; progressDetail.Location = new Point(17, 78); progressDetail.Size = new Size(305, 24);
        progressCard.Controls.Add(progressDetail);
        // progressFill sits inside the 308-pixel track at full height and starts with no width;
        // RefreshStudio later sets its width to the completed fraction of the track.
        progressTrack.SetBounds(17, 108, 308, 5); progressTrack.BackColor = StudioTheme.Border; progressFill.BackColor = StudioTheme.Accent; progressFill.Height = 5;
        progressTrack.Controls.Add(progressFill); progressCard.Controls.Add(progressTrack);
        var progressActions = new FlowLayoutPanel { Location = new Point(16, 123), Size = new Size(310, 40) };
        // completeButton is kept in a field so RefreshStudio can switch its text per layer and
        // enable or disable its whole parent row, including "Through here".
        completeButton = Add(progressActions, "Mark layer done", ToggleScopeLayer); Add(progressActions, "Through here", CompleteScopeThrough); progressCard.Controls.Add(progressActions);
        var notesCard = new StudioCard { Dock = DockStyle.Bottom, Height = 106 };
        notesCard.Controls.Add(new Label { Dock = DockStyle.Top, Height = 26, Text = "BUILD NOTES", ForeColor = StudioTheme.Muted, Font = new Font("Segoe UI Variable Text Semibold", 9.0f) });
        notes.Multiline = true; notes.ScrollBars = ScrollBars.Vertical; StyleText(notes); notes.Dock = DockStyle.Bottom; notes.Height = 48; notesCard.Controls.Add(notes);
        var sideHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 14, 0, 14) };
        side = new StudioCard { Dock = DockStyle.Fill, Padding = new Padding(12) };
        sideHost.Controls.Add(side);
        var sideTop = new Panel { Dock = DockStyle.Top, Height = 100 };
        sideTop.Controls.Add(new Label { Text = "Materials", Font = new Font("Segoe UI Variable Text Semibold", 15f), Location = new Point(0, 0), AutoSize = true });
        whole.Text = "Entire build"; whole.Checked = true; whole.Location = new Point(0, 34); sideTop.Controls.Add(whole);
        StyleText(search); search.Location = new Point(2, 68); search.Width = 292; search.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        sideTop.Controls.Add(search);
        new ToolTip().SetToolTip(search, "Search materials by name");
        // Mono's grid scrolls a new current cell into view from the rows it shows, and a grid
        // laid out with no height shows none; a minimum height keeps one row on show.
        materials.MinimumSize = new Size(0, 160);
        // Only the third column, Collected, stays editable; Material and Needed are made read-only
        // further down.
        materials.Dock = DockStyle.Fill; materials.BackgroundColor = StudioTheme.Card; materials.BorderStyle = BorderStyle.None;
        materials.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; materials.AllowUserToAddRows = false; materials.AllowUserToDeleteRows = false;
        materials.AllowUserToResizeRows = false; materials.RowHeadersVisible = false; materials.SelectionMode = DataGridViewSelectionMode.FullRowSelect; materials.MultiSelect = false; materials.EnableHeadersVisualStyles = false;
        materials.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal; materials.GridColor = StudioTheme.Border;
        materials.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None; materials.ColumnHeadersHeight = 32;
        materials.ColumnHeadersDefaultCellStyle.BackColor = StudioTheme.Card; materials.ColumnHeadersDefaultCellStyle.ForeColor = StudioTheme.Muted;
        materials.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Variable Text", 9.0f);
        materials.DefaultCellStyle.BackColor = StudioTheme.Card; materials.DefaultCellStyle.ForeColor = StudioTheme.Text;
        materials.DefaultCellStyle.SelectionBackColor = Color.FromArgb(36, 69, 68); materials.DefaultCellStyle.SelectionForeColor = StudioTheme.Text;
        materials.RowTemplate.Height = 36; materials.DefaultCellStyle.Font = new Font("Segoe UI Variable Text", 9f);
        materials.Columns.Add("material", "Material"); materials.Columns.Add("need", "Needed"); materials.Columns.Add("have", "Collected");
        materials.Columns[0].FillWeight = 170; materials.Columns[1].FillWeight = 67; materials.Columns[2].FillWeight = 60;
        materials.Columns[0].ReadOnly = true; materials.Columns[1].ReadOnly = true;
        // The 31-pixel left padding makes room for the swatch that CellPainting draws: a 22-pixel
        // image starting at X+4 ends at X+26, and the 13-pixel fallback square spans X+5 to X+18.
        materials.Columns[0].DefaultCellStyle.Padding = new Padding(31, 0, 0, 0);
        materials.Columns[1].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; materials.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        // Only the Material column of data rows is custom-painted: the default cell is painted
        // first, and the swatch goes on top of it.
        materials.CellPainting += (s, e) =>
        {
            // Header cells arrive with RowIndex -1, and with no build loaded there are no block
            // indexes to look up, so both cases keep default painting.
            if (e.RowIndex < 0 || e.ColumnIndex != 0 || b == null) return;
            e.Paint(e.ClipBounds, DataGridViewPaintParts.All);
            if (materials.Rows[e.RowIndex].Tag != null)
            {
                // A row's Tag holds a block index that selects both the visual in hytaleVisuals
                // and the fallback entry in colors.
                int blockIndex = Convert.ToInt32(materials.Rows[e.RowIndex].Tag);
                // The plan image is used when visuals exist for that index; otherwise a filled
                // square in the block's colour is drawn.
                if (hytaleVisuals != null && hytaleVisuals[blockIndex] != null && hytaleVisuals[blockIndex].Plan != null)
                    e.Graphics.DrawImage(hytaleVisuals[blockIndex].Plan, new Rectangle(e.CellBounds.X + 4, e.CellBounds.Y + 7, 22, 22));
                else using (var brush = new SolidBrush(colors[blockIndex])) e.Graphics.FillRectangle(brush, e.CellBounds.X + 5, e.CellBounds.Y + 11, 13, 13);
            }
            // Marking the event handled stops the grid from painting the cell again over the
            // swatch.
            e.Handled = true;
        };
        var materialActions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(0, 12, 0, 0) };
        Add(materialActions, "Hytale block", () => ChooseHytaleBlock(-1)); Add(materialActions, "Material options  ▾", MaterialMenu);
        // WinForms docks the last-added control first, so the Fill grid is added before the Bottom
        // and Top panels and fills only the space they leave.
        side.Controls.Add(materials); side.Controls.Add(materialActions); side.Controls.Add(sideTop);
        rightScroll.Controls.Add(sideHost); rightScroll.Controls.Add(notesCard); rightScroll.Controls.Add(progressCard);

        var center = new Panel { Dock = DockStyle.Fill };
        var workspace = new Panel { Dock = DockStyle.Top, Height = 70 };
        projectTitle.Text = "Workspace"; projectTitle.Font = new Font("Segoe UI Variable Display", 23f, FontStyle.Bold);
        projectTitle.Location = new Point(0, 3); projectTitle.Size = new Size(700, 36); projectTitle.AutoEllipsis = true; projectTitle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        projectMeta.Text = "A clear plan. One layer at a time."; projectMeta.ForeColor = StudioTheme.Muted; projectMeta.Location = new Point(2, 43); projectMeta.Size = new Size(750, 23);
        workspace.Controls.Add(projectTitle); workspace.Controls.Add(projectMeta);
        var card = new StudioCard { Dock = DockStyle.Fill, Padding = new Padding(1) };
        var toolbar = new Panel { Dock = DockStyle.Top, Height = 99, Padding = new Padding(14, 10, 14, 0) };
        workspaceTools = toolbar;
        var workspaceRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, WrapContents = false };
        // Index 0 is the 2D layer plan and indexes 1 to 3 are 3D views; the Rotate, − and +
        // buttons branch on SelectedIndex > 0 for this reason.
        mode.DropDownStyle = ComboBoxStyle.DropDownList; mode.Items.AddRange(new object[]{"2D  ·  Layer plan", "3D  ·  Current layer", "3D  ·  Through layer", "3D  ·  Full build"}); mode.SelectedIndex = 0;
        // With owner drawing, the closed box can be drawn with e.Index -1; the handler then falls
        // back to SelectedIndex and draws no text if nothing is selected.
        mode.DrawMode = DrawMode.OwnerDrawFixed; mode.ItemHeight = 24; mode.DrawItem += (s, e) => { using (var back = new SolidBrush(Color.FromArgb(32,42,53))) e.Graphics.FillRectangle(back, e.Bounds); int index = e.Index < 0 ? mode.SelectedIndex : e.Index; if (index >= 0) TextRenderer.DrawText(e.Graphics, mode.Items[index].ToString(), this.Font, e.Bounds, StudioTheme.Text, TextFormatFlags.VerticalCenter); };
        mode.Width = 198; mode.FlatStyle = FlatStyle.Flat; mode.BackColor = Color.FromArgb(32,42,53); mode.ForeColor = StudioTheme.Text; mode.Margin = new Padding(0, 5, 14, 0);
        workspaceRow.Controls.Add(mode);
        // In 3D the camera turns 90 degrees; in 2D rotation cycles through 0 to 3 (3 + 1 wraps to
        // 0) and the view is refitted.
        Add(workspaceRow, "Rotate", () => { if (mode.SelectedIndex > 0) fly.Turn(90); else { rotation = (rotation + 1) % 4; Fit(); } });
        Add(workspaceRow, "Fit view", Fit);
        // The 2D zoom is divided by 1.25 with a floor of 0.2: for example, 0.24 becomes 0.192 and
        // is raised to 0.2. In 3D the camera dollies by a factor of 1.25 instead.
        Add(workspaceRow, "−", () => { if (mode.SelectedIndex > 0) fly.Dolly(1.25); else { zoom = Math.Max(.2f, zoom / 1.25f); view.Invalidate(); } });
        // The 2D zoom is multiplied by 1.25 with a ceiling of 30: for example, 25 becomes 31.25
        // and is clamped to 30.
        Add(workspaceRow, "+", () => { if (mode.SelectedIndex > 0) fly.Dolly(.8); else { zoom = Math.Min(30, zoom * 1.25f); view.Invalidate(); } });
        var modeRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 39, WrapContents = false };
        ghost.Text = "Previous layer"; grid.Text = "Graph grid"; grid.Checked = true; checkMode.Text = "Check off blocks";
        modeRow.Controls.Add(ghost); modeRow.Controls.Add(grid); modeRow.Controls.Add(checkMode);
        toolbar.Controls.Add(workspaceRow); toolbar.Controls.Add(modeRow);
        view.Dock = DockStyle.Fill; view.BackColor = StudioTheme.Canvas; view.Draw = Draw;
        card.Controls.Add(view); card.Controls.Add(toolbar);
        // The welcome button is a child of the canvas, so PlaceWelcome repositions it whenever the
        // canvas is resized.
        welcomeOpen = new StudioButton { Text = "Open a schematic", Size = new Size(196, 42), Primary = true }; welcomeOpen.Click += (s, e) => Open(); view.Controls.Add(welcomeOpen);
        view.Resize += (s, e) => PlaceWelcome();
        var nav = new Panel { Dock = DockStyle.Bottom, Height = 122, Padding = new Padding(0, 14, 0, 0) };
        var navCard = new StudioCard { Dock = DockStyle.Fill }; layerTools = navCard; nav.Controls.Add(navCard);
        layerTitle.Text = "CURRENT LAYER"; layerTitle.ForeColor = StudioTheme.Muted; layerTitle.Font = new Font("Segoe UI Variable Text Semibold", 9.0f); layerTitle.Location = new Point(16, 14); layerTitle.Size = new Size(260, 22);
        navCard.Controls.Add(layerTitle);
        // Minimum and Maximum both start at 1, so the layer number has no other value until they
        // are changed.
        layer.Minimum = 1; layer.Maximum = 1; layer.Value = 1; layer.Font = new Font("Segoe UI Variable Text Semibold", 20f); layer.BackColor = StudioTheme.Card; layer.ForeColor = StudioTheme.Text; layer.BorderStyle = BorderStyle.None; layer.SetBounds(16, 40, 125, 40);
        navCard.Controls.Add(layer);
        var layerButtons = new FlowLayoutPanel { Anchor = AnchorStyles.Top | AnchorStyles.Right, Size = new Size(195, 38) };
        Add(layerButtons, "Previous", () => Move(-1)); Add(layerButtons, "Next", () => Move(1));
        navCard.Controls.Add(layerButtons);
        // Below 420 pixels of card width the Previous and Next buttons drop under the layer number
        // at y 92. Otherwise they sit 24 pixels from the right edge: at a width of 500 that is x
        // 500 − 195 − 24 = 281, and they never go left of x 150.
        EventHandler placeNav = delegate {
            bool compact = navCard.ClientSize.Width < 420;
            layerButtons.Location = compact ? new Point(16, 92) : new Point(Math.Max(150, navCard.ClientSize.Width - layerButtons.Width - 24), 40);
        };
        navCard.Resize += placeNav;
        slider.TickStyle = TickStyle.None; slider.BackColor = StudioTheme.Card; slider.Height = 36;
        navCard.Controls.Add(slider);
        center.Controls.Add(card); center.Controls.Add(nav); center.Controls.Add(workspace);
        main.Controls.Add(center); main.Controls.Add(rightScroll);
        // Same docking rule as the side panel: main (Fill) is added before the footer and header
        // so that it takes only the space between them.
        Controls.Add(main); Controls.Add(footer); Controls.Add(header);
        // These initializers run only after every control above exists; the header panel is passed
        // to InitializeUpdates.
        Initialize3D();
        InitializePlacementUi();
        InitializeHover();
        InitializeMeasure();
        InitializeSections();
        InitializeConfidence();
        InitializeBuildTools();
        InitializeUpdates(header);
        InitializeCanvasLayout();
        InitializeFirstUse();
        // This first refresh runs with no build loaded, so the inputs start disabled and the
        // placeholder texts are shown.
        RefreshStudio();
    }

    void StyleText(TextBox t)
    {
        t.BackColor = Color.FromArgb(15, 22, 30); t.ForeColor = StudioTheme.Text; t.BorderStyle = BorderStyle.FixedSingle; t.Font = new Font("Segoe UI Variable Text", 10f);
    }
    /// <summary>
    /// Once first-use content is ready, it replaces the welcome button. Otherwise the button is
    /// centred horizontally and placed 102 pixels below the canvas's vertical middle.
    /// </summary>
    void PlaceWelcome() { if (firstUseReady) { welcomeOpen.Visible = false; LayoutFirstUse(); } else welcomeOpen.Location = new Point((view.Width - welcomeOpen.Width) / 2, view.Height / 2 + 102); }
    void DrawWelcome(Graphics g, Size size)
    {
        // When the first-use welcome has drawn itself, the default welcome is skipped entirely.
        if (DrawFirstUseWelcome(g, size)) return;
        float cx = size.Width / 2f, cy = size.Height / 2f - 97f;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Draws a dot grid with a 28-pixel pitch starting 22 pixels in from the top-left corner.
        using (Pen dot = new Pen(Color.FromArgb(33, 47, 59))) for (int y = 22; y < size.Height; y += 28) for (int x = 22; x < size.Width; x += 28) g.DrawEllipse(dot, x, y, 1, 1);
        // The diamonds are drawn from layer 2 down to 0, so the top one (layer 0, with the accent
        // outline) is painted last and overlaps the others. Each layer sits 17 pixels lower, so
        // layer 2 is centred at cy + 34 with fill colour (29, 51, 55).
        for (int layer = 2; layer >= 0; layer--)
        {
            float y = cy + layer * 17;
            PointF[] diamond = { new PointF(cx, y - 22), new PointF(cx + 47, y), new PointF(cx, y + 22), new PointF(cx - 47, y) };
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(23 + layer * 3, 43 + layer * 4, 47 + layer * 4))) g.FillPolygon(brush, diamond);
            using (Pen pen = new Pen(layer == 0 ? StudioTheme.Accent : Color.FromArgb(68, 105, 110), 1.5f)) g.DrawPolygon(pen, diamond);
        }
        using (Font headline = new Font("Segoe UI Variable Text Semibold", 23f))
        using (StringFormat centered = new StringFormat { Alignment = StringAlignment.Center })
        {
            // Both text blocks span the canvas width minus a 10-pixel inset on each side and are
            // centred horizontally.
            g.DrawString("Make room for your next build.", headline, Brushes.White, new RectangleF(10, size.Height / 2f + 2, size.Width - 20, 45), centered);
            using (SolidBrush muted = new SolidBrush(StudioTheme.Muted)) g.DrawString("Open a schematic to explore layers, track materials,\nand pick up exactly where you left off.", Font, muted, new RectangleF(10, size.Height / 2f + 52, size.Width - 20, 50), centered);
        }
    }

    /// <summary>
    /// Recurses through container controls but stops at the listed input types, so an input's own
    /// children are never visited. Labels and other unlisted leaf controls keep their Enabled
    /// state.
    /// </summary>
    void EnableInputs(Control parent, bool enabled)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is Button || child is CheckBox || child is ComboBox || child is DataGridView || child is TextBox || child is NumericUpDown || child is StudioNumber || child is StudioSlider) child.Enabled = enabled;
            else EnableInputs(child, enabled);
        }
    }

    void RefreshStudio()
    {
        bool loaded = b != null;
        Text = loaded ? b.Name + " — Citadel Desk" : "Citadel Desk — Hytale Studio";
        welcomeOpen.Visible = !loaded;
        // Each input group is switched as a whole; for the progress buttons this works through
        // completeButton's parent row.
        EnableInputs(workspaceTools, loaded); EnableInputs(layerTools, loaded); EnableInputs(side, loaded); EnableInputs(completeButton.Parent, loaded); notes.Enabled = loaded;
        // With no build loaded, the texts and progress bar are reset to their placeholders and the
        // method returns before reading b, state or totals.
        if (!loaded)
        {
            RefreshSectionUi();
            projectTitle.Text = "Workspace"; projectMeta.Text = "A clear plan. One layer at a time.";
            progressNumber.Text = "—"; progressDetail.Text = "Open a schematic to get started"; progressFill.Width = 0;
            PlaceWelcome();
            RefreshCanvasControls();
            return;
        }
        projectTitle.Text = b.Name;
        projectMeta.Text = b.W + " × " + b.H + " × " + b.L + " blocks   /   " + totals.Sum().ToString("N0") + " blocks in schematic";
        var completedLayers = new HashSet<int>(state.Done);
        // Completed layers count all their blocks, taken from layerTotals when present or
        // recounted otherwise. Checked blocks count only if their layer is not completed, so no
        // block is counted twice. For example, a completed layer of 40 blocks plus 5 checked
        // blocks, 2 of them on that layer, gives 40 + 3 = 43.
        int done = state.Done.Sum(y => layerTotals == null ? Counts(y).Sum() : layerTotals[y]) + checkedBlocks.Count(id => !completedLayers.Contains(GridY(id)));
        // A total of zero shows 0% with an empty bar instead of dividing by zero. For example, 43
        // of 172 blocks shows "25%", and a 308-pixel track gets a fill width of (int)(308 × 43 /
        // 172) = 77.
        int total = totals.Sum(); progressNumber.Text = (total == 0 ? 0d : 100.0 * done / total).ToString("0") + "%"; progressDetail.Text = done.ToString("N0") + " of " + total.ToString("N0") + " blocks placed"; progressFill.Width = total == 0 ? 0 : (int)(progressTrack.Width * (double)done / total);
        // The complete button reads "Layer complete ✓" only when the current layer Y is in
        // state.Done.
        layerTitle.Text = "CURRENT LAYER  /  " + b.H + "     ·     Y = " + Y; completeButton.Text = state.Done.Contains(Y) ? "Layer complete  ✓" : "Mark layer done";
        RefreshSectionUi();
        RefreshCanvasControls();
    }

    /// <summary>
    /// A new menu is built on each call and shown at the cursor position, so its entries are never
    /// shared between openings.
    /// </summary>
    void ProjectMenu()
    {
        var menu = new StudioMenu();
        MenuCommand(menu, "Open project…", "Open a shared Citadel project containing a build and its saved progress.", ImportProject, false);
        MenuCommand(menu, "Export project…", "Save this build, progress, replacements, and notes together in a Citadel project file.", ExportProject, true);
        MenuCommand(menu, "Export Hytale prefab…", "Export reviewed native Hytale blocks for Creative prefab tools. Experimental: resolves blockers before writing.", ExportNativePrefab, true);
        ToolItem(menu, "Close build", CloseBuild, true);
        menu.Items.Add(new ToolStripSeparator()); ToolItem(menu, "Connect Hytale textures…", () => ConnectHytaleAssets(), false); ToolItem(menu, "Save view image…", SnapshotView, true);
        menu.Show(Cursor.Position);
    }

    /// <summary>
    /// "Restore default color" clears the colour overrides and their sources for every palette
    /// entry whose group matches the selected entry's group, then saves and refreshes. With no
    /// selection, SelectedId is negative and nothing changes. Setting focusId to -1 clears the
    /// highlight.
    /// </summary>
    void MaterialMenu() { new StudioMenu{Items={
        {"Hytale color…", null, (s,e)=>ChooseHytaleColor()}, {"Rename for Hytale…", null, (s,e)=>Guard(RenameMaterial)}, {"Choose custom color…", null, (s,e)=>Guard(Recolor)},
        {"Restore default color", null, (s,e)=>{int id=SelectedId(); if(id<0)return; for(int i=0;i<groups.Length;i++) if(groups[i]==groups[id]) {state.Colors.Remove(b.Palette[i]); state.ColorSources.Remove(b.Palette[i]);} Save(); RefreshColors();}},
        {"Highlight material", null, (s,e)=>{focusId=SelectedId(); view.Invalidate();}}, {"Clear highlight", null, (s,e)=>{focusId=-1; view.Invalidate();}}
    }}.Show(Cursor.Position); }

    void SaveSession()
    {
        // While restoringSession is set nothing is written, so settings from a restore still in
        // progress are not saved back over the file.
        if (restoringSession) return;
        try
        {
            // After a successful write, "Session saved" is shown only if the previous attempt
            // failed, and the recorded failure is cleared. If any step throws, the error is
            // recorded, its message is kept in sessionSaveFailure and the save warning stays
            // visible.
            Directory.CreateDirectory(saveDir); session.LastFile = currentFile; session.ShowMinimap = showMinimap; session.HideCompleted = hideCompleted; session.PlacementMarks = placementToggle.Checked; session.PreviousLayer = ghost.Checked; session.Grid = grid.Checked; session.ViewDistance = fly.ViewDistance; session.ViewMode = mode.SelectedIndex; session.Rotation = rotation; session.Zoom = zoom; session.PanX = panX; session.PanY = panY; CaptureViewMemorySession(session); CapturePanelSession(session); SessionFile.Write(SessionPath, json.Serialize(session)); bool recovered = sessionSaveFailure != null; sessionSaveFailure = null; if (recovered) status.Text = "Session saved";
        }
        catch (Exception error) { RecordBugDiagnostic(error); sessionSaveFailure = error.Message; KeepSaveWarningVisible(); }
    }
}
