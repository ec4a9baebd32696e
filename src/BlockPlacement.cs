/*
 * Parses a block state such as "name[key=value,...]" into a kind (stairs, slab, planks or plain
 * block), a compass direction, a half position and a stair shape, then derives display text and
 * plan geometry from them. Read fills the fields once; Badge and Description turn them into
 * labels, StairTreadFilled decides which quarters of a stair's tread are drawn, and PlanArrow
 * builds a small rotated arrow for a plan view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

class BlockPlacement
{
    public string Kind = "block";
    public string BaseName, Facing = "", Position = "", Shape = "";
    public int Direction = -1;

    /// <summary>
    /// Example: "oak_stairs[facing=east,half=top,shape=inner_left]" gives BaseName "oak_stairs",
    /// Kind "stairs", Direction 1, Position "upside down" and Shape "inner left". Empty input
    /// returns the defaults with BaseName null.
    /// </summary>
    public static BlockPlacement Read(string state)
    {
    var p = new BlockPlacement();
        if (string.IsNullOrEmpty(state)) return p;
        int bracket = state.IndexOf('[');
        p.BaseName = bracket < 0 ? state : state.Substring(0, bracket);
        var properties = new Dictionary<string, string>();
        if (bracket >= 0)
            foreach (var pair in state.Substring(bracket + 1).TrimEnd(']').Split(','))
            {
                int e = pair.IndexOf('=');
                // Pairs without '=' or with an empty key are ignored, and a repeated key keeps its
                // last value.
                if (e > 0) properties[pair.Substring(0, e)] = pair.Substring(e + 1);
            }
        string facing, half, type;
        if (properties.TryGetValue("facing", out facing))
        {
            p.Facing = facing;
            // Directions are indexed clockwise from north; any other facing value leaves Direction
            // at -1.
            p.Direction = Array.IndexOf(new[] { "north", "east", "south", "west" }, facing);
        }
        if (properties.TryGetValue("shape", out string shapeText)) p.Shape = shapeText.Replace('_', ' ');
        if (p.BaseName.EndsWith("_stairs"))
        {
            p.Kind = "stairs"; p.Position = properties.TryGetValue("half", out half) ? half == "top" ? "upside down" : half == "bottom" ? "normal" : "unknown" : "unknown";
        }
        else if (p.BaseName.EndsWith("_slab"))
        {
            p.Kind = "slab"; p.Position = properties.TryGetValue("type", out type) && (type == "top" || type == "bottom" || type == "double") ? type : "unknown";
        }
        else if (p.BaseName.EndsWith("_planks")) p.Kind = "planks";
        return p;
    }

    public string Badge { get { return Kind == "stairs" ? (Position == "upside down" ? "U" : Position == "normal" ? "N" : "?") : Kind == "slab" ? (Position == "top" ? "T" : Position == "bottom" ? "B" : Position == "double" ? "D" : "?") : ""; } }
    public string Description
    {
        get
        {
            if (Kind == "stairs") return "STAIRS  ·  " + (Direction < 0 ? "STEP DIRECTION UNKNOWN" : "SMALLER STEP " + new[]{"NORTH","EAST","SOUTH","WEST"}[SmallerStepDirection]) + "  ·  " + Position.ToUpperInvariant() + (Position == "upside down" ? " (step underneath)" : "") + (Shape != "" ? "  ·  " + Shape : "");
            if (Kind == "slab") return "SLAB  ·  " + (Position == "double" ? "DOUBLE / FULL HEIGHT" : Position.ToUpperInvariant() + " HALF");
            if (Kind == "planks") return "PLANKS  ·  FULL BLOCK (no top/bottom half)";
            return Facing == "" ? "FULL BLOCK" : "FACING  ·  " + Facing.ToUpperInvariant();
        }
    }

    /// <summary>
    /// Double modulo keeps negative rotations in range: Direction 0 with rotation -1 gives (-1 + 4)
    /// % 4 = 3.
    /// </summary>
    public int ViewDirection(int rotation) { return Direction < 0 ? -1 : ((Direction + rotation) % 4 + 4) % 4; }
    /// <summary>
    /// The smaller step lies opposite the facing, so north (0) gives south (2).
    /// </summary>
    public int SmallerStepDirection { get { return Direction < 0 ? -1 : (Direction + 2) % 4; } }

    // Straight stair: the half on the facing side of the 2x2 tread is filled. Inner adds one
    // quadrant, outer removes one. Returns TRUE for drawn tread cells and FALSE for empty cells.
    public bool StairTreadFilled(int x, int z)
    {
        int d = Direction < 0 ? 0 : Direction;
        bool behind = DirectionHalf(d, x, z);
        if (Shape == "straight" || Shape == "") return behind;
        // Left shapes take the side counter-clockwise from the facing, right shapes the clockwise
        // one. Facing north, outer_right: behind is z == 0 and the side east is x == 1, so only
        // cell (1,0) is filled; inner_left unites z == 0 with x == 0, filling three cells.
        int side = (d + (Shape.EndsWith("left") ? 3 : 1)) % 4;
        bool corner = DirectionHalf(side, x, z);
        return Shape.StartsWith("inner") ? (behind || corner) : (behind && corner);
    }
    /// <summary>
    /// Cells are 0 or 1 on each axis, with z growing toward the south.
    /// </summary>
    static bool DirectionHalf(int d, int x, int z) { return d == 0 ? z == 0 : d == 1 ? x == 1 : d == 2 ? z == 1 : x == 0; }
    static PointF DirectionVector(int d) { return new PointF(d == 1 ? 1 : d == 3 ? -1 : 0, d == 2 ? 1 : d == 0 ? -1 : 0); }
    /// <summary>
    /// Quarter turns about the centre of the unit square; case 1 moves (1,0) to (1,1).
    /// </summary>
    public static PointF RotatePlanPoint(PointF p, int rotation) { switch (((rotation % 4)+4)%4) { case 1: return new PointF(1 - p.Y, p.X); case 2: return new PointF(1 - p.X, 1 - p.Y); case 3: return new PointF(p.Y, 1 - p.X); default: return p; } }
    // Compact 2D arrow for the four smaller-step compass cases. Diagonal corners use +/-0.25.
    public PointF[] PlanArrow(RectangleF rect, int rotation)
    {
        if (Kind != "stairs" || Direction < 0) return null;
        PointF m = DirectionVector(SmallerStepDirection), corner = new PointF(0.5f, 0.5f), perp;
        if (Shape.StartsWith("outer") || Shape.StartsWith("inner"))
        {
            perp = DirectionVector((Direction + (Shape.EndsWith("left") ? 3 : 1)) % 4);
            float s = Shape.StartsWith("inner") ? -0.25f : 0.25f;
            corner.X += perp.X * s; corner.Y += perp.Y * s;
        }
        // Tail, tip and two barbs: facing north and straight gives tail (0.5,0.28), tip (0.5,0.75)
        // and barbs (0.38,0.58) and (0.62,0.58), all later rotated and scaled into rect.
        var points = new[] { new PointF(corner.X - m.X*.22f, corner.Y - m.Y*.22f), new PointF(corner.X + m.X*.25f, corner.Y + m.Y*.25f),
            new PointF(corner.X + m.X*.08f - m.Y*.12f, corner.Y + m.Y*.08f + m.X*.12f), new PointF(corner.X + m.X*.08f + m.Y*.12f, corner.Y + m.Y*.08f - m.X*.12f) };
        for (int i = 0; i < points.Length; i++) { PointF p = RotatePlanPoint(points[i], rotation); points[i] = new PointF(rect.X + p.X * rect.Width, rect.Y + p.Y * rect.Height); }
        return points;
    }
}
