/*
 * Builds a floating icon rail whose view-choice and quick-tool flyouts cannot both be open, and
 * keeps each icon's glyph, hint, enabled and active state in step with the build, the view mode
 * and the tool toggles. The rail also hosts the advanced menu, the full guide, the tree-material
 * dialog and the native export replacement picker. Connected-block hover works in three parts.
 * ConnectedNote starts a background ConnectedGroup.Find for the hovered cell and caches results
 * per layer-and-section context. ConnectedPointer drops a preview once the pointer leaves it, and
 * DrawConnectedHover outlines the current group. A generation counter and a cancellation token let
 * stale background results be thrown away.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class Desk : Form {

    /// <summary>
    /// Rail icons sit 50 px apart at y 6, 56 and 106. Each flyout is placed at x 62 beside the icon
    /// that opens it: the view flyout at y 4 next to the layers icon, the tools flyout at y 104
    /// next to the tools icon. Both flyouts start hidden.
    /// </summary>
    Control BuildIconRail() {
        iconRailContent = new Panel { BackColor = StudioTheme.Card };
        viewIcon = AddIcon(iconRailContent, "layers", new Point(6, 6), "Choose a view: 2D plan, 3D layer, through layer, or full build.", () => SetViewFlyout(!viewFlyoutOpen));
        homeIcon = AddIcon(iconRailContent, "home", new Point(6, 56), "Center and fit the current view.", Fit);
        toolIcon = AddIcon(iconRailContent, "tools", new Point(6, 106), "Open quick tools: rotate, check off, measure, and connected blocks.", () => SetToolFlyout(!toolFlyoutOpen));

        toolFlyout = new Panel { BackColor = StudioTheme.Card, Bounds = new Rectangle(62, 104, 202, 50), Visible = false };
        iconRailContent.Controls.Add(toolFlyout);
        rotateIcon = AddIcon(toolFlyout, "rotate", new Point(2, 3), "Rotate this view by 90 degrees.", RotateCanvas);
        // Check-off works by clicking blocks in the 2D plan, so the view is forced to mode 0
        // before the checkbox is flipped. With no build loaded the click does nothing.
        checkIcon = AddIcon(toolFlyout, "check", new Point(52, 3), "Turn block check-off on or off. Click blocks in 2D as you place them.", () => { if(b==null)return; mode.SelectedIndex=0; checkMode.Checked=!checkMode.Checked; });
        measureIcon = AddIcon(toolFlyout, "measure", new Point(102, 3), "Measure the distance between two points in the 2D grid.", () => SetMeasuring(!measuring));
        connectedIcon = AddIcon(toolFlyout, "connected", new Point(152, 3), "Outline touching blocks of the same type on this layer and show their count on hover.", () => SetConnectedHover(!ConnectedEnabled));

        viewFlyout = new Panel { BackColor = StudioTheme.Card, Bounds = new Rectangle(62, 4, 202, 50), Visible = false };
        iconRailContent.Controls.Add(viewFlyout);
        viewChoices = new StudioIconButton[4];
        string[] icons = { "plan", "slice", "through", "cube" };
        string[] items = { "2D layer plan — look straight down at the current layer.", "3D current layer — show only the selected layer.", "3D through layer — show the build up to the selected layer.", "3D full build — explore every layer." };
        // A `for` loop variable is shared across iterations, so `chosen` copies it. Without the
        // copy, every lambda would call SetView(4). Each index matches the mode.SelectedIndex that
        // RefreshNavigationUi highlights.
        for (int i = 0; i < 4; i++) { int chosen = i; viewChoices[i] = AddIcon(viewFlyout, icons[i], new Point(2 + i * 50, 3), items[i], () => SetView(chosen)); }
        return iconRailContent;
    }
    /// <summary>
    /// One description string serves as both the hover hint and the accessible name. The button is
    /// returned so callers can later change its Glyph and Active state.
    /// </summary>
    StudioIconButton AddIcon(Control parent, string glyph, Point position, string description, Action action) {
        var button = new StudioIconButton { Glyph = glyph, Location = position, AccessibleName = description };
        Hint(button, description);
        button.Click += (s, e) => action(); parent.Controls.Add(button); return button;
    }
    /// <summary>
    /// The outline is the union of a 57×160 rounded rail and a rounded box for each open flyout.
    /// Each box is 1 px outside its panel, which is why the rectangle is 61,103 204×53 against a
    /// panel at 62,104 202×50. Only the temporary rounded paths are disposed here; the returned
    /// path is left to the caller.
    /// </summary>
    GraphicsPath MenuRailShape() {
        var p = new GraphicsPath();
        using (var r = StudioTheme.Round(new RectangleF(0, 0, 57, 160), 12)) p.AddPath(r, false);
        if (toolFlyoutOpen) using (var f = StudioTheme.Round(new RectangleF(61, 103, 204, 53), 10)) p.AddPath(f, false);
        if (viewFlyoutOpen) using (var f = StudioTheme.Round(new RectangleF(61, 3, 204, 53), 10)) p.AddPath(f, false);
        return p;
    }
    /// <summary>
    /// Opening this flyout first closes the view flyout, so at most one is open. The call cannot
    /// recurse, because SetViewFlyout(false) never reopens anything. The rail shape is then
    /// refreshed so its outline grows or shrinks with the flyout.
    /// </summary>
    void SetToolFlyout(bool open) {
        if (open && viewFlyoutOpen) SetViewFlyout(false);
        toolFlyoutOpen = open; toolFlyout.Visible = open;
        toolIcon.Glyph = open ? "close" : "tools"; toolIcon.Active = open;
        Hint(toolIcon, open ? "Close quick tools." : "Open quick tools: rotate, check off, measure, and connected blocks.");
        toolIcon.Invalidate(); if (menuRail != null) menuRail.RefreshShape(); PositionGlassRails();
    }
    /// <summary>
    /// This mirrors SetToolFlyout with the roles swapped. Opening view choices closes quick tools,
    /// and the icon turns into a close glyph while the flyout is open.
    /// </summary>
    void SetViewFlyout(bool open) {
        if (open && toolFlyoutOpen) SetToolFlyout(false);
        viewFlyoutOpen = open; viewFlyout.Visible = open;
        viewIcon.Glyph = open ? "close" : "layers"; viewIcon.Active = open;
        Hint(viewIcon, open ? "Close view choices." : "Choose a 2D or 3D layer view.");
        viewIcon.Invalidate(); if (menuRail != null) menuRail.RefreshShape(); PositionGlassRails();
    }
    /// <summary>
    /// In any 3D mode (index above 0) the camera turns 90 degrees. In 2D, rotation steps through
    /// quarter turns 0 to 3, so from 3 it wraps to 0. The plan is then redrawn and the session
    /// saved.
    /// </summary>
    void RotateCanvas() { if(b==null)return; if(mode.SelectedIndex>0) fly.Turn(90); else { rotation=(rotation+1)%4; view.Invalidate(); SaveSession(); } }
    void AdvancedMenu() {
        var menu = new StudioMenu();
        ToolItem(menu, "All build tools…", BuildToolsMenu, true); ToolItem(menu, "Build notes…", NotesWindow, true);
        ToolItem(menu, "Review replacements…", () => ShowMatchReview(false), true);
        ToolItem(menu, "Import texture folder…", TextureFolder, true); ToolItem(menu, "3D viewing distance…", DistanceMenu, true);
        menu.Items.Add(new ToolStripSeparator()); ToolItem(menu, "Check for updates…", ShowUpdates, false);
        menu.Show(Cursor.Position);
    }
    /// <summary>
    /// Each block is guarded by a null check because it can run before the rail or the bars exist.
    /// With no build, every rail icon is disabled. syncingToolSwitches is raised around the measure
    /// toggle assignment, as in SetConnectedHover, to mark the change as programmatic. The
    /// quick-view button offers the other mode, so the 2D plan shows "3D view".
    /// </summary>
    void RefreshNavigationUi() {
        bool hasBuild = b != null;
        if (viewIcon != null) {
            foreach (StudioIconButton button in new[] { viewIcon, homeIcon, toolIcon, rotateIcon, checkIcon, measureIcon, connectedIcon }) button.Enabled = hasBuild;
            viewIcon.Active = viewFlyoutOpen;
            if (viewChoices != null) for (int i = 0; i < viewChoices.Length; i++) { viewChoices[i].Active = mode.SelectedIndex==i; viewChoices[i].Invalidate(); }
            checkIcon.Active = checkMode.Checked; measureIcon.Active=measuring; connectedIcon.Active=ConnectedEnabled;
            foreach (StudioIconButton button in new[] { viewIcon, checkIcon, measureIcon, connectedIcon }) button.Invalidate();
        }
        if (accessBar != null) materialAccess.Enabled = sectionAccess.Enabled = viewAccess.Enabled = hasBuild;
        if (measureToggle != null) { syncingToolSwitches=true; measureToggle.Checked=measuring; measureToggle.Enabled=connectedToggle.Enabled=hasBuild; syncingToolSwitches=false; }
        if (quickView != null) quickView.Text = mode.SelectedIndex == 0 ? "3D view" : "2D view";
    }
    /// <summary>
    /// The collected count is raised to at least the required amount and never lowered. With 64
    /// required, a previous 10 becomes 64 while a previous 80 stays 80. A material with no entry
    /// yet reads as 0 through TryGetValue.
    /// </summary>
    void MarkMaterialCollected() {
        int id = SelectedId(); if (b == null || id < 0) return;
        // The row's Tag holds the material id and column 1 the required amount.
        var row = materials.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Tag is int && (int)r.Tag==id);
        if (row == null) return; int required = Convert.ToInt32(row.Cells[1].Value); int previous;
        state.Collected.TryGetValue(MaterialInventoryKey(id), out previous); state.Collected[MaterialInventoryKey(id)] = Math.Max(previous, required); Save(); RefreshMaterials(); status.Text = LabelFor(id) + " · required amount marked collected";
    }
    /// <summary>
    /// Each guide entry is a title and body pair drawn by hand into a 120 px row. The title is
    /// drawn in the accent colour and the body wraps below it.
    /// </summary>
    void ShowFullGuide() {
        string[][] guide =
            { new[] { "Open a build", "Use Open or drop a file into the window. Supported files include .schem, .schematic, .litematic, .nbt, .bp, .mcstructure, Java/Bedrock world archives, Hytale prefabs and Hytale world ZIPs. Large worlds ask you to choose an area." }, new[] { "Move around", "In 2D, drag to pan and scroll to zoom. Page Up / Page Down changes layers. In 3D, right-drag to look, WASD to fly, E/Q to move vertically, and Shift for speed. Left-drag orbits. The home icon fits the current view. Both views remember their own position." },
          new[] { "Measure and count", "Turn on Measure in the bottom bar, then click two grid cells. The span includes both endpoints; the popup also gives the distance and spaces between. Right-drag pans and Escape clears. Connected outlines edge-touching blocks of the same source type on the current layer, including state variants; diagonals do not connect." },
          new[] { "Collect materials and place blocks", "Right-click a material and choose Mark collected to fill its required inventory amount. Entire build changes which requirements you see. Collected inventory is separate from placement: use the check icon to click placed blocks in 2D, or Mark layer done to finish that layer." },
          new[] { "Read placement marks", "Stair arrows point toward the smaller step. N means normal and U means upside down, with the step underneath. Slab edges are mint for bottom, amber for top, and purple for double. Hover over a block to see its name, position, and placement details." },
          new[] { "Save, recover, and share", "Progress and notes save automatically in the app's data folder. Keep that folder when updating. Project > Export project shares a build with its progress and replacements. Advanced > All build tools > History contains undo, redo and backups. Project > Close build returns to the welcome screen." },
          new[] { "Connect game textures", "Use Project > Connect Hytale textures and select Assets.zip from your installed Hytale game. No game assets are bundled. Materials lets you compare and change suggested replacements. Suggestions do not import the build into Hytale; blocks without a suitable match need your choice." },
          new[] { "Make more room", "Click the Menu, Layers, or Materials edge tab to slide its panel away or bring it back. F8 hides all panels and restores your previous arrangement. Open advanced selection, saved viewpoints, themes, sections and recovery tools from the top bar. Pause on a button for its explanation." } };
        using (Form f = ToolDialog("Citadel Desk · Full guide", 770, 620)) {
        var list = new StudioListBox { DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 120, IntegralHeight = false, BackColor = StudioTheme.Card, ForeColor = StudioTheme.Text, BorderStyle = BorderStyle.None };
        list.Items.AddRange(guide);
        list.DrawItem += (s, e) => {
            // Index -1 occurs when the list repaints with no item. Inflating by -8,-6 leaves a
            // margin around each rounded card, and the selected card takes the hover colour.
            if (e.Index < 0) return; var r = e.Bounds; r.Inflate(-8,-6); bool h=(e.State&DrawItemState.Selected)!=0;
            using(var b=new SolidBrush(h?StudioTheme.Hover:StudioTheme.Card)) using(var p=StudioTheme.Round(r,10)) e.Graphics.FillPath(b,p);
            // Items were added as string arrays; array covariance lets them be read back as
            // object[].
            var g=(object[])list.Items[e.Index];
            using(var accent=new SolidBrush(StudioTheme.Accent)) e.Graphics.DrawString((string)g[0],StudioTheme.Title,accent,new Rectangle(r.X+16,r.Y+12,r.Width-36,24));
            using(var text=new SolidBrush(StudioTheme.Text)) e.Graphics.DrawString((string)g[1],StudioTheme.Body,text,new Rectangle(r.X+16,r.Y+40,r.Width-36,r.Height-50));
        };
        // Setting the button as CancelButton lets Escape close the dialog as well.
        var close = new StudioButton { Text = "Close", Dock = DockStyle.Bottom, Height = 42, DialogResult = DialogResult.Cancel }; Hint(close, "Close the full guide and return to your build."); f.Controls.Add(new StudioListHost(list)); f.Controls.Add(close); f.CancelButton = close; f.ShowDialog(this);
        }
    }

 // Hover can reveal one connected block group without changing saved data, mode, or progress.
 bool ConnectedEnabled { get { return connectedToggle != null && connectedToggle.Checked; } }
 /// <summary>
 /// When the form is disposed, any background search still running is cancelled and its token
 /// source released.
 /// </summary>
 void InitializeConnectedHover() { Disposed += (s,e)=>{ if(connectedCancellation!=null){connectedCancellation.Cancel();connectedCancellation.Dispose();connectedCancellation=null;} }; }
 /// <summary>
 /// The preview cannot be enabled without a build. Enabling it forces the 2D plan and switches
 /// measuring off. Any old preview is always cleared, whether turning on or off.
 /// </summary>
 void SetConnectedHover(bool enabled) {
  if(enabled && b==null) enabled=false;
  if(enabled) { mode.SelectedIndex=0; SetMeasuring(false); }
  syncingToolSwitches=true; connectedToggle.Checked=enabled; syncingToolSwitches=false;
  ClearConnectedHover(); RefreshNavigationUi(); status.Text=enabled ? "Connected blocks · hover over a block to outline and count its group on this layer" : "Connected block preview off";
 }
 /// <summary>
 /// Bumping connectedGeneration makes any continuation still in flight fail its generation check
 /// and discard its result. A pending value of -1 means no search is outstanding. The view is
 /// redrawn only if an outline was actually on screen.
 /// </summary>
 void ClearConnectedHover() {
  connectedGeneration++;
  connectedPending=-1;
  if(connectedCancellation!=null){ connectedCancellation.Cancel(); connectedCancellation.Dispose(); connectedCancellation=null; }
  bool had=connectedPreview!=null;
  connectedPreview=null; connectedFailure="";
  if(had && !view.IsDisposed) view.Invalidate();
 }
 /// <summary>
 /// The string combines the build key, the current layer Y and the active section's id and bounds,
 /// for example "key:12:all" with no section. A change in any part makes cached groups and the
 /// current preview stale.
 /// </summary>
 string ConnectedContext() {
  BuildSection section=ActiveSection;
  return b.Key+":"+Y+":"+(section==null?"all":section.Id+":"+section.X0+":"+section.X1+":"+section.Y0+":"+section.Y1+":"+section.Z0+":"+section.Z1);
 }
 /// <summary>
 /// The flat cell index is x + z·W + Y·W·L. For W 10, L 20, grid point (3,4) and layer 2 that gives
 /// 3 + 40 + 400 = 443. The preview is kept while the pointer stays inside the shown group in the
 /// same context. A move to any cell that is not already being counted clears it.
 /// </summary>
 void ConnectedPointer(Control owner, Point point) {
  if(!ConnectedEnabled) return;
  Point p;
  if(!ReferenceEquals(owner,view) || !MeasurementPoint(point,out p)) { ClearConnectedHover(); return; }
  int block=p.X+p.Y*b.W+Y*b.W*b.L;
  if(connectedPreview!=null && connectedContext==ConnectedContext() && connectedPreview.Cells.Contains(block)) return;
  if(connectedPending!=block) ClearConnectedHover();
 }
 /// <summary>
 /// Lookup order: a context change empties the cache; a cached group containing the cell is shown
 /// at once; a cell already pending reports progress or the stored failure. Only after those checks
 /// does a new background search start.
 /// </summary>
 string ConnectedNote(Control owner, Point point, int index) {
  if(!ConnectedEnabled || !ReferenceEquals(owner,view) || mode.SelectedIndex!=0) return "";
  string context=ConnectedContext();
  if(context!=connectedContext) { ClearConnectedHover(); connectedCache.Clear(); connectedContext=context; }
  foreach(ConnectedGroup cached in connectedCache) if(cached.Cells.Contains(index)) { connectedPreview=cached; view.Invalidate(); return "Connected: "+cached.Cells.Count.ToString("N0")+" blocks · this layer"; }
  if(connectedPending==index) return string.IsNullOrEmpty(connectedFailure)?"Connected: counting…":connectedFailure;
  ClearConnectedHover();
  connectedPending=index; int generation=connectedGeneration; Build source=b; BuildSection section=ActiveSection;
  // The section bounds are copied into a fresh BuildSection, so the background search reads its
  // own scope object rather than the live section.
  BuildSection scope=section==null?null:new BuildSection { X0=section.X0, X1=section.X1, Y0=section.Y0, Y1=section.Y1, Z0=section.Z0, Z1=section.Z1 };
  connectedCancellation=new CancellationTokenSource(); CancellationToken token=connectedCancellation.Token;
  // The continuation runs on the UI synchronization context so it can touch controls. It is not
  // tied to the token, so it also runs after cancellation and checks the token itself.
  Task.Factory.StartNew(() => ConnectedGroup.Find(source,index,scope,token),token).ContinueWith(t => {
   // Any of these conditions means the result belongs to an earlier hover, layer or build, or that
   // the view is gone, so it is dropped.
   if(token.IsCancellationRequested || generation!=connectedGeneration || connectedPending!=index || view.IsDisposed) return;
   connectedPending=-1;
   // The failure text is kept in connectedFailure and also shown in the status bar.
   if(t.IsFaulted) { connectedFailure="Connected: unavailable for this layer"; if(!ReferenceEquals(status.Text,connectedFailure)) status.Text=connectedFailure; return; }
   // The newest group goes first, and the cache holds at most 12 groups. Inserting a 13th drops
   // the oldest.
   connectedPreview=t.Result; connectedCache.Insert(0,connectedPreview); while(connectedCache.Count>12) connectedCache.RemoveAt(connectedCache.Count-1);
   status.Text="Connected: "+t.Result.Cells.Count.ToString("N0")+" blocks · this layer";
   view.Invalidate();
  },CancellationToken.None,TaskContinuationOptions.None,TaskScheduler.FromCurrentSynchronizationContext());
  return "Connected: counting…";
 }
 /// <summary>
 /// Grid edge coordinates are rotated by quarter turns to match the 2D plan. With rotation 1 and L
 /// 20, the point (2,3) maps to sx 17, sz 2. The result is then scaled by cell and offset by ox,
 /// oy.
 /// </summary>
 PointF ConnectedScreen(float x, float z) {
  float sx,sz;
  if(rotation==0) { sx=x; sz=z; }
  else if(rotation==1) { sx=b.L-z; sz=x; }
  else if(rotation==2) { sx=b.W-x; sz=b.L-z; }
  else { sx=z; sz=b.W-x; }
  return new PointF(ox+sx*cell,oy+sz*cell);
 }
 /// <summary>
 /// Outlines are drawn only in the 2D plan and only for the context they were computed in. Each
 /// edge gets a 4 px dark halo under a 2 px accent line. Edges lying wholly outside the view are
 /// skipped, and the previous smoothing mode is restored at the end.
 /// </summary>
 void DrawConnectedHover(Graphics g) {
  if(!ConnectedEnabled || connectedPreview==null || mode.SelectedIndex!=0 || connectedContext!=ConnectedContext()) return;
  SmoothingMode previous=g.SmoothingMode; g.SmoothingMode=SmoothingMode.AntiAlias;
  using(Pen halo=new Pen(Color.FromArgb(240,7,19,25),4), stroke=new Pen(StudioTheme.Accent,2))
   foreach(ConnectedEdge edge in connectedPreview.Edges) {
    PointF a=ConnectedScreen(edge.X1,edge.Z1), c=ConnectedScreen(edge.X2,edge.Z2);
    if(Math.Max(a.X,c.X)<0||Math.Min(a.X,c.X)>view.Width||Math.Max(a.Y,c.Y)<0||Math.Min(a.Y,c.Y)>view.Height) continue;
    g.DrawLine(halo,a,c); g.DrawLine(stroke,a,c);
   }
  g.SmoothingMode=previous;
 }
 /// <summary>
 /// Palette entries listed in TreeTargets are judged by the tree-material rule; all other entries
 /// use the general compatibility check.
 /// </summary>
 bool MaterialCompatible(int id, HytaleBlock target) { return b.TreeTargets.ContainsKey(id) ? HytaleAssets.TreeMaterialCompatible(b.Palette[id],target) : HytaleAssets.Compatible(b.Palette[id],target); }
 /// <summary>
 /// Null is returned when the entry is not a tree target or its target key is not among the loaded
 /// blocks. Every tree match is flagged for review. The reason gains an extra sentence when the
 /// block's TreeTextureSource is set.
 /// </summary>
 HytaleMatch TreeAutomaticMatch(int id) {
  string key; HytaleBlock block;
  if(!b.TreeTargets.TryGetValue(id,out key) || !HytaleAssets.Blocks.TryGetValue(key,out block)) return null;
  return new HytaleMatch { Block=block, NeedsReview=true, TreeContext=true, Reason="Inferred tree material. Source geometry is preserved; review the local tree-shaped group before building."+(block.TreeTextureSource!=null?" Display stand-in: no native bark variant exists for this shape.":"") };
 }
 string MaterialMappingKey(int id) { return b.MaterialKey(id); }
 string MaterialInventoryKey(int id) { return b.InventoryKey(id); }
 /// <summary>
 /// The result is true only when the toggle button flipped state.UseTreeMaterials and closed the
 /// dialog. Closing any other way leaves the setting untouched. The setting is not saved here.
 /// </summary>
 bool TreeOptions() {
  using (Form f = ToolDialog("Tree materials", 690, 440)) {
  var text = new ListBox { Dock = DockStyle.Fill, BackColor = StudioTheme.Card, ForeColor = StudioTheme.Text, BorderStyle=BorderStyle.None };
  // With no reports, the single line shown depends on whether tree suggestions are switched on.
  text.Items.AddRange(b.TreeReports.Count==0 ? new[]{ state.UseTreeMaterials?"No confident tree branch suggestions in this build.":"Tree suggestions are off for this project."} : b.TreeReports.ToArray());
  f.Controls.Add(new Label { Text="Tree-shaped groups use nearby logs and foliage to suggest bark materials.\nSuggestions preserve source block positions and shapes. Review them before building.\nLarge or ambiguous wooden structures keep their normal materials.", Dock=DockStyle.Top, Height=78, Padding=new Padding(16,10,16,0) });
  // The fill list is brought to the front so it docks last: the top label and the bottom
  // buttons keep their height.
  f.Controls.Add(text); text.BringToFront();
  var buttons = new FlowLayoutPanel { Dock=DockStyle.Bottom, Height=60, Padding=new Padding(12) };
  var toggle = new StudioButton { Text=state.UseTreeMaterials?"Use source materials":"Use tree suggestions", AutoSize=true };
  bool changed=false;
  toggle.Click += (s,e) => { state.UseTreeMaterials=!state.UseTreeMaterials; changed=true; f.Close(); };
  buttons.Controls.Add(toggle); buttons.Controls.Add(new StudioButton { Text="Close", AutoSize=true, DialogResult=DialogResult.Cancel });
  f.Controls.Add(buttons);
  f.ShowDialog(this); return changed;
  }
 }
 /// <summary>
 /// Source groups, or single states when the checkbox is ticked, are listed on the left, and
 /// matching installed blocks on the right. A confirmed choice is stored in
 /// state.NativeExportChoices under the material key and written into choices for each palette id
 /// in the group. The method returns true only when the dialog closes with OK, after either Use or
 /// a successful Reset.
 /// </summary>
 bool ChooseNativeExportMaterial(Dictionary<int,HytaleBlock> choices, NativeExportPlan plan) {
  NativeExportMaterial[] review=NativeExportReview.Materials(plan,false);
  using (Form f=ToolDialog("Choose an export-only replacement",900,530)) {
  Panel top=new Panel { Dock=DockStyle.Top, Height=102, Padding=new Padding(12,8,12,0) };
  var granular=new CheckBox { Dock=DockStyle.Bottom, Height=28, Text="Choose an individual source state instead of the whole material group", AccessibleName="Individual export source states" };
  top.Controls.Add(new Label { Dock=DockStyle.Fill, Text="Choose a source group or state, then search installed native single-cell blocks.\nA replacement intentionally changes its shape/state; the image is an asset icon.\nExport-only choices do not alter saved viewer mappings or progress." });
  top.Controls.Add(granular);
  var left=new ListBox { AccessibleName="Source materials, blockers first", Dock=DockStyle.Left, Width=390, HorizontalScrollbar=true, BackColor=StudioTheme.Card, ForeColor=StudioTheme.Text };
  left.Items.AddRange(review.Cast<object>().ToArray());
  if(review.Length>0) left.SelectedIndex=0;
  Panel right=new Panel { Dock=DockStyle.Fill, Padding=new Padding(10) };
  var searchBox=new ReplacementSearchBox{Dock=DockStyle.Top,AccessibleName="Search native export blocks"};
  var result=new ListBox { AccessibleName="Installed native single-cell blocks", Dock=DockStyle.Fill, HorizontalScrollbar=true, BackColor=StudioTheme.Card, ForeColor=StudioTheme.Text };
  // Candidates are computed once and sorted by name. Only non-fluid Cube or Model blocks that are
  // exportable and fit a single cell are kept.
  var candidates=HytaleAssets.Blocks.Values.Where(v=>(v.Draw=="Cube"||v.Draw=="Model")&&HytaleAssets.TargetCategory(v)!="fluid"&&HytaleAssets.Exportable(v)&&HytaleAssets.ExportSingleCell(v)).OrderBy(v=>v.Name).ToArray();
  // Each keystroke rebuilds the result list from the fixed candidate set using the picker's
  // matching rule.
  Action refresh=()=>{string q=searchBox.Text;result.Items.Clear();foreach(HytaleBlock block in candidates.Where(v=>HytaleBlockPicker.Fits(q,v))) result.Items.Add(block);};
  searchBox.TextChanged+=(s,e)=>refresh();
  refresh();
  // Toggling granular mode rebuilds the review at the other granularity and selects its first
  // entry, if there is one.
  granular.CheckedChanged+=(s,e)=>{review=NativeExportReview.Materials(plan,granular.Checked);left.Items.Clear();left.Items.AddRange(review.Cast<object>().ToArray());if(review.Length>0)left.SelectedIndex=0;};
  right.Controls.Add(result); right.Controls.Add(searchBox);
  FlowLayoutPanel buttons=new FlowLayoutPanel { Dock=DockStyle.Bottom, Height=56, Padding=new Padding(10) };
  var preview=new PictureBox { Dock=DockStyle.Bottom, Height=70, SizeMode=PictureBoxSizeMode.Zoom, AccessibleName="Selected native replacement icon" };
  var selected=new Label { Dock=DockStyle.Bottom, Height=38, AutoEllipsis=true, Text="Select an installed native block to inspect its icon and ID." };
  var use=new StudioButton { Text="Use selected block", AutoSize=true, Enabled=false };
  // The Use button is enabled only while a block is selected. The preview shows a new Bitmap built
  // from the picker's image.
  result.SelectedIndexChanged+=(s,e)=>{HytaleBlock selection=result.SelectedItem as HytaleBlock;use.Enabled=selection!=null;selected.Text=selection==null?"Select an installed native block to inspect its icon and ID.":selection.Name+"\n"+selection.Id;Image image=selection==null?null:HytaleBlockPicker.Preview(selection);preview.Image=image==null?null:new Bitmap(image);};
  right.Controls.Add(selected); right.Controls.Add(preview);
  // Thick solid replacements are rejected with a message and the dialog stays open.
  // ExportOnlyMaterials is set only when the pick differs from the block already stored for that
  // key. The choice is then applied to every id in the group and saved.
  use.Click+=(s,e)=>{NativeExportMaterial material=left.SelectedItem as NativeExportMaterial;HytaleBlock block=result.SelectedItem as HytaleBlock;if(material==null||block==null)return;if(!HytaleAssets.ExportableForMaterial(material.Block,block)){MessageBox.Show("That block would be the same or another thick solid shape. Choose a thin trim, panel, or partial-family replacement instead.","Citadel Desk",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}HytaleBlock chosen;state.NativeExportChoices.TryGetValue(material.Key,out chosen);if(!ReferenceEquals(chosen,block))state.ExportOnlyMaterials=true;state.NativeExportChoices[material.Key]=block;foreach(int id in material.Ids)choices[id]=block;Save();f.DialogResult=DialogResult.OK;f.Close();};
  StudioButton reset=new StudioButton{Text="Reset this material",AutoSize=true};
  // Reset succeeds only when the material had a stored choice. In that case its ids leave choices,
  // and the export-only flag is cleared if no choice remains. Otherwise the dialog closes as
  // Cancel.
  reset.Click+=(s,e)=>{NativeExportMaterial material=left.SelectedItem as NativeExportMaterial;if(material!=null&&state.NativeExportChoices.Remove(material.Key)){foreach(int id in material.Ids)choices.Remove(id);ClearNativeExportChoices();f.DialogResult = DialogResult.OK; f.Close();}else{f.DialogResult = DialogResult.Cancel; f.Close();}};
  buttons.Controls.Add(use); buttons.Controls.Add(reset); buttons.Controls.Add(new StudioButton { Text="Cancel", AutoSize=true, DialogResult=DialogResult.Cancel });
  // The right panel is brought to the front so it docks last and fills whatever the top panel, the
  // left list and the bottom buttons leave free.
  f.Controls.Add(right); f.Controls.Add(left); f.Controls.Add(top); f.Controls.Add(buttons); right.BringToFront();
  return f.ShowDialog(this)==DialogResult.OK;
  }
 }
 /// <summary>With no export-only choice left, the saved state no longer holds export-only materials.</summary>
 void ClearNativeExportChoices(){if(state.NativeExportChoices.Count==0)state.ExportOnlyMaterials=false;Save();}
}
