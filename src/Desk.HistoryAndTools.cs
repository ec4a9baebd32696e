/*
 * Paints single blocks for the 2D plan view, keeps an undo/redo history and timed backups of the
 * serialized progress state, moves projects in and out as package files, and runs the build tools:
 * click and section searches, marking selections, the placement checklist, markers, viewpoints and
 * focusing on a cell. RememberSave records history by comparing each save's content with the
 * previous one. When the content changed, it pushes the previous full snapshot onto undoStates.
 * UndoRedo and RestoreBackup reapply a snapshot through ApplyState, and undo/redo sets
 * restoringHistory while it does so, which tells RememberSave to push nothing. Tool clicks copy
 * the build, section, layer and mode into a search object, clear toolMode and set toolBusy before
 * the search runs on a background task. toolSelection is shared by the searches, drawing,
 * CompleteSelection and ResetHistory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

partial class Desk : Form {
    /// <summary>
    /// Takes the first matching path: a posed Hytale plan image, a web, box footprints, or a
    /// full-cell fill with an optional texture, a centre dot and stair marks. opacity scales every
    /// alpha; for example, 0.5 turns 255 into 127.
    /// </summary>
    void DrawPlanBlockRaw(Graphics g, RectangleF rect, int id, float opacity = 1f) {
        Color color = colors[id];
        BlockShape shape = blockShapes == null ? null : blockShapes[id];
        Image texture = null;
        textures.TryGetValue(id, out texture);
        HytaleVisual visual = hytaleVisuals == null ? null : hytaleVisuals[id];
        // A loaded texture wins, and the Hytale plan image is only a fallback.
        if (texture == null && visual != null) texture = visual.Plan;
        // When the palette name has an entry in state.Colors, every branch below skips the texture
        // so the plain colour shows.
        bool defaultColor = state.Colors.ContainsKey(b.Palette[id]);
        // The textures.ContainsKey test is needed because texture may now hold visual.Plan, so
        // texture != null does not show whether a real texture was loaded.
        if (visual != null && visual.Posed && visual.Plan != null && !defaultColor && !textures.ContainsKey(id)) {
            GraphicsState s = g.Save();
            // Preserve the original Hytale painted footprint and orientation.
            g.TranslateTransform(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            // rotation counts quarter turns, so rotation 3 turns the image 270 degrees about the
            // cell centre.
            g.RotateTransform(rotation * 90);
            // The destination is centred on the translated origin, which makes the rotation spin
            // the image in place.
            DrawPlanImage(g, visual.Plan, new RectangleF(-rect.Width / 2, -rect.Height / 2, rect.Width, rect.Height), opacity);
            g.Restore(s);
        } else if (shape != null && shape.Kind == "web") {
            DrawWeb(g, rect, opacity);
        } else if (shape != null && shape.Boxes != null) {
            using (SolidBrush fill = new SolidBrush(Color.FromArgb((int)(255 * opacity), color)))
            using (Pen line = new Pen(Color.FromArgb((int)(190 * opacity), 230, 215, 167), Math.Max(.6f, rect.Width * .025f)))
                foreach (ShapeBox box in shape.Boxes) {
                    // Footprint gives the box as fractions of one cell, scaled into rect here. For
                    // example, b.X 0.5 in a 20 px cell starts 10 px from the left.
                    RectangleF b = BlockShape.Footprint(box, rotation);
                    RectangleF r = new RectangleF(rect.X + b.X * rect.Width, rect.Y + b.Y * rect.Height,
                        b.Width * rect.Width, b.Height * rect.Height);
                    g.FillRectangle(fill, r);
                    // Panes get an outline instead of a texture, with a pen width of at least 0.6
                    // px or 2.5% of the cell.
                    if (shape.Kind == "pane") g.DrawRectangle(line, r.X, r.Y, r.Width, r.Height);
                    else if (texture != null && !defaultColor) {
                        // Let the texture define edges and detail; only transparent texture
                        // pixels reveal the body colour already drawn underneath.
                        GraphicsState s = g.Save(); g.SetClip(r, CombineMode.Intersect);
                        // The texture is laid over the whole cell but clipped to this box, so each
                        // box shows the matching part of it.
                        DrawPlanImage(g, texture, rect, opacity); g.Restore(s);
                    }
                }
        } else {
            // Any visual with a Model takes this path. It gets no body fill, and it turns by its
            // placement direction, where a negative direction counts as 0.
            bool webbedLog = visual != null && visual.Model != null;
            if (!webbedLog) using (SolidBrush fill = new SolidBrush(Color.FromArgb((int)(255 * opacity), color))) g.FillRectangle(fill, rect);
            if (texture != null && !defaultColor) {
                GraphicsState s = g.Save();
                g.TranslateTransform(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
                // Seen from above, a modelled block also turns with its placement rotation.
                g.RotateTransform((rotation + (webbedLog && placement != null ? Math.Max(0, placement[id].Direction) : 0)) * 90);
                DrawPlanImage(g, texture, new RectangleF(-rect.Width / 2, -rect.Height / 2, rect.Width, rect.Height), opacity);
                g.Restore(s);
            } else if (webbedLog) using (SolidBrush fill = new SolidBrush(Color.FromArgb((int)(255 * opacity), color)))
                g.FillEllipse(fill, rect.X + rect.Width * .3f, rect.Y + rect.Height * .3f, rect.Width * .4f, rect.Height * .4f);
            // Stair marks are drawn last on this path, over any texture.
            DrawStairPlan(g, rect, id, opacity);
        }
    }
    // Draw a texture into a destination rectangle, faded by the given opacity.
    static void DrawPlanImage(Graphics g, Image im, RectangleF rect, float opacity) {
        // Nearest-neighbour sampling keeps texture pixels as hard squares when scaled. The setting
        // stays on g after the call.
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        // Near-full opacity skips the colour matrix.
        if (opacity >= .999f) { g.DrawImage(im, rect); return; }
        using (ImageAttributes attrs = new ImageAttributes()) {
            // Matrix33 multiplies each pixel's alpha by opacity.
            ColorMatrix matrix = new ColorMatrix(); matrix.Matrix33 = opacity;
            attrs.SetColorMatrix(matrix);
            // The three points are the destination's upper-left, upper-right and lower-left
            // corners, which is the form this DrawImage overload needs to take an ImageAttributes.
            g.DrawImage(im, new[] { new PointF(rect.Left, rect.Top), new PointF(rect.Right, rect.Top),
                new PointF(rect.Left, rect.Bottom) }, new RectangleF(0, 0, im.Width, im.Height),
                GraphicsUnit.Pixel, attrs);
        }
    }
    /// <summary>
    /// Draws eight spokes 45 degrees apart and three octagons at one, two and three thirds of a
    /// radius that is 46% of the cell width. The caller's smoothing mode is restored afterwards.
    /// </summary>
    static void DrawWeb(Graphics g, RectangleF rect, float opacity) {
        SmoothingMode old = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
        float cx = rect.X + rect.Width * .5f, cy = rect.Y + rect.Height * .5f, r = rect.Width * .46f;
        using (Pen line = new Pen(Color.FromArgb((int)(230 * opacity), 223, 231, 231), Math.Max(.65f, rect.Width * .018f))) {
            for (int i = 0; i < 8; i++) {
                double a = i * Math.PI / 4; g.DrawLine(line, cx, cy, cx + (float)Math.Cos(a) * r, cy + (float)Math.Sin(a) * r);
            }
            for (int ring = 1; ring <= 3; ring++) {
                PointF[] pts = new PointF[8];
                for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4; pts[i] = new PointF(cx + (float)Math.Cos(a) * r * ring / 3, cy + (float)Math.Sin(a) * r * ring / 3); }
                g.DrawPolygon(line, pts);
            }
        }
        g.SmoothingMode = old;
    }
    void DrawSlabEdge(Graphics g, RectangleF rect, int id) {
        // Only slab placements get an edge, and only in cells at least 4 px wide.
        if (placement == null || placement[id].Kind != "slab" || rect.Width < 4) return;
        // Top slabs use orange, double slabs use violet, and all other positions use the accent
        // colour.
        Color edge = placement[id].Position == "top" ? Color.FromArgb(255, 195, 96) : placement[id].Position == "double" ? Color.FromArgb(190, 166, 249) : StudioTheme.Accent;
        float inset = Math.Min(2, rect.Width * .12f);
        // The wider dark pen is drawn first so the coloured line sits on a shadow. In a 10 px cell
        // the inset is 1.2, the shadow is 2.5 px and the line is 1.4 px.
        using (Pen shadow = new Pen(Color.FromArgb(210, 10, 20, 27), Math.Min(4, rect.Width * .25f)))
        using (Pen p = new Pen(edge, Math.Min(2, rect.Width * .14f))) {
            RectangleF r = new RectangleF(rect.X + inset, rect.Y + inset, rect.Width - inset * 2, rect.Height - inset * 2);
            g.DrawRectangle(shadow, r.X, r.Y, r.Width, r.Height);
            g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
        }
    }
    /// <summary>
    /// checkedBlocks is copied in sorted, so equal progress always serializes to the same text. The
    /// snapshot includes the selected layer.
    /// </summary>
    string StateText() { state.BlocksDone = checkedBlocks.OrderBy(i => i).ToList(); return json.Serialize(state); }
    string HistoryContent() {
        // The selected layer is view state, so it is left out when comparing history content.
        int savedLayer = state.Layer; state.Layer = 0;
        // finally puts the layer back even if serialization throws.
        try { return json.Serialize(state); } finally { state.Layer = savedLayer; }
    }
    /// <summary>
    /// Makes the current state the new baseline with empty undo and redo lists. lastBackup is set
    /// to MinValue, so the first recorded change writes a backup at once. Tool state is cleared as
    /// well.
    /// </summary>
    void ResetHistory() {
        undoStates.Clear(); redoStates.Clear(); lastSavedState = StateText();
        lastHistoryContent = HistoryContent(); lastBackup = DateTime.MinValue;
        toolSelection = new HashSet<int>(); toolMode = ""; cutEnabled = false; cutScene = null; findCursor = -1; minimapBuild = null;
    }
    /// <summary>
    /// Pushes the previous snapshot, not the new one, so undo returns to the state before the
    /// change. A change of only the layer updates the baseline without adding an undo step.
    /// </summary>
    void RememberSave() {
        string next = StateText(), content = HistoryContent();
        if (!restoringHistory && lastSavedState != null && content != lastHistoryContent) {
            // Trimming drops the oldest entries until the stored strings total at most 16,000,000
            // characters, then until no more than 30 remain.
            undoStates.Add(lastSavedState);
            while (undoStates.Sum(s => (long)s.Length) > 16000000L) undoStates.RemoveAt(0);
            while (undoStates.Count > 30) undoStates.RemoveAt(0);
            redoStates.Clear();
            // At most one backup per two minutes. It holds the snapshot from before this change.
            if (DateTime.UtcNow - lastBackup > TimeSpan.FromMinutes(2)) WriteBackup(lastSavedState);
        }
        // This runs even while restoring, so the next comparison is made against the restored
        // state.
        lastSavedState = next; lastHistoryContent = content;
    }
    /// <summary>
    /// Backups are kept apart per build key under the save folder.
    /// </summary>
    string BackupFolder { get { return Path.Combine(saveDir, "backups", b.Key); } }
    void WriteBackup(string snapshot) {
        Directory.CreateDirectory(BackupFolder);
        // The zero-padded UTC timestamp makes name order match time order. Only the newest 20
        // files are kept.
        File.WriteAllText(Path.Combine(BackupFolder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".json"), snapshot);
        lastBackup = DateTime.UtcNow;
        foreach (string f in Directory.GetFiles(BackupFolder, "*.json").OrderByDescending(p => p).Skip(20)) File.Delete(f);
    }
    /// <summary>
    /// state.Layer is zero-based and the slider is one-based, clamped to 1..H. Layer 0 shows as 1,
    /// and any value past the top shows as H. Minimum and Maximum are set before Value so the
    /// assignment stays in range.
    /// </summary>
    void ApplyState(ProgressData value) {
        state = value; ValidateState(); LoadHytaleMaterials();
        refreshing = true;
        try {
            notes.Text = state.Notes;
            layer.Minimum = 1; layer.Maximum = b.H; layer.Value = Math.Max(1, Math.Min(b.H, state.Layer + 1));
        } finally { refreshing = false; }
        // Cached scenes are dropped so they are rebuilt from the new state.
        sectionScene = null; shownBuild = null;
        RefreshColors(); RefreshAll();
    }
    /// <summary>
    /// The same code serves both directions. Before a snapshot from one list is applied, the
    /// current state goes onto the other list, so every step can be reversed.
    /// </summary>
    void UndoRedo(bool redo) {
        if (b == null) return; EndReplacementPreview(false);
        List<string> source = redo ? redoStates : undoStates; List<string> target = redo ? undoStates : redoStates;
        if (source.Count == 0) {
            status.Text = redo ? "Nothing to redo" : "Nothing to undo"; return;
        }
        // The current state is captured before ApplyState replaces it.
        string snapshot = source[source.Count - 1]; target.Add(StateText()); source.RemoveAt(source.Count - 1);
        restoringHistory = true;
        try { ApplyState(json.Deserialize<ProgressData>(snapshot)); Save(); }
        finally { restoringHistory = false; }
        status.Text = redo ? "Change restored" : "Last change undone";
    }
    void RestoreBackup() {
        if (b == null) return;
        // Files are listed newest first and labelled with their local write times.
        string[] files = Directory.Exists(BackupFolder) ? Directory.GetFiles(BackupFolder, "*.json").OrderByDescending(p => p).ToArray() : new string[0];
        // Cancel, or an empty list, returns -1.
        int n = ChooseToolItem("Restore progress backup", files.Select(p => File.GetLastWriteTime(p).ToString("f")).ToArray());
        if (n < 0) return;
        // The chosen file is read before WriteBackup trims the folder to 20 files, which could
        // otherwise delete it. The current state is backed up so the restore can be reversed.
        ProgressData backup = json.Deserialize<ProgressData>(File.ReadAllText(files[n])); WriteBackup(StateText()); ApplyState(backup); Save();
    }
    void ExportProject() {
        // Saving first puts the latest progress into the package. SaveAs returns null on cancel.
        if (b == null) return; Save(); string p = SaveAs("Citadel project|*.citadel", b.Name + ".citadel");
        if (p != null) { ProjectPackage.Write(p, currentFile, state); status.Text = "Project exported with schematic, progress, notes, replacements, markers and views. Game textures stay on this computer."; }
    }
    void ImportProject() {
        using (OpenFileDialog open = new OpenFileDialog { Filter = "Citadel project|*.citadel" })
            if (open.ShowDialog(this) == DialogResult.OK) ImportProjectFile(open.FileName);
    }
    void ImportProjectFile(string path) {
        // Unpacks into a new folder with a random name, so imports never overwrite each other's
        // schematics.
        byte[] schem; ProjectPackage project = ProjectPackage.Read(path, out schem);
        string folder = Path.Combine(saveDir, "projects", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        // Only letters, digits, spaces, hyphens and underscores are kept, up to 80 characters. For
        // example, "My/Tower: v2" becomes "MyTower v2".
        string name = new string((project.Name ?? "Imported build").Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_').Take(80).ToArray()).Trim();
        if (name.Length == 0) name = "Imported build";
        string schematic = Path.Combine(folder, name + ".schem"); File.WriteAllBytes(schematic, schem);
        Build imported = Build.Load(schematic);
        // The loaded schematic's key must equal the hash stored in the package.
        if (imported.Key != project.SchematicHash) throw new InvalidDataException("Invalid project.");
        // If a build is still open after CloseBuild, the import stops before any progress file is
        // touched.
        if (b != null) { CloseBuild(); if (b != null) return; }
        string dest = Path.Combine(saveDir, imported.Key + ".json");
        // Existing progress for this build is copied into its backup folder first.
        if (File.Exists(dest)) {
            string backup = Path.Combine(saveDir, "backups", imported.Key);
            Directory.CreateDirectory(backup);
            File.Copy(dest, Path.Combine(backup, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".json"));
        }
        // Writing a temp file and then replacing or moving it means the progress file is never
        // left half written.
        string temp = dest + ".import.tmp"; File.WriteAllText(temp, json.Serialize(project.Progress));
        if (File.Exists(dest)) File.Replace(temp, dest, null); else File.Move(temp, dest);
        LoadFile(schematic);
    }
    Form ToolDialog(string title, int width = 640, int height = 460) {
        // The minimum size equals the starting size, so the dialog can grow but not shrink.
        return new StudioDialog { Text = title, ClientSize = new Size(width, height), StartPosition = FormStartPosition.CenterParent,
            BackColor = StudioTheme.Background, ForeColor = StudioTheme.Text, Font = this.Font, Icon = this.Icon, MinimumSize = new Size(width, height) };
    }
    /// <summary>
    /// Returns the selected index, or -1 on cancel. Open is disabled when there are no items.
    /// </summary>
    int ChooseToolItem(string title, params string[] items) {
        using (Form form = ToolDialog(title, 640, 460)) {
            StudioListBox list = new StudioListBox { Dock = DockStyle.Fill, BackColor = StudioTheme.Card, ForeColor = StudioTheme.Text, BorderStyle = BorderStyle.None }; list.Items.AddRange(items);
            if (items.Length > 0) list.SelectedIndex = 0;
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(10) };
            var open = new StudioButton { Text = "Open", AutoSize = true, Primary = true, DialogResult = DialogResult.OK, Enabled = items.Length > 0 };
            bottom.Controls.Add(open); bottom.Controls.Add(new StudioButton { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel });
            form.Controls.Add(new StudioListHost(list)); form.Controls.Add(bottom); form.AcceptButton = open;
            return form.ShowDialog(this) == DialogResult.OK ? list.SelectedIndex : -1;
        }
    }
    // Add the build tools button, the undo/redo and cancel hotkeys, and the minimap.
    void InitializeBuildTools() {
        Add(sectionsButton.Parent, "Build tools", BuildToolsMenu);
        KeyDown += (s, e) => {
            // Keys are ignored while a text box or a grid cell is being edited, so those controls
            // keep their own Ctrl+Z.
            if (ActiveControl is TextBox || materials.IsCurrentCellInEditMode) return;
            // Ctrl+Y redoes and Ctrl+Z undoes.
            if (e.Control && (e.KeyCode == Keys.Z || e.KeyCode == Keys.Y)) { Guard(() => UndoRedo(e.KeyCode == Keys.Y)); e.SuppressKeyPress = true; }
            // Escape cancels the active tool and any pending pattern corner.
            if (e.KeyCode == Keys.Escape) { toolMode = ""; toolAnchor = null; view.Cursor = Cursors.Default; view.Invalidate(); }
        };
        InitializeMinimap();
    }
    void ToolItem(ContextMenuStrip menu, string name, Action action, bool requireBuild = true) {
        var item = menu.Items.Add(name, null, (s, e) => action());
        // The enabled state is worked out once, when the item is added.
        item.Enabled = !requireBuild || b != null;
        if (!item.Enabled) item.ToolTipText = "Open a build first. " + item.ToolTipText;
    }
    void BuildToolsMenu() {
        ShowToolbox();
    }
    void FindSectionCopies() {
        if (ActiveSection == null) { status.Text = "Create a section around one window, pillar, or arch first, then choose Find copies of active section."; return; }
        if (toolBusy) return;
        // The build and section are captured so the background search keeps the values it started
        // with.
        Build source = b; BuildSection pattern = ActiveSection; toolBusy = true;
        status.Text = "Finding exact 3D copies of " + pattern.Name + "…";
        // The search clears toolBusy and reports a failure itself.
        var find = new VolumeSelection { source = source, pattern = pattern, owner = this };
        Task.Factory.StartNew<HashSet<int>>(find.Find).ContinueWith(find.Completed);
    }
    void StartTool(string name) {
        // Switches to the 2D view (index 0) and turns off measuring, section picking and check
        // mode so clicks reach the tool.
        if (b == null) return; toolMode = name; toolAnchor = null; mode.SelectedIndex = 0; measuring = false; selectingSection = false;
        checkMode.Checked = false; UpdateMeasureButton(); view.Cursor = Cursors.Cross;
        status.Text = name == "pattern" ? "Click two corners around one pattern. Exact copies are found on all layers of the current section."
            : name == "marker" ? "Click a cell to name its coordinates." : "Click a block to select connected blocks of the same material.";
    }
    bool BuildToolClick(Point mouse) {
        if (string.IsNullOrEmpty(toolMode)) return false;
        if (toolBusy) return true;
        // Returns true whenever a tool is active, so the click is consumed even when it misses the
        // grid or section. The index is x + z·W + y·W·L; with W 10, L 8, cell (3,2) and layer 4 it
        // is 3 + 20 + 320 = 343.
        Point p; if (!MeasurementPoint(mouse, out p)) return true; int index = p.X + p.Y * b.W + Y * b.W * b.L;
        if (!InSection(p.X, Y, p.Y)) return true;
        if (toolMode == "marker") {
            string name = Prompt("Name coordinate marker", "Marker " + (state.Bookmarks.Count + 1));
            if (!string.IsNullOrWhiteSpace(name)) { state.Bookmarks.Add(new BuildBookmark { Name = name.Trim(), X = p.X, Y = Y, Z = p.Y }); Save(); }
            toolMode = ""; view.Cursor = Cursors.Default; view.Invalidate(); return true;
        }
        // The first pattern click only records the anchor and keeps the tool active.
        if (toolMode == "pattern" && toolAnchor == null) { toolAnchor = p; view.Invalidate(); status.Text = "Click the opposite corner of the pattern."; return true; }
        Build source = b; BuildSection section = ActiveSection;
        // The values are copied so the tool state can be cleared before the background search
        // runs.
        int sectionY = Y; string operation = toolMode; Point? anchor = toolAnchor;
        toolMode = ""; toolAnchor = null; view.Cursor = Cursors.Default; toolBusy = true; status.Text = "Finding blocks…";
        // Connected selection stays on this layer unless the tool is "connected3d"; a pattern is
        // matched on every layer of the section.
        var find = new ClickSelection { index = index, y = sectionY, p = p, source = source, scope = section, anchor = anchor, operation = operation, owner = this };
        Task.Factory.StartNew<HashSet<int>>(find.Find).ContinueWith(find.Completed);
        return true;
    }
    void SetToolSelection(HashSet<int> selection) {
        // Cached scenes are cleared so the 3D view picks up the new highlight.
        toolSelection = selection; shownBuild = null; sectionScene = null; cutScene = null; Update3D(); view.Invalidate();
    }
    void CompleteSelection(bool done) {
        if (b == null || toolSelection.Count == 0) return;
        foreach (int index in toolSelection) {
            // index / (W·L) is the block's layer. ExpandDoneLayer runs for that layer before a
            // block is unmarked.
            if (!done) ExpandDoneLayer(index / (b.W * b.L));
            if (done) checkedBlocks.Add(index); else checkedBlocks.Remove(index);
        }
        Save(); RefreshAll();
    }
    void DrawBuildAssist(Graphics g) {
        if (b == null) return;
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(80, StudioTheme.Accent)))
        using (Pen line = new Pen(StudioTheme.Accent, 2)) {
            foreach (int index in toolSelection) {
                // Only selected blocks on the current layer are drawn.
                if (index / (b.W * b.L) != Y) continue;
                // index % W gives x, and index / W % L gives z.
                PointF p = MeasurementScreen(new Point(index % b.W, index / b.W % b.L));
                // Cells more than one cell-size outside the view are skipped.
                if (p.X < -cell || p.Y < -cell || p.X > view.Width + cell || p.Y > view.Height + cell) continue;
                g.FillRectangle(fill, p.X - cell / 2, p.Y - cell / 2, cell, cell);
                g.DrawRectangle(line, p.X - cell / 2, p.Y - cell / 2, cell, cell);
            }
            // Markers without a camera are 2D coordinate markers. Only those on the current layer
            // are drawn, in gold.
            foreach (BuildBookmark m in state.Bookmarks.Where(m => m.Camera == null && m.Y == Y)) {
                PointF p = MeasurementScreen(new Point(m.X, m.Z)); g.FillEllipse(Brushes.Gold, p.X - 4, p.Y - 4, 8, 8); g.DrawString(m.Name, Font, Brushes.Gold, p.X + 7, p.Y - 12);
            }
            // The pending pattern corner is outlined without a fill.
            if (toolAnchor != null) { PointF p = MeasurementScreen(toolAnchor.Value); g.DrawRectangle(line, p.X - cell / 2, p.Y - cell / 2, cell, cell); }
        }
    }
    void PlacementChecklist() {
        if (b == null) return;
        using (Form form = ToolDialog("Current layer · placement checklist", 700, 520)) {
            var list = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true, BackColor = StudioTheme.Card, ForeColor = StudioTheme.Text }; list.Columns.Add("Material", 350); list.Columns.Add("Remaining", 100); list.Columns.Add("Placed", 100);
            // refresh points at Populate so the dialog's actions can rebuild the list after
            // changes.
            var summary = new LayerSummary { dialog = new LayerDialog { form = form }, list = list, owner = this }; summary.refresh = summary.Populate;
            list.BorderStyle = BorderStyle.None; list.Resize += summary.ResizeColumns; list.OwnerDraw = true;
            // The headers and cells are owner-drawn so the list uses the theme colours.
            list.DrawColumnHeader += (s, e) => { using (SolidBrush back = new SolidBrush(StudioTheme.Card)) e.Graphics.FillRectangle(back, e.Bounds); TextRenderer.DrawText(e.Graphics, e.Header.Text, Font, e.Bounds, StudioTheme.Muted, TextFormatFlags.VerticalCenter); };
            list.DrawSubItem += (s, e) => { using (SolidBrush back = new SolidBrush(e.Item.Selected ? Color.FromArgb(32, 60, 66) : StudioTheme.Card)) e.Graphics.FillRectangle(back, e.Bounds); TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font, e.Bounds, StudioTheme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter); };
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54 };
            Add(actions, "Select remaining", summary.SelectRemaining);
            Add(actions, "Mark material placed", summary.CheckAll);
            form.Controls.Add(list); form.Controls.Add(actions);
            summary.Populate();
            form.ShowDialog(this);
        }
    }
    void SaveViewpoint() {
        if (b == null) return;
        // Index 0 is the 2D view, which has no camera to store.
        if (mode.SelectedIndex == 0) { status.Text = "Switch to 3D before saving a viewpoint. Use Add coordinate marker for 2D."; return; }
        string name = Prompt("Name this viewpoint", "View " + (state.Bookmarks.Count + 1));
        // A viewpoint keeps the camera and the current layer.
        if (!string.IsNullOrWhiteSpace(name)) { state.Bookmarks.Add(new BuildBookmark { Name = name.Trim(), Camera = fly.Camera, Y = Y }); Save(); }
    }
    void Bookmarks() {
        using (Form form = ToolDialog("Markers and viewpoints", 640, 460)) {
            StudioListBox list = new StudioListBox { Dock = DockStyle.Fill, BackColor = StudioTheme.Card, ForeColor = StudioTheme.Text };
            // refresh points at Populate so a rename or remove can rebuild the list.
            var bookmarks = new BookmarkList { dialog = new BookmarkDialog { f = form }, list = list, owner = this }; bookmarks.refresh = bookmarks.Populate;
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55 };
            // A saved viewpoint opens in 3D with its camera; a marker focuses its cell.
            Add(actions, "Go to", bookmarks.Open);
            Add(actions, "Rename", bookmarks.Rename);
            Add(actions, "Remove", bookmarks.Delete);
            form.Controls.Add(new StudioListHost(list)); form.Controls.Add(actions);
            bookmarks.Populate();
            form.ShowDialog(this);
        }
    }
    void FocusCell(int x, int y, int z) {
        cutEnabled = false; cutScene = null; shownBuild = null;
        // A cell outside the active section clears the section so the cell can be shown.
        if (!InSection(x, y, z)) SetSection(null);
        layer.Value = y + 1; Update3D();
        // In 3D the camera goes 3 above and 5 along +Z from the cell, pitched down 25 degrees.
        if (mode.SelectedIndex > 0) fly.Camera = new CameraData { X = x + .5, Y = y + 3, Z = z + 5, Yaw = 0, Pitch = -25 };
        else {
            // Zoom is raised to at least max(W,L)/24, capped at 30, and a larger zoom is kept. For
            // example, a width of 240 gives 10.
            zoom = Math.Max(zoom, Math.Min(30, Math.Max(b.W, b.L) / 24f)); panX = panY = 0;
            // The throwaway render runs Draw with the new zoom and the reset pan before
            // MeasurementScreen gives the cell's screen position.
            using (Bitmap probe = new Bitmap(Math.Max(1, view.Width), Math.Max(1, view.Height)))
            using (Graphics g = Graphics.FromImage(probe)) Draw(g, probe.Size);
            // Pan shifts by the cell's offset from the view centre, which puts the cell in the
            // middle.
            PointF screen = MeasurementScreen(new Point(x, z)); panX += view.Width / 2 - screen.X; panY += view.Height / 2 - screen.Y; view.Invalidate();
        }
        status.Text = "Local coordinates: X " + x + " · Y " + y + " · Z " + z;
    }
}
