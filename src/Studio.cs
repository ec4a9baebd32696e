/*
 * Supplies themed WinForms chrome for a block-build studio: a keyword lookup that turns action
 * titles into help sentences, a context menu and a top menu strip that show delayed hover hints, a
 * static helper that attaches the same kind of delayed hint to any control, an eased
 * slide-progress tracker, a rail tab, a rounded card, a search box with a placeholder, and an icon
 * button that draws vector marks. StudioDescriptions.For is the shared fallback text source:
 * StudioMenu uses it for items added without tooltip text, and ControlHelp.Ensure uses it for
 * labels its own switch does not list. Each hint uses a Forms timer that is stopped and restarted
 * on every change of hovered target, so a hint appears only after the pointer rests on one item;
 * leaving, pressing or closing cancels it. PanelSlide needs its caller to pass the same rising
 * clock value to Set and Advance.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime.InteropServices;
/// <summary>Plain-language in-context help for actions without bespoke copy.</summary>
internal static class StudioDescriptions {
    /// <summary>
    /// Lowercases the title and tests keywords top to bottom, returning on the first match, so
    /// order decides overlaps: "Reset default color" hits "default color" before the plain "color"
    /// test, and "Check off blocks" hits "check off" before the "blocks" suffix test.
    /// </summary>
    public static string For(string title) {
        string t=title.ToLowerInvariant();
        // Only a leading "2d" counts here, so a title like "Back to 2D" falls through to later
        // tests.
        if(t.StartsWith("2d")) return "Return to the layer plan at your last saved layer, zoom, and position.";
        if(t.Contains("current layer")) return "Explore only the selected layer in 3D. Your camera position is remembered.";
        if(t.Contains("through layer")) return "Show the 3D build up to the selected layer.";
        if(t.Contains("full build")) return "Explore the entire build in 3D from your last camera position.";
        if(t.Contains("fit")) return "Center and fit the current view. The other view keeps its own position.";
        if(t.Contains("rotate")) return "Turn the current view by 90 degrees.";
        if(t.Contains("measure")) return "Click two points in the layer plan to measure the number of blocks between them.";
        if(t.Contains("check off")) return "Click individual blocks in 2D to mark them placed or unfinished.";
        if(t.Contains("previous layer")) return "Show the layer below as a faint guide behind the current layer.";
        if(t.Contains("grid")) return "Overlay the transparent graph grid to count block spaces, including empty areas.";
        if(t.Contains("placement marks")||t.Contains("direction")) return "Show stair direction arrows and upper/lower placement badges on the plan.";
        // The suffix test catches draw-distance choices whose titles end in "blocks", such as a
        // "64 blocks" option.
        if(t.Contains("distance")||t.EndsWith("blocks")) return "Limit how far the 3D viewer draws to improve performance on large builds.";
        if(t.Contains("connect hytale")) return "Find your installed Hytale Assets.zip to use local game textures and models.";
        if(t.Contains("texture folder")) return "Choose a local folder of custom block textures for this build.";
        if(t.Contains("review hytale")) return "Review uncertain replacements and choose a better Hytale block.";
        if(t.Contains("open portable")) return "Open a shared Citadel project with its build, progress, notes, and replacements.";
        if(t.Contains("export portable")) return "Save a shareable Citadel project containing the build and its progress.";
        if(t.Contains("close build")) return "Save your progress and return to an empty workspace.";
        if(t.Contains("view image")) return "Save an image of the current 2D or 3D view.";
        if(t.Contains("update")) return "Check the configured release source for a newer version of Citadel Desk.";
        if(t.Contains("replacement")) return "Compare the original block with Hytale candidates and search for a replacement.";
        if(t.Contains("collected")) return "Enter how many of this material you have collected.";
        if(t.Contains("find next")) return "Move to the next location of the selected material.";
        if(t.Contains("color, name")) return "Customize this material's label, display color, or highlight.";
        if(t.Contains("default color")) return "Restore the original display color for this material.";
        if(t.Contains("color")) return "Choose the display color used for this material.";
        if(t.Contains("rename")) return "Set the material label you want to use for this build.";
        if(t.Contains("clear highlight")) return "Remove the material highlight from the plan.";
        if(t.Contains("highlight")) return "Emphasize every occurrence of the selected material in the plan.";
        if(t.Contains("entire build")) return "Leave the active section and show the entire build.";
        if(t.Contains("draw")||t.Contains("rectangle")) return "Drag a rectangle in the plan to define a smaller build section.";
        if(t.Contains("coordinate")) return "Define the section using its minimum and maximum block coordinates.";
        if(t.Contains("edit")) return "Change the active section's name or bounds.";
        if(t.Contains("remove")||t.Contains("delete")) return "Remove the active section definition. The build blocks remain in place.";
        // ControlHelp.Ensure recognises this fallback by its "Select this option" prefix, so
        // rewording it changes what Ensure shows.
        return "Select this option to change the active view or build section.";
    }
}

/// <summary>Compact themed context menu with delayed hover descriptions for its items.</summary>
internal class StudioMenu : ContextMenuStrip {
    /// <summary>
    /// Fires once, 900 ms after the pointer settles on an item, to show that item's hint.
    /// </summary>
    readonly System.Windows.Forms.Timer hintTimer;
    readonly StudioHints hints;
    /// <summary>
    /// Item currently under the pointer, or null when the pointer is over no item or outside the
    /// menu.
    /// </summary>
    ToolStripItem hovered;
    
    public StudioMenu(){
        hintTimer=new System.Windows.Forms.Timer{Interval=900};
        hints=new StudioHints();
        Renderer=new StudioMenuRenderer();
        BackColor=StudioTheme.Card;
        ForeColor=StudioTheme.Text;
        Font=new Font("Segoe UI",10f);
        Padding=new Padding(5,7,5,7);
        ShowImageMargin=false;
        ShowCheckMargin=true;
        // Built-in item tooltips are off because the ToolTipText is shown through StudioHints
        // after the delay instead.
        ShowItemToolTips=false;
        Opacity=.97;
        ItemAdded+=delegate(object s,ToolStripItemEventArgs e){
            // Separators are skipped; an item keeps tooltip text set before it was added,
            // otherwise it gets text derived from its Text at add time, so a later Text change
            // does not update it.
            if(!(e.Item is ToolStripSeparator)){e.Item.Padding=new Padding(4,7,12,7);if(string.IsNullOrEmpty(e.Item.ToolTipText))e.Item.ToolTipText=StudioDescriptions.For(e.Item.Text);}
        };
        MouseMove+=delegate(object s,MouseEventArgs e){
            ToolStripItem item=GetItemAt(e.Location);
            // Returning on the same item keeps the delay running from the moment the item was
            // first entered instead of restarting on every mouse move.
            if(object.ReferenceEquals(item,hovered))return;
            // The old hint is hidden and the timer stopped before the new item is recorded, so a
            // hint never shows for an item the pointer has left.
            hintTimer.Stop();hints.Hide(this);hovered=item;
            // Items without description text start no timer, so nothing is shown for them.
            if(item!=null&&!string.IsNullOrEmpty(item.ToolTipText))hintTimer.Start();
        };
        MouseLeave+=delegate{ClearHint();};
        Closed+=delegate(object s,ToolStripDropDownClosedEventArgs e){ClearHint();};
        // The tick stops the timer so it fires only once, skips showing if the menu closed
        // meanwhile, and places the hint 8 px right of the menu, level with the item's top edge.
        hintTimer.Tick+=delegate{hintTimer.Stop();if(hovered!=null&&Visible)hints.ShowHint(hovered.ToolTipText,this,Width+8,hovered.Bounds.Top);};
    }
    void ClearHint(){hintTimer.Stop();hints.Hide(this);hovered=null;}
    protected override void Dispose(bool disposing){if(disposing){hintTimer.Dispose();hints.Dispose();}base.Dispose(disposing);}
}

/// <summary>Continues a sub-second cubic push/pull from its current visible progress.</summary>
internal class PanelSlide {
    /// <summary>
    /// Progress runs from 0 (expanded) to 1 (collapsed); from and to are the endpoints of the
    /// current slide and started is the clock value when it began.
    /// </summary>
    double from,to,started,duration;
    public bool Collapsed{get;private set;}
    public double Progress{get;private set;}
    public bool Moving{get;private set;}

    /// <summary>
    /// Advance runs first so a reversal mid-slide starts from the visible progress. Duration scales
    /// with distance: a full 0→1 slide takes 220, reversing at 0.5 takes 110, and reversing at 0.2
    /// would be 44 but is raised to 80. With animate false, or no real distance left, Progress
    /// jumps straight to the target.
    /// </summary>
    public void Set(bool collapsed,bool animate,double now){
        Advance(now);
        Collapsed=collapsed;from=Progress;to=collapsed?1:0;started=now;
        duration=Math.Max(80,220*Math.Abs(to-from));
        Moving=animate&&Math.Abs(to-from)>.0001;
        if(!Moving)Progress=to;
    }
    public void Advance(double now){
        if(!Moving)return;
        // Elapsed fraction clamped to 0..1, so a clock value before started gives 0 and a late
        // call gives 1.
        double raw=Math.Max(0,Math.Min(1,(now-started)/duration));
        // Example: raw 0.5 gives eased 0.875, so most of the travel happens in the first half.
        double eased=1-Math.Pow(1-raw,3); // fast start, gentle stop
        Progress=from+(to-from)*eased;
        // Snaps exactly to the target at the end so rounding in the curve leaves no residue, and
        // stops further Advance work.
        if(raw>=1){Progress=to;Moving=false;}
    }
}

/// <summary>Small continuous rail grip instead of a separate toolbar row.</summary>
internal class PanelTab : Control {
    /// <summary>
    /// Edge, Collapsed and Label are set by the owner; hover is tracked only for painting.
    /// </summary>
    public PanelEdge Edge;public bool Collapsed;public string Label;bool hover;
    public PanelTab(){DoubleBuffered=true;Cursor=Cursors.Hand;TabStop=true;AccessibleRole=AccessibleRole.PushButton;}
    protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
    protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
    /// <summary>
    /// Enter and Space raise Click because the tab is focusable, so keyboard activation matches a
    /// mouse click.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e){if(e.KeyCode==Keys.Return||e.KeyCode==Keys.Space){OnClick(EventArgs.Empty);e.Handled=true;}base.OnKeyDown(e);}
    protected override void OnPaint(PaintEventArgs e){
        Graphics g=e.Graphics;g.Clear(StudioTheme.Card);
        g.SmoothingMode=SmoothingMode.AntiAlias;
        // The path is one pixel smaller than the control so the border stroke stays inside the
        // painted area.
        using(GraphicsPath path=StudioTheme.Round(new RectangleF(0,0,Width-1,Height-1),7))
        using(SolidBrush fill=new SolidBrush(hover?Color.FromArgb(41,67,69):StudioTheme.Card))
        using(Pen border=new Pen(hover?StudioTheme.Accent:StudioTheme.Border)){g.FillPath(fill,path);g.DrawPath(border,path);}
        using(Font f=new Font("Segoe UI",8.5f,FontStyle.Bold))
        using(SolidBrush text=new SolidBrush(StudioTheme.Text))
        using(StringFormat sf=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center}){
            // A bottom tab writes the label horizontally and stops 24 px short of the right edge,
            // leaving room for the chevron at Width-17.
            if(Edge==PanelEdge.Bottom) g.DrawString(Label,f,text,new RectangleF(8,0,Width-32,Height),sf);
            else{
                // Side tabs rotate the label -90 degrees about a point 10 px below centre, keeping
                // it clear of the chevron drawn near the top at y 13; Save and Restore keep the
                // chevron unrotated.
                GraphicsState state=g.Save();g.TranslateTransform(Width/2f,Height/2f+10);g.RotateTransform(-90);
                g.DrawString(Label,f,text,new RectangleF(-30,-11,60,22),sf);g.Restore(state);
            }
        }
        // Chevron indicates the direction the panel will move.
        float cx=Edge==PanelEdge.Bottom?Width-17:Width/2f,cy=Edge==PanelEdge.Bottom?Height/2f:13;
        using(Pen chev=new Pen(StudioTheme.Accent,1.7f)){
            if(Edge==PanelEdge.Bottom){
                // For a bottom tab dir 1 draws a V opening upward (pointing down) while expanded;
                // collapsed flips it to point up.
                float dir=Collapsed?-1:1;
                g.DrawLines(chev,new[]{new PointF(cx-4,cy-2*dir),new PointF(cx,cy+2*dir),new PointF(cx+4,cy-2*dir)});
            } else {
                // On the left edge an expanded tab points left and a collapsed one points right;
                // any other side edge uses the mirrored directions.
                float dir=Edge==PanelEdge.Left?(Collapsed?1:-1):(Collapsed?-1:1);
                g.DrawLines(chev,new[]{new PointF(cx-2*dir,cy-4),new PointF(cx+2*dir,cy),new PointF(cx-2*dir,cy+4)});
            }
        }
    }
}

/// <summary>Rounded card panel for first-use guidance.</summary>
internal class FirstUseCard : Panel {
    public FirstUseCard(){DoubleBuffered=true;BackColor=StudioTheme.Canvas;Padding=new Padding(26);}
    protected override void OnPaint(PaintEventArgs e){
        // The base paint fills the canvas colour first, so it shows in the corners outside the
        // rounded card.
        base.OnPaint(e);
        e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
        // Inset by one pixel on each side so the antialiased border is not clipped at the
        // control's edges.
        using(GraphicsPath p=StudioTheme.Round(new RectangleF(1,1,Width-3,Height-3),18))
        using(SolidBrush b=new SolidBrush(StudioTheme.Card))
        using(Pen border=new Pen(StudioTheme.Border)){e.Graphics.FillPath(b,p);e.Graphics.DrawPath(border,p);}                     
    }
}

/// <summary>Text box showing a placeholder prompt for material searches.</summary>
internal class MaterialSearchBox : TextBox {
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr h,int m,IntPtr w,string s);
    /// <summary>
    /// 0x1501 is the Win32 EM_SETCUEBANNER message; wParam 1 keeps the placeholder visible while
    /// the box has focus. It is sent after the handle exists, and again whenever the handle is
    /// recreated.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);SendMessage(Handle,0x1501,new IntPtr(1),"Search materials…");}      
}

/// <summary>Sub-second descriptions for actual child controls (panels and dialogs).</summary>
internal static class ControlHelp {
    /// <summary>
    /// One hint window and one timer serve every bound control; pending is the control waiting for
    /// the delay, and shown is the form the hint was drawn on, kept so it can be hidden later.
    /// </summary>
    static readonly StudioHints help=new StudioHints();
    static readonly System.Windows.Forms.Timer delay=new System.Windows.Forms.Timer{Interval=950};
    static Control pending,shown;
    static ControlHelp(){delay.Tick+=delegate{
        delay.Stop();Control c=pending;
        // At tick time the control must still exist, be visible and have the cursor inside it;
        // otherwise nothing is shown.
        if(c==null||c.IsDisposed||!c.Visible||!c.ClientRectangle.Contains(c.PointToClient(Cursor.Position)))return;
        // A hint for a control on a GlassRail that has an owner is drawn on the owner form
        // instead.
        Form f=c.FindForm();if(f is GlassRail&&f.Owner!=null)f=f.Owner;
        // A disabled form shows no hint.
        if(f==null||!f.Enabled)return;
        // The hint's corner sits 8 px right of and 6 px below the control's bottom-right corner,
        // converted from screen to the target form's client coordinates.
        Point at=f.PointToClient(c.PointToScreen(new Point(c.Width+8,c.Height+6)));
        shown=f;help.ShowHint(c.AccessibleDescription,f,at.X,at.Y);
    };}
    static void Cancel(){delay.Stop();pending=null;if(shown!=null&&!shown.IsDisposed)help.Hide(shown);shown=null;}
    /// <summary>
    /// Any earlier pending or shown hint is cancelled first, so at most one control is waiting at a
    /// time.
    /// </summary>
    static void Enter(object sender,EventArgs e){Cancel();pending=(Control)sender;delay.Start();}
    static void Leave(object sender,EventArgs e){Cancel();}
    public static void Bind(Control control,string text){
        control.AccessibleDescription=text;
        // Removing before adding means repeated Bind calls on the same control leave exactly one
        // of each handler, because the handlers are the same static methods.
        control.MouseEnter-=Enter;control.MouseEnter+=Enter;
        control.MouseLeave-=Leave;control.MouseLeave+=Leave;
        control.MouseDown-=OnPress;control.MouseDown+=OnPress;
    }
    static void OnPress(object sender,MouseEventArgs e){Cancel();}
    /// <summary>
    /// A control that already has a description is left alone, so explicit Bind text wins over
    /// generated text.
    /// </summary>
    public static void Ensure(Control control){
        if(!string.IsNullOrWhiteSpace(control.AccessibleDescription))return;
        // Text is preferred over AccessibleName, and the "…" and "▾" marks are stripped so "Save…"
        // matches the "Save" case.
        string label=(!string.IsNullOrWhiteSpace(control.Text)?control.Text:control.AccessibleName??"").Replace("…","").Replace("▾","").Trim();
        string text;
        // Cases are exact, case-sensitive label matches; anything else falls to the keyword
        // lookup.
        switch(label){
            case "Layer up": text="Move up one layer.";break;
            case "Layer down": text="Move down one layer.";break;
            case "Build": text="Select groups of blocks and manage their placement.";break;
            case "Navigate": text="Find blocks, save locations, and inspect interiors.";break;
            case "Materials": text="Save or load block replacements and preview material themes.";break;
            case "History": text="Undo changes and save or restore progress backups.";break;
            case "Cancel": text="Close this window without applying changes.";break;
            case "Close": case "Done": case "Got it": text="Close this window and return to your build.";break;
            case "Save": text="Save these changes and return to your build.";break;
            case "Clear": text="Clear the current search or selection.";break;
            case "Go to": text="Move the view to the selected saved location.";break;
            case "Rename": text="Change the selected item's name.";break;
            case "Remove": text="Remove the selected saved item.";break;
            case "Select remaining": text="Select the blocks of this material still to be placed on the current layer.";break;
            case "Mark material placed": text="Check off this material's blocks on the current layer.";break;
            case "Choose Assets.zip": text="Choose Assets.zip inside your installed Hytale game folder.";break;
            case "Open Hytale folder": text="Open the installed game's folder to find its assets.";break;
            default:
                text=StudioDescriptions.For(label);
                // When the lookup returns its generic fallback, the label itself is used instead:
                // "Zoom" becomes "Zoom. Hover over other controls to learn their actions.", and an
                // empty label gives "Adjust this control.".
                if(text.StartsWith("Select this option"))text=!string.IsNullOrEmpty(label)?label+". Hover over other controls to learn their actions.":"Adjust this control.";
                break;
        }
        Bind(control,text);
    }
}

/// <summary>Square chrome button with re-drawn vector marks for layer/view/tool actions.</summary>
internal class StudioIconButton : StudioButton {
    /// <summary>
    /// Glyph picks which mark is drawn; a null or unknown glyph draws only the base button.
    /// </summary>
    public string Glyph;public bool Active;
    public StudioIconButton(){
        AutoSize=false;MinimumSize=new Size(40,40);Size=new Size(44,44);
        Padding=new Padding(0);Text="";
    }
    protected override void OnPaint(PaintEventArgs e){
        // Primary is set from Active before the base paint so the base draws the active style
        // underneath the glyph.
        Primary=Active;base.OnPaint(e);
        Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
        // Active buttons use a dark stroke, enabled ones the theme text colour, and disabled ones
        // the muted colour.
        Color color=Active?Color.FromArgb(16,41,37):Enabled?StudioTheme.Text:StudioTheme.Muted;
        using(Pen p=new Pen(color,1.8f)){
            p.StartCap=p.EndCap=LineCap.Round;
            // Every glyph is drawn about the button centre within roughly ±13 px, so it fits the
            // 40–44 px button.
            float cx=Width/2f,cy=Height/2f;
            switch(Glyph){
                case "close":g.DrawLine(p,cx-8,cy-8,cx+8,cy+8);g.DrawLine(p,cx+8,cy-8,cx-8,cy+8);break;
                // Two diamonds stacked 9 px apart.
                case "layers":for(int i=0;i<2;i++){float y=cy-4+i*9;g.DrawPolygon(p,new[]{new PointF(cx,y-7),new PointF(cx+11,y),new PointF(cx,y+7),new PointF(cx-11,y)});}break;
                case "plan":g.DrawRectangle(p,cx-10,cy-10,20,20);g.DrawLine(p,cx,cy-10,cx,cy+10);g.DrawLine(p,cx-10,cy,cx+10,cy);break;
                case "slice":g.DrawPolygon(p,new[]{new PointF(cx,cy-5),new PointF(cx+12,cy),new PointF(cx,cy+5),new PointF(cx-12,cy)});break;
                case "through":for(int i=0;i<3;i++){float y=cy-7+i*7;g.DrawLines(p,new[]{new PointF(cx-11,y),new PointF(cx,y+5),new PointF(cx+11,y)});}break;
                case "cube":g.DrawPolygon(p,new[]{new PointF(cx,cy-12),new PointF(cx+11,cy-6),new PointF(cx+11,cy+7),new PointF(cx,cy+13),new PointF(cx-11,cy+7),new PointF(cx-11,cy-6)});g.DrawLine(p,cx-11,cy-6,cx,cy);g.DrawLine(p,cx+11,cy-6,cx,cy);g.DrawLine(p,cx,cy,cx,cy+13);break;
                case "home":g.DrawLines(p,new[]{new PointF(cx-11,cy),new PointF(cx,cy-10),new PointF(cx+11,cy)});g.DrawLines(p,new[]{new PointF(cx-8,cy-2),new PointF(cx-8,cy+10),new PointF(cx+8,cy+10),new PointF(cx+8,cy-2)});g.DrawRectangle(p,cx-3,cy+3,6,7);break;
                case "tools":g.DrawLine(p,cx-9,cy-8,cx+9,cy+8);g.DrawLine(p,cx+9,cy-8,cx-9,cy+8);g.DrawEllipse(p,cx-12,cy-12,6,6);g.DrawEllipse(p,cx+6,cy-12,6,6);break;
                // The arc starts at 40 degrees and sweeps 280, leaving an 80-degree gap near the
                // top right where the arrowhead is drawn.
                case "rotate":g.DrawArc(p,cx-10,cy-10,20,20,40,280);g.DrawLines(p,new[]{new PointF(cx+8,cy-12),new PointF(cx+11,cy-4),new PointF(cx+3,cy-5)});break;
                // The ruler is drawn in a frame rotated -40 degrees about the centre; ticks sit at
                // x -8, -4, 0, 4 and 8, and those where x%8 is 0 (-8, 0 and 8) are drawn longer,
                // reaching y 0 instead of -2.
                case "measure":var state=g.Save();g.TranslateTransform(cx,cy);g.RotateTransform(-40);g.DrawRectangle(p,-13,-6,26,12);for(int x=-8;x<=8;x+=4)g.DrawLine(p,x,-6,x,x%8==0?0:-2);g.Restore(state);break;
                case "check":g.DrawLines(p,new[]{new PointF(cx-10,cy),new PointF(cx-3,cy+7),new PointF(cx+11,cy-9)});break;
                // Four 10 px squares in a 2×2 grid with 2 px gaps.
                case "connected":g.DrawRectangle(p,cx-11,cy-10,10,10);g.DrawRectangle(p,cx+1,cy-10,10,10);g.DrawRectangle(p,cx-11,cy+2,10,10);g.DrawRectangle(p,cx+1,cy+2,10,10);break;
            }
        }
    }
}

/// <summary>Compact top utilities with hover-triggered descriptions.</summary>
internal class StudioTopBar : MenuStrip {
    /// <summary>
    /// Same delayed-hint pattern as StudioMenu, but 950 ms, and the hint is shown below the bar at
    /// the hovered item's left edge.
    /// </summary>
    readonly StudioHints help;
    readonly System.Windows.Forms.Timer delay;
    ToolStripItem current;
    public StudioTopBar(){
        help=new StudioHints();
        delay=new System.Windows.Forms.Timer{Interval=950};
        Renderer=new StudioMenuRenderer();
        BackColor=StudioTheme.Card;ForeColor=StudioTheme.Text;Font=new Font("Segoe UI",10f);
        AutoSize=false;ShowItemToolTips=false;
        Padding=new Padding(0);
        MouseMove+=delegate(object s,MouseEventArgs e){
            ToolStripItem item=GetItemAt(e.Location);if(object.ReferenceEquals(current,item))return;
            delay.Stop();help.Hide(this);current=item;
            // The timer starts for any item; the check for empty description text happens only
            // when it fires.
            if(item!=null)delay.Start();
        };
        MouseLeave+=delegate{delay.Stop();help.Hide(this);current=null;};
        delay.Tick+=delegate{
            delay.Stop();
            if(current!=null&&!string.IsNullOrEmpty(current.ToolTipText))help.ShowHint(current.ToolTipText,this,current.Bounds.Left,Height+6);
        };
    }
    protected override void Dispose(bool disposing){if(disposing){help.Dispose();delay.Dispose();}base.Dispose(disposing);}
}

/// <summary>
/// Holds two integer X/Z points, (X1,Z1) and (X2,Z2), assigned by the constructor in argument
/// order.
/// </summary>
internal struct ConnectedEdge {
    public ConnectedEdge(int x,int z,int xx,int zz){X1=x;Z1=z;X2=xx;Z2=zz;}
    public int X1,Z1,X2,Z2;
}
