/*
 * Builds the Desk form's view and material context menus and lends its sidebar, search box and
 * notes to modal dialogs, putting them back afterwards. It also turns other build formats into CDB
 * files through the external CitadelImport.exe helper, and it remembers the plan layer and 3D
 * camera across view switches and sessions. PrepareImport opens .schem and .cdb files directly.
 * For other files it works out a cache file name from hashes of the source content and the
 * request. Archives get an inspect pass and an area dialog first. RunFormatImport writes each
 * request as JSON, runs the helper and collects its reply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal partial class Desk : Form
{
    /// <summary>
    /// Builds one chip per row of the materials grid, reading need and have from cells 1 and 2. A
    /// chip's image comes from the matched Hytale block's icon if there is one, then from the
    /// visual's Plan image, and is otherwise null.
    /// </summary>
    private void RefreshRibbon()
    {
        if (materialRibbon == null) return;
        materialRibbon.Items = materials.Rows.Cast<DataGridViewRow>().Select(row =>
        {
            // Each row's Tag must hold the material id as a boxed int, or this unboxing cast
            // throws.
            int id = (int)row.Tag;
            var match = hytaleMatches == null ? null : hytaleMatches[id];
            return new MaterialChip { Id = id, Name = LabelFor(id), Need = Convert.ToInt32(row.Cells[1].Value),
                Have = Convert.ToInt32(row.Cells[2].Value),
                Image = match != null && match.Block != null ? HytaleAssets.IconFor(match.Block) : hytaleVisuals != null && hytaleVisuals[id] != null ? hytaleVisuals[id].Plan : null,
                Color = colors[id] };
        }).ToList();
        // Selects the first row when none is selected, so SelectedId has a row to hand to the
        // ribbon.
        if (materials.SelectedRows.Count == 0 && materials.Rows.Count > 0) materials.Rows[0].Selected = true;
        materialRibbon.Selected = SelectedId();
        materialRibbon.Invalidate();
        RefreshCanvasControls();
    }

    private void CanvasViewMenu()
    {
        var menu = new StudioMenu();
        for (int chosen = 0; chosen < mode.Items.Count; chosen++)
        {
            // A for-loop variable is shared by every lambda that captures it, so this
            // per-iteration copy is needed. Without it, every item would set SelectedIndex to
            // mode.Items.Count.
            int selected = chosen;
            var item = (ToolStripMenuItem)menu.Items.Add(Convert.ToString(mode.Items[chosen]), null,
                (sender, e) => { mode.SelectedIndex = selected; });
            item.Checked = mode.SelectedIndex == chosen;
            // Mode entries stay visible but are disabled while b is null.
            item.Enabled = b != null;
        }
        menu.Items.Add(new ToolStripSeparator());
        ToolItem(menu, "Fit view", Fit, true);
        ToolItem(menu, "Rotate", RotateCanvas, true);
        var measure = (ToolStripMenuItem)menu.Items.Add("Measure", null, (sender, e) => SetMeasuring(!measuring));
        measure.Checked = measuring; measure.Enabled = b != null;
        // Turning on check-off first returns to mode index 0, which SwitchRememberedView treats as
        // Plan.
        var check = (ToolStripMenuItem)menu.Items.Add("Check off blocks", null, (sender, e) => { if (b != null) { mode.SelectedIndex = 0; checkMode.Checked = !checkMode.Checked; } });
        check.Checked = checkMode.Checked; check.Enabled = b != null;
        foreach (var control in new CheckBox[] { ghost, grid, placementToggle })
        { var item = (ToolStripMenuItem)menu.Items.Add(control.Text, null, (sender, e) => control.Checked = !control.Checked); item.Checked = control.Checked; }
        ToolItem(menu, "View distance", DistanceMenu, true);

        menu.Items.Add(new ToolStripSeparator());
        // The label reads "Show panels" only when all three slides are collapsed. If any one is
        // open, it reads "Hide panels".
        var panels = (ToolStripMenuItem)menu.Items.Add(menuSlide.Collapsed && layerSlide.Collapsed && materialsSlide.Collapsed ? "Show panels" : "Hide panels", null, (sender, e) => ToggleAllPanels());
        // ShortcutKeyDisplayString only shows the text next to the item. It does not bind F8.
        panels.ShortcutKeyDisplayString = "F8";
        panels.ToolTipText = "Slide the menu, layers, and materials to the window edges. Use their tabs to reopen them.";
        menu.Show(Cursor.Position);
    }

    /// <summary>
    /// Lends the sidebar, search box and whole option to a modal dialog. Before that it records
    /// each one's parent, child index, bounds, anchor and margin. After the dialog it refreshes the
    /// ribbon, and if the tree options asked for a reload, it saves, reloads the file and puts back
    /// the view mode and camera.
    /// </summary>
    private void MaterialDetails()
    {
        if (b == null) return;
        Control oldSidebar = side.Parent;
        Control oldFilter = search.Parent;
        // Docking order follows each control's index in its parent's Controls collection, so the
        // index is stored and restored after reparenting.
        int oldSearchIndex = oldFilter.Controls.GetChildIndex(search);
        var oldSearchBounds = search.Bounds;
        var oldSearchAnchor = search.Anchor;
        Control oldOptionsParent = whole.Parent;
        int oldOptionsIndex = oldOptionsParent.Controls.GetChildIndex(whole);
        Rectangle oldOptionsBounds = whole.Bounds;
        Padding oldOptionsMargin = whole.Margin;
        var treeOptions = new TreeOptionsState { owner = this };
        using (var f = ToolDialog("Materials", 680, 670))
        {
            // The first top-docked child of the sidebar is hidden while it is in the dialog and
            // shown again in the finally block.
            var borderedTop = side.Controls.Cast<Control>().FirstOrDefault(c => c.Dock == DockStyle.Top);
            if (borderedTop != null) borderedTop.Visible = false;
            side.Parent = f; side.Dock = DockStyle.Fill; side.Visible = true;

            // The materials window owns the whole document. Temporarily put
            // the ordinary search and filter controls in one fixed header.
            Panel head = new Panel { Dock = DockStyle.Top, Height = 112, Padding = new Padding(15), BackColor = StudioTheme.Card };
            head.Controls.Add(new Label { Text = "Find a material", AutoSize = true, Location = new Point(15, 12), Font = new Font("Segoe UI", 12f, FontStyle.Bold) });
            search.Parent = head; search.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // The search width leaves 109 pixels on the right, where the 66-pixel Clear button
            // sits at Width - 82.
            search.SetBounds(17, 45, head.Width - 109, 28);
            var clear = new StudioButton { Text = "Clear", Anchor = AnchorStyles.Top | AnchorStyles.Right, Bounds = new Rectangle(head.Width - 82, 40, 66, 36) };
            clear.Click += (s, e) => { search.Clear(); search.Focus(); };
            Hint(clear, "Clear the search to show every material in the selected scope.");
            head.Controls.Add(clear);
            whole.Parent = head; whole.SetBounds(17, 78, 175, 32); whole.Margin = new Padding(0);
            StudioButton treeReview = new StudioButton { Text = "Tree materials…", Bounds = new Rectangle(220, 76, 170, 32) };
            treeReview.Click += new TreeOptionsButton { state = treeOptions, f = f }.Click;
            head.Controls.Add(treeReview);
            Hint(treeReview, "Review local tree-branch suggestions or restore source building materials for this project.");
            // This handler is attached before the header joins the dialog. The resize from docking
            // then corrects offsets that were worked out from the panel's width before it was
            // docked.
            head.Resize += (s, e) => { clear.Left = head.Width - 82; search.Width = head.Width - 109; };
            f.Controls.Add(head);
            // Controls are docked in reverse z-order, so bringing the Fill-docked sidebar to the
            // front lets it take only the space below the top header.
            side.BringToFront();
            // This dialog temporarily reparents the search box, so expose
            // Ctrl+F here too.
            f.KeyPreview = true;
            f.KeyDown += (s, e) => { if (e.Control && e.KeyCode == Keys.F) { search.Focus(); search.SelectAll(); e.SuppressKeyPress = true; } };
            f.Shown += (s, e) => { search.Focus(); search.SelectAll(); };

            // The finally block puts every borrowed control back even if ShowDialog throws.
            try { f.ShowDialog(this); }
            finally
            {
                search.Parent = oldFilter;
                search.Anchor = oldSearchAnchor;
                search.Bounds = oldSearchBounds;
                whole.Parent = oldOptionsParent;
                whole.Bounds = oldOptionsBounds;
                whole.Margin = oldOptionsMargin;
                oldOptionsParent.Controls.SetChildIndex(whole, oldOptionsIndex);
                oldFilter.Controls.SetChildIndex(search, oldSearchIndex);
                side.Parent = oldSidebar;
                if (borderedTop != null) borderedTop.Visible = true;
            }
        }
        // Rebuilds the chips so the main window shows whatever the dialog changed.
        RefreshRibbon();
        if (treeOptions.treeReload)
        {
            // File, camera and mode are captured before LoadFile so they can be applied again
            // after the reload.
            string file = currentFile;
            CameraData camera = fly.Camera;
            int mode3d = mode.SelectedIndex;
            if (!Save()) return;  // reload only after the same progress saves
            // treeReloading is set only for the duration of LoadFile and is cleared in finally
            // even if the load throws.
            treeReloading = true;
            try { LoadFile(file); }
            finally { treeReloading = false; }
            mode.SelectedIndex = mode3d;
            fly.Camera = camera;
        }
    }

    /// <summary>
    /// Lends the notes control to a modal dialog, filling it, then puts back its parent, dock style
    /// and height once the dialog closes.
    /// </summary>
    private void NotesWindow()
    {
        if (b == null) return;
        Control oldParent = notes.Parent;
        DockStyle oldDock = notes.Dock;
        int oldHeight = notes.Height;
        using (var f = ToolDialog("Build notes", 650, 440))
        {
            notes.Parent = f; notes.Dock = DockStyle.Fill; notes.Visible = true;
            f.ShowDialog(this);
            notes.Parent = oldParent; notes.Dock = oldDock; notes.Height = oldHeight;
        }
    }

    private void CanvasMaterialMenu()
    {
        CreateMaterialMenu().Show(Cursor.Position);
    }

    private StudioMenu CreateMaterialMenu()
    {
        var menu = new StudioMenu();
        MenuCommand(menu, "Mark collected", "Fill the required collected amount for this material in the current layer/build scope. Placement checkmarks are separate.", MarkMaterialCollected);
        menu.Items.Add(new ToolStripSeparator());
        ToolItem(menu, "Choose Hytale replacement…", () => ChooseHytaleBlock(-1), true);
        ToolItem(menu, "Collected amount…", () =>
        {
            int id = SelectedId(); if (id < 0) return;
            // TryGetValue leaves have at 0 when the material has no entry, so the prompt then
            // starts at 0.
            int have; state.Collected.TryGetValue(MaterialInventoryKey(id), out have);
            string text = Prompt("Collected " + LabelFor(id), have.ToString());
            int got;
            // Only a non-negative integer is stored. Blank, non-numeric, negative or overflowing
            // text leaves the count unchanged and nothing is saved.
            if (int.TryParse(text, out got) && got >= 0) { state.Collected[MaterialInventoryKey(id)] = got; Save(); RefreshMaterials(); }
        }, true);
        ToolItem(menu, "Find next location", FindNextMaterial, true);
        ToolItem(menu, "Color, name and highlight…", MaterialMenu, true);
        return menu;
    }

    /// <summary>
    /// Returns the path to open, or null when the user cancels. The extension is lowercased first,
    /// so ".SCHEM" also skips the helper. A missing helper throws instead of returning.
    /// </summary>
    private string PrepareImport(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension == ".schem" || extension == ".cdb") return path;
        string helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CitadelImport.exe");
        if (!File.Exists(helper))
            throw new FileNotFoundException("The format importer is missing. Extract the complete Citadel Desk ZIP, including CitadelImport.exe.");

        var request = new Dictionary<string, object> { { "source", Path.GetFullPath(path) }, { "action", "convert" } };
        // Archives need an inspect pass that lists their worlds. ChooseWorldArea then adds the
        // world, format, dimension and coordinates to the same request before it is converted.
        if (extension == ".zip" || extension == ".mcworld")
        {
            request["action"] = "inspect";
            var listing = RunFormatImport(helper, request, "Reading world archive");
            // A null listing means the progress dialog was cancelled.
            if (listing == null) return null;
            if (listing.worlds == null || listing.worlds.Length == 0)
                throw new InvalidDataException("No supported worlds found.");
            if (!ChooseWorldArea(listing.worlds, request)) return null;
            request["action"] = "convert";
        }

        // Keyed by source content and request so a world is converted once,
        // then opened as an ordinary CDB thereafter.
        string digest;
        // The cache name is the 64-hex SHA-256 of the file content, a dash, and the first 16 hex
        // digits of the SHA-256 of the request JSON without "source", giving 81 characters. The
        // same file opened from another folder hits the same cache, while a different area or
        // dimension gets a new name. "output" is added only after hashing, so it never feeds into
        // its own name.
        using (var sha = System.Security.Cryptography.SHA256.Create())
        using (var file = File.OpenRead(path)) digest = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
        using (var sha = System.Security.Cryptography.SHA256.Create())
            digest += "-" + BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                json.Serialize(request.Where(p => p.Key != "source").ToDictionary(p => p.Key, p => p.Value))))).Replace("-", "").Substring(0, 16);
        string folder = Path.Combine(saveDir, "imports");
        Directory.CreateDirectory(folder);
        string output = Path.GetFullPath(Path.Combine(folder, digest + ".cdb"));
        // On a cache hit the helper is not run, and no warnings are shown again.
        if (File.Exists(output)) return output;
        request["output"] = output;
        ImportReply reply = RunFormatImport(helper, request, "Importing build");
        if (reply == null) return null;
        // A reply with no output file is treated as a failed import.
        if (!File.Exists(output)) throw new InvalidDataException("Import did not produce a build.");
        if (reply.warnings != null && reply.warnings.Length > 0)
            MessageBox.Show(this, string.Join("\n\n", reply.warnings), "Import notes", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return output;
    }

    /// <summary>
    /// Runs the helper once for one request. Each job gets its own GUID-named folder holding
    /// request.json and result.json. The outcome comes back through the shared ImportJob: null when
    /// cancelled, the stored failure rethrown, or the parsed reply. The folder is deleted
    /// afterwards, and any errors from deleting it are ignored.
    /// </summary>
    private ImportReply RunFormatImport(string helper, Dictionary<string, object> request, string title)
    {
        string jobFolder = Path.Combine(saveDir, "import-jobs", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(jobFolder);
        string requestPath = Path.Combine(jobFolder, "request.json");
        string output = Path.Combine(jobFolder, "result.json");
        File.WriteAllText(requestPath, json.Serialize(request));

        var job = new ImportJob { owner = this, output = output };
        using (var dialog = ToolDialog(title, 500, 180))
        using (var process = new Process())
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            var label = new Label { Text = title + "…\nYour original file stays unchanged.", Location = new Point(22, 20), Size = new Size(455, 50) };
            var bar = new ProgressBar { Style = ProgressBarStyle.Marquee, Location = new Point(22, 82), Size = new Size(455, 8) };
            var cancel = new StudioButton { Text = "Cancel", Location = new Point(370, 120), Size = new Size(106, 34) };
            dialog.Controls.Add(label); dialog.Controls.Add(bar); dialog.Controls.Add(cancel);
            // Both paths are quoted so that spaces survive. CreateNoWindow only takes effect with
            // UseShellExecute set to false.
            process.StartInfo = new ProcessStartInfo(helper, "\"" + Path.GetFullPath(requestPath) + "\" \"" + Path.GetFullPath(output) + "\"") {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetFullPath(jobFolder) };
            // Any close before the process finished counts as a cancel and kills the importer.
            // Polling runs on the UI thread every 100 ms and reads result.json once it exits.
            var progress = new ImportProgressWindow { f = dialog, job = job };
            var stop = new ImportCancel { process = process, progress = progress, job = job };
            cancel.Click += progress.CloseClicked;
            dialog.FormClosing += stop.Closing;
            timer.Tick += new ImportPoll { timer = timer, cancel = stop, progress = progress, job = job }.Tick;
            try {
                // A WinForms timer ticks on the UI message loop, so polling runs while ShowDialog
                // is pumping messages.
                process.Start(); timer.Start();
                dialog.ShowDialog(this);
                // After a cancel, the process gets up to three seconds to exit before the finally
                // block deletes its job folder. Wait errors are ignored.
                if (job.cancelled) { try { process.WaitForExit(3000); } catch { } return null; }
                if (job.failure != null) throw job.failure;
                return job.result;
            } finally { timer.Stop(); try { Directory.Delete(jobFolder, true); } catch { } }
        }
    }

    /// <summary>
    /// Returns true only when Import area is clicked, and only that click writes to the request.
    /// worlds must hold at least one entry, or setting SelectedIndex to 0 throws.
    /// </summary>
    private bool ChooseWorldArea(ImportWorld[] worlds, Dictionary<string, object> request)
    {
        using (var dialog = ToolDialog("Choose the world area", 610, 420))
        {
            var worldBox = new StudioComboBox { Location = new Point(24, 60), Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
            worldBox.Items.AddRange(worlds);
            var dim = new StudioComboBox { Location = new Point(24, 122), Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
            // The handler is attached before SelectedIndex is set to 0, so WorldChanged also runs
            // for the first world.
            worldBox.SelectedIndexChanged += new WorldChoice { world = worldBox, dim = dim }.WorldChanged;
            worldBox.SelectedIndex = 0;
            dialog.Controls.Add(new Label { Text = "World", Location = new Point(24, 32), AutoSize = true });
            dialog.Controls.Add(worldBox);
            dialog.Controls.Add(new Label { Text = "Dimension", Location = new Point(24, 96), AutoSize = true });
            dialog.Controls.Add(dim);
            dialog.Controls.Add(new Label { Text = "Select the first and last block coordinates (inclusive).\nUp to 60 million cells; smaller areas open faster.", Location = new Point(24, 167), Size = new Size(555, 45) });
            var numbers = new NumericUpDown[6];
            string[] names = { "X from", "Y from", "Z from", "X through", "Y through", "Z through" };
            for (int i = 0; i < 6; i++)
            {
                // i % 3 picks the column (X, Y, Z) and i / 3 picks the row (from, through). For
                // example, i = 4 lands at (212, 287), labelled "Y through". The defaults 0..63,
                // 0..127 and 0..63 give an inclusive 64×128×64 area of 524,288 cells.
                int x = 24 + (i % 3) * 188, y = 225 + (i / 3) * 62;
                dialog.Controls.Add(new Label { Text = names[i], Location = new Point(x, y), AutoSize = true });
                numbers[i] = new NumericUpDown { Location = new Point(x, y + 22), Width = 164, Minimum = -30000000, Maximum = 30000000, Value = i < 3 ? 0 : i == 4 ? 127 : 63,
                    BackColor = StudioTheme.Card, ForeColor = StudioTheme.Text };
                dialog.Controls.Add(numbers[i]);
            }
            var accept = new StudioButton { Text = "Import area", Primary = true, Location = new Point(426, 365), Size = new Size(157, 36) };
            accept.Click += (s, e) => {
                var world = (ImportWorld)worldBox.SelectedItem;
                // With no dimension selected the request holds the integer 0. Otherwise it holds
                // the selected item as a string.
                request["world"] = world.id; request["format"] = world.kind; request["dimension"] = dim.SelectedIndex < 0 ? (object)0 : (string)dim.SelectedItem;
                request["x0"] = (int)numbers[0].Value; request["y0"] = (int)numbers[1].Value; request["z0"] = (int)numbers[2].Value;
                request["x1"] = (int)numbers[3].Value; request["y1"] = (int)numbers[4].Value; request["z1"] = (int)numbers[5].Value;
                // Setting DialogResult on a modal form closes it. The button itself has no
                // DialogResult, so the request is filled in before the dialog closes.
                dialog.DialogResult = DialogResult.OK; };
            dialog.Controls.Add(accept);
            dialog.Controls.Add(new StudioButton { Text = "Cancel", Location = new Point(308, 365), Size = new Size(105, 36), DialogResult = DialogResult.Cancel });
            dialog.AcceptButton = accept;
            return dialog.ShowDialog(this) == DialogResult.OK;
        }
    }

    /// <summary>
    /// Runs when the view mode changes. It stores the 3D mode, drops any section selection, drag,
    /// tooltip and mouse capture, and turns off measuring in 3D views. It then saves the plan layer
    /// or camera of the view being left, restores what the new view remembered, rebuilds the 3D
    /// scene and saves the session.
    /// </summary>
    private void SwitchRememberedView()
    {
        int chosen = mode.SelectedIndex;
        if (chosen > 0) remembered3DMode = chosen;
        HideBlockTip();
        selectingSection = false; sectionA = sectionHover = null; dragging = false;
        view.Capture = false;
        // The connected toggle is unchecked with syncingToolSwitches set, marking the change as a
        // sync rather than a user click.
        if (chosen > 0) { measuring = false; if (connectedToggle != null) { syncingToolSwitches = true; connectedToggle.Checked = false; syncingToolSwitches = false; } }
        ResetMeasurement(); UpdateMeasureButton();
        if (b != null)
        {
            // rememberedViewMode still holds the previous mode here and is only updated at the
            // end, so leaving Plan stores the current Y.
            if (rememberedViewMode == 0) rememberedPlanLayer = Y;
            if (fly.HasScene(b)) rememberedCamera = fly.Camera;
            // Returning to Plan from a 3D view restores the remembered plan layer.
            if (chosen == 0 && rememberedViewMode > 0 && rememberedPlanLayer >= 0)
                layer.Value = Math.Max(layer.Minimum, Math.Min(layer.Maximum, rememberedPlanLayer + 1));
        }
        // The camera copy is taken before Update3D and applied after it, so the rebuilt scene gets
        // the remembered view. A copy rejected for NaN comes back null and is skipped.
        CameraData restore = CopyViewCamera(rememberedCamera);
        Update3D();
        if (b != null && chosen > 0 && restore != null) fly.Camera = restore;
        rememberedViewMode = chosen;
        view.Invalidate(); SaveSession();
    }

    /// <summary>
    /// Forgets the remembered layer and camera, resets rotation, zoom and pan, and clears the scene
    /// along with the shown build, palette, mode and layer values.
    /// </summary>
    private void ResetViewMemory()
    {
        rememberedViewMode = mode.SelectedIndex;
        rememberedPlanLayer = -1; rememberedCamera = null;
        rotation = 0; zoom = 1f; panX = panY = 0f; fly.ClearScene(); shownBuild = null; shownPalette = null; shownMode = shownY = -1;
    }

    /// <summary>
    /// When b is null, only PlanLayer and Camera are written, as -1 and null, and Last3DMode is
    /// left as it was. Otherwise the plan layer is refreshed from Y while in Plan or when none is
    /// stored.
    /// </summary>
    private void CaptureViewMemorySession(SessionData target)
    {
        if (b == null) { target.PlanLayer = -1; target.Camera = null; }
        else
        {
            if (mode.SelectedIndex == 0 || rememberedPlanLayer < 0) rememberedPlanLayer = Y;
            if (fly.HasScene(b)) rememberedCamera = fly.Camera;
            target.Last3DMode = remembered3DMode; target.PlanLayer = rememberedPlanLayer;
            target.Camera = CopyViewCamera(rememberedCamera);
        }
    }

    private void RestoreViewMemorySession(SessionData source)
    {
        rememberedViewMode = mode.SelectedIndex;
        // Clamps the stored 3D mode to 1..3, so a saved 0 becomes 1 and a saved 7 becomes 3.
        remembered3DMode = Math.Max(1, Math.Min(3, source.Last3DMode));
        // Clamps the plan layer to 0..b.H-1. For example, with H = 64 a saved 80 becomes 63. A
        // negative saved layer, or b being null, falls back to the current Y.
        rememberedPlanLayer = source.PlanLayer >= 0 && b != null ? Math.Max(0, Math.Min(b.H - 1, source.PlanLayer)) : Y;
        rememberedCamera = CopyViewCamera(source.Camera);
    }

    private static CameraData CopyViewCamera(CameraData value)
    {
        if (value == null) return null;
        // Sessions may contain NaN/Infinity; such a camera is dropped so the
        // project still reopens.
        foreach (double number in new[] { value.X, value.Y, value.Z, value.Yaw, value.Pitch })
            if (double.IsNaN(number) || double.IsInfinity(number)) return null;
        // Returns a new object, so later edits to the session's camera and the view's camera do
        // not affect each other.
        return new CameraData { X = value.X, Y = value.Y, Z = value.Z, Yaw = value.Yaw, Pitch = value.Pitch };
    }

    /// <summary>
    /// Materials and Blocks share one description. Any unrecognised name gets the help text.
    /// </summary>
    private static string RailDescription(string name)
    {
        switch (name)
        {
            case "Open": return "Open a schematic, structure, prefab, or world to start a build.";
            case "Project": return "Share projects, connect textures, and check for updates.";
            case "View": return "Choose a 2D or 3D view and change the grid, overlays, or camera tools.";
            case "Tools": return "Selection, navigation, replacement presets, and progress history in one place.";
            case "Sections": return "Divide the build into smaller areas and work on one section at a time.";
            case "Materials":
            case "Blocks": return "Search materials, track collected amounts, and choose Hytale replacements.";
            case "Notes": return "Keep notes for this build. Notes are saved with your progress.";
            default: return "Read controls, supported formats, and Hytale texture setup instructions.";
        }
    }

    /// <summary>
    /// Sets the text both as the accessibility description and as the help bound through
    /// ControlHelp.
    /// </summary>
    private void Hint(Control c, string text) { c.AccessibleDescription = text; ControlHelp.Bind(c, text); }

    /// <summary>
    /// By default an item is disabled while b is null. Passing requiresBuild as false keeps it
    /// enabled regardless.
    /// </summary>
    private void MenuCommand(ContextMenuStrip menu, string name, string description, Action action, bool requiresBuild = true)
    {
        var item = menu.Items.Add(name, null, (sender, e) => action());
        item.Enabled = !requiresBuild || b != null;
        item.ToolTipText = description;
    }
}
