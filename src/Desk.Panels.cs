/*
 * Builds the desk's surrounding interface: a tabbed tool picker dialog, three sliding panels
 * hosted in owned GlassRail windows with their edge tabs, a first-use welcome card, a modeless
 * quick guide and the top access bar. Panel state lives in menuSlide, layerSlide and
 * materialsSlide. SetPanel, ToggleAllPanels and RestorePanelSession set their targets, then
 * PositionGlassRails advances them on the shared PanelClock and places the six windows against the
 * canvas host's screen rectangle. A 150 ms timer repositions steadily, and a 15 ms timer runs only
 * while a slide is moving. Whether a build is loaded (b not null) decides whether the rails or the
 * welcome card show.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;

// Tool panel, side panels and their tabs, first-use card, quick guide and access bar.
partial class Desk {
    /// <summary>
    /// The action picked in the dialog is only stored, and runs through Guard after the dialog has
    /// been disposed, so it never runs with the tool dialog still open.
    /// </summary>
    void ShowToolbox() {
        var choices=new List<ToolChoice>();
        // Choices keep their call order, which is the order their buttons appear within each
        // area's tab.
        Action<string,string,string,Action> add=delegate(string area,string title,string description,Action action){choices.Add(new ToolChoice{Area=area,Title=title,Description=description,Action=action});};
        add("Build","Connected · this layer","Click a block to select all touching blocks of that material on this layer.",delegate{StartTool("connected");});
        add("Build","Connected · all layers","Click a block to select its connected material through the whole build.",delegate{StartTool("connected3d");});
        add("Build","Find repeated pattern","Select a rectangle in the layer plan, then find matching copies.",delegate{StartTool("pattern");});
        add("Build","Find copies of section","Find matching 3D copies of the active build section.",FindSectionCopies);
        add("Build","Complete selection","Mark the selected blocks as placed. Undo can restore their previous progress.",delegate{CompleteSelection(true);});
        add("Build","Reopen selection","Mark selected blocks unfinished so you can check them off again.",delegate{CompleteSelection(false);});
        add("Build","Clear selection","Remove the current selection without changing build progress.",delegate{SetToolSelection(new HashSet<int>());toolMode="";});
        add("Build","Placement checklist","See placed and remaining material counts on this layer. Select unfinished blocks or mark a material placed.",PlacementChecklist);
        // This title reads hideCompleted when the list is built; the dialog closes on every pick,
        // so it cannot go stale while shown.
        add("Build",hideCompleted?"Show completed blocks":"Hide completed blocks","Show or hide already placed blocks in the 2D layer plan.",delegate{hideCompleted=!hideCompleted;view.Invalidate();SaveSession();});
        add("Navigate","Add marker","Click a block and name that location so you can find it later.",delegate{StartTool("marker");});
        add("Navigate","Markers & saved views","Jump to a named coordinate marker or a saved camera viewpoint.",Bookmarks);
        add("Navigate","Save viewpoint","Save your current camera position as a named viewpoint.",SaveViewpoint);
        add("Navigate","Find selected material","Move to the next location using the material selected in the block strip.",FindNextMaterial);
        add("Navigate","3D cutaway","Hide part of the 3D build to reveal rooms and interior details.",CutawayDialog);
        add("Navigate",showMinimap?"Hide minimap":"Show minimap","Toggle the small overview map while exploring in 3D.",delegate{showMinimap=!showMinimap;UpdateMinimap();SaveSession();});
        add("Materials","Save replacements","Save your block replacement choices as a reusable preset.",SavePreset);
        add("Materials","Load replacements","Apply a saved replacement preset to this build.",LoadPreset);
        add("Materials","Preview theme","Try a coordinated set of materials before accepting the changes.",ThemeDialog);
        add("History","Undo · Ctrl+Z","Undo the last progress or project change.",delegate{UndoRedo(false);});
        add("History","Redo · Ctrl+Y","Restore the change you just undid.",delegate{UndoRedo(true);});
        add("History","Save progress copy","Export progress to a separate file for safekeeping or transfer.",ExportProgress);
        add("History","Load progress copy","Import saved progress for the currently open build.",ImportProgress);
        add("History","Create backup","Save a recovery copy of this build's current progress.",delegate{WriteBackup(StateText());status.Text="Progress backup created";});
        add("History","Restore backup","Choose an earlier progress backup. Your current progress is backed up first.",RestoreBackup);
        // Stays null when the dialog is closed without clicking a tool, so nothing runs
        // afterwards.
        Action selected=null;
        using(var f=ToolDialog("Tools",550,590)){
            // Supplies the tool buttons' tooltips and is disposed together with the dialog's
            // scope.
            using(var help=new StudioHints()){
            f.Padding=new Padding(16);
            f.MaximizeBox=false;
            var title=new Label{Text="Build at your pace",Dock=DockStyle.Top,Height=38,Font=new Font("Segoe UI",17,FontStyle.Bold)};
            var tabs=new FlowLayoutPanel{Dock=DockStyle.Top,Height=49,WrapContents=false};
            var list=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(0,6,0,0)};
            var hint=new Label{Text="Hover over a tool for a short explanation.",Dock=DockStyle.Bottom,Height=28,ForeColor=StudioTheme.Muted};
            Action<string> populate=null;
            populate=delegate(string area){
                // Controls.Clear only detaches controls, so the previous area's buttons are
                // disposed explicitly before the list is emptied.
                foreach(Control old in list.Controls.Cast<Control>().ToArray())old.Dispose();
                list.Controls.Clear();
                // Matching is an exact string compare on Area, so an area with no choices gives an
                // empty list.
                foreach(var c in choices.Where(c=>c.Area==area)){
                    var b=new Button{Text=c.Title,Tag=c.Description,Width=505,Height=58,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(8,5,8,5),Margin=new Padding(0,0,0,6)};
                    // The click only records the action and closes the form; the call happens
                    // later, once selected is checked.
                    b.Click+=delegate{selected=c.Action;f.Close();};help.SetToolTip(b,c.Description);
                    list.Controls.Add(b);
                }
            };
            foreach(var area in new[]{"Build","Navigate","Materials","History"}){
                // Each tab's click delegate captures its own copy of the area name.
                var current=area;
                var tab=new StudioButton{Text=area,Size=new Size(117,37),Margin=new Padding(0,0,8,0)};
                tab.Click += delegate{populate(current);};
                tabs.Controls.Add(tab);
            }
            // Docked controls are laid out from the last added to the first, so title takes the
            // very top, tabs sit under it, hint takes the bottom and list fills the rest. The
            // Build area is filled before the modal show.
            f.Controls.Add(list);f.Controls.Add(hint);f.Controls.Add(tabs);f.Controls.Add(title);populate("Build");f.ShowDialog(this);
            }
        }
        if(selected!=null)Guard(selected);
    }
    /// <summary>
    /// Plain record for one tool entry; Area must match one of the tab names to appear.
    /// </summary>
    class ToolChoice{public string Area,Title,Description;public Action Action;}
    /// <summary>
    /// Milliseconds from the high-resolution Stopwatch counter, for example a timestamp of
    /// 5,000,000 at a frequency of 10,000,000 gives 500.0. Every slide Set and Advance call uses
    /// this clock.
    /// </summary>
    static double PanelClock{get{return Stopwatch.GetTimestamp()*1000.0/Stopwatch.Frequency;}}
    /// <summary>
    /// Wraps the three given controls and three edge tabs in six GlassRail windows owned by the
    /// desk. It wires the tabs to SetPanel, hooks repositioning to owner and canvas events, and
    /// starts the timers.
    /// </summary>
    void InitializeGlassRails(Control left,Control right,Control bottom){
        menuRail=new GlassRail(left){Font=Font,ShapeFactory=MenuRailShape};
        layerRail=new GlassRail(right){Font=Font};
        materialsRail=new GlassRail(bottom){Font=Font,Opacity=.94,KeyboardInput=true};
        menuTab=new PanelTab{Edge=PanelEdge.Left,Label="Menu"};
        layerTab=new PanelTab{Edge=PanelEdge.Right,Label="Layers"};
        materialsTab=new PanelTab{Edge=PanelEdge.Bottom,Label="Materials"};
        menuTabWindow=new GlassRail(menuTab){Opacity=.97};
        layerTabWindow=new GlassRail(layerTab){Opacity=.97};
        materialsTabWindow=new GlassRail(materialsTab){Opacity=.97};
        // Owned forms stay above the desk and are minimized and closed with it.
        foreach(var rail in PanelWindows())AddOwnedForm(rail);
        // The materials rail is its own window that takes keyboard input, so it previews keys and
        // handles F8 itself; the desk's own KeyDown handler covers the main window.
        materialsRail.KeyPreview=true;
        materialsRail.KeyDown+=delegate(object s,KeyEventArgs e){if(e.KeyCode==Keys.F8){ToggleAllPanels();e.SuppressKeyPress=true;}};
        menuTab.Click+=delegate{SetPanel(menuSlide,!menuSlide.Collapsed);};
        layerTab.Click+=delegate{SetPanel(layerSlide,!layerSlide.Collapsed);};
        materialsTab.Click+=delegate{SetPanel(materialsSlide,!materialsSlide.Collapsed);};
        EventHandler reposition=delegate{PositionGlassRails();};
        LocationChanged+=reposition;Resize+=reposition;VisibleChanged+=reposition;EnabledChanged+=reposition;Shown+=reposition;
        canvasHost.Resize+=reposition;
        // Repositions every 150 ms whatever events arrive, as a steady resync of the rail windows
        // with the canvas.
        railTimer=new Timer{Interval=150};
        railTimer.Tick+=reposition;
        railTimer.Start();
        // Drives slide animation at 15 ms steps; it stops itself once no slide is moving, and
        // SetPanel and ToggleAllPanels start it again.
        railAnimation=new Timer{Interval=15};
        railAnimation.Tick+=delegate{
            AdvancePanels();PositionGlassRails();
            if(!menuSlide.Moving&&!layerSlide.Moving&&!materialsSlide.Moving)railAnimation.Stop();
        };
        KeyDown+=delegate(object s,KeyEventArgs e){if(e.KeyCode==Keys.F8){ToggleAllPanels();e.SuppressKeyPress=true;}};
        // The timers are stopped before the rail windows are disposed, and PositionGlassRails also
        // returns early once menuRail is disposed.
        Disposed+=delegate{railTimer.Stop();railTimer.Dispose();railAnimation.Stop();railAnimation.Dispose();foreach(var rail in PanelWindows())rail.Dispose();studioHints.Dispose();};
        UpdatePanelTabs();
    }
    /// <summary>
    /// Fixed order of six windows: the three rails, then the three tab windows.
    /// </summary>
    GlassRail[] PanelWindows(){return new[]{menuRail,layerRail,materialsRail,menuTabWindow,layerTabWindow,materialsTabWindow};}
    /// <summary>
    /// One timestamp for all three slides keeps them in step within a frame.
    /// </summary>
    void AdvancePanels(){double now=PanelClock;menuSlide.Advance(now);layerSlide.Advance(now);materialsSlide.Advance(now);}
    /// <summary>
    /// Collapsing the menu first closes both flyouts. A manual change clears the F8 snapshot, so a
    /// later show-all does not bring back an outdated layout. Set receives true here, where session
    /// restore passes false.
    /// </summary>
    void SetPanel(PanelSlide panel,bool collapsed){
        if(panel==menuSlide&&collapsed){SetToolFlyout(false);SetViewFlyout(false);}
        beforeHideAll=null;
        panel.Set(collapsed,true,PanelClock);
        UpdatePanelTabs();railAnimation.Start();PositionGlassRails();SaveSession();
    }
    /// <summary>
    /// When every panel is already collapsed this restores the snapshot; otherwise it snapshots and
    /// collapses all three. Example: menu shown, layers hidden, materials shown gives
    /// {false,true,false}; the next F8 restores that, so layers stay hidden. With no snapshot, all
    /// three reopen.
    /// </summary>
    void ToggleAllPanels(){
        bool showAll=menuSlide.Collapsed&&layerSlide.Collapsed&&materialsSlide.Collapsed;
        if(!showAll){
            SetToolFlyout(false);SetViewFlyout(false);
            beforeHideAll=new[]{menuSlide.Collapsed,layerSlide.Collapsed,materialsSlide.Collapsed};
            menuSlide.Set(true,true,PanelClock);layerSlide.Set(true,true,PanelClock);materialsSlide.Set(true,true,PanelClock);
        }else{
            var states=beforeHideAll??new[]{false,false,false};
            menuSlide.Set(states[0],true,PanelClock);layerSlide.Set(states[1],true,PanelClock);materialsSlide.Set(states[2],true,PanelClock);
            beforeHideAll=null;
        }
        UpdatePanelTabs();railAnimation.Start();PositionGlassRails();SaveSession();
    }
    void UpdatePanelTabs(){
        // Calls made before InitializeGlassRails has created the tabs return without effect.
        if(menuTab==null)return;
        UpdatePanelTab(menuTab,menuSlide,"main menu");UpdatePanelTab(layerTab,layerSlide,"layer controls");UpdatePanelTab(materialsTab,materialsSlide,"materials bar");
    }
    void UpdatePanelTab(PanelTab tab,PanelSlide slide,string name){
        // Name and hint follow the collapsed state; a collapsed layer tab, for example, reads
        // "Show layer controls".
        tab.Collapsed=slide.Collapsed;tab.AccessibleName=(slide.Collapsed?"Show ":"Hide ")+name;
        Hint(tab,(slide.Collapsed?"Show ":"Slide away the ")+name+". F8 hides or restores all panels."+(slide.Collapsed?"":" This tab stays here to bring it back."));
        tab.Invalidate();
    }
    /// <summary>
    /// Only the three collapsed flags are saved; the F8 snapshot is not part of the session.
    /// </summary>
    void CapturePanelSession(SessionData target){
        target.MenuHidden=menuSlide.Collapsed;target.LayersHidden=layerSlide.Collapsed;target.MaterialsHidden=materialsSlide.Collapsed;
    }
    void RestorePanelSession(SessionData source){
        // Clears any F8 snapshot so it cannot mix with the restored layout.
        menuSlide.Set(source.MenuHidden,false,PanelClock);layerSlide.Set(source.LayersHidden,false,PanelClock);materialsSlide.Set(source.MaterialsHidden,false,PanelClock);beforeHideAll=null;
        UpdatePanelTabs();PositionGlassRails();
    }
    /// <summary>
    /// The canvas clip is applied both before and after a bounds change. Bounds are written only
    /// when they differ, and Show with the desk as owner is called only on a hidden window.
    /// </summary>
    void PlacePanelWindow(GlassRail window,Rectangle rect,Rectangle clip,bool visible){
        window.SetCanvasClip(clip);
        if(window.Bounds!=rect)window.Bounds=rect;
        window.SetCanvasClip(clip);
        if(visible){if(!window.Visible)window.Show(this);}else window.Hide();
    }
    /// <summary>
    /// Hides every panel window while the desk is invisible, minimized, disabled (IsWindowEnabled
    /// also reports a window disabled by a modal dialog) or its canvas is 100 px tall or less.
    /// </summary>
    void PositionGlassRails(){
        if(menuRail==null||IsDisposed||menuRail.IsDisposed||!IsHandleCreated)return;
        AdvancePanels();
        bool ready=Visible&&WindowState!=FormWindowState.Minimized&&Enabled&&IsWindowEnabled(Handle)&&canvasHost.Visible&&canvasHost.Height>100;
        if(!ready){
            foreach(var rail in PanelWindows())rail.Hide();
            return;
        }
        var rect=canvasHost.RectangleToScreen(canvasHost.ClientRectangle);
        // With b null, rails and tabs are all hidden, though their bounds are still updated.
        bool visible=b!=null;
        // 124 when the materials slide's Progress is 0 (bar in view), 0 at Progress 1, 62 at 0.5.
        // It is the height kept free above the bottom bar.
        int materialsHidden=visible?(int)Math.Round(124*(1-materialsSlide.Progress)):0;
        // Example: an 800 px canvas with the bar in view gives 800-24-124 = 652, never below 200.
        int availableHeight=Math.Max(200,rect.Height-24-materialsHidden);
        // The right rail is capped at 660; the menu rail is always 162 tall.
        int menuHeight=162,rightHeight=Math.Min(660,availableHeight);
        // The menu rail is 266 wide while a flyout is open, otherwise 58.
        int menuTravel=toolFlyoutOpen||viewFlyoutOpen?266:58;
        // Each rail slides by its size plus a few pixels times Progress. At Progress 1 a 58-wide
        // menu sits at Left-61, ending 3 px left of the canvas. The layer rail lands at Right+3,
        // and the materials bar at Bottom+3.
        var menu=new Rectangle(rect.Left+12-(int)Math.Round((menuTravel+15)*menuSlide.Progress),rect.Top+12+(availableHeight-menuHeight)/2,menuTravel,menuHeight);
        var layer=new Rectangle(rect.Right-94+(int)Math.Round(97*layerSlide.Progress),rect.Top+12+(availableHeight-rightHeight)/2,82,rightHeight);
        var materials=new Rectangle(rect.Left+12,rect.Bottom-122+(int)Math.Round(125*materialsSlide.Progress),
            Math.Max(100,rect.Width-24),110);
        // Rails show only while not fully collapsed (Progress below 1), but tabs stay visible so a
        // hidden panel can be reopened.
        PlacePanelWindow(menuRail,menu,rect,visible&&menuSlide.Progress<1);
        PlacePanelWindow(layerRail,layer,rect,visible&&layerSlide.Progress<1);
        PlacePanelWindow(materialsRail,materials,rect,visible&&materialsSlide.Progress<1);
        // The menu tab sits 3 px right of the menu rail, never left of the canvas. The layer
        // rail's span gives the same vertical centre as the menu rail, because both are centred in
        // availableHeight.
        PlacePanelWindow(menuTabWindow,new Rectangle(Math.Max(rect.Left,menu.Right+3),layer.Top+(layer.Height-88)/2,30,88),rect,visible);
        // 33 px left of the layer rail, clamped so the 30 px tab stays inside the canvas's right
        // edge.
        PlacePanelWindow(layerTabWindow,new Rectangle(Math.Min(rect.Right-30,layer.Left-33),layer.Top+(layer.Height-88)/2,30,88),rect,visible);
        // Centred horizontally, 31 px above the materials bar, and never lower than 28 px from the
        // canvas bottom.
        PlacePanelWindow(materialsTabWindow,new Rectangle(rect.Left+(rect.Width-126)/2,Math.Min(rect.Bottom-28,materials.Top-31),126,28),rect,visible);
    }
    void InitializeFirstUse(){
        // Runs once; firstUseReady also gates LayoutFirstUse, RefreshFirstUse and
        // DrawFirstUseWelcome.
        if(firstUseReady)return;
        firstUseCard=new FirstUseCard{Size=new Size(670,365),AccessibleName="Welcome to Citadel Desk",TabStop=false};
        var title=WelcomeLabel("YOUR HYTALE BUILD COMPANION",11,FontStyle.Bold,StudioTheme.Accent,new Rectangle(28,24,610,22));
        var welcome=WelcomeLabel("Build one layer at a time.",23,FontStyle.Bold,StudioTheme.Text,new Rectangle(26,58,618,43));
        var summary=WelcomeLabel("Explore your build, choose Hytale materials, and check off each block as you place it.",11,FontStyle.Regular,StudioTheme.Muted,new Rectangle(28,110,610,48));
        firstUseOpen=new StudioButton{Text="Open a build",Primary=true,Bounds=new Rectangle(28,178,198,42),AccessibleName="Open a build"};
        firstUseTextures=new StudioButton{Text="Connect Hytale textures",Bounds=new Rectangle(236,178,251,42),AccessibleName="Connect Hytale textures"};
        firstUseGuide=new StudioButton{Text="Quick guide",Bounds=new Rectangle(497,178,145,42),AccessibleName="Quick guide"};
        firstUseOpen.Click+=delegate{Guard(Open);};
        firstUseTextures.Click+=delegate{Guard(delegate{ConnectHytaleAssets();});};
        firstUseGuide.Click+=delegate{ShowQuickGuide();};
        Hint(firstUseOpen,"Choose a Java or Bedrock schematic, a Hytale prefab, a world archive, or a Citadel project. You can also drag a file into this window.");
        Hint(firstUseTextures,"Connect your own installed Hytale assets for block textures, icons, and replacement choices. You can do this later from Project.");
        Hint(firstUseGuide,"Read a short guide to layers, materials, progress, and the hideable panels. You can reopen it from Help.");
        var formats=WelcomeLabel("Java  ·  Bedrock  ·  Hytale",10,FontStyle.Regular,StudioTheme.Muted,new Rectangle(29,233,590,24));
        var drop=WelcomeLabel("You can also drop a build file into this window.",10,FontStyle.Regular,StudioTheme.Text,new Rectangle(29,279,590,25));
        var autosave=WelcomeLabel("Your progress and last view save automatically as you build.",10,FontStyle.Regular,StudioTheme.Muted,new Rectangle(29,309,590,28));
        firstUseCard.Controls.AddRange(new Control[]{title,welcome,summary,firstUseOpen,firstUseTextures,firstUseGuide,formats,drop,autosave});
        view.Controls.Add(firstUseCard);
        firstUseReady=true;
        view.Resize+=delegate{LayoutFirstUse();};
        // The quick guide is modeless and can outlive its opener, so the desk disposes it if it is
        // still open.
        Disposed+=delegate{if(quickGuideWindow!=null&&!quickGuideWindow.IsDisposed)quickGuideWindow.Dispose();};
        RefreshFirstUse();
    }
    Label WelcomeLabel(string text,float size,FontStyle style,Color color,Rectangle bounds){
        return new Label{Text=text,Font=new Font("Segoe UI",size,style),ForeColor=color,BackColor=StudioTheme.Card,Bounds=bounds,UseMnemonic=false};
    }
    /// <summary>
    /// Centres the card in view with minimum margins; a 600 px wide view gives (600-670)/2 = -35,
    /// so x becomes 8.
    /// </summary>
    void LayoutFirstUse(){
        if(!firstUseReady)return;
        firstUseCard.Location=new Point(Math.Max(8,(view.ClientSize.Width-firstUseCard.Width)/2),
            Math.Max(12,(view.ClientSize.Height-firstUseCard.Height)/2));
    }
    void RefreshFirstUse(){
        if(!firstUseReady)return;
        // welcomeOpen is always hidden here; the card is shown only when no build is loaded (b
        // null).
        welcomeOpen.Visible=false;
        firstUseCard.Visible=b==null;
        // Brought to the front so it sits above the view's other child controls.
        if(b==null){LayoutFirstUse();firstUseCard.BringToFront();}
    }
    /// <summary>
    /// Draws a 28 px dot grid starting at 20,20 and reports whether it drew; before initialisation
    /// it returns false without drawing. A 100×60 area gets dots at x 20, 48, 76 and y 20, 48, six
    /// in all.
    /// </summary>
    bool DrawFirstUseWelcome(Graphics graphics,Size size){
        if(!firstUseReady)return false;
        graphics.SmoothingMode=SmoothingMode.AntiAlias;
        using(var dot=new Pen(Color.FromArgb(35,48,58))){
            for(int y=20;y<size.Height;y+=28)for(int x=20;x<size.Width;x+=28)graphics.DrawEllipse(dot,x,y,1,1);
        }
        return true;
    }
    void ShowQuickGuide(){
        // Single instance: an open guide is only activated. FormClosed clears the field so the
        // next call builds a new one.
        if(quickGuideWindow!=null&&!quickGuideWindow.IsDisposed){quickGuideWindow.Activate();return;}
        var guide=new StudioDialog{Text="Citadel Desk · Quick guide",ClientSize=new Size(700,680),
            MinimumSize=new Size(716,719),StartPosition=FormStartPosition.CenterParent,Font=Font,MaximizeBox=false,MinimizeBox=false};
        quickGuideWindow=guide;
        guide.FormClosed+=delegate{quickGuideWindow=null;};
        var header=new Panel{Dock=DockStyle.Top,Height=84,Padding=new Padding(22,18,22,0)};
        header.Controls.Add(new Label{Text="A few things to get you started",Font=new Font("Segoe UI",18,FontStyle.Bold),Location=new Point(22,16),Size=new Size(650,33)});
        header.Controls.Add(new Label{Text="Keep this guide open while you explore. Reopen it any time from the top Help menu.",ForeColor=StudioTheme.Muted,Location=new Point(24,54),Size=new Size(646,24)});
        // Eight rows at 12.5% each fill the table; the loop count, RowCount and the rows array
        // must all change together.
        var body=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=8,Padding=new Padding(22,2,22,4),BackColor=StudioTheme.Background};
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,130));body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        var rows=new[,]{
            {"Layers","Use the right-side arrows or slider. Click the layer number to jump. Page Up / Page Down step one layer at a time."},
            {"2D and 3D","Drag to pan and scroll to zoom in 2D. In 3D, use WASD to fly and right-drag to look. Switching back remembers your spot."},
            {"Measure & groups","Measure: switch on, then click two grid cells. Connected: hover to outline a touching group and see its count. Both work in 2D."},
            {"Stair marks","Stair arrows point toward the smaller step. N = normal; U = upside down, with the step underneath."},
            {"Materials","Use Materials at the top or the bottom bar. Right-click to mark a material collected or choose a Hytale replacement."},
            {"Track progress","Use the left Tools icon for check-off, or turn it on in View. Click placed blocks in 2D. Use Mark layer done when the whole layer is finished."},
            {"Automatic saving","Progress and notes save as you work. Reopening Citadel Desk restores your build and view. Export a portable project to share or move it."},
            {"More room","Click Menu, Layers, or Materials at the edges to hide or reopen panels. F8 hides or restores all. Hover over a tool for a short explanation."}
        };
        for(int i=0;i<8;i++){
            body.RowStyles.Add(new RowStyle(SizeType.Percent,12.5f));
            var heading=new Label{Text=rows[i,0],ForeColor=StudioTheme.Accent,Font=new Font("Segoe UI",10,FontStyle.Bold),Dock=DockStyle.Fill,Padding=new Padding(2,11,3,3),UseMnemonic=false};
            var text=new Label{Text=rows[i,1],Dock=DockStyle.Fill,Padding=new Padding(2,9,0,3),Font=new Font("Segoe UI",10),UseMnemonic=false};
            body.Controls.Add(heading,0,i);body.Controls.Add(text,1,i);
        }
        var actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=76,Padding=new Padding(22,17,0,12),WrapContents=false};
        var open=new StudioButton{Text="Open a build",Primary=true,AutoSize=true};
        var textures=new StudioButton{Text="Connect textures",AutoSize=true};
        var manual=new StudioButton{Text="Full guide",AutoSize=true};
        // Esc reaches this button through CancelButton. Because the guide is shown modeless, its
        // Click handler closes the form explicitly.
        var done=new StudioButton{Text="Got it",AutoSize=true,DialogResult=DialogResult.Cancel};
        // The guide closes before Open runs through Guard, so it is not left over the new build.
        open.Click+=delegate{guide.Close();Guard(Open);};
        textures.Click+=delegate{guide.Close();Guard(delegate{ConnectHytaleAssets();});};
        manual.Click+=delegate{Help();};
        done.Click+=delegate{guide.Close();};
        Hint(open,"Choose a build file. Your current progress is saved before another build opens.");
        Hint(textures,"Connect the installed Hytale game's Assets.zip for its block textures and icons.");
        Hint(manual,"Read the complete control reference, including measuring, check-off, and custom textures.");
        Hint(done,"Close this guide. It is always available from Help.");
        actions.Controls.AddRange(new Control[]{open,textures,manual,done});
        // Body is added first so the later Top and Bottom docks claim their edges and body fills
        // the remainder.
        guide.Controls.Add(body);guide.Controls.Add(header);guide.Controls.Add(actions);
        guide.CancelButton=done;
        guide.Show(this);
    }
    void BuildAccessBar(Panel top){
        top.Controls.Add(new PictureBox{Image=BrandImage(),SizeMode=PictureBoxSizeMode.Zoom,Bounds=new Rectangle(12,11,26,26)});
        top.Controls.Add(new Label{Text="Citadel Desk",AutoSize=true,Location=new Point(45,15),Font=new Font("Segoe UI",10,FontStyle.Bold)});
        // The strip starts at x 170, to the right of the logo and name, and stretches with the top
        // panel through its anchors.
        accessBar=new StudioTopBar{Location=new Point(170,5),Height=38,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};
        AddAccess("Open",delegate{Open();},"Open a schematic, prefab, world, or saved Citadel project.");
        AddAccess("Project",delegate{ProjectMenu();},"Save or open shared projects, connect textures, and manage your build.");
        viewAccess=AddAccess("View",delegate{CanvasViewMenu();},"Change the 2D/3D view, grid, layers, and hidden panels.");
        materialAccess=AddAccess("Materials",delegate{MaterialDetails();},"Search materials, choose replacement blocks, and track collected amounts.");
        sectionAccess=AddAccess("Sections",delegate{SectionMenu();},"Focus on a smaller area of your build.");
        advancedAccess=AddAccess("Advanced",delegate{AdvancedMenu();},"Selection patterns, saved viewpoints, backups, notes, and other advanced tools.");
        AddAccess("Help",delegate{ShowQuickGuide();},"Open the quick guide, then read the full guide if needed.");
        // Registers the strip as the form's main menu.
        top.Controls.Add(accessBar);MainMenuStrip=accessBar;
        quickView=new StudioButton{Text="3D view",Size=new Size(98,36),Anchor=AnchorStyles.Top|AnchorStyles.Right};
        quickView.Click+=delegate{SwitchCanvasView();};
        top.Controls.Add(quickView);Hint(quickView,"Switch between 2D and 3D. Both remember your last position.");
        // Keeps the 3D button 12 px from the right edge and vertically centred; a 1000×48 bar
        // gives bounds (890,6,98,36). It runs once immediately and again on every resize.
        Action layout=delegate{int right=top.ClientSize.Width-12;int top2=(top.ClientSize.Height-36)/2;quickView.Bounds=new Rectangle(right-98,top2,98,36);};
        top.Resize+=delegate{layout();};layout();
    }
    /// <summary>
    /// Items are appended in call order; the returned item lets callers keep a reference, as View,
    /// Materials, Sections and Advanced do.
    /// </summary>
    ToolStripItem AddAccess(string text,Action action,string description){
        var item=new ToolStripMenuItem(text){Padding=new Padding(10,5,10,5),ToolTipText=description};
        item.Click+=delegate{action();};
        accessBar.Items.Add(item);
        return item;
    }
    void SwitchCanvasView(){
        // Does nothing with no build loaded. Index 0 switches to remembered3DMode, and any other
        // index goes to 0; for example 2 becomes 0, and 0 then becomes remembered3DMode.
        if(b!=null)mode.SelectedIndex=mode.SelectedIndex==0?remembered3DMode:0;
    }
}
