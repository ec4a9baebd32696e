/*
 * Exercises FlyView's static helpers and its rendering: Opacity per block state, Filled for
 * half-block cells of stairs and slabs, PickBlock from a camera looking down on the house, and
 * CaptureFrame from a shown control. Every palette entry gets the same grey, so picking depends
 * only on geometry.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class FlyViewTests {
    [Fact]
    public void OpacityHidesMarkersAndThinsGlass() {
        Assert.Equal(0f, FlyView.Opacity("minecraft:structure_void"));
        Assert.Equal(0f, FlyView.Opacity("minecraft:light[level=15]"));
        float glass = FlyView.Opacity("minecraft:red_stained_glass_pane[east=true]");
        Assert.True(glass > 0 && glass < 1);
        Assert.Equal(1f, FlyView.Opacity("minecraft:stone"));
    }

    [Fact]
    public void FilledFollowsStairAndSlabHalves() {
        // Filled takes 0 or 1 per axis to name a half-block cell. For a bottom stair facing north,
        // the whole lower layer is filled, but the upper layer is filled only at z = 0.
        var stairs = BlockPlacement.Read("minecraft:oak_stairs[facing=north,half=bottom,shape=straight]");
        Assert.True(FlyView.Filled(stairs, 1, 0, 1));
        Assert.True(FlyView.Filled(stairs, 0, 1, 0)); Assert.False(FlyView.Filled(stairs, 0, 1, 1));
        var upside = BlockPlacement.Read("minecraft:oak_stairs[facing=north,half=top,shape=straight]");
        Assert.True(FlyView.Filled(upside, 0, 1, 1)); Assert.False(FlyView.Filled(upside, 0, 0, 1));
        Assert.False(FlyView.Filled(BlockPlacement.Read("minecraft:oak_slab[type=top]"), 0, 0, 0));
        Assert.True(FlyView.Filled(BlockPlacement.Read("minecraft:oak_slab[type=double]"), 1, 0, 1));
        Assert.True(FlyView.Filled(BlockPlacement.Read("minecraft:stone"), 0, 1, 0));
    }

    /// <summary>
    /// The camera sits 30 above the centre of the 5 x 5 house (x = z = 2.5), with pitch just short
    /// of -90. This makes the view centre (100, 100) look down the middle column.
    /// </summary>
    static FlyView LookingDown(Build b, int mode, int layer) {
        var fly = new FlyView { Size = new Size(200, 200) };
        fly.SetScene(b, b.Palette.Select(p => Color.Gray).ToArray(), mode, layer);
        fly.Camera = new CameraData { X = 2.5, Y = 30, Z = 2.5, Yaw = 0, Pitch = -89.9 };
        return fly;
    }

    [Fact]
    public void PickFindsTheTopVisibleCellForTheMode() {
        Build b = Build.Load(TestInputs.HouseSchem(TestInputs.Folder()));
        int x, y, z;
        // Mode 3 with layer 0 reaches the log at (2, 2, 2), the highest cell in that column.
        Assert.True(LookingDown(b, 3, 0).PickBlock(new Point(100, 100), out x, out y, out z));
        Assert.Equal(new[] { 2, 2, 2 }, new[] { x, y, z });
        Assert.True(LookingDown(b, 1, 0).PickBlock(new Point(100, 100), out x, out y, out z));
        Assert.Equal(0, y);
        Assert.True(LookingDown(b, 2, 1).PickBlock(new Point(100, 100), out x, out y, out z));
        Assert.Equal(0, y);
        // Within this clip, the centre column holds only floor stone, because (2, 1, 2) is air
        // inside the walls, so the pick lands on y = 0.
        b.Clip = new BuildSection { X0 = 0, X1 = 4, Y0 = 0, Y1 = 1, Z0 = 0, Z1 = 4 };
        Assert.True(LookingDown(b, 3, 0).PickBlock(new Point(100, 100), out x, out y, out z));
        Assert.Equal(0, y);
        Assert.False(LookingDown(b, 3, 0).PickBlock(new Point(2, 2), out x, out y, out z));
    }

    [Fact]
    public void CaptureShowsTheBuildInTheMiddleOfTheFrame() {
        // All 27 cells use palette index 1, making a solid 3 x 3 x 3 red cube.
        var data = Enumerable.Repeat(1, 27).ToArray();
        var b = new Build { W = 3, H = 3, L = 3, Data = data, Palette = new[] { "minecraft:air", "minecraft:red_wool" }, Air = new[] { true, false }, Key = "cube" };
        using (var form = new Form { ClientSize = new Size(320, 240) }) {
            var fly = new FlyView { Dock = DockStyle.Fill };
            form.Controls.Add(fly); form.Show(); Application.DoEvents();
            fly.ConfigureTextures(b, null, null, null);
            fly.SetScene(b, new[] { Color.Black, Color.FromArgb(220, 30, 30) }, 3, 0);
            // Waits at most 50 x 20 ms, about one second, and pumps messages so the view can
            // become Ready.
            for (int i = 0; i < 50 && !fly.Ready; i++) { System.Threading.Thread.Sleep(20); Application.DoEvents(); }
            using (Bitmap frame = fly.CaptureFrame()) {
                Assert.Equal(fly.ClientSize, frame.Size);
                Color middle = frame.GetPixel(frame.Width / 2, frame.Height / 2), corner = frame.GetPixel(2, 2);
                Assert.True(middle.R > 120 && middle.G < 60, "middle " + middle);
                // Only RGB is compared; the alpha byte is masked off.
                Assert.Equal(StudioTheme.Canvas.ToArgb() & 0xffffff, corner.ToArgb() & 0xffffff);
            }
        }
    }
}
