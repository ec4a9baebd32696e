/*
 * Restores the saved session at startup, closes an open build, and switches the view between the
 * plan and the 3D control, drawing stair and slab badges on plan cells. It also builds Hytale
 * matches and display visuals for each palette entry. These come from saved mappings, preview
 * mappings, tree targets or automatic matching, and a picker dialog lets the user replace a match.
 * Hover tips run on a pause: pointer events call QueueBlockTip, which records the owner and point
 * and arms hoverPause. The timer's Tick then calls ProcessHoverPause, which resolves a block
 * coordinate and hands it to ShowBlockTip, while navigation, clicks, wheel, leave or deactivation
 * all go through HideBlockTip. Many methods return early while b is null, so CloseBuild setting it
 * to null switches those paths off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using System.Linq;

partial class Desk : Form {
 /// <summary>
 /// An explicit path skips the session file entirely, so none of its settings are applied; a
 /// missing session file or folder returns silently, and any other read or parse failure is
 /// reported in the status bar.
 /// </summary>
 public void RestoreStartup(string explicitPath){
  if(!string.IsNullOrWhiteSpace(explicitPath)){LoadFile(explicitPath);return;}
  try{session=json.Deserialize<SessionData>(SessionFile.Read(SessionPath))??new SessionData();}
  catch(FileNotFoundException){return;}catch(DirectoryNotFoundException){return;}
  catch{status.Text="Session could not be read. Open a schematic to continue.";return;}
  // The flag is cleared in the finally block, so it is reset even when a restore step throws.
  restoringSession=true;
  try{
   RestorePanelSession(session);
   showMinimap=session.ShowMinimap;hideCompleted=session.HideCompleted;
   // Only the listed distances are accepted; any other stored value, for example 100, falls back
   // to 0.
   fly.ViewDistance=new[]{0,64,128,256,512}.Contains(session.ViewDistance)?session.ViewDistance:0;UpdateDistanceLabel();
   placementToggle.Checked=session.PlacementMarks;ghost.Checked=session.PreviousLayer;
   grid.Checked=session.Grid;
   if(!string.IsNullOrWhiteSpace(session.LastFile)){
    if(File.Exists(session.LastFile)){LoadFile(session.LastFile);
     // View state is applied only when LoadFile left b non-null; mode and rotation are clamped to
     // 0..3, so a stored 7 becomes 3.
     if(b!=null){mode.SelectedIndex=Math.Max(0,Math.Min(3,session.ViewMode));
      rotation=Math.Max(0,Math.Min(3,session.Rotation));
      // A NaN zoom resets to 1; other values are clamped to 0.2..30, so 45 becomes 30 and 0.05
      // becomes 0.2.
      zoom=float.IsNaN(session.Zoom)?1:Math.Max(.2f,Math.Min(30,session.Zoom));
      panX=session.PanX;panY=session.PanY;
      fly.Camera=session.Camera;
      RestoreViewMemorySession(session);
      view.Invalidate();}}
    else status.Text="Last schematic was moved or removed. Open it again to restore its progress.";
   }
  }finally{restoringSession=false;}
 }
 void CloseBuild(){
  // When Save returns false the build stays open and nothing below runs.
  if(!Save())return;
  EndReplacementPreview(false);
  selectingSection=false;
  ResetMeasurement();
  b=null;ResetViewMemory();
  placement=null;placementInfo.Text=PlacementPrompt;currentFile=null;materials.Rows.Clear();refreshing=true;notes.Text="";
  refreshing=false;
  // Cached texture images are disposed before the dictionary is emptied, so their resources are
  // released rather than just unreferenced.
  foreach(Image image in textures.Values)image.Dispose();textures.Clear();
  // LastFile is cleared before SaveSession so the next startup does not reopen this build.
  session.LastFile=null;SaveSession();RefreshStudio();Update3D();view.Invalidate();
  status.Text="Build closed  •  Your progress is saved";
 }
 /// <summary>
 /// Modes 1 and 2 show layer Y+1 as a one-based number; every other mode reads as the full build.
 /// </summary>
 string Current3DLabel{get{return mode.SelectedIndex==1?"3D current layer "+(Y+1):mode.SelectedIndex==2?"3D through layer "+(Y+1):"3D full build";}}
 void Initialize3D(){
  InitializeDistance();
  ghost.Parent.Controls.Add(flyHint);
  flyHint.Visible=false;
  fly.Dock=DockStyle.Fill;fly.Visible=false;
  fly.Report=message=>status.Text=Current3DLabel+"  ·  "+message;
  view.Controls.Add(fly);
 }
 /// <summary>
 /// With no build, every 2D control is shown, the 3D scene is cleared and shownBuild is reset, so
 /// the next scene counts as new.
 /// </summary>
 void Update3D(){UpdateMinimap();
  if(b==null){view.GpuChild=false;fly.Visible=false;fly.ClearScene();shownBuild=null;
   ghost.Visible=true;grid.Visible=true;checkMode.Visible=true;placementToggle.Visible=true;
   flyHint.Visible=false;distanceButton.Visible=false;return;}
  // Any mode above 0 is 3D; the 2D-only toggles and the 3D hint and distance button always take
  // opposite visibility.
  bool threeD=mode.SelectedIndex>0;
  view.GpuChild=threeD;
  fly.Visible=threeD;
  ghost.Visible=!threeD;grid.Visible=!threeD;checkMode.Visible=!threeD;
  placementToggle.Visible=!threeD;flyHint.Visible=threeD;
  distanceButton.Visible=threeD;
  if(!threeD)return;
  fly.BringToFront();UpdateMinimap();if(previewBar!=null)previewBar.BringToFront();
  // Mode 3 passes -1 as the layer, so changing Y does not force a new scene there; the other modes
  // track Y.
  var scene=SceneBuild();int y=mode.SelectedIndex==3?-1:Y;
  // Build and palette are compared by reference, so a new colors object with equal contents still
  // counts as a change and resends the scene.
  if(!ReferenceEquals(shownBuild,scene)||shownMode!=mode.SelectedIndex||shownY!=y||
     !ReferenceEquals(shownPalette,colors)){
   // Textures are only reconfigured when the build or the palette changed;
   // a layer or mode change reuses the texture set already in place.
   if(!ReferenceEquals(shownBuild,scene)||!ReferenceEquals(shownPalette,colors))
    fly.ConfigureTextures(scene,hytaleVisuals,textures,state.Colors);
   shownBuild=scene;shownMode=mode.SelectedIndex;shownY=y;shownPalette=colors;
   fly.SetScene(scene,colors,mode.SelectedIndex,Y);}
  status.Text=Current3DLabel+"  ·  "+(fly.Ready?"Left drag: orbit  •  Right drag: look  •  WASD: fly  •  E/Q: up/down  •  F: fit":"Preparing 3D geometry…");
 }
 void SnapshotView(){
  if(b==null)return;
  var name=SaveAs("PNG image|*.png",b.Name+".png");
  if(name==null)return;
  // In 3D the frame comes from fly; in plan mode the view is drawn into a bitmap of its own size.
  // Either image is disposed after saving.
  if(mode.SelectedIndex>0)using(var frame=fly.CaptureFrame())frame.Save(name);
  else using(var bitmap=new Bitmap(view.Width,view.Height)){view.DrawToBitmap(bitmap,view.ClientRectangle);bitmap.Save(name);}
 }
 void InitializePlacementUi(){
  ghost.Parent.Controls.Add(placementToggle);
  // Each toggle change repaints the plan and persists the session.
  placementToggle.CheckedChanged+=(s,e)=>{view.Invalidate();SaveSession();};
  var panel=new Panel{Dock=DockStyle.Bottom,Height=30,Padding=new Padding(14,5,14,4),BackColor=StudioTheme.Card};
  var legend=new Label{Dock=DockStyle.Top,Height=20,Font=new Font("Segoe UI Variable Text",8),ForeColor=StudioTheme.Muted,
                       Text="STAIRS  arrow → smaller step · N normal · U upside down (step underneath)     /     SLABS  mint bottom · amber top · purple double"};
  placementInfo.Dock=DockStyle.Fill;
  placementInfo.Font=new Font("Segoe UI Variable Text Semibold",9);
  placementInfo.ForeColor=StudioTheme.Text;
  placementInfo.Text=PlacementPrompt;
  placementInfo.Visible=false;
  // Bringing view to the front after adding the bottom panel makes it dock last, so it fills the
  // space the panel leaves.
  panel.Controls.Add(legend);view.Parent.Controls.Add(panel);view.BringToFront();
  // Clicks act only in plan mode 0 with a positive cell size.
  view.MouseClick+=(s,e)=>{if(b==null||mode.SelectedIndex!=0||cell<=0)return;
   // Floor maps the click to a cell index: with ox 10, cell 16 and e.X 42, vx is floor(32/16)=2; a
   // click before ox gives a negative index and is rejected below.
   int vx=(int)Math.Floor((e.X-ox)/cell),vz=(int)Math.Floor((e.Y-oy)/cell);
   if(vx<0||vz<0||vx>=RW||vz>=RL)return;
   int x,z;ToOriginal(vx,vz,out x,out z);ShowPlacement(x,Y,z);view.Invalidate();};
 }
 /// <summary>
 /// Nothing happens until placement is set; an empty cell reports only its coordinates.
 /// </summary>
 void ShowPlacement(int x,int y,int z){
  if(placement==null)return;
  int id=b.At(x,y,z);
  if(!b.Solid(id))placementInfo.Text="Empty space  ·  X "+x+"  Y "+y+"  Z "+z;
  else placementInfo.Text=LabelFor(id)+"  /  "+placement[id].Description+
       "  /  X "+x+"  Y "+y+"  Z "+z;
 }
 void DrawPlacement(Graphics g,RectangleF r,int id){
  // Skipped without placement data, with marks turned off, or for cells narrower than 18 px; only
  // stairs and slabs are marked.
  if(placement==null||!placementToggle.Checked||r.Width<18)return;
  var info=placement[id];if(info.Kind!="stairs"&&info.Kind!="slab")return;
  var old=g.SmoothingMode;g.SmoothingMode=SmoothingMode.AntiAlias;
  float size=r.Width;
  var arrow=info.PlanArrow(r,rotation);
  if(arrow!=null){
   // The wide dark casing is drawn before the thin white line so the arrow stands out on any
   // texture; a 40 px cell gives a 4 px casing and a 1.6 px line.
   using(var casing=new Pen(Color.FromArgb(235,10,20,27),Math.Max(3,size*.10f))){
    using(var line=new Pen(Color.White,Math.Max(1.4f,size*.04f))){
     casing.StartCap=casing.EndCap=line.StartCap=line.EndCap=LineCap.Round;
     g.DrawLine(casing,arrow[0],arrow[1]);
     g.DrawLines(casing,new[]{arrow[2],arrow[1],arrow[3]});
     g.DrawLine(line,arrow[0],arrow[1]);
     g.DrawLines(line,new[]{arrow[2],arrow[1],arrow[3]});
    }
   }
  }
  // The marker is about a third of the cell, clamped to 11..21 px: a 40 px cell gives 13.6, an 18
  // px cell gives 11.
  float markerSize=Math.Max(11,Math.Min(21,size*.34f));
  // Slabs start centred and stairs in the bottom-left corner.
  RectangleF marker=info.Kind=="slab"
    ?new RectangleF(r.X+(size-markerSize)/2,r.Y+(size-markerSize)/2,markerSize,markerSize)
    :new RectangleF(r.X+1,r.Bottom-markerSize-1,markerSize,markerSize);
  if(arrow!=null){
   // Avoid the arrowhead at the larger arrow end.
   float best=-1;
   // Whenever there is an arrow, the corner farthest from the tip arrow[1] replaces the default
   // position for both kinds; only a strictly larger score wins, so ties keep the earlier corner.
   foreach(var p in new[]{new PointF(r.Left+1,r.Bottom-markerSize-1),new PointF(r.Right-markerSize-1,r.Bottom-markerSize-1),new PointF(r.Left+1,r.Top+1),new PointF(r.Right-markerSize-1,r.Top+1)}){
    float dx=p.X+markerSize/2-arrow[1].X,dy=p.Y+markerSize/2-arrow[1].Y,score=dx*dx+dy*dy;
    if(score>best){best=score;marker=new RectangleF(p.X,p.Y,markerSize,markerSize);}
   }
  }
  // Badge U gets a warm dark fill, every other badge a cool dark one.
  using(var tag=new SolidBrush(info.Badge=="U"?Color.FromArgb(235,89,47,26):Color.FromArgb(235,16,34,40)))g.FillRectangle(tag,marker);
  // The font size is in pixels, about half the marker side and at least 7.
  using(var font=new Font("Segoe UI Variable Text",Math.Max(7,markerSize*.52f),FontStyle.Bold,GraphicsUnit.Pixel))
  using(var format=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})
   g.DrawString(info.Badge,font,Brushes.White,marker,format);
  g.SmoothingMode=old;
 }
 /// <summary>
 /// Warms the Hytale catalogue and, with a build open, rematches it; prompt asks once for the game's
 /// textures on first use.
 /// </summary>
 void LoadHytaleMaterials(bool prompt){
  // The rematch and refreshes run only with b set, because the matching loop reads b.Palette.
  HytaleAssets.Ensure();if(prompt)PromptFirstAssets();
  if(b!=null){LoadHytaleMaterials();RefreshColors();RefreshMaterials();}
 }
 void LoadHytaleMaterials(){
  // Both arrays are rebuilt at palette length on each call, discarding earlier matches; non-solid
  // entries stay null.
  hytaleMatches=new HytaleMatch[b.Palette.Length];
  hytaleVisuals=new HytaleVisual[b.Palette.Length];
  for(int i=0;i<b.Palette.Length;i++)if(b.Solid(i)){
   string id;HytaleBlock block=null;
   // The mapping is looked up by the material's mapping key, then by the palette name cut before
   // any '['; with neither, block stays null.
   if(!state.HytaleMappings.TryGetValue(MaterialMappingKey(i),out id)&&
      !state.HytaleMappings.TryGetValue(b.Palette[i].Split('[')[0],out id))block=null;else
    HytaleAssets.Blocks.TryGetValue(id,out block);
   // A preview mapping overrides the saved one; an id the catalogue lacks sets block to null,
   // leading to automatic matching.
   if(previewMappings!=null&&previewMappings.TryGetValue(MaterialMappingKey(i),out id))
    HytaleAssets.Blocks.TryGetValue(id,out block);
   var match=block==null?HytaleAssets.Match(b.Palette[i]):new HytaleMatch{Block=block,
    Reason="Your replacement",UserChosen=true,TreeContext=b.TreeTargets.ContainsKey(i)};
   // A user block incompatible with the material, or any workstation source, falls back to the
   // automatic match.
   if(block!=null&&(!(MaterialCompatible(i,block))||HytaleAssets.Workstation(b.Palette[i])))
    match=HytaleAssets.Match(b.Palette[i]);
   // Tree targets without a user block get the inferred tree block flagged for review; the reason
   // gains an extra sentence when the block has a TreeTextureSource.
   if(block==null&&b.TreeTargets.TryGetValue(i,out var treeId)&&
      HytaleAssets.Blocks.TryGetValue(treeId,out var treeBlock))
    match=new HytaleMatch{Block=treeBlock,NeedsReview=true,TreeContext=true,
     Reason=("Inferred tree branch from a small woody column beneath dense leaves. "+
             "Bark material preserves the source shape; review this suggestion in "+
             "Materials > Tree materials.")+
            (treeBlock.TreeTextureSource!=null?" No native bark variant exists for "+
             "this shape in the installed catalog: this is a display stand-in, so "+
             "choose a buildable material before following the plan.":"")};
   hytaleMatches[i]=match;
   // A match without a block is kept, but no visual is built.
   if(match.Block==null)continue;
   // Lighting follows the source when it can emit light, otherwise the block's Fullbright or
   // DefaultLight flag.
   var visual=new HytaleVisual{Leaves=match.Block.Leaves,
                               Fullbright=HytaleAssets.SourceCanLight(b.Palette[i])?
                                          HytaleAssets.SourceLit(b.Palette[i]):
                                          match.Block.Fullbright||match.Block.DefaultLight};
   var visualBlock=match.Block;
   var visualId=visualBlock.Id;
   // Shaped variants are displayed with the faces of their base material (or its
   // planks); native source blocks keep their own.
   foreach(var suffix in b.Palette[i].StartsWith("hytale:")
     ?new string[0]:new[]{"_Stairs","_Half","_Wall","_Fence_Gate","_Fence"})
    if(visualId.EndsWith(suffix)){
     // The first suffix that matches is stripped and the base id, or base plus _Planks, supplies
     // the faces; break ends the loop even if neither lookup succeeds, and _Fence_Gate is tested
     // before _Fence so gates lose the whole suffix.
     if(HytaleAssets.Blocks.TryGetValue(visualId.Substring(0,visualId.Length-
       suffix.Length),out var same)||HytaleAssets.Blocks.TryGetValue(visualId.Substring(
       0,visualId.Length-suffix.Length)+"_Planks",out same))visualBlock=same;break;
    }
   // Automatic tree matches on a _Trunk block are shown with its _Full variant when the catalogue
   // has one.
   if(b.TreeTargets.ContainsKey(i)&&!match.UserChosen&&visualBlock.Id.EndsWith("_Trunk")&&
      HytaleAssets.Blocks.TryGetValue(visualBlock.Id+"_Full",out var fullBark))visualBlock=fullBark;
   for(int f=0;f<6;f++)visual.Faces[f]=HytaleAssets.ImageFor(visualBlock,f);
   visual.Faces=HytaleAssets.OrientWoodFaces(b.Palette[i],visual.Faces);
   // Only blocks drawn as Model get a model.
   visual.Model=visualBlock.Draw=="Model"?HytaleAssets.ModelFor(visualBlock):null;
   // Trapdoors are posed from the source block's open/closed state.
   if(b.Palette[i].Split('[')[0].EndsWith("_trapdoor")&&
      HytaleAssets.TargetCategory(match.Block)=="trapdoor"){
    // Posed records whether a posed model exists; PlanFor later receives the palette name only
    // when it does.
    visual.Model=ModelPlacement.Trapdoor(visual.Model,b.Palette[i]);
    visual.Posed=visual.Model!=null;
   }
   if(b.Palette[i].StartsWith("hytale:")){
    visual.Model=NativeRotation.Apply(visual.Model,b.Palette[i]);
    visual.Posed=visual.Model!=null;
   }
   // For the plan image, leaves use face 2 loaded with the extra false argument, models get a plan
   // rendered from the model, and everything else uses face 2.
   visual.Plan=visualBlock.Leaves?HytaleAssets.ImageFor(visualBlock,2,false):
               visualBlock.Draw=="Model"?
               HytaleAssets.PlanFor(visualBlock,visual.Model,visual.Faces[0],
                                    visual.Posed?b.Palette[i]:null):
               visual.Faces[2];
   // A DeadWallCoral model for the source replaces both model and plan when the block has a
   // StandInSource.
   var rungModel=ModelPlacement.DeadWallCoral(b.Palette[i]);
   if(rungModel!=null&&visualBlock.StandInSource!=null){
    visual.Model=rungModel;
    visual.Plan=HytaleAssets.PlanFor(visualBlock,rungModel,visual.Faces[0],null);
   }
   hytaleVisuals[i]=visual;
  }
 }
 string HytaleLabel(int id){
  // Zero-opacity sources are labelled as skipped markers, with state and prefix removed.
  if(FlyView.Opacity(b.Palette[id])==0)return b.Palette[id].Split('[')[0].Replace("minecraft:","")+" marker (skip)";
  // Without a usable match, the label is the source name without state or prefix and with spaces
  // for underscores; automatic tree matches get a Tree prefix.
  return (hytaleMatches==null||id>=hytaleMatches.Length||hytaleMatches[id]==null||hytaleMatches[id].Block==null)?
    b.Palette[id].Split('[')[0].Replace("minecraft:","").Replace('_',' '):
    ((b.TreeTargets.ContainsKey(id)&&!hytaleMatches[id].UserChosen)?"Tree · ":"")+hytaleMatches[id].Block.Name;
 }
 bool ChooseHytaleBlock(int requestedId=-1,IWin32Window owner=null){
  if(b==null)return false;
  // If the catalogue is not ready, connecting is tried; failure ends the method, while success
  // rematches before the picker opens.
  if(!HytaleAssets.Ensure()){if(!ConnectHytaleAssets())return false;LoadHytaleMaterials();RefreshColors();RefreshMaterials();}
  int id=requestedId>=0?requestedId:SelectedId();
  if(id<0){MessageBox.Show(owner??this,"Select a material in the list first.");return false;}
  var autoTree=TreeAutomaticMatch(id);
  // The picker receives the current block, a suggestion (the tree match if any, otherwise the
  // automatic match) and a compatibility test bound to id.
  using(var picker=new HytaleBlockPicker(b.Palette[id],hytaleMatches[id]?.Block,
        autoTree==null?HytaleAssets.Match(b.Palette[id]).Block:autoTree.Block,saveDir,autoTree,v=>MaterialCompatible(id,v))){
   var dialogResult=picker.ShowDialog(owner??this);
   string key=MaterialMappingKey(id);
   // Yes only starts a preview and returns false, Retry removes the mapping so automatic matching
   // applies, and OK stores the choice; anything else, or no chosen block, returns false.
   if(dialogResult==DialogResult.Yes&&picker.Chosen!=null){
    BeginReplacementPreview(new Dictionary<string,string>{{key,picker.Chosen.Id}},"Replacement preview");
    return false;
   }else if(dialogResult==DialogResult.Retry)state.HytaleMappings.Remove(key);
   else if(dialogResult==DialogResult.OK&&picker.Chosen!=null)
    state.HytaleMappings[key]=picker.Chosen.Id;else return false;
   LoadHytaleMaterials();Save();RefreshColors();RefreshMaterials();view.Invalidate();return true;}
 }
 void InitializeHover(){
  // The width 340 and the heights 158 and 126 are the same numbers ShowBlockTip uses to keep the
  // tip inside its owner.
  blockTip.Popup+=(s,e)=>{e.ToolTipSize=new Size(340,ConnectedEnabled&&mode.SelectedIndex==0?158:126);};
  // Draws the background, a 1 px border, a 3 px accent strip, and then the title and wrapping
  // detail stored by ShowBlockTip.
  blockTip.Draw+=(s,e)=>{
   using(var brush=new SolidBrush(Color.FromArgb(26,35,44)))e.Graphics.FillRectangle(brush,e.Bounds);
   using(var pen=new Pen(Color.FromArgb(73,108,111)))e.Graphics.DrawRectangle(pen,0,0,e.Bounds.Width-1,e.Bounds.Height-1);
   using(var accent=new SolidBrush(StudioTheme.Accent))e.Graphics.FillRectangle(accent,0,0,3,e.Bounds.Height);
   TextRenderer.DrawText(e.Graphics,hoverTitle,hoverTitleFont,new Rectangle(14,10,310,25),StudioTheme.Text,TextFormatFlags.EndEllipsis);
   TextRenderer.DrawText(e.Graphics,hoverDetail,hoverDetailFont,new Rectangle(14,38,310,e.Bounds.Height-44),StudioTheme.Muted,TextFormatFlags.EndEllipsis|TextFormatFlags.WordBreak);
  };
  hoverTimer.Tick+=(s,e)=>ProcessHoverPause();
  // Hide the tip on each navigation and pointer event of the 3D view.
  fly.NavigationStarted+=HideBlockTip;
  // A tip is queued at the cursor only while fly is visible, this form or materialsRail is active,
  // and the cursor is inside fly.
  fly.NavigationStopped+=()=>{if(hoverDisposed||!fly.Visible||(ActiveForm!=this&&ActiveForm!=materialsRail))return;
   var p=fly.PointToClient(Cursor.Position);if(fly.ClientRectangle.Contains(p))QueueBlockTip(fly,p);};
  fly.KeyDown+=(s,e)=>HideBlockTip();view.MouseLeave+=(s,e)=>HideBlockTip();
  view.MouseDown+=(s,e)=>HideBlockTip();view.MouseWheel+=(s,e)=>HideBlockTip();
  fly.MouseLeave+=(s,e)=>HideBlockTip();fly.MouseDown+=(s,e)=>HideBlockTip();
  fly.MouseWheel+=(s,e)=>HideBlockTip();fly.VisibleChanged+=(s,e)=>HideBlockTip();
  Deactivate+=(s,e)=>HideBlockTip();
  // Moving with a button held or during navigation hides the tip; a plain move queues one.
  fly.MouseMove+=(s,e)=>{if(e.Button!=MouseButtons.None||fly.NavigationActive)HideBlockTip();else QueueBlockTip(fly,e.Location);};
 }
 void ClearVisibleBlockTip(){
  // Resetting hoverBlock to -1 makes the next ShowBlockTip show afresh instead of treating the
  // cell as already shown.
  if(tipOwner!=null){blockTip.Hide(tipOwner);tipOwner=null;}hoverBlock=-1;
 }
 protected override void Dispose(bool disposing){
  // hoverDisposed blocks a second cleanup and turns HideBlockTip and QueueBlockTip into no-ops
  // once the timer, tip and fonts are disposed.
  if(disposing&&!hoverDisposed){HideBlockTip();EndPlanTiles();
   if(planFrame!=null){// Abandon outstanding work from an editor being closed.
    planFrame.Dispose();planFrame=null;}
   hoverDisposed=true;hoverTimer.Dispose();blockTip.Dispose();hoverTitleFont.Dispose();hoverDetailFont.Dispose();}
  base.Dispose(disposing);
 }
 void HideBlockTip(){
  if(hoverDisposed)return;
  ClearConnectedHover();
  hoverTimer.Stop();hoverPause.Cancel();pendingHoverOwner=null;ClearVisibleBlockTip();
 }
 // This is deliberately pointer activity, not widget movement or redraws.  New
 // mouse activity creates a new due time.
 void QueueBlockTip(Control owner,Point mouse){
  if(hoverDisposed)return;
  ConnectedPointer(owner,mouse);
  // The same owner and point as the visible tip are ignored, so repeated events without movement
  // keep the tip open.
  if(tipOwner==owner&&pendingHoverPoint==mouse)return;
  if(b==null||(owner==fly&&fly.NavigationActive)){HideBlockTip();return;}
  // Repeating the pending point while the pause is pending keeps the existing due time.
  if(Equals(pendingHoverOwner,owner)&&pendingHoverPoint==mouse&&hoverPause.Pending)return;
  ClearVisibleBlockTip();pendingHoverOwner=owner;pendingHoverPoint=mouse;
  // The timer is started once here and is stopped only by ProcessHoverPause or HideBlockTip.
  hoverPause.Move(hoverClock.ElapsedMilliseconds);
  if(!hoverTimer.Enabled)hoverTimer.Start();
 }
 // The timer merely observes the clock; it performs no picking, rendering, or
 // GPU work while the mouse is moving.
 void ProcessHoverPause(){
  // Until Consume reports the pause as complete, each tick returns at once.
  if(!hoverPause.Consume(hoverClock.ElapsedMilliseconds))return;
  hoverTimer.Stop();Control owner=pendingHoverOwner;Point mouse=pendingHoverPoint;
  pendingHoverOwner=null;
  // The tip is dropped when the owner is gone or hidden, another window is active, or a drag,
  // measurement or section selection is underway.
  if(b==null||owner==null||owner.IsDisposed||!owner.Visible||(ActiveForm!=this&&ActiveForm!=materialsRail)||
     dragging||measuring||selectingSection){ClearVisibleBlockTip();return;}
  int x,y,z;
  if(owner==fly){
   if(fly.NavigationActive||!fly.PickBlock(mouse,out x,out y,out z)){ClearVisibleBlockTip();return;}
  }
  else{
   // In a 3D mode, or with no cell size, the plan owner leaves any current tip unchanged.
   if(mode.SelectedIndex!=0||cell<=0)return;
   int vx=(int)Math.Floor((mouse.X-ox)/cell),vz=(int)Math.Floor((mouse.Y-oy)/cell);
   if(vx<0||vz<0||vx>=RW||vz>=RL){ClearVisibleBlockTip();return;}
   ToOriginal(vx,vz,out x,out z);y=Y;
   int id=b.At(x,y,z);
   ShowPlacement(x,y,z);status.Text="X "+x+"  Y "+y+"  Z "+z+"  •  Palette #"+id+"  •  "+b.Palette[id];
  }
  ShowBlockTip(owner,mouse,x,y,z);
 }
 void ShowBlockTip(Control owner,Point mouse,int x,int y,int z){
  if(b==null)return;
  if(!InSection(x,y,z)){ClearVisibleBlockTip();return;}
  int id=b.At(x,y,z);
  if(!b.Solid(id)){ClearVisibleBlockTip();return;}
  // The flat cell index: with W 10 and L 20, cell (3,2,4) gives 3+40+400=443.
  int key=x+z*b.W+y*b.W*b.L;
  // The same cell and owner within the 15-second display time leaves the shown tip alone.
  if(key==hoverBlock&&tipOwner==owner&&hoverClock.ElapsedMilliseconds-hoverShownAt<15000)return;
  ClearVisibleBlockTip();hoverBlock=key;tipOwner=owner;hoverShownAt=hoverClock.ElapsedMilliseconds;
  hoverTitle=LabelFor(id);
  var info=placement==null?"":placement[id].Description;
  bool standIn=hytaleMatches[id]!=null&&hytaleMatches[id].Block!=null&&hytaleMatches[id].Block.StandInSource!=null;
  hoverDetail="Minecraft: "+b.Palette[id].Split('[')[0].Replace("minecraft:","").Replace('_',' ')+"\n"+(standIn?"Stand-in: ":"Hytale: ")+HytaleLabel(id)+"\n"+info+" · X "+x+"  Y "+y+"  Z "+z;
  string connected=ConnectedNote(owner,mouse,key);
  if(connected.Length>0)hoverDetail=connected+"\n"+hoverDetail;
  int tipHeight=connected.Length>0?158:126;
  // The tip sits 20 and 22 px from the cursor and flips left on overflow: with owner width 800 and
  // mouse X 600, 620+340 exceeds 800, so tipX becomes 248.
  int tipX=mouse.X+20,tipY=mouse.Y+22;
  if(tipX+340>owner.Width)tipX=Math.Max(0,mouse.X-352);
  if(tipY+tipHeight>owner.Height)tipY=Math.Max(0,mouse.Y-tipHeight-10);
  blockTip.Show(hoverTitle,owner,tipX,tipY,15000);
 }
 List<int> MatchReviewIds(){
  var result=new List<int>();var seen=new HashSet<string>();
  if(b==null||hytaleMatches==null||totals==null)return result;
  // Keeps materials used in totals whose match needs review or has priority 2 or more, excluding
  // compatible user choices; seen allows one id per mapping key.
  for(int i=0;i<b.Palette.Length;i++)if(totals[i]>0&&hytaleMatches[i]!=null&&
    (hytaleMatches[i].NeedsReview||MatchConfidence.Assess(b.Palette[i],hytaleMatches[i]).Priority>=2)&&
    (!hytaleMatches[i].UserChosen||!MaterialCompatible(i,hytaleMatches[i].Block))&&
    seen.Add(MaterialMappingKey(i)))result.Add(i);
  return result;
 }
 void ShowMatchReview(bool automatic){
  ReviewReplacements(automatic);
 }
 // Keep a brief, bounded, non-content history for support. It never enters saved
 // progress and deliberately omits exception messages (which can contain paths).
 void RecordBugDiagnostic(Exception error){
  string site=error.TargetSite==null?"unknown":error.TargetSite.DeclaringType.Name+"."+error.TargetSite.Name;
  // Each entry holds the UTC time, exception type and throwing method, and the queue is trimmed to
  // the latest 12.
  bugDiagnostics.Enqueue(DateTime.UtcNow.ToString("u")+" | "+error.GetType().Name+" | "+site);
  while(bugDiagnostics.Count>12)bugDiagnostics.Dequeue();
 }
 // Automation switches intentionally bypass this first-use marker so that
 // the test launch path does not need to dismiss a setup prompt.
 void PromptFirstAssets(){
  // Returns while testing or when assets are already available; the marker file limits the prompt
  // to one showing per saveDir.
  if(Testing||HytaleAssets.Ensure())return;
  string marker=Path.Combine(saveDir,"asset-setup-seen.txt");
  if(File.Exists(marker))return;
  // The folder is created before writing because the marker is placed inside it.
  ConnectHytaleAssets();Directory.CreateDirectory(saveDir);
  File.WriteAllText(marker,"Texture setup shown. Reopen from Project > Connect Hytale textures.");
 }
}
