/*
 * Lists the loaded build's materials, draws the top-down layer plan and lets users check off
 * blocks, import textures, choose colors and import or export progress. Palette ids are merged
 * through groups, where groups[i]==i marks a group's representative. Renaming and recoloring apply
 * to every id in the selected group, then call Save and refresh. The plan's base image is cached
 * in planFrame under a key built from every input it depends on; overlays are redrawn on top each
 * time. Main either runs the form or, with --test, runs Smoke to render preview images to files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

partial class Desk : Form
{
 void RefreshMaterials()
 {
  // refreshing is raised while other controls are being set, so rebuilding the grid then is
  // skipped.
  if(b==null||refreshing)return;
  // The selected palette id is remembered here so it can be selected again after the rows are
  // rebuilt.
  int oldId=SelectedId();
  // With whole checked, counts come from totals, or from sectionTotals (computed once) when a
  // section is active; otherwise only layer Y is counted. Each id's count is then added to its
  // group representative: groups [0,0,2] with section [3,4,5] gives counts [7,0,5].
  int[] section=whole.Checked?(ActiveSection==null?totals:sectionTotals??(sectionTotals=ScopeCounts(null))):ScopeCounts(Y),counts=new int[section.Length];for(int i=0;i<section.Length;i++)counts[groups[i]]+=section[i];
  materials.Rows.Clear();
  // Only group representatives (groups[i]==i) whose name or block id holds the search text are
  // listed, largest count first.
  foreach(int i in Enumerable.Range(0,counts.Length).Where(i=>groups[i]==i&&(LabelFor(i)+"\n"+b.Palette[i]).IndexOf(search.Text,StringComparison.OrdinalIgnoreCase)>=0).OrderByDescending(i=>counts[i]))
  {
   // A missing inventory key leaves collected at 0.
   int collected;state.Collected.TryGetValue(MaterialInventoryKey(i),out collected);
   int row=materials.Rows.Add(LabelFor(i),counts[i],collected);
   // Tag stores the palette id; SelectedId and the reselection below read it back.
   materials.Rows[row].Tag=i;materials.Rows[row].Cells[0].ToolTipText=b.Palette[i]+"\nHytale: "+HytaleLabel(i)+"\n"+(hytaleMatches!=null&&hytaleMatches[i]!=null?hytaleMatches[i].Reason:"")+"\nColor: "+ColorSource(i);
  }
  // If the old id is no longer listed, the grid is left with no selection.
  if(oldId>=0)foreach(DataGridViewRow row in materials.Rows)if((int)row.Tag==oldId){materials.ClearSelection();row.Selected=true;materials.CurrentCell=row.Cells[0];break;}
  UpdateMaterialConfidence();RefreshRibbon();
 }
 /// <summary>
 /// Returns -1 when nothing is selected, which every caller here treats as nothing to do.
 /// </summary>
 int SelectedId(){return materials.SelectedRows.Count>0&&materials.SelectedRows[0].Tag!=null?Convert.ToInt32(materials.SelectedRows[0].Tag):-1;}
 /// <summary>
 /// Returns the edited text on Save or Enter, and null on Cancel or close.
 /// </summary>
 string Prompt(string title,string value)
 {
  using(Form d=ToolDialog(title,640,175)){
  Label l=new Label{Text=title,Location=new Point(20,18),AutoSize=true};TextBox t=new TextBox{Text=value,Location=new Point(20,52),Width=600,MaxLength=1000};StyleText(t);
  FlowLayoutPanel p=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=55,Padding=new Padding(20,8,0,0)};StudioButton ok=new StudioButton{Text="Save",Primary=true,AutoSize=true,DialogResult=DialogResult.OK};p.Controls.Add(ok);p.Controls.Add(new StudioButton{Text="Cancel",AutoSize=true,DialogResult=DialogResult.Cancel});d.Controls.Add(l);d.Controls.Add(t);d.Controls.Add(p);d.AcceptButton=ok;return d.ShowDialog(this)==DialogResult.OK?t.Text:null;}
 }
 /// <summary>
 /// The name is stored for each palette state in the group, keyed by the full state string.
 /// </summary>
 void RenameMaterial(){int id=SelectedId();if(id<0)return;string n=Prompt("Name this material for your Hytale build",LabelFor(id));if(n!=null){for(int i=0;i<groups.Length;i++)if(groups[i]==groups[id])state.Labels[b.Palette[i]]=n;Save();RefreshMaterials();}}
 /// <summary>
 /// The new color is written for each member of the group and marked custom. shownPalette is
 /// cleared before Update3D, as RefreshColors also does.
 /// </summary>
 void Recolor(){int id=SelectedId();if(id<0)return;using(ColorDialog d=new ColorDialog{Color=colors[id]})if(d.ShowDialog()==DialogResult.OK){for(int i=0;i<groups.Length;i++)if(groups[i]==groups[id]){colors[i]=d.Color;state.Colors[b.Palette[i]]=d.Color.ToArgb();state.ColorSources[b.Palette[i]]="Custom block color";}Save();shownPalette=null;Update3D();view.Invalidate();}}
 /// <summary>
 /// Maps view cell (u,v) back to schematic (x,z) for quarter-turn rotations. Any rotation other
 /// than 0, 1 or 2 takes the last branch. Example: rotation 1, L=10, u=2, v=5 gives x=5, z=7.
 /// </summary>
 void ToOriginal(int u,int v,out int x,out int z){
  if(rotation==0){x=u;z=v;}else if(rotation==1){x=v;z=b.L-1-u;}else if(rotation==2){x=b.W-1-u;z=b.L-1-v;}else{x=b.W-1-v;z=u;}
 }
 /// <summary>
 /// Returns -1 for cells outside the rotated bounds or outside the active section.
 /// </summary>
 int RotAt(int u,int y,int v)
 {if(u<0||v<0||u>=RW||v>=RL)return -1;int x,z;ToOriginal(u,v,out x,out z);return InSection(x,y,z)?b.At(x,y,z):-1;}
 /// <summary>
 /// Only mode index 0 draws a plan; higher modes leave just the cleared background. Cell size fits
 /// the scope footprint into the view minus a 60px margin, then applies zoom. At 1100x760 with a
 /// 50x20 footprint, that is min(1040/50, 700/20) = 20.8 px. ox and oy center the footprint and add
 /// the pan offset.
 /// </summary>
 void Draw(Graphics g,Size size)
 {
  g.Clear(view.BackColor);
  if(b==null){DrawWelcome(g,size);return;}
  if(mode.SelectedIndex>0)return;
  RectangleF bounds=ScopeFootprint();cell=Math.Min((size.Width-60f)/bounds.Width,(size.Height-60f)/bounds.Height)*zoom;
  ox=(size.Width-bounds.Width*cell)/2f-bounds.X*cell+panX;oy=(size.Height-bounds.Height*cell)/2f-bounds.Y*cell+panY;
  // u0..u1 and v0..v1 clip drawing to the cells on screen.
  int u0=Math.Max(0,(int)Math.Floor(-ox/cell)),u1=Math.Min(RW,(int)Math.Ceiling((size.Width-ox)/cell)),v0=Math.Max(0,(int)Math.Floor(-oy/cell)),v1=Math.Min(RL,(int)Math.Ceiling((size.Height-oy)/cell));
  // RuntimeHelpers.GetHashCode uses object identity. The key changes when a different build or
  // array is assigned, but not when entries inside the same array change.
  string key=string.Join("|",new object[]{RuntimeHelpers.GetHashCode(b),size.Width,size.Height,Y,rotation,zoom,panX,panY,ghost.Checked,grid.Checked,placementToggle.Checked,hideCompleted,focusId,planRevision,colors==null?0:RuntimeHelpers.GetHashCode(colors),previewPalette==null?0:RuntimeHelpers.GetHashCode(previewPalette),ScopeFootprint().ToString(),ActiveSection==null?"":ActiveSection.Id,ActiveSection==null?0:ActiveSection.Y0,ActiveSection==null?0:ActiveSection.Y1});
  if(planFrame==null||planFrameKey!=key){
   if(planFrame!=null)planFrame.Dispose();
   // The key is cleared before drawing, so if DrawPlanBase throws, the next Draw rebuilds the
   // image rather than reusing a partial one.
   planFrame=new Bitmap(Math.Max(1,size.Width),Math.Max(1,size.Height));planFrameKey=null;
   using(Graphics pg=Graphics.FromImage(planFrame)){pg.Clear(view.BackColor);DrawPlanBase(pg,size,u0,u1,v0,v1);}
   planFrameKey=key;
  }
  // Measurement, section, assist and hover overlays are drawn over the cached image on every call.
  g.DrawImageUnscaled(planFrame,0,0);DrawMeasurement(g,size);DrawSectionSelection(g);DrawBuildAssist(g);DrawConnectedHover(g);
 }
 /// <summary>
 /// Yields nothing before colors exist or while cell is not positive; otherwise yields cells row by
 /// row.
 /// </summary>
 IEnumerable<Point> VisiblePlanCells(int u0,int u1,int v0,int v1)
 {
  if(colors==null||cell<=0)yield break;
  for(int v=v0;v<v1;v++)
   for(int u=u0;u<u1;u++)yield return new Point(u,v);
 }
 /// <summary>
 /// Blocks are drawn first, then the grid, then slab edges in a second pass so the edges sit above
 /// the grid lines. The finally block makes sure EndPlanTiles always pairs with BeginPlanTiles.
 /// </summary>
 void DrawPlanBase(Graphics g,Size size,int u0,int u1,int v0,int v1)
 {
  BeginPlanTiles(cell);
  try
  {
   foreach(Point p in VisiblePlanCells(u0,u1,v0,v1))
   {
    int u=p.X,v=p.Y,block=RotAt(u,Y,v);
    RectangleF r=new RectangleF(ox+u*cell,oy+v*cell,cell,cell);
    if(!b.Solid(block))
    {
     // For an empty cell, the ghost option shows the solid block one layer down at 20% alpha.
     if(ghost.Checked&&Y>0&&b.Solid(RotAt(u,Y-1,v)))DrawPlanBlock(g,r,RotAt(u,Y-1,v),.20f);
     continue;
    }
    int originalX,originalZ;ToOriginal(u,v,out originalX,out originalZ);
    // Flat index is x + z*W + y*W*L. With W=4 and L=3, (1,1,2) gives 1+8+12=21.
    if(hideCompleted&&BlockDone(originalX+originalZ*b.W+Y*b.W*b.L))continue;
    // Blocks outside the preview palette, or outside the focused group, are dimmed to 22%.
    DrawPlanBlock(g,r,block,(previewPalette==null||previewPalette.Contains(block))&&(focusId<0||groups[block]==groups[focusId])?1f:.22f);
    int oX,oZ;ToOriginal(u,v,out oX,out oZ);
    // A block counts as done when its whole layer is marked done or its index is checked.
    // Partial-plan blocks skip the dark cover, and the check mark is drawn only when cells are at
    // least 8px.
    if(state.Done.Contains(Y)||checkedBlocks.Contains(oX+oZ*b.W+Y*b.W*b.L))
    {
     if(!PartialPlan(block)){using(SolidBrush cover=new SolidBrush(Color.FromArgb(150,16,43,34)))g.FillRectangle(cover,r);}
     if(cell>=8)using(Pen white=new Pen(Color.FromArgb(137,246,176),Math.Max(1,cell/12)))g.DrawLines(white,new[]{new PointF(r.X+cell*.20f,r.Y+cell*.50f),new PointF(r.X+cell*.42f,r.Y+cell*.72f),new PointF(r.X+cell*.82f,r.Y+cell*.25f)});
    }
    DrawPlacement(g,r,block);
   }
   DrawGraphGrid(g,size,u0,u1,v0,v1);
   foreach(Point p in VisiblePlanCells(u0,u1,v0,v1))
   {
    int u=p.X,v=p.Y,block=RotAt(u,Y,v),oX,oZ;ToOriginal(u,v,out oX,out oZ);
    if(b.Solid(block)&&(!hideCompleted||!BlockDone(oX+oZ*b.W+Y*b.W*b.L)))DrawSlabEdge(g,new RectangleF(ox+u*cell,oy+v*cell,cell,cell),block);
   }
   g.DrawString("TOP VIEW • rotation "+rotation*90+"° • X/Z relative to schematic",Font,Brushes.LightGray,12,12);
  }finally{EndPlanTiles();}
 }
 void CheckBlock(Point p)
 {
  if(b==null||cell<=0)return;
  // Floor keeps clicks left of or above the origin negative, so the bounds check rejects them.
  int u=(int)Math.Floor((p.X-ox)/cell),v=(int)Math.Floor((p.Y-oy)/cell);
  if(u<0||v<0||u>=RW||v>=RL)return;
  int x,z;ToOriginal(u,v,out x,out z);
  int i=x+z*b.W+Y*b.W*b.L;
  if(!InSection(x,Y,z))return;
  if(!b.Solid(b.Data[i]))return;
  // A layer marked done as a whole is first expanded into per-block checks for every solid block
  // on it. The click then unchecks only this block.
  if(state.Done.Contains(Y)){state.Done.Remove(Y);for(int j=Y*b.W*b.L;j<(Y+1)*b.W*b.L;j++)if(b.Solid(b.Data[j]))checkedBlocks.Add(j);}
  // Toggles the block: it is removed if present, otherwise added.
  if(!checkedBlocks.Remove(i))checkedBlocks.Add(i);
  Save();RefreshAll();
 }
 void Hover(object sender,MouseEventArgs e)
 {
  // While dragging, the mouse movement since the last event is added to the pan.
  if(dragging)
  {
   HideBlockTip();panX+=e.X-drag.X;panY+=e.Y-drag.Y;drag=e.Location;view.Invalidate();
  }
  else
  {
   if(b==null||mode.SelectedIndex!=0||cell<=0)return;
   // Section and measurement handling take the move first; the block tooltip is queued only if
   // neither used it.
   if(SectionMove(e.Location)||MeasureMove(e.Location))return;
   QueueBlockTip(view,e.Location);
  }
 }
 void LoadTextures()
 {
  // Saved textures are stored per build as <palette index>.png.
  string dir=Path.Combine(saveDir,"textures",b.Key);if(!Directory.Exists(dir))return;
  for(int i=0;i<b.Palette.Length;i++){
   string f=Path.Combine(dir,i+".png");if(!File.Exists(f))continue;
   // Copying into a new Bitmap lets the file be released when img is disposed; Image.FromFile
   // keeps the file locked until then.
   using(Image img=Image.FromFile(f))textures[i]=new Bitmap(img);
  }
 }
 void TextureFolder()
 {
  if(b==null)return;
  using(FolderBrowserDialog d=new FolderBrowserDialog{Description="Select a folder of PNG textures. Names such as stone.png or oak_planks.png are matched to block IDs."})
  if(d.ShowDialog()==DialogResult.OK)
  {
   // File names are matched case-insensitively; when several folders hold the same name, the first
   // one enumerated is used.
   var files=Directory.GetFiles(d.SelectedPath,"*.png",SearchOption.AllDirectories).GroupBy(Path.GetFileNameWithoutExtension,StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.First(),StringComparer.OrdinalIgnoreCase);
   int loaded=0;string dir=Path.Combine(saveDir,"textures",b.Key);Directory.CreateDirectory(dir);
   for(int i=0;i<b.Palette.Length;i++)
   {
    if(b.Palette[i]==null)continue;
    // Drops block-state properties and the namespace: "minecraft:oak_stairs[facing=east]" becomes
    // "oak_stairs".
    string key=b.Palette[i].Split('[')[0].Split(':').Last();string path;
    if(!files.TryGetValue(key,out path))continue;
    using(Image original=Image.FromFile(path))
    {
     // Only the top-left square is kept, so a 16x256 animation strip becomes its first 16x16
     // frame. Images whose smaller side exceeds 2048 are skipped.
     int side=Math.Min(original.Width,original.Height);
     if(side>2048)continue;
     using(Bitmap square=new Bitmap(side,side))
     {
      using(Graphics g=Graphics.FromImage(square))g.DrawImage(original,new Rectangle(0,0,side,side),new Rectangle(0,0,side,side),GraphicsUnit.Pixel);
      // The previous texture is disposed before being replaced. The copy is saved where
      // LoadTextures will find it.
      Image old;if(textures.TryGetValue(i,out old))old.Dispose();textures[i]=new Bitmap(square);square.Save(Path.Combine(dir,i+".png"));loaded++;
     }
    }
   }
   RefreshColors();MessageBox.Show(this,loaded+" palette textures loaded. Textures appear in 2D; their average colors also update 3D. Animated textures use their first square frame.");
  }
 }
 string SaveAs(string filter,string name)
 {
  using(SaveFileDialog d=new SaveFileDialog{Filter=filter,FileName=name,InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.Personal)})return d.ShowDialog()==DialogResult.OK?d.FileName:null;
 }
 /// <summary>
 /// The export wraps the state with the schematic key, which the import checks.
 /// </summary>
 void ExportProgress(){if(b==null)return;string p=SaveAs("Progress JSON|*.json",b.Name+".progress.json");if(p!=null)File.WriteAllText(p,json.Serialize(new {schematic=b.Key,progress=state}));}
 void ImportProgress()
 {
  if(b==null)return;
  using(OpenFileDialog d=new OpenFileDialog{Filter="Progress JSON|*.json"})if(d.ShowDialog()==DialogResult.OK)
  {
   var data=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(d.FileName));
   // A file whose schematic key differs, or is missing, is rejected with an exception.
   if(!data.ContainsKey("schematic")||Convert.ToString(data["schematic"])!=b.Key)throw new Exception("This progress belongs to a different schematic.");
   // The layer control counts from 1, so the saved layer is shifted by one and clamped to 1..H.
   state=json.ConvertToType<ProgressData>(data["progress"]);ValidateState();LoadHytaleMaterials();refreshing=true;notes.Text=state.Notes;refreshing=false;layer.Value=Math.Max(1,Math.Min(b.H,state.Layer+1));RefreshColors();Save();RefreshAll();
  }
 }
 void Help()
 {
  ShowFullGuide();
 }
 /// <summary>
 /// Writes a text summary of the build and renders the middle layer in mode 0, then again after
 /// switching to mode 3.
 /// </summary>
 public void Smoke(string path,string outDir)
 {
  Directory.CreateDirectory(outDir);saveDir=Path.Combine(outDir,"test-data");LoadFile(path);
  if(b==null)throw new Exception("Load failed");
  File.WriteAllText(Path.Combine(outDir,"inspection.txt"),b.Name+"\n"+b.W+" x "+b.H+" x "+b.L+"\n"+totals.Sum()+" non-air blocks\n"+b.Palette.Length+" states\n"+string.Join("\n",b.Palette.Where(x=>x!=null).Take(25)));
  layer.Value=Math.Max(1,b.H/2);
  using(Bitmap img=new Bitmap(1100,760)){using(Graphics g=Graphics.FromImage(img)){mode.SelectedIndex=0;
   Draw(g,img.Size);img.Save(Path.Combine(outDir,"layer-preview.png"));mode.SelectedIndex=3;Draw(g,img.Size);img.Save(Path.Combine(outDir,"build-preview.png"));}}
 }
 [STAThread]static void Main(string[] args)
 {
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  // --test expects the schematic path in args[1] and the output directory in args[2]. Any failure
  // is written to error.txt and sets exit code 1.
  if(args.Length>0&&args[0]=="--test")
  {
   try{Testing=true;using(Desk d=new Desk())d.Smoke(args[1],args[2]);}
   catch(Exception e){File.WriteAllText(Path.Combine(args[2],"error.txt"),e.ToString());Environment.ExitCode=1;}
  }
  else{Desk d=new Desk();d.Shown+=delegate{d.BeginInvoke(new Action(delegate{d.LoadHytaleMaterials(false);d.RestoreStartup(args.Length>0?args[0]:null);}));};Application.Run(d);}
 }
 /// <summary>
 /// Each color starts from ColorFor. An opaque block's Hytale match then overrides it, and an
 /// imported texture's average overrides that. Neither override applies to states listed in
 /// state.Colors.
 /// </summary>
 void RefreshColors()
 {
  if(b==null)return;colors=b.Palette.Select(ColorFor).ToArray();
  if(hytaleMatches!=null)for(int i=0;i<colors.Length;i++)if(hytaleMatches[i]!=null&&hytaleMatches[i].Block!=null&&FlyView.Opacity(b.Palette[i])>=1&&!state.Colors.ContainsKey(b.Palette[i]))colors[i]=hytaleMatches[i].Block.Color;
  foreach(var t in textures)if(!state.Colors.ContainsKey(b.Palette[t.Key]))colors[t.Key]=MaterialColors.Average(t.Value);
  if(shownBuild==b){shownPalette=null;Update3D();}view.Invalidate();
 }
 /// <summary>
 /// Checked in order: recorded source, custom color, texture, opaque Hytale match, then the
 /// built-in sample's source or name.
 /// </summary>
 string ColorSource(int id)
 {
  string source;
  if(state.ColorSources.TryGetValue(b.Palette[id],out source))return source;
  if(state.Colors.ContainsKey(b.Palette[id]))return "Custom block color";
  if(textures.ContainsKey(id))return "Average of your imported texture";
  if(hytaleMatches!=null&&hytaleMatches[id]!=null&&hytaleMatches[id].Block!=null&&FlyView.Opacity(b.Palette[id])>=1)return "Installed Hytale material: "+HytaleLabel(id);
  MaterialSample s=MaterialColors.Resolve(b.Palette[id]);return s.Source??s.Name;
 }
 void ChooseHytaleColor()
 {
  int id=SelectedId();if(id<0)return;
  using(StudioDialog dialog=new StudioDialog{Text="Hytale material color • "+LabelFor(id),Width=690,Height=670,StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=BackColor,ForeColor=ForeColor})
  {
   Label note=new Label{Dock=DockStyle.Top,Height=65,Padding=new Padding(12),Text="Choose the Hytale material you use for this block. Colors were sampled from your installed game textures; texture names are shown below."};
   TextBox filter=new TextBox{Dock=DockStyle.Top};StyleText(filter);Hint(filter,"Search Hytale texture names to find a display color.");
   StudioListBox list=new StudioListBox{Dock=DockStyle.Fill,BorderStyle=BorderStyle.None,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=30,BackColor=Color.FromArgb(31,44,59),ForeColor=ForeColor};
   Panel preview=new Panel{Dock=DockStyle.Bottom,Height=45};
   Label sourceLabel=new Label{Dock=DockStyle.Bottom,Height=40,Padding=new Padding(8),Text="This changes display color for all orientations of the selected material."};
   FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=48,Padding=new Padding(6)};StudioButton use=new StudioButton{Text="Use this color",AutoSize=true,DialogResult=DialogResult.OK};StudioButton cancel=new StudioButton{Text="Cancel",DialogResult=DialogResult.Cancel};buttons.Controls.Add(use);buttons.Controls.Add(cancel);
   dialog.Controls.Add(new StudioListHost(list));dialog.Controls.Add(filter);dialog.Controls.Add(note);dialog.Controls.Add(preview);dialog.Controls.Add(sourceLabel);dialog.Controls.Add(buttons);dialog.AcceptButton=use;dialog.CancelButton=cancel;
   // Excludes transition, _GS and crack textures.
   var available=MaterialColors.Hytale.Where(s=>!s.Name.StartsWith("Transition_")&&!s.Name.Contains("_GS")&&!s.Path.Contains("/Cracks/")).OrderBy(s=>s.Name).ToArray();
   // Matches the search text anywhere in name or path, selects the first hit, and disables the
   // button when nothing matches.
   Action populate=delegate{string term=filter.Text.Trim();list.BeginUpdate();list.Items.Clear();foreach(MaterialSample s in available)if(term.Length==0||(s.Name+" "+s.Path).IndexOf(term,StringComparison.OrdinalIgnoreCase)>=0)list.Items.Add(s);list.EndUpdate();use.Enabled=list.Items.Count>0;if(list.Items.Count>0)list.SelectedIndex=0;};
   filter.TextChanged+=delegate{populate();};
   list.DrawItem+=delegate(object sender,DrawItemEventArgs e){e.DrawBackground();if(e.Index<0)return;MaterialSample sample=(MaterialSample)list.Items[e.Index];Color bg=(e.State&DrawItemState.Selected)!=0?Color.FromArgb(60,128,96):BackColor;using(SolidBrush b2=new SolidBrush(bg))e.Graphics.FillRectangle(b2,e.Bounds);Rectangle swatch=new Rectangle(e.Bounds.Left+10,e.Bounds.Top+6,42,17);using(SolidBrush b2=new SolidBrush(sample.Color))e.Graphics.FillRectangle(b2,swatch);using(Pen p=new Pen(Color.FromArgb(45,55,70)))e.Graphics.DrawRectangle(p,swatch);using(SolidBrush b2=new SolidBrush(Color.FromArgb(242,246,250)))e.Graphics.DrawString(sample.Name,Font,b2,e.Bounds.Left+62,e.Bounds.Top+3);};
   list.SelectedIndexChanged+=delegate{MaterialSample sample=list.SelectedItem as MaterialSample;preview.BackgroundImage=sample==null?null:sample.Image;preview.BackgroundImageLayout=ImageLayout.Zoom;};
   populate();
   if(dialog.ShowDialog(this)==DialogResult.OK&&list.SelectedItem!=null)
   {
    MaterialSample selected=(MaterialSample)list.SelectedItem;
    // The chosen color and its source label are stored for every state in the group.
    for(int i=0;i<groups.Length;i++)if(groups[i]==groups[id]){state.Colors[b.Palette[i]]=selected.Color.ToArgb();state.ColorSources[b.Palette[i]]="Hytale texture: "+selected.Name;}
    Save();RefreshColors();RefreshMaterials();
   }
  }
 }
 /// <summary>
 /// The session file sits inside saveDir, which Smoke redirects to a test-data folder.
 /// </summary>
 string SessionPath{get{return Path.Combine(saveDir,"session.json");}}
}
