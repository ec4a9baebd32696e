/*
 * Checks the geometry helpers. BlockShape turns block states into sub-block boxes, and Footprint
 * must agree with RotatePlanPoint for every quarter turn. BlockDistance counts spans between grid
 * points, ModelPlacement poses trapdoor quads from their state, and the upside-down stair picker
 * art is sampled to check draw order.
 */
using System.Drawing;
using System.Linq;
using Xunit;

public class ShapeTests {
    [Fact]
    public void ReadsPartialShapesFromBlockStates() {
        // With east and west set, the pane gets three boxes, two of which are thinner than half a
        // block and touch x = 0 and x = 1.
        var pane = BlockShape.Read("minecraft:glass_pane[east=true,north=false,south=false,west=true]");
        Assert.Equal("pane", pane.Kind); Assert.Equal(3, pane.Boxes.Length);
        Assert.Contains(pane.Boxes, b => b.X == 0 && b.W < .5f); Assert.Contains(pane.Boxes, b => b.X + b.W == 1 && b.W < .5f);
        var fence = BlockShape.Read("minecraft:oak_fence[north=true]");
        Assert.Equal(2, fence.Boxes.Length); Assert.Contains(fence.Boxes, b => b.Z == 0 && b.D < .5f);
        var carpet = BlockShape.Read("minecraft:red_carpet");
        Assert.True(carpet.Partial); Assert.True(carpet.Boxes.Single().H < .1f);
        var stone = BlockShape.Read("minecraft:stone");
        Assert.Null(stone.Boxes); Assert.False(stone.Partial);
        Assert.Equal(.5f, BlockShape.Read("minecraft:snow[layers=4]").Boxes.Single().H);
    }

    [Fact]
    public void FootprintTurnsAsPlanPointsTurn() {
        // The box spans x .1 to .4 and z .2 to .6, so its plan corners are (.1, .2) and (.4, .6).
        // For each turn, the footprint must bound those rotated corners, with a width of .3 on
        // even turns and .4 on odd turns.
        var box = new ShapeBox(.1f, 0, .2f, .3f, 1, .4f);
        for (int r = 0; r < 4; r++) {
            PointF a = BlockPlacement.RotatePlanPoint(new PointF(.1f, .2f), r), c = BlockPlacement.RotatePlanPoint(new PointF(.4f, .6f), r);
            RectangleF f = BlockShape.Footprint(box, r);
            Assert.Equal(System.Math.Min(a.X, c.X), f.Left, 4); Assert.Equal(System.Math.Max(a.Y, c.Y), f.Bottom, 4);
            Assert.Equal(r % 2 == 0 ? .3f : .4f, f.Width, 4);
        }
    }

    [Fact]
    public void MeasuresSpansIncludingBothEnds() {
        // From x = 2 to x = 6, Span 5 counts both ends, Apart 4 counts the steps and Between 3
        // counts the cells strictly inside.
        var line = BlockDistance.From(new Point(2, 5), new Point(6, 5));
        Assert.True(line.Aligned); Assert.Equal(5, line.Span); Assert.Equal(4, line.Apart); Assert.Equal(3, line.Between);
        // This is a 3-4-5 triangle: Direct is the straight length 5, and Apart is the grid
        // distance 3 + 4 = 7.
        var diagonal = BlockDistance.From(new Point(0, 0), new Point(3, 4));
        Assert.False(diagonal.Aligned); Assert.Equal(5.0, diagonal.Direct, 6); Assert.Equal(7, diagonal.Apart);
        Assert.Equal(0, BlockDistance.From(new Point(1, 1), new Point(1, 1)).Between);
    }

    [Fact]
    public void PosesTrapdoorsFromTheirState() {
        // A single flat quad at y = .2, stored as x, y, z per corner, so Points[1] is the first
        // corner's y and Points[2] is its z.
        var slab = new[] { new ModelQuad { Points = new[] { 0f, .2f, 0f, 1f, .2f, 0f, 1f, .2f, 1f, 0f, .2f, 1f }, UV = new float[8] } };
        Assert.Equal(1f, ModelPlacement.Trapdoor(slab, "minecraft:oak_trapdoor[half=top,open=false]")[0].Points[1], 4);
        var open = ModelPlacement.Trapdoor(slab, "minecraft:oak_trapdoor[facing=north,open=true]")[0].Points;
        // The source quad still reads .2, so Trapdoor poses the quad without changing its input.
        Assert.Equal(.8f, open[2], 4); Assert.Equal(.2f, slab[0].Points[1], 4);
        Assert.Null(ModelPlacement.Trapdoor(null, "minecraft:oak_trapdoor"));
        Assert.NotNull(ModelPlacement.DeadWallCoral("minecraft:dead_brain_coral_wall_fan[facing=north]"));
        Assert.Null(ModelPlacement.DeadWallCoral("minecraft:brain_coral_wall_fan"));
    }

    [Fact]
    public void UpsideDownStairsPreviewDrawsTheBaseOverTheStep() {
        // (103,118) lies on the upper base's front face where the step's hidden top face sits
        // behind it; (70,100) lies on that front face alone.
        using (Bitmap art = BlockPickerArt.Source("minecraft:oak_stairs[facing=north,half=top]", null))
            Assert.Equal(art.GetPixel(70, 100), art.GetPixel(103, 118));
    }
}
