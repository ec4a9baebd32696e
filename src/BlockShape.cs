using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

/// <summary>A box inside the unit cell: corner X, Y, Z and size W, H, D, all in 0..1.</summary>
class ShapeBox {
    public float X, Y, Z, W, H, D;
    public ShapeBox(float x, float y, float z, float w, float h, float d) { X = x; Y = y; Z = z; W = w; H = h; D = d; }
}

/// <summary>
/// The solid parts of a partial block read from its state. Boxes null means a full cube; Kind names
/// the family ("pane", "fence", "wall", "carpet", "snow", "web", ...), "" for a plain block.
/// </summary>
class BlockShape {
    public string Kind = "";
    public ShapeBox[] Boxes;
    public bool Partial { get { return Boxes != null || Kind == "web"; } }

    public static BlockShape Read(string state) {
        var s = new BlockShape();
        if (string.IsNullOrEmpty(state)) return s;
        string name = state.Split('[')[0].ToLowerInvariant(); name = name.Substring(name.IndexOf(':') + 1);
        var p = new Dictionary<string, string>();
        int bracket = state.IndexOf('[');
        if (bracket >= 0) foreach (string pair in state.Substring(bracket + 1).TrimEnd(']').Split(',')) { int e = pair.IndexOf('='); if (e > 0) p[pair.Substring(0, e)] = pair.Substring(e + 1); }
        // A side counts as joined when its property is anything but "false"/"none" (walls use low/tall).
        Func<string, bool> side = d => p.ContainsKey(d) && p[d] != "false" && p[d] != "none";
        if (name == "cobweb") { s.Kind = "web"; return s; }
        if (name.EndsWith("_carpet") || name == "moss_carpet") { s.Kind = "carpet"; s.Boxes = new[] { new ShapeBox(0, 0, 0, 1, 1 / 16f, 1) }; return s; }
        if (name == "snow") { int layers; if (!p.ContainsKey("layers") || !int.TryParse(p["layers"], out layers)) layers = 1; s.Kind = "snow"; s.Boxes = new[] { new ShapeBox(0, 0, 0, 1, Math.Max(1, Math.Min(8, layers)) / 8f, 1) }; return s; }
        if (name.EndsWith("_pressure_plate")) { s.Kind = "plate"; s.Boxes = new[] { new ShapeBox(1 / 16f, 0, 1 / 16f, 14 / 16f, 1 / 16f, 14 / 16f) }; return s; }
        if (name.EndsWith("glass_pane") || name == "iron_bars") { s.Kind = "pane"; s.Boxes = Joined(7 / 16f, 1, 1, side); return s; }
        if (name.EndsWith("_fence")) { s.Kind = "fence"; s.Boxes = Joined(6 / 16f, 1, 15 / 16f, side, 7 / 16f); return s; }
        if (name.EndsWith("_wall") && !name.EndsWith("_wall_sign") && !name.EndsWith("_wall_banner") && !name.EndsWith("_wall_torch") && !name.EndsWith("_wall_head") && !name.EndsWith("_wall_skull") && !name.EndsWith("_wall_fan")) { s.Kind = "wall"; s.Boxes = Joined(4 / 16f, 1, 14 / 16f, side, 5 / 16f); return s; }
        if (name == "chain") { s.Kind = "chain"; s.Boxes = new[] { new ShapeBox(6.5f / 16, 0, 6.5f / 16, 3 / 16f, 1, 3 / 16f) }; return s; }
        return s;
    }

    /// <summary>A centre post of the given inset, plus an arm to each joined side (arms may be narrower).</summary>
    static ShapeBox[] Joined(float inset, float postHeight, float armHeight, Func<string, bool> side, float armInset = -1) {
        if (armInset < 0) armInset = inset;
        float w = 1 - 2 * inset, aw = 1 - 2 * armInset;
        var boxes = new List<ShapeBox> { new ShapeBox(inset, 0, inset, w, postHeight, w) };
        if (side("north")) boxes.Add(new ShapeBox(armInset, 0, 0, aw, armHeight, inset));
        if (side("south")) boxes.Add(new ShapeBox(armInset, 0, 1 - inset, aw, armHeight, inset));
        if (side("west")) boxes.Add(new ShapeBox(0, 0, armInset, inset, armHeight, aw));
        if (side("east")) boxes.Add(new ShapeBox(1 - inset, 0, armInset, inset, armHeight, aw));
        return boxes.ToArray();
    }

