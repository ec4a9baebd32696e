/*
 * Adds the finder, replacement, cutaway, minimap and canvas-layout parts of the Desk form.
 * Find-next walks the flat block array from a remembered cursor. Presets and themes build a
 * base-name-to-block-id map, which feeds one temporary preview that ends by applying to
 * state.HytaleMappings or discarding. SceneBuild caches a clipped copy of the build that the
 * cutaway dialog and the preview both invalidate through cutScene. The minimap is drawn from an
 * image rendered in the background, and its 10,24 offset and 160x146 size are shared by drawing
 * and clicks. InitializeCanvasLayout must run before RefreshCanvasControls does anything, which is
 * why canvasLayoutReady exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

// Find next material, replacement presets and previews, cutaway, minimap and canvas layout.
partial class Desk : Form
{
    /// <summary>
    /// Steps through the build to the next solid block in the same group as the selected material,
    /// wrapping around, and turns on whole-build counting.
    /// </summary>
    void FindNextMaterial()
    {
        int id = SelectedId();
        if (b == null || id < 0) { status.Text = "Select a material first."; return; }
        int group = groups[id];
        whole.Checked = true;
        // Switching to another group restarts the search at -1, so the first step checks index 0.
        if (findGroup != group) { findCursor = -1; findGroup = group; }
        // The loop runs at most one full lap. With a single match, the last step lands on the same
        // cell again; with no match nothing is focused.
        for (int step = 1; step <= b.Data.Length; step++)
        {
            int ind = (findCursor + step) % b.Data.Length;
            if (groups[b.Data[ind]] != group || !b.Solid(b.Data[ind])) continue;
            findCursor = ind;
            // The flat index is x + W*(z + L*y). For example, with W=10 and L=4, index 57 gives
            // x=7, y=57/40=1 and z=(57/10)%4=1.
            FocusCell(ind % b.W, ind / (b.W * b.L), (ind / b.W) % b.L);
            SetToolSelection(new HashSet<int> { ind });
            materials.ClearSelection();
            // Only the first grid row of the group is selected, even when several rows share it.
            foreach (DataGridViewRow row in materials.Rows) if (groups[(int)row.Tag] == group) { row.Selected = true; break; }
            break;
        }
    }
    /// <summary>
    /// Keys are palette names with any block-state part after '[' removed. When several states
    /// share a base name, the last palette entry wins.
    /// </summary>
    void SavePreset()
    {
        if (b == null) return; var p = new ReplacementPreset();
        for (int i = 0; i < b.Palette.Length; i++) if (b.Solid(i) && hytaleMatches[i] != null && hytaleMatches[i].Block != null) p.Mappings[b.Palette[i].Split('[')[0]]=hytaleMatches[i].Block.Id;
        // Nothing is written when SaveAs returns null.
        string file = SaveAs("Replacement preset|*.citadel-preset.json", "My replacements.citadel-preset.json"); if (file!=null) File.WriteAllText(file, json.Serialize(p));
    }
    void LoadPreset()
    {
        if (b == null) return;
        using (var dialog = new OpenFileDialog { Filter = "Replacement preset|*.citadel-preset.json;*.json" })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Files above 2097152 bytes (2 MiB) are rejected before they are read.
            if (new FileInfo(dialog.FileName).Length>2097152) throw new InvalidDataException("Preset is too large.");
            var p = json.Deserialize<ReplacementPreset>(File.ReadAllText(dialog.FileName));
            // Only format 1 with a mappings object is accepted. Anything else throws, like the
            // size check.
            if (p==null || p.Format!=1 || p.Mappings==null) throw new InvalidDataException("Unsupported preset.");
            var replacements = new Dictionary<string,string>(); int skipped = 0;
            // Base names of the open build, so preset entries for materials it doesn't use are
            // dropped without being counted.
            var currentPalette = new HashSet<string>(b.Palette.Where(s => s != null).Select(s => s.Split('[')[0]));
            foreach (var pair in p.Mappings)
            {
                HytaleBlock replacement;
                if (!currentPalette.Contains(pair.Key)) continue;
                // An entry counts as skipped when its block id is missing from the catalog or
                // HytaleAssets.Compatible rejects the pair.
                if (HytaleAssets.Blocks.TryGetValue(pair.Value, out replacement) && HytaleAssets.Compatible(pair.Key, replacement)) replacements[pair.Key] = pair.Value; else skipped++;
            }
            BeginReplacementPreview(replacements, "Preset preview · " + skipped + " unavailable or different-type entries skipped");
        }
    }
    void ThemeDialog()
    {
        // A negative choice means the chooser was dismissed.
        int chosen = ChooseToolItem("Preview a material theme", "Stone fortress · stone brick structure, dark timber accents", "Timber village · hardwood structure and timber accents", "Desert temple · sandstone structure and warm timber accents"); if (chosen < 0) return;
        BeginReplacementPreview(ThemeMappings(chosen), "Theme preview · supported structural materials only");
    }
    /// <summary>
    /// Builds a theme map from the build's distinct base names. The index picks the main family,
    /// and the trim family is softwood for theme 0 and hardwood otherwise.
    /// </summary>
    Dictionary<string,string> ThemeMappings(int chosen)
    {
        string baseName = new[] { "Rock_Stone_Brick", "Wood_Hardwood_Planks", "Rock_Sandstone_Brick" }[chosen];
        string trim = chosen == 0 ? "Wood_Softwood_Planks" : "Wood_Hardwood_Planks";
        var replacements = new Dictionary<string, string>();
        foreach (string full in b.Palette.Where(s => s != null).Select(s => s.Split('[')[0]).Distinct())
        {
            string category = HytaleAssets.SourceCategory(full);
            // Only these shape categories are themed; every other category keeps its material.
            if (!new[] { "cube", "stairs", "slab", "wall", "fence", "gate" }.Contains(category)) continue;
            string n = full.Replace("minecraft:", "");
            // Fence counts as wood, so any fence goes to the trim family.
            bool wood = n.Contains("planks") || n.Contains("log") || n.Contains("wood") || n.Contains("fence");
            bool structural = wood || n.Contains("stone") || n.Contains("quartz") || n.Contains("brick") || n.Contains("concrete") || n.Contains("terracotta") || n == "calcite";
            if (!structural) continue;
            // Wood names take the trim family and other structural names take the main family.
            string family = wood ? trim : baseName;
            string suffix = category == "stairs" ? "_Stairs" : category == "slab" ? "_Half" : category == "wall" ? "_Wall" : category == "fence" ? "_Fence" : category == "gate" ? "_Fence_Gate" : "";
            // Tries the family with the shape suffix, then again without "_Planks". For a wood
            // fence in theme 1 that is "Wood_Hardwood_Planks_Fence", then "Wood_Hardwood_Fence".
            // Stone families lack "_Planks", so both candidates are the same. The first compatible
            // block wins, and if neither is compatible the name stays out of the map.
            foreach (string candidate in new[] { family + suffix, family.Replace("_Planks", "") + suffix })
            {
                HytaleBlock found;
                if (HytaleAssets.Blocks.TryGetValue(candidate, out found) && HytaleAssets.Compatible(full, found)) { replacements[full] = found.Id; break; }
            }
        }
        return replacements;
    }
    /// <summary>
    /// Starts a temporary preview of a replacement map and shows a bar with Apply, Cancel and a
    /// highlight toggle over the view.
    /// </summary>
    void BeginReplacementPreview(Dictionary<string,string> replacements, string title)
    {
        if (replacements.Count == 0) { status.Text = "No compatible replacements are available for this build and connected Hytale catalog."; return; }
        // Any running preview is closed unapplied first, so its saved selection is restored before
        // this one is saved.
        EndReplacementPreview(false);
        previewMappings = replacements;
        // The tool selection is set aside and emptied during the preview, and
        // EndReplacementPreview puts it back.
        beforePreviewSelection = toolSelection;
        toolSelection = new HashSet<int>();
        // Palette indices whose base name is being replaced. These drive HighlightPalette in
        // SceneBuild.
        previewPalette = new HashSet<int>(Enumerable.Range(0,b.Palette.Length).Where(i => b.Solid(i) && replacements.ContainsKey(b.Palette[i].Split('[')[0])));
        // Clearing minimapBuild forces UpdateMinimap to render again, because it returns early
        // while minimapBuild still equals b. shownBuild and sectionScene are cleared too, so
        // RefreshAll has no stale scene to reuse.
        LoadHytaleMaterials(); shownBuild=null; sectionScene=null; minimapBuild=null; RefreshColors(); RefreshAll();
        // The bar is at least 350 px wide and sits 116 px above the bottom edge, clamped at 0 for
        // short views.
        previewBar = new Panel { Size=new Size(Math.Max(350,view.Width-24),104), Location=new Point(12,Math.Max(0,view.Height-116)), Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right, BackColor=StudioTheme.Card };
        var label = new Label { Text=title + " · " + replacements.Count + " materials\nChanges are temporary. Toggle highlighting to compare the actual colors in either view.", Dock=DockStyle.Fill, Padding=new Padding(10,6,6,0) };
        var buttons = new FlowLayoutPanel { Dock=DockStyle.Right, Width=205, Padding=new Padding(0,16,0,0) };
        Add(buttons, "Apply", () => EndReplacementPreview(true));
        Add(buttons, "Cancel", () => EndReplacementPreview(false));
        // Captured so that turning highlighting back on restores the same set after previewPalette
        // was set to null.
        var affected = previewPalette;
        var highlight = new StudioToggle { Text="Highlight changes", Checked=true, Dock=DockStyle.Bottom, Height=30 };
        // cutScene is cleared so SceneBuild rebuilds with or without HighlightPalette.
        highlight.CheckedChanged += (s,e) => { previewPalette=highlight.Checked?affected:null; cutScene = null; RefreshAll(); };
        previewBar.Controls.Add(label); previewBar.Controls.Add(buttons); previewBar.Controls.Add(highlight);
        view.Controls.Add(previewBar); previewBar.BringToFront();
    }
    /// <summary>
    /// Ends the preview. With apply, the mappings are copied over any existing entries in
    /// state.HytaleMappings and then saved; without it, they are dropped. The selection is restored
    /// either way.
    /// </summary>
    void EndReplacementPreview(bool apply)
    {
        // Calling this with no preview running does nothing, which lets BeginReplacementPreview
        // call it every time.
        if (previewMappings==null) return;
        if (apply) foreach (var pair in previewMappings) state.HytaleMappings[pair.Key]=pair.Value;
        previewMappings=null; previewPalette=null; toolSelection=beforePreviewSelection ?? new HashSet<int>(); beforePreviewSelection=null;
        if (previewBar!=null) { previewBar.Parent.Controls.Remove(previewBar); previewBar.Dispose(); previewBar=null; }
        // The caches are cleared again so the views return to the mappings now in state.
        if (b!=null) { LoadHytaleMaterials(); shownBuild=null; sectionScene=null; minimapBuild=null; RefreshColors(); RefreshAll(); if (apply) Save(); }
    }
    /// <summary>
    /// Returns the scene to draw. That is the plain base build unless a cutaway, a tool selection
    /// or a preview highlight is active, in which case it is a cached copy with a narrowed clip and
    /// highlights.
    /// </summary>
    Build SceneBuild()
    {
        Build full = BaseSceneBuild();
        bool toolChanges = toolSelection.Count > 0 || previewPalette != null;
        if (!cutEnabled && !toolChanges) return full;
        // Packs the cutaway settings into one number for the cache check. For example, enabled,
        // axis 2, position 30, not reversed gives 1+4+240 = 245.
        int signature = (cutEnabled ? 1 : 0) + cutAxis * 2 + cutPosition * 8 + (cutReverse ? 1000000 : 0);
        // The cache check compares references, so assigning a new selection set or palette set, or
        // clearing cutScene, forces a rebuild.
        if (cutScene != null && cutScene.Data == full.Data && cutBase == full.Clip &&
            cutSelection == toolSelection && cutPalette == previewPalette && cutSignature == signature) return cutScene;
        BuildSection old = full.Clip;
        // Starts from the base build's clip, or from the whole build when it has none.
        BuildSection section = new BuildSection { X0 = old == null ? 0 : old.X0, Y0 = old == null ? 0 : old.Y0, Z0 = old == null ? 0 : old.Z0,
            X1 = old == null ? b.W - 1 : old.X1, Y1 = old == null ? b.H - 1 : old.Y1, Z1 = old == null ? b.L - 1 : old.Z1 };
        if (cutEnabled)
        {
            // Both sides keep the split cell. With cutPosition 8 on X, split is 7: the near side
            // keeps X0..7 and the far side keeps 7..X1. Min and Max never widen a clip that is
            // already narrower.
            int split = cutPosition - 1;
            if (cutAxis == 0) { if (cutReverse) section.X0 = Math.Max(section.X0, split); else section.X1 = Math.Min(section.X1, split); }
            if (cutAxis == 1) { if (cutReverse) section.Y0 = Math.Max(section.Y0, split); else section.Y1 = Math.Min(section.Y1, split); }
            if (cutAxis == 2) { if (cutReverse) section.Z0 = Math.Max(section.Z0, split); else section.Z1 = Math.Min(section.Z1, split); }
        }
        cutBase = full.Clip; cutSelection = toolSelection; cutPalette = previewPalette; cutSignature = signature;
        // The copy shares Data and Palette with b and changes only Clip and the highlights. An
        // empty selection becomes a null Highlight.
        cutScene = new Build { W = b.W, H = b.H, L = b.L, Data = b.Data, Palette = b.Palette, Air = b.Air, Key = b.Key,
            Name = b.Name, Clip = section, Highlight = toolSelection.Count>0 ? toolSelection : null, HighlightPalette = previewPalette };
        return cutScene;
    }
    /// <summary>
    /// Opens a non-modal dialog for the cutaway axis, position, direction and enable switch.
    /// Changes are applied 300 ms after the last edit and again on close if they still differ.
    /// </summary>
    void CutawayDialog()
    {
        if (b == null) return; mode.SelectedIndex = 3;
        Form f = ToolDialog("3D cutaway", 560, 230);
        var axis = new StudioComboBox { DropDownStyle=ComboBoxStyle.DropDownList, Location=new Point(18,22), Width=140 };
        axis.DrawMode = DrawMode.OwnerDrawFixed; axis.ItemHeight=24; axis.DrawItem += (s,e) => { if (e.Index<0) return; bool hot=(e.State & DrawItemState.Selected)!=0; StudioTheme.GlassRect(e.Graphics,e.Bounds,hot,6); TextRenderer.DrawText(e.Graphics,axis.Items[e.Index].ToString(),axis.Font,e.Bounds,hot?Color.White:StudioTheme.Muted,TextFormatFlags.Left|TextFormatFlags.VerticalCenter); };
        axis.Items.AddRange(new object[] { "X · left/right", "Y · top/bottom", "Z · front/back" }); axis.SelectedIndex = cutAxis;
        var enabled = new StudioToggle { Text="Cutaway enabled", Checked=cutEnabled, Location=new Point(180,23), Width=190 };
        var reverse = new StudioToggle { Text="Keep far side", Checked=cutReverse, Location=new Point(360,23), Width=175 };
        // The slider range is the build size along the current axis, and the stored position is
        // clamped into it.
        var slider = new StudioSlider { Location=new Point(18,90), Size=new Size(520,38), Minimum=1, Maximum=new[]{b.W,b.H,b.L}[cutAxis], Value=Math.Min(cutPosition,new[]{b.W,b.H,b.L}[cutAxis]) };
        var label = new Label { Location=new Point(18,65), Width=510 };
        // source pins the build that was open when the dialog was created, so axis limits come
        // from it.
        var timer = new System.Windows.Forms.Timer { Interval=300 }; Build source=b;
        // A changed axis usually means a new limit, so the slider jumps to the middle of the new
        // axis (at least 1). Two axes of equal size keep the current value.
        Action apply = () => { int limit=new[]{source.W,source.H,source.L}[axis.SelectedIndex]; if(slider.Maximum!=limit){slider.Maximum=limit;slider.Value=Math.Max(1,limit/2);} cutAxis=axis.SelectedIndex; cutPosition=slider.Value; cutEnabled=enabled.Checked; cutReverse=reverse.Checked; mode.SelectedIndex=3; cutScene=null; RefreshAll(); };
        // Restarting the timer on every change coalesces quick slider drags into one apply.
        Action queue = () => { label.Text = "Looking " + (reverse.Checked ? "away from" : "toward") + " " + axis.Text + " · position " + slider.Value + " · hover a block to inspect; left-click selects; Escape clears"; timer.Stop(); timer.Start(); };
        // Focus goes back to the form after each apply so keys such as Escape reach it rather than
        // the dialog.
        timer.Tick += (s,e) => { timer.Stop(); apply(); Focus(); }; slider.ValueChanged += (s,e) => queue(); axis.SelectedIndexChanged += (s,e) => queue(); enabled.CheckedChanged += (s,e) => queue(); reverse.CheckedChanged += (s,e) => queue();
        var done = new StudioButton { Text="Done",Location=new Point(425,165),Size=new Size(110,36) }; done.Click += (s,e) => f.Close();
        f.Controls.AddRange(new Control[] { axis, enabled, reverse, slider, label, done });
        // The timer is disposed on close, so a change still waiting on it is committed here if any
        // setting differs from the stored fields.
        f.FormClosed += (s,e) => { timer.Dispose(); if (enabled.Checked!=cutEnabled||reverse.Checked!=cutReverse||cutAxis!=axis.SelectedIndex||cutPosition!=slider.Value) { cutAxis=axis.SelectedIndex; cutPosition=slider.Value; cutEnabled=enabled.Checked; cutReverse=reverse.Checked; mode.SelectedIndex=3; cutScene=null; Focus(); RefreshAll(); } };
        queue(); f.Show(this);
    }
    /// <summary>
    /// Creates the 180x180 minimap in the top-right corner of the view, repaints it every 150 ms
    /// while visible, and maps clicks to the camera.
    /// </summary>
    void InitializeMinimap()
    {
        minimap = new View { Size=new Size(180,180), Anchor=AnchorStyles.Top|AnchorStyles.Right, Visible=false, BackColor=StudioTheme.Card };
        minimap.Draw = DrawMinimap; view.Controls.Add(minimap);
        // view.Width-192 leaves the 180 px map plus a 12 px margin, clamped at 0.
        view.Resize += (s,e) => minimap.Location=new Point(Math.Max(0,view.Width-192),12);
        minimap.Location=new Point(Math.Max(0,view.Width-192),12);
        minimapTimer=new System.Windows.Forms.Timer(){Interval=150};minimapTimer.Tick+=(s,e)=>{if(minimap.Visible)minimap.Invalidate();};minimapTimer.Start();
        FormClosed += (s,e)=>{minimapTimer.Dispose();if(minimapImage!=null)minimapImage.Dispose();};
        // Maps a click inside the 160x146 image at 10,24 to a column, clamped to the build. With
        // W=320, a click at X=90 gives (90-10)*320/160 = 160. The camera is read, moved to the
        // column centre and assigned back through the property.
        minimap.MouseClick += (s,e)=>{ if(b==null)return;int x=Math.Max(0,Math.Min(b.W-1,(e.X-10)*b.W/160)),z=Math.Max(0,Math.Min(b.L-1,(e.Y-24)*b.L/146));var c=fly.Camera;c.X=x+.5;c.Z=z+.5;fly.Camera=c; };
    }
    /// <summary>
    /// Shows the minimap only when enabled, with a build open and a mode index above 0. A
    /// background render starts only when the shown build is no longer b.
    /// </summary>
    void UpdateMinimap()
    {
        // The colors are cloned so the render task reads a fixed palette, and each request takes a
        // new number from minimapRequest as its token.
        if(minimap==null)return;minimap.Visible=showMinimap&&b!=null&&mode.SelectedIndex>0;if(!minimap.Visible)return;minimap.BringToFront();if(minimapBuild==b)return;minimapBuild=b;var source=b;var palette=(Color[])colors.Clone();int token=++minimapRequest;
        // The top visible block of each column, at the 160x146 size that drawing and clicks use.
        var render=new MinimapRender{source=source,palette=palette,token=token,owner=this};
        Task.Factory.StartNew<Bitmap>(render.Render).ContinueWith(render.Completed);
    }
    /// <summary>
    /// Paints the rendered image and a camera marker clamped to the image area: 10..170 across and
    /// 24..170 down. Yaw is in degrees, and the arrow uses sine for x and minus cosine for y, so
    /// yaw 0 points up (north) and 90 points right.
    /// </summary>
    void DrawMinimap(Graphics g,Size size)
    {
        g.Clear(StudioTheme.Card);g.DrawString("MINIMAP · N ↑",Font,Brushes.White,8,3);if(minimapImage!=null)g.DrawImageUnscaled(minimapImage,10,24);if(b==null)return;var c=fly.Camera;float x=10+(float)c.X/b.W*160,z=24+(float)c.Z/b.L*146;x=Math.Max(10,Math.Min(170,x));z=Math.Max(24,Math.Min(170,z));double yaw=c.Yaw*Math.PI/180;using(var arrow=new Pen(StudioTheme.Accent,3)){g.DrawLine(arrow,x,z,x+(float)(Math.Sin(yaw)*12),z-(float)(Math.Cos(yaw)*12));g.FillEllipse(Brushes.White,x-3,z-3,6,6);}g.DrawRectangle(Pens.DimGray,0,0,size.Width-1,size.Height-1);
    }
    /// <summary>
    /// Moves the form's existing controls into a hidden root and builds the canvas page: access
    /// bar, icon rail, layer panel, material bar, status strip and view. Some of those controls,
    /// such as view, status and search, are moved into the new panels.
    /// </summary>
    void InitializeCanvasLayout()
    {
        SuspendLayout(); legacyRoot = new Panel { Visible = false };
        // ToArray copies the list first, because moving a control changes the Controls collection
        // being walked.
        foreach (Control child in Controls.Cast<Control>().ToArray()) legacyRoot.Controls.Add(child);
        Controls.Add(legacyRoot);

        var canvasPage = new Panel { Dock=DockStyle.Fill };
        var access = new Panel { Dock=DockStyle.Top, Height=48, BackColor=StudioTheme.Card };
        BuildAccessBar(access);

        var iconRail = BuildIconRail();

        var right = new Panel { Dock=DockStyle.Fill, Width=80, BackColor=StudioTheme.Card, Padding=new Padding(12,14,12,14) };
        right.Controls.Add(new Label { Text="LAYER", ForeColor=StudioTheme.Accent, Location=new Point(17,18), AutoSize=true, Font=new Font("Segoe UI",9,FontStyle.Bold) });
        canvasLayer = new Label { Text="—", TextAlign=ContentAlignment.MiddleCenter, Font=new Font("Segoe UI",24,FontStyle.Bold), Bounds=new Rectangle(2,42,76,48) };
        right.Controls.Add(canvasLayer);
        canvasY = new Label { ForeColor=StudioTheme.Muted, TextAlign=ContentAlignment.MiddleCenter, Bounds=new Rectangle(2,84,76,18), Font=new Font("Segoe UI",8) };
        right.Controls.Add(canvasY);
        // up gets fixed bounds here, while the layout object hooked to right.Resize takes down.
        var up = Add(right,"↑",() => Move(1));
        up.AutoSize = false; up.MinimumSize=new Size(36,36); up.SetBounds(20,101,40,36); Hint(up,"Move up one layer. You can also use Page Up.");
        var down = Add(right,"↓",() => Move(-1));
        down.AutoSize = false; down.MinimumSize=new Size(36,36); down.Size=new Size(40,36); Hint(down,"Move down one layer. You can also use Page Down.");
        verticalLayer = new VerticalLayerSlider { BackColor=StudioTheme.Card };
        // The slider is zero-based and layer.Value is one-based, so v+1 converts between them.
        verticalLayer.Changed = v => { if (b != null) layer.Value = v + 1; };
        right.Controls.Add(verticalLayer);
        right.Resize += new RightPanelLayout { right=right, down=down, owner=this }.RightResized;
        Hint(canvasLayer,"Current layer number. Layer 1 is Y=0 in the imported build. Click to jump to another layer.");
        // The typed layer is clamped to the layer control's range. Text that isn't a number is
        // ignored.
        Hint(verticalLayer,"Drag to choose a layer. Scroll to step one layer at a time.");canvasLayer.Cursor=Cursors.Hand;canvasLayer.Click+=(s,e)=>{if(b==null)return;string answer=Prompt("Jump to layer (1–"+b.H+")",(Y+1).ToString());int value;if(int.TryParse(answer,out value))layer.Value=Math.Max(layer.Minimum,Math.Min(layer.Maximum,value));};

        var bottom = new Panel { Dock=DockStyle.Fill, Height=110, BackColor=StudioTheme.Card };
        var summary = new Panel { Dock=DockStyle.Top, Height=43 };
        canvasProgress = new Label { Location=new Point(12,13), Width=162, AutoEllipsis=true, Font=new Font("Segoe UI",9) };
        summary.Controls.Add(canvasProgress);
        var controls = new FlowLayoutPanel { Dock=DockStyle.Right, Width=850, WrapContents=false, Padding=new Padding(0,3,2,0) };
        // The tool row is at least 590 px wide and stays at least 16 px to the right of the
        // progress label.
        summary.Resize += (s,e) => { controls.Width=Math.Max(590,summary.Width-canvasProgress.Right-30); controls.Location=new Point(Math.Max(canvasProgress.Right+16,summary.Width-controls.Width-16),0); };
        whole.AutoSize=false; whole.Size=new Size(126,34); whole.Margin=new Padding(0,1,7,0); whole.Checked=false; controls.Controls.Add(whole);
        measureToggle = new StudioToggle { Text="Measure", AutoSize=false, Size=new Size(111,34), Margin=new Padding(0,1,7,0) };
        connectedToggle = new StudioToggle { Text="Connected", AutoSize=false, Size=new Size(128,34), Margin=new Padding(0,1,10,0) };
        controls.Controls.Add(measureToggle); controls.Controls.Add(connectedToggle);
        // Changes made while syncingToolSwitches is set are ignored, so setting the toggles from
        // code does not call back into the setters.
        measureToggle.CheckedChanged += (s,e)=>{if(!syncingToolSwitches)SetMeasuring(measureToggle.Checked);};
        connectedToggle.CheckedChanged += (s,e)=>{if(!syncingToolSwitches)SetConnectedHover(connectedToggle.Checked);};
        search.AccessibleName = "Search materials"; search.Anchor = AnchorStyles.None; search.Width=130; search.Margin=new Padding(0,7,8,0); controls.Controls.Add(search);
        completeButton.AutoSize=true; completeButton.Margin=new Padding(0,0,6,0); controls.Controls.Add(completeButton);
        var checklistButton=Add(controls,"Checklist",PlacementChecklist);
        Hint(checklistButton,"See the remaining and placed counts for each material on the current layer.");
        summary.Controls.Add(controls);
        materialRibbon = new MaterialRibbon { Dock=DockStyle.Fill, Font=new Font("Segoe UI",8) };
        // Selects the grid row for the picked material id and makes it current. When menu is true
        // it also opens the material menu.
        materialRibbon.Pick = (id,menu) => {foreach(DataGridViewRow row in materials.Rows)if((int)row.Tag==id){materials.ClearSelection();row.Selected=true;materials.CurrentCell=row.Cells[0];break;}if(menu)CanvasMaterialMenu();};
        var leftArrow = Add(bottom,"‹",() => materialRibbon.Scroll(-300)); leftArrow.Dock=DockStyle.Left; leftArrow.AutoSize=false; leftArrow.MinimumSize=new Size(28,32); leftArrow.Width=32;Hint(leftArrow,"Scroll left through the materials needed for this build.");
        var rightArrow = Add(bottom,"›",() => materialRibbon.Scroll(300)); rightArrow.Dock=DockStyle.Right; rightArrow.AutoSize=false; rightArrow.MinimumSize=new Size(28,32); rightArrow.Width=32;Hint(rightArrow,"Scroll right through the materials needed for this build.");
        bottom.Controls.Add(materialRibbon); bottom.Controls.Add(summary); materialRibbon.BringToFront();

        var statusStrip = new Panel { Dock=DockStyle.Bottom, Height=24, BackColor=StudioTheme.Background, Padding=new Padding(10,3,0,0) };
        status.Font=new Font("Segoe UI",8);statusStrip.Controls.Add(status);

        canvasHost = new Panel { Dock=DockStyle.Fill, BackColor=StudioTheme.Canvas };
        view.Dock=DockStyle.Fill; canvasHost.Controls.Add(view);
        // The Fill host is added before the Bottom and Top panels, so it only takes the space they
        // leave.
        canvasPage.Controls.Add(canvasHost); canvasPage.Controls.Add(statusStrip); canvasPage.Controls.Add(access); Controls.Add(canvasPage); canvasPage.BringToFront();

        // Set before the calls that follow, so RefreshCanvasControls, which returns early until
        // then, can update the new controls.
        canvasLayoutReady = true;
        InitializeGlassRails(iconRail,right,bottom);
        InitializeConnectedHover();
        Hint(search,"Search the materials in the bar by name. Right-click a material to mark it collected or choose a replacement.");
        Hint(whole,"Count materials for the entire build. Turn off to see only the current layer.");
        Hint(measureToggle,"Measure in 2D: click a starting cell, then an ending cell. Empty spaces also count. Right-drag to pan; Escape clears the points.");
        Hint(connectedToggle,"Hover over a 2D block to outline all edge-touching blocks of the same type on this layer. The popup shows their count. Diagonal touching does not connect.");
        Hint(completeButton,"Mark all blocks on this layer placed, or reopen a finished layer.");
        // Keeps the ribbon's selection in step with the grid. A right-click on a row selects it
        // and opens the material menu. The hidden legacy root is disposed when the form closes.
        layer.ValueChanged += (s,e)=>RefreshCanvasControls(); mode.SelectedIndexChanged += (s,e)=>RefreshNavigationUi(); checkMode.CheckedChanged += (s,e)=>RefreshNavigationUi(); materials.SelectionChanged+=(s,e)=>{if(materialRibbon!=null){materialRibbon.Selected=SelectedId();materialRibbon.Invalidate();}};materials.CellMouseDown+=(s,e)=>{if(e.Button==MouseButtons.Right&&e.RowIndex>=0){materials.ClearSelection();materials.Rows[e.RowIndex].Selected=true;materials.CurrentCell=materials.Rows[e.RowIndex].Cells[0];CanvasMaterialMenu();}}; FormClosed+=(s,e)=>legacyRoot.Dispose();
        ResumeLayout(true); RefreshCanvasControls();
    }
    /// <summary>
    /// Updates the layer number, slider, progress text and ribbon for the current build, or resets
    /// them when none is open.
    /// </summary>
    void RefreshCanvasControls()
    {
        if (!canvasLayoutReady) return;
        canvasLayer.Text=b==null?"—":(Y+1).ToString(); canvasY.Text=b==null?"":"Y = "+Y;
        // The slider range is the layer range minus 1, so its value is Y itself.
        verticalLayer.Enabled=b!=null;quickView.Enabled=b!=null; verticalLayer.Minimum=b==null?0:(int)layer.Minimum-1; verticalLayer.Maximum=b==null?0:(int)layer.Maximum-1; verticalLayer.Value=b==null?0:Y; verticalLayer.Invalidate();
        canvasProgress.Text=b==null?"Open a schematic to begin":"Layer "+(Y+1)+" / "+b.H+"   ·   "+progressNumber.Text+" placed";
        if(b==null){materialRibbon.Items.Clear();materialRibbon.Invalidate();}
        RefreshFirstUse(); RefreshNavigationUi(); PositionGlassRails();
    }
}
