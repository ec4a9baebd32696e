/*
 * Small handler objects for the Desk form. Each one holds the Desk and the controls or values an
 * event needs, so that event handlers and task continuations are instance methods rather than
 * closures. Background work for update checks, click and volume selections and the minimap runs
 * off the UI thread. Its continuation posts back with BeginInvoke, then checks that the form still
 * exists and that owner.b still refers to the captured source before it applies the result. The
 * importer is polled by a timer until its process exits. A shared ImportJob tells the closing
 * handler whether the run completed or was cancelled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

partial class Desk : Form
{
        private sealed class SectionPick {
            public BuildSection chosen;
            public Desk owner;
            /// <summary>
            /// Each menu entry gets its own instance whose chosen section is applied when clicked.
            /// </summary>
            public void Choose(object s,EventArgs e) => owner.SetSection(chosen);
        }

        private sealed class SectionRemaining {
            public BuildSection s;
            public HashSet<int> doneLayers;
            public Desk owner;
            /// <summary>
            /// Decodes a flat index as x = i%W, layer = i/(W*L), z = i/W%L, and passes them to
            /// Contains in (x, layer, z) order. With W=4 and L=3, i=29 gives layer 2, x 1 and z 1.
            /// Cells on layers in doneLayers are excluded before the section test.
            /// </summary>
            public bool Includes(int i) => !doneLayers.Contains(i/(owner.b.W*owner.b.L)) && s.Contains(i%owner.b.W,i/(owner.b.W*owner.b.L),i/owner.b.W%owner.b.L);
        }

        private sealed class SectionEdit {
            public Desk owner;
            public BuildSection source;
            public bool editing;
        }

        private sealed class SectionDialog {
            public StudioDialog form;
        }

        private sealed class SectionSave {
            public SectionDialog dialog;
            public SectionEdit edit;
            public TextBox name;
            public StudioNumber[] fields;
            public void Apply(object s,EventArgs e){
                // Builds a fresh section that keeps the source's Id. The six number fields are
                // read in the order X0, X1, Y0, Y1, Z0, Z1.
                BuildSection section=new BuildSection{Id=edit.source.Id,Name=name.Text.Trim(),X0=(int)fields[0].Value,X1=(int)fields[1].Value,Y0=(int)fields[2].Value,Y1=(int)fields[3].Value,Z0=(int)fields[4].Value,Z1=(int)fields[5].Value};
                // Validation runs against owner.b. On failure the dialog stays open so the user
                // can correct the values.
                if(!section.Valid(edit.owner.b)){MessageBox.Show(dialog.form,"Enter a name and make each From coordinate no greater than To.");return;}
                // Only the Remove depends on editing, so an edit swaps the old section for the new
                // one while a new section is simply appended. DialogResult is set before Close so
                // the caller sees OK.
                if(edit.editing)edit.owner.state.Sections.Remove(edit.source);edit.owner.state.Sections.Add(section);edit.owner.SetSection(section);dialog.form.DialogResult=DialogResult.OK;dialog.form.Close();
            }
        }

        private sealed class MatchReview {
            public StudioListBox list;
            public Label detail;
            public StudioButton choose;
            public Action populate;
            public Desk owner;
            public void Populate(){
                list.BeginUpdate();list.Items.Clear();
                // Keeps palette ids that have a nonzero total and a visible opacity. Groups them
                // by the name before '[' so block-state variants such as oak_stairs facing north
                // and south appear once, through the first id of each group. Rows are ordered by
                // match priority, highest first, then by palette name.
                foreach(int i in Enumerable.Range(0,owner.b.Palette.Length).Where(i=>owner.totals[i]>0 && FlyView.Opacity(owner.b.Palette[i])>0).GroupBy(i=>owner.b.Palette[i].Split('[')[0]).Select(g=>g.First()).OrderByDescending(i=>MatchConfidence.Assess(owner.b.Palette[i],owner.hytaleMatches[i]).Priority).ThenBy(i=>owner.b.Palette[i]))list.Items.Add(i);
                list.EndUpdate();if(list.Items.Count>0)list.SelectedIndex=0;choose.Enabled=list.Items.Count>0;
            }
            public void DrawItem(object s,DrawItemEventArgs e){
                // Index is negative when there is no item to draw.
                if(e.Index<0)return;int i=(int)list.Items[e.Index];HytaleMatch m=owner.hytaleMatches[i];MatchConfidence c=MatchConfidence.Assess(owner.b.Palette[i],m);
                using(SolidBrush b=new SolidBrush((e.State&DrawItemState.Selected)!=0?Color.FromArgb(32,60,66):StudioTheme.Card))e.Graphics.FillRectangle(b,e.Bounds);
                // Falls back to a rendered image when the block has no icon. Nothing is drawn if
                // both are null.
                if(m!=null && m.Block!=null){Bitmap icon=HytaleAssets.IconFor(m.Block)??HytaleAssets.ImageFor(m.Block,2,false);if(icon!=null)e.Graphics.DrawImage(icon,new Rectangle(e.Bounds.X+12,e.Bounds.Y+10,62,62));}
                // The first line shows the source name without the "minecraft:" prefix and with
                // underscores as spaces, so "minecraft:oak_log" reads "oak log". Unmatched entries
                // show "Choose a block".
                int x=e.Bounds.X+88,w=e.Bounds.Width-104;TextRenderer.DrawText(e.Graphics,owner.b.Palette[i].Split('[')[0].Replace("minecraft:","").Replace('_',' ')+"  →  "+(m!=null && m.Block!=null?m.Block.Name:"Choose a block"),owner.Font,new Rectangle(x,e.Bounds.Y+11,w,25),StudioTheme.Text,TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(e.Graphics,c.Label,owner.Font,new Rectangle(x,e.Bounds.Y+43,w,26),c.Color,TextFormatFlags.EndEllipsis);
            }
            public void ShowDetail(object s,EventArgs e){if(list.SelectedIndex>=0){int i=(int)list.SelectedItem;detail.Text=MatchConfidence.Assess(owner.b.Palette[i],owner.hytaleMatches[i]).Detail;}}
            /// <summary>
            /// Repopulates after choosing because the new match can change its priority and the
            /// list order. The selection then returns to the first row.
            /// </summary>
            public void Choose(object s,EventArgs e){if(list.SelectedIndex<0)return;owner.ChooseHytaleBlock((int)list.SelectedItem);populate();}
        }

        private sealed class NoticePosition {
            public Desk owner;
            public Control header;
            /// <summary>
            /// Keeps the update notice at a fixed 535-pixel offset from the header's right edge as
            /// the header resizes.
            /// </summary>
            public void Reposition(object s, EventArgs e)=>owner.updateNotice.Left=header.Width-535;
        }

        private sealed class StartupCheck {
            public System.Windows.Forms.Timer delay;
            public Desk owner;
            /// <summary>
            /// Stops the timer first so the check happens once. Settings are loaded before
            /// CheckOnStartup is read, and no check runs without an update address.
            /// </summary>
            public void Tick(object s,EventArgs e) {
                delay.Stop();
                if(owner.IsDisposed || Desk.Testing)return;
                owner.LoadUpdateSettings();
                if(owner.updatePreferences.CheckOnStartup && !string.IsNullOrEmpty(owner.updateAddress))owner.CheckUpdates(false);
            }
            public void Closed(object s,FormClosedEventArgs e) {
                delay.Stop();
                delay.Dispose();
            }
        }

        private sealed class UpdateCheck {
            public string address;
            public Desk owner;
            public bool manual;
            /// <summary>
            /// Runs on the task's thread, so the UI work is wrapped in a delegate and posted with
            /// BeginInvoke. InvalidOperationException is swallowed for the case where the handle
            /// goes away between the check and the call.
            /// </summary>
            public void Completed(Task<ReleaseInfo>task) {
                Action update=delegate{
                    if(owner.IsDisposed) return;
                    owner.checkingUpdate=false;
                    // On failure only the message changes. availableRelease and the notice keep
                    // their previous state.
                    if(task.IsFaulted){owner.updateMessage="Couldn’t check for updates. Check your internet connection and try again.";if(manual)owner.ShowUpdates();return;}
                    if(ReleaseCheck.Newer(task.Result)) {
                        owner.availableRelease=task.Result;
                        owner.updateNotice.Visible=true; owner.updateNotice.Text="Update "+owner.availableRelease.version;
                    } else {
                        owner.availableRelease=null;
                        owner.updateNotice.Visible=false;
                    }
                    // A manual check always opens the updates view with this message, while a
                    // startup check only updates the notice.
                    owner.updateMessage=owner.availableRelease==null?"You’re up to date.":"A new version is ready.";
                    if(manual)owner.ShowUpdates();
                };
                if(!owner.IsDisposed && owner.IsHandleCreated){try{owner.BeginInvoke(update);}catch(InvalidOperationException){}}
            }
            public ReleaseInfo Fetch()=>ReleaseCheck.Fetch(address);
        }

        private sealed class UpdateDialog {
            public StudioDialog dialog;
            public Desk owner;
            public void CheckAgain(object s,EventArgs e){dialog.Close();owner.CheckUpdates(true);}
            /// <summary>
            /// Opens the release's download address through the shell, as converted by
            /// ReleaseCheck.Https. Any failure, including a missing release, ends in a message box.
            /// </summary>
            public void OpenDownload(object s,EventArgs e){try{Process.Start(new ProcessStartInfo(ReleaseCheck.Https(owner.availableRelease.downloadUrl).AbsoluteUri){UseShellExecute=true});}catch{MessageBox.Show(dialog,"Could not open your browser. Try your usual download page.");}}
        }

        private sealed class UpdateSetting {
            public StudioToggle automatic;
            public Desk.UpdateDialog updates;
            /// <summary>
            /// The toggle is saved as soon as it changes, with no separate confirm step.
            /// </summary>
            public void Changed(object s,EventArgs e){updates.owner.updatePreferences.CheckOnStartup=automatic.Checked;updates.owner.SaveUpdatePreferences();}
        }

        private sealed class UndoRedoKey {
            public KeyEventArgs e;
            public Desk owner;
            /// <summary>
            /// Keys.Y passes true to UndoRedo. Every other key code passes false.
            /// </summary>
            public void Run()=>owner.UndoRedo(e.KeyCode==Keys.Y);
        }

        private sealed class GuardedAction {
            public Action action;
            public Desk owner;
            public void Click(object s,EventArgs e)=>owner.Guard(action);
        }

        private sealed class VolumeSelection {
            public Build source;
            public BuildSection pattern;
            public Desk owner;
            public HashSet<int> Find()=>BuildSelection.VolumePattern(source,pattern);
            public void Completed(Task<HashSet<int>> t) {
                // toolBusy is cleared even when the result is discarded, so the tool can run
                // again. A result computed for a build that owner.b no longer refers to is
                // ignored. Any active section is cleared before the matching blocks become the
                // selection.
                Action update=delegate{owner.toolBusy=false;if(!ReferenceEquals(owner.b,source))return;if(t.IsFaulted){owner.status.Text=t.Exception.GetBaseException().Message;return;}owner.SetSection(null);owner.SetToolSelection(t.Result);owner.status.Text=owner.toolSelection.Count.ToString("N0")+" blocks in matching copies selected · identical orientation only";};
                if(owner.IsDisposed || !owner.IsHandleCreated)return;
                owner.BeginInvoke(update);
            }
        }

        private sealed class ClickSelection {
            public int index,y;
            public Point p;
            public Build source;public BuildSection scope;
            public Point? anchor;
            public string operation;
            public Desk owner;
            public HashSet<int> Find(){
                // "pattern" requires anchor to be set, since anchor.Value is read. Any other
                // operation does a connected search that is 3D only for "connected3d".
                return operation=="pattern"?BuildSelection.Pattern(source,y,anchor.Value,p,scope):BuildSelection.Connected(source,index,operation=="connected3d",scope);
            }
            public void Completed(Task<HashSet<int>> t) {
                Action update=delegate{owner.toolBusy=false;if(!ReferenceEquals(owner.b,source))return;if(t.IsFaulted){owner.status.Text=t.Exception.GetBaseException().Message;return;}owner.SetToolSelection(t.Result);owner.status.Text=owner.toolSelection.Count.ToString("N0")+" blocks selected. Build tools → Mark selection completed, or clear selection.";};
                if(owner.IsDisposed || !owner.IsHandleCreated)return;
                owner.BeginInvoke(update);
            }
        }

        private sealed class LayerDialog { public Form form; }
        private sealed class LayerSummary {
            public LayerDialog dialog;
            public ListView list;
            public System.Action refresh;
            public Desk owner;
            /// <summary>
            /// Column 2 takes the width left over by the other columns, never less than 100.
            /// </summary>
            public void ResizeColumns(object s,EventArgs e)=>list.Columns[2].Width=Math.Max(100,list.ClientSize.Width-454);
            public void Populate(){
                list.Items.Clear();var remaining=new Dictionary<int,int>();var done=new Dictionary<int,int>();
                // Scans only layer owner.Y with i = x + z*W + Y*W*L, counting solid in-section
                // blocks per group as done or remaining. With W=4, L=3, Y=2, x=1 and z=1, i is 29,
                // matching the decoding used by SectionRemaining.
                for(int z=0;z<owner.b.L;z++)for(int x=0;x<owner.b.W;x++){int i=x+z*owner.b.W+owner.Y*owner.b.W*owner.b.L,id=owner.b.Data[i];if(!owner.b.Solid(id)|| !owner.InSection(x,owner.Y,z))continue;int g=owner.groups[id];if(!remaining.ContainsKey(g)){remaining[g]=0;done[g]=0;}if(owner.BlockDone(i))done[g]++;else remaining[g]++;}
                // Groups with the most remaining blocks come first. Tag keeps the group id for the
                // selection actions.
                foreach(int g in remaining.Keys.OrderByDescending(i=>remaining[i])){ListViewItem item=new ListViewItem(new[]{owner.LabelFor(g),remaining[g].ToString("N0"),done[g].ToString("N0")});item.Tag=g;list.Items.Add(item);}
            }
            /// <summary>
            /// Walks the flat index range of layer Y, from Y*W*L up to (Y+1)*W*L, and selects the
            /// group's unfinished in-section solid blocks. Then it closes the dialog.
            /// </summary>
            public void SelectRemaining(){if(list.SelectedItems.Count==0)return;int index=(int)list.SelectedItems[0].Tag;var result=new HashSet<int>();for(int i=owner.Y*owner.b.W*owner.b.L;i<(owner.Y+1)*owner.b.W*owner.b.L;i++)if(owner.b.Solid(owner.b.Data[i])&&owner.groups[owner.b.Data[i]]==index&&!owner.BlockDone(i)&&owner.InSection(i%owner.b.W,owner.Y,i/owner.b.W%owner.b.L))result.Add(i);owner.SetToolSelection(result);dialog.form.Close();}
            /// <summary>
            /// Marks every in-section block of the group on this layer as checked, whether done or
            /// not. Then it saves, refreshes the desk and repopulates the list so the counts
            /// change.
            /// </summary>
            public void CheckAll(){if(list.SelectedItems.Count==0)return;int index=(int)list.SelectedItems[0].Tag;for(int i=owner.Y*owner.b.W*owner.b.L;i<(owner.Y+1)*owner.b.W*owner.b.L;i++)if(owner.b.Solid(owner.b.Data[i])&&owner.groups[owner.b.Data[i]]==index&&owner.InSection(i%owner.b.W,owner.Y,i/owner.b.W%owner.b.L))owner.checkedBlocks.Add(i);owner.Save();owner.RefreshAll();refresh();}
        }
        private sealed class BookmarkDialog { public Form f; }
        private sealed class BookmarkList {
            public BookmarkDialog dialog;
            public StudioListBox list;
            public System.Action refresh;
            public Desk owner;
            public void Populate(){list.Items.Clear();list.Items.AddRange(owner.state.Bookmarks.Cast<object>().ToArray());if(list.Items.Count>0)list.SelectedIndex=0;}
            /// <summary>
            /// Clears any section first. A bookmark with a camera switches mode to index 3 and
            /// restores that camera, while one without a camera focuses its cell.
            /// </summary>
            public void Open(){BuildBookmark m=list.SelectedItem as BuildBookmark;if(m==null)return;owner.SetSection(null);if(m.Camera!=null){owner.mode.SelectedIndex=3;owner.fly.Camera=m.Camera;}else owner.FocusCell(m.X,m.Y,m.Z);dialog.f.Close();}
            /// <summary>
            /// A blank or cancelled prompt leaves the name unchanged.
            /// </summary>
            public void Rename(){BuildBookmark m=list.SelectedItem as BuildBookmark;if(m==null)return;string n=owner.Prompt("Rename bookmark",m.Name);if(!string.IsNullOrWhiteSpace(n)){m.Name=n.Trim();owner.Save();refresh();}}
            public void Delete(){BuildBookmark m=list.SelectedItem as BuildBookmark;if(m==null)return;owner.state.Bookmarks.Remove(m);owner.Save();refresh();owner.view.Invalidate();}
        }

        private sealed class ReplacementPreview {
            public HashSet<int>affected;
            public StudioToggle highlight;
            public Desk owner;
            public Dictionary<string,string>replacements;
            /// <summary>
            /// Replacement keys are matched against the palette name before '[', so block-state
            /// variants share a replacement.
            /// </summary>
            public bool Affects(int i)=>owner.b.Palette[i]!=null&&replacements.ContainsKey(owner.b.Palette[i].Split('[')[0]);
            /// <summary>
            /// Setting shownBuild to null makes Update3D rebuild with the new highlight. The camera
            /// is saved and restored around the rebuild so the view does not move.
            /// </summary>
            public void HighlightChanged(object s,EventArgs e){owner.previewPalette=highlight.Checked?affected:null;CameraData camera=owner.fly.Camera;owner.shownBuild=null;owner.Update3D();owner.fly.Camera=camera;owner.view.Invalidate();}
        }

        private sealed class CutPreview {
            public Form f;
            public StudioComboBox axis;
            public StudioToggle enabled;
            public StudioToggle reverse;
            public StudioSlider slider;
            public Label label;
            public System.Windows.Forms.Timer debounce;
            public Build source;
            public Action apply;
            public Action queue;
            public Desk owner;
            public void DrawAxis(object s,DrawItemEventArgs e){using(SolidBrush b=new SolidBrush(StudioTheme.Card))e.Graphics.FillRectangle(b,e.Bounds);if(e.Index>=0)TextRenderer.DrawText(e.Graphics,Convert.ToString(axis.Items[e.Index]),owner.Font,e.Bounds,StudioTheme.Text,TextFormatFlags.VerticalCenter);}
            /// <summary>
            /// Closes instead of applying if owner.b no longer refers to the build the dialog was
            /// opened for. The rebuild keeps the camera in the same way as the replacement preview.
            /// </summary>
            public void Apply(){if(!ReferenceEquals(owner.b,source)){f.Close();return;}owner.cutEnabled=enabled.Checked;owner.cutAxis=axis.SelectedIndex;owner.cutReverse=reverse.Checked;owner.cutPosition=slider.Value;CameraData c=owner.fly.Camera;owner.shownBuild=null;owner.Update3D();owner.fly.Camera=c;}
            /// <summary>
            /// The label shows the slider value minus one, so 5 reads "= 4". Restarting the
            /// debounce timer means the cut is applied only after changes pause.
            /// </summary>
            public void Queue(){label.Text="Cut at local "+"XYZ"[axis.SelectedIndex]+" = "+(slider.Value-1)+" · pause dragging to update";debounce.Stop();debounce.Start();}
            public void DebounceTick(object s,EventArgs e){debounce.Stop();owner.Guard(apply);}
            public void SliderChanged(object s,EventArgs e)=>queue();
            /// <summary>
            /// Slider maximum is the build's extent on the chosen axis: index 0 uses W, 1 uses H
            /// and 2 uses L. The current value is clamped to that maximum.
            /// </summary>
            public void AxisChanged(object s,EventArgs e){slider.Maximum=new[]{source.W,source.H,source.L}[axis.SelectedIndex];slider.Value=Math.Min(slider.Value,slider.Maximum);queue();}
            public void EnabledChanged(object s,EventArgs e)=>queue();
            public void ReverseChanged(object s,EventArgs e)=>queue();
            public void CloseClicked(object s,EventArgs e)=>f.Close();
            /// <summary>
            /// Applies once more on close so a change still waiting on the debounce is not lost.
            /// </summary>
            public void Closed(object s,FormClosedEventArgs e){debounce.Stop();debounce.Dispose();if(ReferenceEquals(owner.b,source))owner.Guard(apply);}
        }

        private sealed class MinimapRender {
            public Build source;
            public Color[] palette;
            public int token;
            public Desk owner;
            /// <summary>
            /// Any faulted render is dropped. A bitmap is disposed when the form is gone, when a
            /// newer request token has replaced this one or when owner.b has changed. Otherwise it
            /// replaces the old image, which is disposed.
            /// </summary>
            public void Completed(Task<Bitmap> t){if(t.IsFaulted)return;if(owner.IsDisposed||!owner.IsHandleCreated){t.Result.Dispose();return;}owner.BeginInvoke((Action)delegate{if(token!=owner.minimapRequest||!ReferenceEquals(owner.b,source)){t.Result.Dispose();return;}if(owner.minimapImage!=null)owner.minimapImage.Dispose();owner.minimapImage=t.Result;owner.minimap.Invalidate();});}
            /// <summary>
            /// Top-down 160×146 map. Each pixel maps to column x*W/160 and row y*L/146, clamped to
            /// the build, so W=80 maps x=3 to column 1. It scans from the top layer down and takes
            /// the colour of the first solid visible block, or the canvas colour if there is none.
            /// </summary>
            public Bitmap Render(){Bitmap result=new Bitmap(160,146);for(int y=0;y<146;y++)for(int x=0;x<160;x++){int sx=Math.Min(source.W-1,x*source.W/160),sz=Math.Min(source.L-1,y*source.L/146);Color pixel=StudioTheme.Canvas;for(int yy=source.H-1;yy>=0;yy--){int id=source.At(sx,yy,sz);if(source.Solid(id)&&FlyView.Opacity(source.Palette[id])>0){pixel=palette[id];break;}}result.SetPixel(x,y,pixel);}return result;}
        }

        private sealed class RightPanelLayout {
            public Panel right;
            public Button down;
            public Panel summary;
            public FlowLayoutPanel controls;
            public Desk owner;
            /// <summary>
            /// Pins the button 49 pixels above the panel bottom and stretches the layer control
            /// with the panel, to at least 40 pixels high.
            /// </summary>
            public void RightResized(object s,EventArgs e){down.Location=new Point(20,right.Height-49);owner.verticalLayer.SetBounds(16,149,48,Math.Max(40,right.Height-210));}
            /// <summary>
            /// The controls row never narrows below 780 pixels.
            /// </summary>
            public void SummaryResized(object s,EventArgs e)=>controls.Width=Math.Max(780,summary.Width-174);
        }

        private sealed class ModePick { public int chosen; public Desk owner;
            public void Choose(object sender,EventArgs e)=>owner.mode.SelectedIndex=chosen;
        }
        private sealed class CheckToggle { public CheckBox control; public void Toggle(object sender,EventArgs e)=>control.Checked=!control.Checked; }
        private sealed class TreeOptionsState { public Desk owner; public bool treeReload; }
        /// <summary>
        /// Only a confirmed tree options change marks a reload and closes the form.
        /// </summary>
        private sealed class TreeOptionsButton { public TreeOptionsState state; public Form f; public void Click(object s,EventArgs e){if(state.owner.TreeOptions()){state.treeReload=true;f.Close();}} }

        private sealed class FilterLayout{
            public TreeOptionsState state;public TreeOptionsButton button;
            public Panel filter;public StudioButton clear;
            /// <summary>
            /// Search box and clear button track the filter panel width.
            /// </summary>
            public void Resized(object s,EventArgs e){state.owner.search.Width=filter.Width-109;clear.Left=filter.Width-82;}
        }
        private sealed class ImportJob {
            public Desk owner;
            public string output;
            public ImportReply result;
            public Exception failure;
            /// <summary>
            /// Shared by the cancel handler and the poll timer. completed tells closing that the
            /// run finished, and cancelled records a user close.
            /// </summary>
            public bool completed,cancelled;
        }
        private sealed class ImportProgressWindow { public Form f; public ImportJob job;
            public void CloseClicked(object s,EventArgs e)=>f.Close();
        }
        private sealed class ImportCancel { public Process process; public ImportProgressWindow progress; public ImportJob job;
            /// <summary>
            /// Closing before completion counts as a cancel and kills a still-running importer.
            /// Kill errors are ignored.
            /// </summary>
            public void Closing(object s,FormClosingEventArgs e){if(!job.completed){job.cancelled=true;try{if(!process.HasExited){process.Kill();}}catch{}}}
        }
        private sealed class ImportPoll { public System.Windows.Forms.Timer timer; public ImportCancel cancel; public ImportProgressWindow progress; public ImportJob job;
            /// <summary>
            /// Does nothing until the importer exits. Then it reads the output only if the file
            /// exists and is at most 1048576 bytes. Any failure, including a null reply or one with
            /// an error text, is stored in job.failure rather than thrown.
            /// </summary>
            public void Tick(object s,EventArgs e){
                if(!cancel.process.HasExited)return;
                timer.Stop();
                try{
                    if(!File.Exists(job.output))throw new InvalidDataException("The importer stopped before finishing. The file may be damaged or use a newer format.");
                    if(new FileInfo(job.output).Length>1048576)throw new InvalidDataException("Invalid importer response.");
                    job.result=job.owner.json.Deserialize<ImportReply>(File.ReadAllText(job.output));
                    if(job.result==null || job.result.error!=null)throw new InvalidDataException(job.result==null?"Invalid importer response.":job.result.error);
                }catch(Exception ex){job.failure=ex;}
                // completed is set before Close so the closing handler does not mark the job
                // cancelled or try to kill the process.
                job.completed=true;
                progress.f.Close();
            }
        }
        private sealed class ImportRequest { public Dictionary<string,object>request; }
        private sealed class ImportDialog { public Form f; }
        private sealed class WorldChoice {
            public ImportDialog dialog;public ImportRequest request;
            public StudioComboBox world;public StudioComboBox dim;public NumericUpDown[]numbers;
            /// <summary>
            /// A world without a dimensions list offers a single "default" entry, and the first
            /// entry is always selected.
            /// </summary>
            public void WorldChanged(object s,EventArgs e){dim.Items.Clear();dim.Items.AddRange(((ImportWorld)world.SelectedItem).dimensions??new[]{"default"});dim.SelectedIndex=0;}
        }
}
