/*
 * Main window that opens a build, shows it layer by layer, and keeps per-build progress in a JSON
 * file in a data folder beside the executable. The constructor wires control events so that layer
 * changes, note edits and edited collected counts update the shared ProgressData, call Save, then
 * refresh the views. Opening a file runs through Guard, which turns exceptions into a warning box.
 * LoadBuildFile reads the new build's saved progress before saving and releasing the current
 * build, then recomputes block totals and material groups before applying that progress. Save
 * writes through a temporary file and records any failure text, which KeepSaveWarningVisible keeps
 * pinned in the status label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal partial class Desk : Form
{
	private const string PlacementPrompt = "Point at a block in the 2D plan for placement details. Zoom in to see arrows and badges.";
	/// <summary>
	/// Each pair is a display name and its patterns, separated by '|'. The first entry combines
	/// every supported pattern, so it is the default choice in Open's dialog.
	/// </summary>
	const string ImportFilter = "All supported builds|*.schem;*.schematic;*.litematic;*.nbt;*.bp;*.mcstructure;*.mcworld;*.prefab.json;*.zip;*.citadel|Java structures|*.schem;*.schematic;*.litematic;*.nbt;*.bp|Bedrock|*.mcstructure;*.mcworld|Hytale|*.prefab.json;*.hytale.world.zip|World archives|*.zip;*.mcworld|Citadel projects|*.citadel";
	/// <summary>
	/// When set, Guard rethrows instead of showing a message box, and LoadBuildFile skips the
	/// first-asset prompt and the automatic match review.
	/// </summary>
	public static bool Testing;
	private Build b;private ProgressData state=new ProgressData();private string saveDir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"data");
	/// <summary>
	/// Only valid while a build is open, because the name comes from b.Key. Save checks b for null
	/// before reading it.
	/// </summary>
	private string StatePath { get { return Path.Combine(saveDir, b.Key + ".json"); } }
	private StudioNumber layer=new StudioNumber();private StudioSlider slider=new StudioSlider();
	/// <summary>
	/// Indices into b.Data of blocks checked one by one. Save copies them into state.BlocksDone,
	/// and ValidateState rebuilds them from that list.
	/// </summary>
	private ComboBox mode=new StudioComboBox();private CheckBox ghost=new StudioToggle(),grid=new StudioToggle(),whole=new StudioToggle(),checkMode=new StudioToggle(); private HashSet<int> checkedBlocks=new HashSet<int>();
	private Label info=new Label(),status=new Label();
	private View view=new View();
	private DataGridView materials=new DataGridView();
	private TextBox search=new MaterialSearchBox(),notes=new TextBox();
	private Dictionary<int, Image> textures = new Dictionary<int, Image>();
	private Color[] colors;
	/// <summary>
	/// Count of solid blocks for each palette id across the whole build, filled in LoadBuildFile.
	/// </summary>
	private int[] totals;
	/// <summary>
	/// Count of solid blocks for each layer, indexed by zero-based Y.
	/// </summary>
	private int[] layerTotals;
	/// <summary>
	/// Maps each palette id to the lowest id that shares its material key, so different states of
	/// one material count together.
	/// </summary>
	private int[] groups;
	private int rotation;
	/// <summary>
	/// The mouse wheel keeps zoom between 0.2 and 30. Pan and zoom apply to the plan view, and Fit
	/// resets them to 1 and 0.
	/// </summary>
	private float zoom=1f, panX=0, panY=0;
	private Point drag;
	private bool dragging, refreshing;
	private float cell, ox, oy;
	private int focusId=-1;
	/// <summary>
	/// The limit is raised to 16,777,216 characters so large progress files serialize and
	/// deserialize without hitting the serializer's default cap.
	/// </summary>
	private System.Web.Script.Serialization.JavaScriptSerializer json=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=16777216};
	/// <summary>
	/// Null after a successful save. When both are set, the progress failure takes precedence in
	/// the status warning.
	/// </summary>
	private string progressSaveFailure,sessionSaveFailure;
	/// <summary>
	/// Stops the re-entry caused when KeepSaveWarningVisible writes status.Text and so raises
	/// TextChanged again.
	/// </summary>
	private bool updatingSaveWarning;
	/// <summary>
	/// planRevision goes up on every Save call, even when no build is open.
	/// </summary>
	private Build planCellsBuild; private int planCellsLayer=-1; private bool planCellsGhost; private List<Point> occupiedPlanCells; private Bitmap planFrame; private string planFrameKey; private int planRevision;
	private string currentFile;
	private SessionData session=new SessionData();
	private bool restoringSession;
	private Label projectTitle=new Label();private Label projectMeta=new Label();private Label progressNumber=new Label();private Label progressDetail=new Label();private Label layerTitle=new Label();private Panel progressTrack=new Panel();private Panel progressFill=new Panel(); private Control workspaceTools,layerTools;
	private StudioCard side;private Button welcomeOpen,completeButton;
	private Label flyHint=new Label{AutoSize=true,Font=new Font("Segoe UI",9F),ForeColor=StudioTheme.Muted,Padding=new Padding(0,8,0,0),Text="WASD · Move    Right drag · Look    E / Q · Up / down    Shift · Fast"};private FlyView fly=new FlyView();
	private Build shownBuild;private int shownMode=-1,shownY=-1;private Color[] shownPalette;
	private BlockPlacement[] placement;
	private Label placementInfo=new Label();private StudioToggle placementToggle=new StudioToggle{Text="Placement marks",Checked=true};
	private HytaleMatch[] hytaleMatches;
	private HytaleVisual[] hytaleVisuals;
	private ToolTip blockTip=new ToolTip{OwnerDraw=true,ShowAlways=true,UseAnimation=false,UseFading=false,AutoPopDelay=15000};
	private readonly Font hoverTitleFont=new Font("Segoe UI Variable Text",11,FontStyle.Bold), hoverDetailFont=new Font("Segoe UI Variable Text",9);
	private readonly Timer hoverTimer=new Timer{Interval=40};
	private readonly System.Diagnostics.Stopwatch hoverClock=System.Diagnostics.Stopwatch.StartNew();
	private readonly HoverPause hoverPause=new HoverPause();
	private string hoverTitle="",hoverDetail="";
	private Control tipOwner,pendingHoverOwner;
	private int hoverBlock=-1;
	private Point pendingHoverPoint;
	private long hoverShownAt;
	private bool hoverDisposed;
	private readonly Queue<string> bugDiagnostics=new Queue<string>();
	private StudioButton distanceButton,sectionsButton;
	private bool selectingSection;
	private Point? sectionA,sectionHover;
	private Build sectionScene;
	private BuildSection cachedSection;
	private int[] sectionTotals;
	private int[] sectionLayerTotals;
	private Label materialConfidence=new Label();
	private bool checkingUpdate;
	private ReleaseInfo availableRelease;
	private string updateMessage = "", updateAddress = "";
	private UpdatePreferences updatePreferences=new UpdatePreferences();
	private StudioButton updateNotice;
	private StudioButton measureButton;
	private bool measuring;
	private Point? measureA,measureB,measureHover;
	private BlockShape[] blockShapes;
	private Dictionary<long, Bitmap> planTiles;
	private int planTileSize;
	private readonly List<string> undoStates=new List<string>(), redoStates=new List<string>();
	private string lastSavedState,lastHistoryContent;private bool restoringHistory;
	private DateTime lastBackup=DateTime.MinValue;
	private HashSet<int> toolSelection=new HashSet<int>();private string toolMode="";private Point? toolAnchor;private bool toolBusy;
	private bool hideCompleted;
	private int findCursor=-1,findGroup=-1;
	private Dictionary<string,string> previewMappings;private Panel previewBar;
	private HashSet<int> beforePreviewSelection,previewPalette;
	private bool cutEnabled,cutReverse;private bool showMinimap=true;
	private int cutAxis;private int cutPosition=1;
	private Build cutScene,minimapBuild;private BuildSection cutBase;private HashSet<int> cutSelection,cutPalette;
	private int cutSignature;
	private View minimap;
	private Bitmap minimapImage;
	private Timer minimapTimer;
	private int minimapRequest;
	private StudioButton quickView;private MaterialRibbon materialRibbon;
	private VerticalLayerSlider verticalLayer;
	private Label canvasLayer, canvasY, canvasProgress;
	private Panel canvasHost;
	private Control legacyRoot;
	private bool canvasLayoutReady;
	private int rememberedViewMode=0,rememberedPlanLayer=-1,remembered3DMode=3;
	private CameraData rememberedCamera;
	private readonly StudioHints studioHints=new StudioHints();
	private GlassRail menuRail,layerRail,materialsRail,menuTabWindow,layerTabWindow,materialsTabWindow;private PanelTab menuTab,layerTab,materialsTab;
	private Timer railTimer,railAnimation;
	private readonly PanelSlide menuSlide=new PanelSlide(),layerSlide=new PanelSlide(),materialsSlide=new PanelSlide();
	private bool[] beforeHideAll;
	private bool firstUseReady;
	private FirstUseCard firstUseCard;private Form quickGuideWindow;
	private StudioButton firstUseOpen,firstUseTextures,firstUseGuide;
	private StudioTopBar accessBar;
	private Panel iconRailContent,toolFlyout,viewFlyout;
	private StudioIconButton[] viewChoices;
	private bool viewFlyoutOpen;
	private StudioIconButton viewIcon,homeIcon,toolIcon,rotateIcon,checkIcon,measureIcon,connectedIcon;
	private bool toolFlyoutOpen,syncingToolSwitches;
	private StudioToggle measureToggle,connectedToggle;
	private ToolStripItem materialAccess,sectionAccess,viewAccess,advancedAccess;
	private ConnectedGroup connectedPreview;
	private readonly List<ConnectedGroup> connectedCache=new List<ConnectedGroup>();
	private System.Threading.CancellationTokenSource connectedCancellation;
	private int connectedGeneration;
	private int connectedPending=-1;
	private string connectedContext="",connectedFailure="";
	private bool treeReloading;

	[DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
	private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
	[DllImport("user32.dll", EntryPoint = "IsWindowEnabled")]
	private static extern bool IsWindowEnabled(IntPtr handle);

	/// <summary>
	/// Builds the layout first, because the handlers below attach to controls it places.
	/// </summary>
	public Desk()
	{
		InitializeLayout();
		// Any other status update is immediately replaced by a pending save warning, so the
		// warning cannot be hidden by routine messages.
		status.TextChanged+=(s,e)=>KeepSaveWarningVisible();
		// The layer control is one-based and Y is zero-based. Setting the slider to Y makes the
		// slider handler write back Y+1, which equals the current layer value.
		layer.ValueChanged+=(s,e)=>{if(refreshing||b==null)return;ResetMeasurement();state.Layer=Y;slider.Value=Y;Save();RefreshAll();};
		// The slider is zero-based, hence the +1 when it is copied into the one-based layer
		// control.
		slider.ValueChanged+=(s,e)=>{if(!refreshing&&b!=null)layer.Value=slider.Value+1;};
		mode.SelectedIndexChanged+=(s,e)=>SwitchRememberedView();
		ghost.CheckedChanged+=(s,e)=>{view.Invalidate();SaveSession();};
		grid.CheckedChanged+=(s,e)=>{view.Invalidate();SaveSession();};
		whole.CheckedChanged+=(s,e)=>RefreshMaterials();
		search.TextChanged+=(s,e)=>RefreshMaterials();
		notes.TextChanged+=(s,e)=>{if(!refreshing){state.Notes=notes.Text;Save();}};
		materials.CellEndEdit+=(s,e)=>
		{
			int id=Convert.ToInt32(materials.Rows[e.RowIndex].Tag);int collected;
			// Column 2 holds the collected count, and the row Tag holds the palette id.
			// Non-numeric or negative input is not stored, and RefreshMaterials runs either way.
			if(int.TryParse(Convert.ToString(materials.Rows[e.RowIndex].Cells[2].Value),out collected)&&collected>=0){state.Collected[MaterialInventoryKey(id)]=collected;Save();}
			RefreshMaterials();
		};
		view.MouseDown+=(s,e)=>
		{
			// Left clicks are offered in turn to the build tool, then section selection, then
			// measuring, then block checking. Only a click none of them takes starts a pan drag
			// with mouse capture.
			if(e.Button==MouseButtons.Left&&BuildToolClick(e.Location))return;
			if(e.Button==MouseButtons.Left&&SectionClick(e.Location))return;
			// Measuring and checking apply only in the plan view, mode index 0.
			if(measuring&&mode.SelectedIndex==0&&e.Button==MouseButtons.Left)MeasureClick(e.Location);
			else if(checkMode.Checked&&mode.SelectedIndex==0&&e.Button==MouseButtons.Left)CheckBlock(e.Location);
			else{drag=e.Location;dragging=true;view.Capture=true;}
		};
		view.MouseUp+=(s,e)=>{dragging=false;view.Capture=false;};
		view.MouseMove+=Hover;
		// Each notch scales zoom by 1.15, so 1 becomes 1.15 and then 1.3225, clamped to the range
		// 0.2 to 30.
		view.MouseWheel+=(s,e)=>{zoom=Math.Max(.2f,Math.Min(30f,zoom*(e.Delta>0?1.15f:1f/1.15f)));view.Invalidate();};
		KeyDown+=(s,e)=>
		{
			// Keys are left alone while text is being typed or a grid cell is being edited, so
			// Page Up and Page Down still work inside those controls.
			if(ActiveControl is TextBox||materials.IsCurrentCellInEditMode)return;
			if(e.KeyCode==Keys.PageUp){Move(1);e.Handled=true;}
			if(e.KeyCode==Keys.PageDown){Move(-1);e.Handled=true;}
		};
		AllowDrop=true;
		DragEnter+=(s,e)=>{if(e.Data.GetDataPresent(DataFormats.FileDrop))e.Effect=DragDropEffects.Copy;};
		// Only the first of several dropped files is opened.
		DragDrop+=(s,e)=>LoadFile(((string[])e.Data.GetData(DataFormats.FileDrop))[0]);
		// Closing is cancelled when progress cannot be written, keeping the window open so unsaved
		// progress is not lost.
		FormClosing+=(s,e)=>{if(!Save())e.Cancel=true;else SaveSession();};
	}

	private int Y { get { return (int)layer.Value - 1; } }
	/// <summary>
	/// Data is stored layer by layer, with W*L cells per layer. With W=4 and L=3, index 25 gives
	/// 25/12, which is layer 2.
	/// </summary>
	private int GridY(int index) { return index / (b.W * b.L); }
	private void SetView(int index) { mode.SelectedIndex = index; }
	/// <summary>
	/// Odd quarter turns swap the footprint. With W=10, L=6 and rotation 1, RW is 6 and RL is 10.
	/// </summary>
	private int RW { get { return rotation % 2 == 0 ? b.W : b.L; } }
	private int RL { get { return rotation % 2 == 0 ? b.L : b.W; } }

	private Button Add(Control c, string text, Action action)
	{
		var button = new StudioButton{Text=text,AutoSize=true,Font=Font};
		// The click goes through Guard, so a failing action shows a warning instead of crashing
		// the form.
		button.Click += (s,e)=>{Guard(action);};
		c.Controls.Add(button);
		return button;
	}
	/// <summary>
	/// Records the exception for diagnostics first, then rethrows it under Testing or shows its
	/// message otherwise.
	/// </summary>
	private void Guard(Action a){try{a();}catch(Exception ex){RecordBugDiagnostic(ex);if(Testing)throw;MessageBox.Show(this,ex.Message,"Citadel Desk",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}

	private void Open()
	{
		using(var dialog=new OpenFileDialog{Filter=ImportFilter}) if(dialog.ShowDialog()==DialogResult.OK)LoadFile(dialog.FileName);
	}
	public void LoadFile(string path)
	{
		// A .citadel extension, in any letter case, is imported as a project. Any other extension
		// is opened as a build file.
		if(Path.GetExtension(path).Equals(".citadel",StringComparison.OrdinalIgnoreCase))Guard(()=>ImportProjectFile(path));else Guard(()=>LoadBuildFile(path));
	}

	private void ValidateState()
	{
		state=state??new ProgressData();
		// Requires b to be set. A bookmark survives only if it has a name, its Y is inside the
		// height, and it has either a camera or an X/Z inside the footprint. At most 1000 are
		// kept.
		state.Bookmarks=(state.Bookmarks??new List<BuildBookmark>()).Where(m=>m!=null&&!string.IsNullOrWhiteSpace(m.Name)&&m.Y>=0&&m.Y<b.H&&(m.Camera!=null||(m.X>=0&&m.X<b.W&&m.Z>=0&&m.Z<b.L))).Take(1000).ToList();
		state.MatchFeedback=(state.MatchFeedback??new List<MatchFeedback>()).Where(f=>f!=null).Take(100).ToList();
		// Stale indices outside the data, or on blocks that are not solid, are dropped from the
		// checked set.
		state.BlocksDone=state.BlocksDone??new List<int>();checkedBlocks=new HashSet<int>(state.BlocksDone.Where(i=>i>=0&&i<b.Data.Length&&b.Solid(b.Data[i])));
		// Completed layers outside the build's height are removed, and duplicates collapse to one.
		state.Done=(state.Done??new List<int>()).Where(y=>y>=0&&y<b.H).Distinct().ToList();
		// Missing dictionaries become empty ones, so later lookups such as LabelFor and ColorFor
		// need no null checks.
		state.HytaleMappings=state.HytaleMappings??new Dictionary<string,string>();state.Labels=state.Labels??new Dictionary<string,string>();state.Colors=state.Colors??new Dictionary<string,int>();state.ColorSources=state.ColorSources??new Dictionary<string,string>();state.Collected=state.Collected??new Dictionary<string,int>();state.NativeExportChoices=state.NativeExportChoices??new Dictionary<string,HytaleBlock>();ValidateSections();
	}
	private void KeepSaveWarningVisible()
	{
		if(updatingSaveWarning)return;string message=null;
		// The message includes the failure text from the last failed save.
		if(!string.IsNullOrEmpty(progressSaveFailure))message="UNSAVED PROGRESS — "+progressSaveFailure+" · Keep this build open and restore access to the data folder.";else if(!string.IsNullOrEmpty(sessionSaveFailure))message="SESSION NOT SAVED — "+sessionSaveFailure+" · View and reopen settings will retry on your next change.";
		// Returning when the text already matches also ends the TextChanged chain.
		if(message==null||status.Text==message)return;
		updatingSaveWarning=true;try{status.Text=message;}finally{updatingSaveWarning=false;}
	}
	/// <summary>
	/// Opens a build: non-.schem files go through the importer first (null means cancelled). Its
	/// progress file is read before the open build is saved and let go; an unreadable one stops the
	/// open rather than being replaced by empty progress.
	/// </summary>
	private void LoadBuildFile(string path)
	{
		// PrepareImport returns null when the user cancels the import.
		string prepared=PrepareImport(path);if(prepared==null)return;
		Build build=ReadBuildForOpen(prepared);
		ProgressData loaded=new ProgressData();string progressPath=Path.Combine(saveDir,build.Key+".json");
		// A file that deserializes to null is treated as empty progress. A read failure aborts the
		// open instead.
		if(File.Exists(progressPath))try{loaded=json.Deserialize<ProgressData>(File.ReadAllText(progressPath))??new ProgressData();}
		catch(Exception ex){throw new InvalidDataException("The saved progress for "+build.Name+" could not be read, so the build was not opened. Restore access to "+progressPath+" and try again.\n\nDetails: "+ex.Message,ex);}
		// The current build is saved before anything is released. If that save fails, the open
		// stops and the current build stays intact. Its textures are then disposed.
		if(b!=null){if(!Save())return;EndReplacementPreview(false);selectingSection=false;ResetMeasurement();foreach(Image image in textures.Values)image.Dispose();textures.Clear();}
		// Tree materials are applied before totals and groups are computed, so the counts reflect
		// the replaced materials.
		if(loaded.UseTreeMaterials)TreeMaterials.Apply(build,loaded.HytaleMappings);
		b=build;currentFile=prepared;
		totals=new int[b.Palette.Length];layerTotals=new int[b.H];
		// The layer is the index divided by W*L. With W=4 and L=3, index 14 counts toward layer 1.
		for(int i=0;i<b.Data.Length;i++)if(b.Solid(b.Data[i])){totals[b.Data[i]]++;layerTotals[i/(b.W*b.L)]++;}
		// Every state of one material shares the first palette id with its material key.
		var first=new Dictionary<string,int>();groups=new int[b.Palette.Length];
		// A null palette entry is its own group. If ids 2 and 5 share a material key, groups[5]
		// becomes 2.
		for(int i=0;i<b.Palette.Length;i++){if(b.Palette[i]==null){groups[i]=i;continue;}string key=b.MaterialKey(i);int g;if(!first.TryGetValue(key,out g))first[key]=g=i;groups[i]=g;}
		placement=b.Palette.Select(BlockPlacement.Read).ToArray();blockShapes=b.Palette.Select(BlockShape.Read).ToArray();
		sectionTotals=null;sectionScene=null;
		// While treeReloading is set, the remembered view settings carry over to the reopened
		// build.
		if(!treeReloading)ResetViewMemory();
		// The first-use prompt comes before ApplyState matches the materials, so textures connected
		// there are used at once; the automatic review needs connected assets.
		LoadTextures();if(!Testing)PromptFirstAssets();ApplyState(loaded);ResetHistory();Fit();SaveSession();
		// The review opens only when the asset check succeeds.
		if(!Testing&&HytaleAssets.Ensure())ShowMatchReview(true);
	}
	private Build ReadBuildForOpen(string path)
	{
		// Read, permission and memory errors pass through unchanged. Any other failure is wrapped
		// in a message suggesting the file is damaged or in an unsupported format.
		try{return Build.Load(path);}
		catch(Exception ex){if(ex is IOException||ex is UnauthorizedAccessException||ex is OutOfMemoryException)throw;throw new InvalidDataException("Could not read "+Path.GetFileName(path)+". The file may be damaged or use an unsupported schematic format. Try exporting a fresh copy.\n\nDetails: "+ex.Message,ex);}
	}
	private bool Save()
	{
		planRevision++;
		// With no build open, there is nothing to write, so the call counts as success and closing
		// can proceed.
		if(b==null)return true;
		try
		{
			Directory.CreateDirectory(saveDir);state.BlocksDone=checkedBlocks.ToList();string tempPath = StatePath + ".tmp";
			// Writing to a .tmp file first and then replacing or moving it means the existing
			// progress file is never left half-written.
			File.WriteAllText(tempPath,json.Serialize(state));if(File.Exists(StatePath))File.Replace(tempPath,StatePath,null);else File.Move(tempPath,StatePath);
			// "Progress saved" is shown only when recovering from an earlier failure.
			bool wasFailing=progressSaveFailure!=null;progressSaveFailure=null;if(wasFailing)status.Text="Progress saved";RememberSave();SaveSession();return true;
		}
		catch(Exception ex){RecordBugDiagnostic(ex);progressSaveFailure=ex.Message;KeepSaveWarningVisible();return false;}
	}
	private void Move(int n)
	{
		// The new value is kept between 1 and the build height. Nothing happens when no build is
		// open.
		if(b!=null)layer.Value=Math.Max(1,Math.Min(b.H,layer.Value+n));
	}

	/// <summary>
	/// Mode indices above 0 are 3D views and delegate to the fly camera. The plan view resets zoom
	/// to 1 and pan to 0.
	/// </summary>
	private void Fit(){if(mode.SelectedIndex>0)fly.Fit();else{zoom=1;panX=panY=0;}view.Invalidate();}
	private void RefreshAll()
	{
		RefreshStudio();
		if(b==null)return;
		info.Text=b.Name+"\n"+b.W+" × "+b.H+" × "+b.L+"  •  "+totals.Sum().ToString("N0")+" blocks";
		// KeepSaveWarningVisible replaces this text immediately if a save failure is pending.
		status.Text="Layer "
			+ (Y+1)+" / "+b.H+"  (local Y="+Y+")  •  "+state.Done.Count+" layers done • "+checkedBlocks.Count+" individual checks"
			+(state.Done.Contains(Y)?"  •  THIS LAYER COMPLETE":"")
			+"  •  Page Up/Down: layers • Wheel: zoom • Drag: pan";
		RefreshMaterials();Update3D();view.Invalidate();
	}

	private string LabelFor(int id)
	{
		// A label saved for the palette string wins unless it is blank. Otherwise the
		// Hytale-derived label is used.
		string s; return state.Labels.TryGetValue(b.Palette[id], out s) && !string.IsNullOrWhiteSpace(s) ? s : HytaleLabel(id);
	}
	private Color ColorFor(string s)
	{
		// A null material gets a fixed gray, and a color saved in state overrides the resolved
		// material color.
		if (s == null) return Color.FromArgb(145, 146, 141);
		int saved; return state.Colors.TryGetValue(s, out saved) ? Color.FromArgb(saved) : MaterialColors.Resolve(s).Color;
	}
	private int[] Counts(int y)
	{
		var c = new int[b.Palette.Length];
		// Scans one layer slice. With W=4, L=3 and y=2, it counts indices 24 through 35.
		for (int i = y * b.W * b.L; i < (y + 1) * b.W * b.L; i++) { int d = b.Data[i]; if (b.Solid(d)) c[d]++; }
		return c;
	}
}
