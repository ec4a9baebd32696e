/*
 * Exercises Desk against the 5 × 3 × 5 house schematic from TestInputs, mostly through private
 * members: Get, Set and Call name fields and methods as strings, and Nested builds Desk's private
 * nested helper classes, so renaming any of them fails here only at run time. The house has 25, 16
 * and 2 blocks in its three layers. A cell's index is x + z·5 + y·25, and the expected index sets
 * below follow that order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static TestInputs;

public class DeskTests {
    /// <summary>
    /// Builds a private nested type of Desk with its parameterless constructor. If the type has an
    /// owner field, that field points at the desk. The remaining arguments alternate field name and
    /// value, and each pair is set in turn.
    /// </summary>
    static object Nested(Desk d, string type, params object[] fields) {
        var o = Activator.CreateInstance(typeof(Desk).GetNestedType(type, BindingFlags.NonPublic));
        if (o.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null) Set(o, "owner", d);
        for (int i = 0; i < fields.Length; i += 2) Set(o, (string)fields[i], fields[i + 1]);
        return o;
    }
    /// <summary>Makes the section of layer 2 at X 0–1 active: 7 wall blocks.</summary>
    static void WestWall(Desk d) {
        // Y0 = Y1 = 1 is the y index that the UI shows as layer 2. Of the 10 cells at x 0–1, z
        // 0–4, the expected ticks leave out x 1, z 1–3, which gives the 7.
        var section = new BuildSection { Name = "West wall", X0 = 0, X1 = 1, Y0 = 1, Y1 = 1, Z0 = 0, Z1 = 4 };
        Get<ProgressData>(d, "state").Sections.Add(section);
        Call(d, "SetSection", section);
    }
    /// <summary>
    /// HouseSchem writes house.schem into the new folder, which is the path the tests expect as
    /// currentFile, so every caller starts with that build open.
    /// </summary>
    static Desk Opened(out string folder) { folder = Folder(); var d = NewDesk(folder); d.LoadFile(HouseSchem(folder)); return d; }

    [Fact]
    public void SelfTestWritesTheInspectionAndPreviews() {
        string folder = Folder(), output = Path.Combine(folder, "out");
        using (var d = NewDesk(folder)) d.Smoke(HouseSchem(folder), output);
        // The report must begin with the name, the size and 25 + 16 + 2 = 43 non-air blocks, which
        // is the layer totals added up.
        Assert.StartsWith("house\n5 x 3 x 5\n" + (25 + 16 + 2) + " non-air blocks", File.ReadAllText(Path.Combine(output, "inspection.txt")));
        Assert.True(File.Exists(Path.Combine(output, "layer-preview.png")));
    }

    [Fact]
    public void OpeningABuildFillsItsCountsAndMaterialGroups() {
        string folder; var d = Opened(out folder);
        Build b = Get<Build>(d, "b");
        Assert.Equal(Path.Combine(folder, "house.schem"), Get<string>(d, "currentFile"));
        Assert.Equal(25, Get<int[]>(d, "totals")[1]);
        Assert.Equal(new[] { 25, 16, 2 }, Get<int[]>(d, "layerTotals"));
        // Both log orientations are one material.
        Assert.Equal(4, Get<int[]>(d, "groups")[5]);
        // Entries 0 to 4 each stay their own group, so only entry 5 is merged.
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Get<int[]>(d, "groups").Take(5));
    }

    [Fact]
    public void AnUnreadableProgressFileStopsTheOpenAndStaysAsItIs() {
        // Progress is kept at data/<build key>.json in the desk's folder, and broken JSON there
        // must make the open fail.
        string folder = Folder(), path = HouseSchem(folder), progress = Path.Combine(folder, "data", Build.Load(path).Key + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(progress)); File.WriteAllText(progress, "{ not json");
        var d = NewDesk(folder);
        Assert.Throws<InvalidDataException>(() => d.LoadFile(path));
        // The open fails before any build is set, and the broken file is left as it was rather
        // than overwritten.
        Assert.Null(Get<Build>(d, "b"));
        Assert.Equal("{ not json", File.ReadAllText(progress));
    }

    [Fact]
    public void StartupReopensTheLastBuildAndItsView() {
        string folder; var d = Opened(out folder);
        Get<ComboBox>(d, "mode").SelectedIndex = 2; Call(d, "SaveSession");
        // A new desk on the same folder with no path reopens the saved build, which has the same
        // key, and the saved view mode.
        var next = NewDesk(folder); next.RestoreStartup(null);
        Assert.Equal(Get<Build>(d, "b").Key, Get<Build>(next, "b").Key);
        Assert.Equal(2, Get<ComboBox>(next, "mode").SelectedIndex);
        // A path given to RestoreStartup opens that file even from a folder that has no saved
        // session.
        var named = NewDesk(Folder()); named.RestoreStartup(Path.Combine(folder, "house.schem"));
        Assert.NotNull(Get<Build>(named, "b"));
    }

    [Fact]
    public void AProjectCarriesItsProgressToAnotherDesk() {
        string folder; var d = Opened(out folder);
        var state = Get<ProgressData>(d, "state");
        state.Notes = "Roof last"; state.Bookmarks.Add(new BuildBookmark { Name = "Door", X = 2, Y = 1, Z = 0 }); state.BlocksDone.Add(3);
        string package = Path.Combine(folder, "house.citadel");
        // The package is written from the build's path and its progress state. A desk on an empty
        // folder then imports it.
        ProjectPackage.Write(package, Get<string>(d, "currentFile"), state);
        var other = NewDesk(Folder());
        Call(other, "ImportProjectFile", package);
        var opened = Get<ProgressData>(other, "state");
        Assert.Equal("Roof last", opened.Notes); Assert.Equal("Door", opened.Bookmarks.Single().Name);
        // The BlocksDone list of the progress becomes the desk's checkedBlocks set.
        Assert.Contains(3, Get<HashSet<int>>(other, "checkedBlocks"));

        // A package whose build no longer matches its hash is refused.
        string forged = Path.Combine(folder, "forged.citadel");
        // The package is a zip holding build.bin, which is the build file's bytes, and
        // project.json. Here SchematicHash "00" cannot match the hash of those bytes.
        using (var zip = ZipFile.Open(forged, ZipArchiveMode.Create)) {
            using (var s = zip.CreateEntry("build.bin").Open()) { var bytes = File.ReadAllBytes(Path.Combine(folder, "house.schem")); s.Write(bytes, 0, bytes.Length); }
            using (var w = new StreamWriter(zip.CreateEntry("project.json").Open())) w.Write("{\"Name\":\"x\",\"SchematicHash\":\"00\",\"Progress\":{}}");
        }
        Assert.Throws<InvalidDataException>(() => Call(NewDesk(Folder()), "ImportProjectFile", forged));
        // A file that is not a zip at all must also give InvalidDataException.
        File.WriteAllText(forged, "not a zip");
        Assert.Throws<InvalidDataException>(() => ProjectPackage.Read(forged, out _));
    }

    [Fact]
    public void MarkingASectionLayerDoneTicksItsCells() {
        string folder; var d = Opened(out folder);
        WestWall(d);
        // The layer control counts from 1, so value 2 is y 1, the layer with indices 25 to 49.
        Get<StudioNumber>(d, "layer").Value = 2;
        Call(d, "ToggleScopeLayer");
        // Within a layer the index is x + 5z. So 0, 5, 10, 15 and 20 are x 0 at z 0–4, and 1 and
        // 21 are x 1 at z 0 and z 4; adding 25 moves them to y 1.
        var expected = new[] { 0, 5, 10, 15, 20, 1, 21 }.Select(i => i + 25);
        Assert.Equal(expected.OrderBy(i => i), Get<HashSet<int>>(d, "checkedBlocks").OrderBy(i => i));
        Assert.True((bool)Call(d, "ScopeLayerDone"));
    }

    [Fact]
    public void SectionProgressCountsOnlyTicksInsideTheSection() {
        string folder; var d = Opened(out folder);
        WestWall(d);
        // 25 is x 0, z 0 inside the west wall, while 29 is x 4, z 0, outside X 0–1, so only one
        // tick counts.
        Get<HashSet<int>>(d, "checkedBlocks").UnionWith(new[] { 25, 29 });
        Call(d, "RefreshSectionUi");
        Assert.Equal("1 of 7 section blocks placed", Get<Label>(d, "progressDetail").Text);
    }

    [Fact]
    public void MaterialSearchListsOnlyMatchingNamesOrIds() {
        string folder; var d = Opened(out folder);
        var grid = Get<DataGridView>(d, "materials"); var search = Get<TextBox>(d, "search");
        // "PLANK" finds palette entry 2, so the match ignores case. An empty search brings back
        // all 5 rows.
        search.Text = "PLANK";
        Assert.Equal(new[] { 2 }, grid.Rows.Cast<DataGridViewRow>().Select(r => (int)r.Tag));
        search.Text = "zzz";
        Assert.Equal(0, grid.Rows.Count);
        search.Text = "";
        Assert.Equal(5, grid.Rows.Count);
    }

    [Fact]
    public void ConnectedSelectionStaysOnItsLayerUnlessAllLayersAreAsked() {
        string folder; var d = Opened(out folder); Build b = Get<Build>(d, "b");
        // 26 is x 1, z 0, y 1, a plank in the wall ring. Layer y 1 holds 15 planks (14 left and 1
        // placed in the checklist test), and all 15 found cells must stay on that layer.
        int start = 1 + 0 * 5 + 1 * 25;
        var layer = (HashSet<int>)Call(Nested(d, "ClickSelection", "index", start, "y", 1, "source", b, "operation", "connected"), "Find");
        Assert.Equal(15, layer.Count); Assert.All(layer, i => Assert.Equal(1, i / 25));
        // In a 1 × 3 × 1 column the index is just y, so index 1 is the middle stone. Plain
        // connected stays on its layer and finds only that stone, while connected3d also reaches
        // the stones above and below, 3 in all.
        Build column = Build.Load(Schem(folder, "column", 1, 3, 1, new[] { "minecraft:air", "minecraft:stone" }, new[] { 1, 1, 1 }));
        Assert.Single((HashSet<int>)Call(Nested(d, "ClickSelection", "index", 1, "y", 1, "source", column, "operation", "connected"), "Find"));
        Assert.Equal(3, ((HashSet<int>)Call(Nested(d, "ClickSelection", "index", 1, "y", 1, "source", column, "operation", "connected3d"), "Find")).Count);
    }

    [Fact]
    public void OpeningASavedViewpointSwitchesTo3DWithItsCamera() {
        string folder; var d = Opened(out folder);
        var list = new StudioListBox(); list.Items.Add(new BuildBookmark { Name = "Roof", Y = 2, Camera = new CameraData { X = 9, Y = 8, Z = 7, Yaw = 30, Pitch = -10 } }); list.SelectedIndex = 0;
        var dialog = Nested(d, "BookmarkDialog"); Set(dialog, "f", new Form());
        Call(Nested(d, "BookmarkList", "list", list, "dialog", dialog), "Open");
        // Open must switch the view mode to index 3 and give the fly view the bookmark's camera,
        // so its X becomes 9.
        Assert.Equal(3, Get<ComboBox>(d, "mode").SelectedIndex);
        Assert.Equal(9, Get<FlyView>(d, "fly").Camera.X);
    }

    [Fact]
    public void MinimapShowsTheTopVisibleBlockOfEachColumn() {
        string folder; var d = Opened(out folder); Build b = Get<Build>(d, "b");
        // Each palette entry gets its own red value, 10 × index, so a pixel's colour tells which
        // entry was drawn.
        var palette = b.Palette.Select((p, i) => Color.FromArgb(10 * i, 0, 0)).ToArray();
        using (var image = (Bitmap)Call(Nested(d, "MinimapRender", "source", b, "palette", palette), "Render")) {
            Assert.Equal(new Size(160, 146), image.Size);
            // (80, 73) is the centre of the 160 × 146 image.
            Assert.Equal(palette[4].ToArgb(), image.GetPixel(80, 73).ToArgb());
            Assert.Equal(palette[1].ToArgb(), image.GetPixel(80, 35).ToArgb());
        }
    }

    [Fact]
    public void MarkCollectedFillsTheRequiredAmountOfTheSelectedMaterial() {
        string folder; var d = Opened(out folder); Build b = Get<Build>(d, "b");
        // Whole is checked and the list refreshed before the planks row (Tag 2) is picked.
        Get<CheckBox>(d, "whole").Checked = true; Call(d, "RefreshMaterials");
        var grid = Get<DataGridView>(d, "materials");
        grid.ClearSelection(); grid.Rows.Cast<DataGridViewRow>().First(r => (int)r.Tag == 2).Selected = true;
        Call(d, "MarkMaterialCollected");
        // Collected is keyed by InventoryKey of the palette index. 15 is the house's plank count,
        // the same as the 14 + 1 counted on layer y 1.
        Assert.Equal(15, Get<ProgressData>(d, "state").Collected[b.InventoryKey(2)]);
    }

    [Fact]
    public void TheTreeMaterialsListEndsAboveItsButtons() {
        string folder; var d = Opened(out folder);
        Rectangle list = Rectangle.Empty, buttons = Rectangle.Empty;
        // If TreeOptions shows its window modally, Call does not return while the window is open.
        // A WinForms timer still ticks on the message loop the dialog keeps running, so the tick
        // finds the window by its title, records both bounds and closes it, and only then does
        // Call return.
        var look = new Timer { Interval = 100 };
        look.Tick += delegate {
            Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "Tree materials"); if (f == null) return;
            look.Stop(); list = f.Controls.OfType<ListBox>().Single().Bounds; buttons = f.Controls.OfType<FlowLayoutPanel>().Single().Bounds; f.Close();
        };
        look.Start(); Call(d, "TreeOptions"); look.Dispose();
        // Touching edges pass, any overlap fails, and the message prints both rectangles.
        Assert.True(list.Bottom <= buttons.Top, list + " / " + buttons);
    }

    [Fact]
    public void ChecklistListsRemainingAndPlacedPerMaterial() {
        string folder; var d = Opened(out folder);
        // Layer 2 is y 1, and ticking 25 (x 0, z 0) marks one plank placed there.
        Get<StudioNumber>(d, "layer").Value = 2; Get<HashSet<int>>(d, "checkedBlocks").Add(25);
        var list = new ListView();
        Call(Nested(d, "LayerSummary", "list", list), "Populate");
        var planks = list.Items.Cast<ListViewItem>().Single(i => (int)i.Tag == 2);
        // Sub-item 1 is the remaining count and sub-item 2 the placed count: the layer's 15 planks
        // less the 1 tick gives 14.
        Assert.Equal(new[] { "14", "1" }, new[] { planks.SubItems[1].Text, planks.SubItems[2].Text });
    }
}