    /// <summary>The box seen from above (x right, z down) in cell fractions, turned as BlockPlacement.RotatePlanPoint turns points.</summary>
    public static RectangleF Footprint(ShapeBox box, int rotation) {
        PointF a = BlockPlacement.RotatePlanPoint(new PointF(box.X, box.Z), rotation), c = BlockPlacement.RotatePlanPoint(new PointF(box.X + box.W, box.Z + box.D), rotation);
        return RectangleF.FromLTRB(Math.Min(a.X, c.X), Math.Min(a.Y, c.Y), Math.Max(a.X, c.X), Math.Max(a.Y, c.Y));
    }
}

/// <summary>Poses shared Hytale models from a Minecraft source state; the cached input models are never changed.</summary>
static class ModelPlacement {
    static ModelQuad[] Map(ModelQuad[] model, Func<float[], float[]> move) {
        return model.Select(q => { var r = new ModelQuad { Points = (float[])q.Points.Clone(), UV = (float[])q.UV.Clone(), DoubleSided = q.DoubleSided };
            for (int i = 0; i < 4; i++) { float[] v = move(new[] { r.Points[i * 3], r.Points[i * 3 + 1], r.Points[i * 3 + 2] }); r.Points[i * 3] = v[0]; r.Points[i * 3 + 1] = v[1]; r.Points[i * 3 + 2] = v[2]; }
            return r; }).ToArray();
    }
    static string Property(string state, string key) { int at = state.IndexOf(key + "=", StringComparison.Ordinal); return at < 0 ? "" : state.Substring(at + key.Length + 1).Split(',', ']')[0]; }

    /// <summary>
    /// A closed trapdoor lies on the floor, or against the ceiling for half=top. An open one stands
    /// against the side opposite its facing (facing north: the south side).
    /// </summary>
    public static ModelQuad[] Trapdoor(ModelQuad[] model, string state) {
        if (model == null) return null;
        state = state ?? "";
        float top = model.SelectMany(q => Enumerable.Range(0, 4).Select(i => q.Points[i * 3 + 1])).Max();
        int turns = Math.Max(0, Array.IndexOf(new[] { "north", "east", "south", "west" }, Property(state, "facing")));
        bool open = Property(state, "open") == "true", upper = Property(state, "half") == "top";
        return Map(model, v => {
            float x = v[0], y = v[1], z = v[2];
            if (open) { float t = y; y = z; z = 1 - t; }
            else if (upper) y += 1 - top;
            Quarter(ref x, ref z, turns);
            return new[] { x, y, z };
        });
    }
    /// <summary>Quarter turns clockwise seen from above, about the cell centre: the south side goes to the west side.</summary>
    static void Quarter(ref float x, ref float z, int turns) { for (int c = 0; c < turns; c++) { float t = x; x = 1 - z; z = t; } }
    /// <summary>A turned copy of the model, as an unposed model follows its block's facing.</summary>
    public static ModelQuad[] Turn(ModelQuad[] model, int turns) { return Map(model, v => { Quarter(ref v[0], ref v[2], turns); return v; }); }

    /// <summary>A thin fan rising from the south wall toward the north, for dead_*_coral_wall_fan.</summary>
    public static ModelQuad[] DeadWallCoral(string state) {
        string name = (state ?? "").Split('[')[0];
        if (!name.Contains("dead_") || !name.EndsWith("_coral_wall_fan")) return null;
        return new[] { new ModelQuad { Points = new[] { 0f, .7f, .35f, 1f, .7f, .35f, 1f, .3f, 1f, 0f, .3f, 1f }, UV = new[] { 0f, 0f, 1f, 0f, 1f, 1f, 0f, 1f }, DoubleSided = true } };
    }
}

/// <summary>
/// A measure between two plan cells: Apart steps along the grid, Span counting both ends, Between
/// the cells strictly between, Direct the straight-line distance.
/// </summary>
class BlockDistance {
    public bool Aligned; public int Span, DX, DZ, Apart, Between; public double Direct;
    public static BlockDistance From(Point a, Point b) {
        int dx = Math.Abs(b.X - a.X), dz = Math.Abs(b.Y - a.Y);
        return new BlockDistance { DX = dx, DZ = dz, Aligned = dx == 0 || dz == 0, Apart = dx + dz, Span = dx + dz + 1, Between = Math.Max(0, dx + dz - 1), Direct = Math.Sqrt((double)dx * dx + (double)dz * dz) };
    }
}
