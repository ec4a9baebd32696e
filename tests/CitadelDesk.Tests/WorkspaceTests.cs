/*
 * Drives the Desk window through reflection on its private members. It covers the first-use card,
 * closing a build, undo and redo of a finished layer, the cutaway, plan drawing, the startup
 * update check and tooltip sizing. Each test builds a fresh folder and Desk with the TestInputs
 * helpers and loads the house schematic where a build is needed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static TestInputs;

public class WorkspaceTests {
    [Fact]
    public void TheWindowStartsWithTheFirstUseCardAndLosesItWhenABuildOpens() {
        string folder = Folder();
        using (var d = NewDesk(folder)) {
            // DoEvents lets the shown window process pending messages before Visible is read.
            d.Show(); Application.DoEvents();
            Assert.True(Get<FirstUseCard>(d, "firstUseCard").Visible);
            d.LoadFile(HouseSchem(folder)); Application.DoEvents();
            Assert.False(Get<FirstUseCard>(d, "firstUseCard").Visible);
            d.Hide();
        }
    }

    [Fact]
    public void ClosingABuildSavesItAndForgetsItForTheNextStart() {
        // The key is read first because closing sets the build field to null.
        string folder = Folder(); var d = NewDesk(folder); d.LoadFile(HouseSchem(folder)); string key = Get<Build>(d, "b").Key;
        Get<ProgressData>(d, "state").Notes = "Walls first";
        Call(d, "CloseBuild");
        Assert.Null(Get<Build>(d, "b"));
        // LastFile is cleared, so the next start does not reopen this build.
        Assert.Null(Get<SessionData>(d, "session").LastFile);
        Assert.Contains("Walls first", File.ReadAllText(Path.Combine(folder, "data", key + ".json")));
    }

    [Fact]
    public void UndoBringsBackTheLayerBeforeItWasMarkedDone() {
        string folder = Folder(); var d = NewDesk(folder); d.LoadFile(HouseSchem(folder));
        // Marks the current layer, 0 right after loading, as done.
        Call(d, "ToggleScopeLayer");
        Assert.Equal(new[] { 0 }, Get<ProgressData>(d, "state").Done);
        // false steps back one change and true reapplies it.
        Call(d, "UndoRedo", false);
        Assert.Empty(Get<ProgressData>(d, "state").Done);
        Call(d, "UndoRedo", true);
        Assert.Equal(new[] { 0 }, Get<ProgressData>(d, "state").Done);
    }

    [Fact]
    public void TheCutawayClipsThe3DSceneAtItsPosition() {
        string folder = Folder(); var d = NewDesk(folder); d.LoadFile(HouseSchem(folder));
        // Cuts along axis 1 (Y) at position 2.
        Set(d, "cutEnabled", true); Set(d, "cutAxis", 1); Set(d, "cutPosition", 2);
        Build scene = (Build)Call(d, "SceneBuild");
        // The clipped scene shares the build's block data rather than holding its own.
        Assert.Same(Get<Build>(d, "b").Data, scene.Data);
        // The clip's upper Y bound ends at 1, so a cell at height 2 reads as -1.
        Assert.Equal(1, scene.Clip.Y1);
        Assert.Equal(-1, scene.At(2, 2, 2));
        Set(d, "cutReverse", true); Set(d, "cutSignature", -1);
        // Reversing the cut moves the bound to the lower side, Y0.
        Assert.Equal(1, ((Build)Call(d, "SceneBuild")).Clip.Y0);
    }

    [Fact]
    public void ThePlanDrawsTheLayerInItsMaterialColours() {
        string folder = Folder(); var d = NewDesk(folder); d.LoadFile(HouseSchem(folder));
        // Grid lines are off so they cannot cover the sampled pixels.
        Get<StudioNumber>(d, "layer").Value = 2;
        Get<CheckBox>(d, "grid").Checked = false;
        using (var image = new Bitmap(400, 400)) {
            using (var g = Graphics.FromImage(image)) Call(d, "Draw", g, image.Size);
            // 340 px over 5 cells: the west wall's column is 30..98 px, the middle cell is open.
            Color planks = Get<Color[]>(d, "colors")[2], middle = image.GetPixel(200, 200);
            // 200 - 2*340/5 + 20 = 200 - 136 + 20 = 84, inside the west wall's 30..98 column.
            Assert.Equal(planks.ToArgb(), image.GetPixel(200 - 2 * 340 / 5 + 20, 200).ToArgb());
            Assert.NotEqual(planks.ToArgb(), middle.ToArgb());
        }
    }

    [Fact]
    public void TheStartupCheckRunsOnlyWhenThePreferenceAllowsIt() {
        string folder = Folder(), source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-source.json");
        File.WriteAllText(source, "{\"manifestUrl\":\"https://127.0.0.1:9/manifest.json\"}");
        try {
            foreach (bool allowed in new[] { false, true }) {
                // Each pass uses a new Desk and writes the preference file before the tick runs.
                var d = NewDesk(folder); Directory.CreateDirectory(Path.Combine(folder, "data"));
                File.WriteAllText(Path.Combine(folder, "data", "update-preferences.json"), "{\"CheckOnStartup\":" + (allowed ? "true" : "false") + "}");
                var timer = new Timer();
                // Testing is switched off so Tick really starts a check; the finally restores the
                // static flag for other tests.
                Desk.Testing = false;
                try { typeof(Desk).GetNestedType("StartupCheck", System.Reflection.BindingFlags.NonPublic).GetMethod("Tick").Invoke(StartupCheck(d, timer), new object[] { null, EventArgs.Empty }); }
                finally { Desk.Testing = true; }
                // checkingUpdate follows the stored CheckOnStartup value.
                Assert.Equal(allowed, Get<bool>(d, "checkingUpdate"));
            }
        } finally { File.Delete(source); }
    }
    /// <summary>
    /// Builds the private nested StartupCheck through its parameterless constructor and wires its
    /// owner and delay timer by reflection.
    /// </summary>
    static object StartupCheck(Desk d, Timer timer) {
        var o = Activator.CreateInstance(typeof(Desk).GetNestedType("StartupCheck", System.Reflection.BindingFlags.NonPublic));
        Set(o, "owner", d); Set(o, "delay", timer); return o;
    }

    [Fact]
    public void AHoverTipIsSizedToItsOwnTextAfterAShownHint() {
        using (var form = new Form()) using (var hints = new StudioHints()) {
            var button = new Button(); form.Controls.Add(button); form.Show();
            hints.SetToolTip(button, "Short");
            // Records the size of every popup, hint or hover tip, in order.
            var sizes = new System.Collections.Generic.List<Size>(); hints.Popup += (s, e) => sizes.Add(e.ToolTipSize);
            // A long hint wraps to a tall tip before the short hover text is shown.
            hints.ShowHint(string.Join(" ", Enumerable.Repeat("longer", 60)), button, 0, 0);
            hints.Show(hints.GetToolTip(button), button);
            // The hover tip must come out shorter, so the hint's size is not carried over to it.
            Assert.Equal(2, sizes.Count); Assert.True(sizes[1].Height < sizes[0].Height, sizes[0] + " / " + sizes[1]);
        }
    }
}
