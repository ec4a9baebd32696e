/*
 * Finds groups of flat block indices in a Build for selection, and defines the small controls and
 * data types around them. Each search returns a HashSet of indices laid out as x + z*W + y*W*L.
 * When an input is too large or a search passes a fixed cap, it throws InvalidOperationException
 * with a message meant for the user. MaterialRibbon draws a scrollable row of material chips and
 * reports clicks through Pick. VerticalLayerSlider reports a layer value through Changed.
 * NativeRotation reads a rotation number from a block state string and turns model quads by
 * quarter turns about the cell centre.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

static class BuildSelection {
    /// <summary>
    /// Finds every placement of a 3D section in the build. All cells, including non-solid ones,
    /// must match, but only solid cells enter the result. The section's own position also matches,
    /// so its blocks are always included.
    /// </summary>
    public static HashSet<int> VolumePattern(Build b, BuildSection pattern) {
        int width = pattern.X1 - pattern.X0 + 1, height = pattern.Y1 - pattern.Y0 + 1, length = pattern.Z1 - pattern.Z0 + 1;
        // The long cast keeps the product from overflowing before it is compared with the
        // 32,768-cell limit.
        if ((long)width * height * length > 32768) throw new InvalidOperationException("Choose a pattern section containing at most 32,768 cells.");
        var cells = new List<KeyValuePair<int, int>>();
        // Each key is the cell's offset from a placement's start index. For example, with W=10 and
        // L=20, the cell x=1, y=1, z=2 gets 1 + 2*10 + 1*200 = 221.
        for (int y = 0; y < height; y++)
            for (int z = 0; z < length; z++)
                for (int x = 0; x < width; x++)
                    cells.Add(new KeyValuePair<int, int>(x + z * b.W + y * b.W * b.L, b.At(pattern.X0 + x, pattern.Y0 + y, pattern.Z0 + z)));
        var anchors = cells.Where(c => b.Solid(c.Value)).ToArray();
        if (anchors.Length == 0) throw new InvalidOperationException("The pattern section contains no blocks.");
        // Counts how often each palette id occurs in Data, so every id in Data must be below
        // Palette.Length.
        var frequency = new int[b.Palette.Length]; foreach (var id in b.Data) frequency[id]++;
        // Uses the solid cell with the rarest material as the anchor, so the check at the next
        // loop rejects most placements with a single read.
        var anchor = anchors.OrderBy(c => frequency[c.Value]).First();
        var result = new HashSet<int>(); long comparisons = 0; int matches = 0;
        // Start positions stop where the section still fits inside W, L and H, so start + offset
        // never leaves Data.
        for (int y = 0; y + height <= b.H; y++)
            for (int z = 0; z + length <= b.L; z++)
                for (int x = 0; x + width <= b.W; x++) {
                    int start = x + z * b.W + y * b.W * b.L;
                    if (b.Data[start + anchor.Key] != anchor.Value) continue;
                    bool same = true;
                    // The comparison counter runs across all placements, so a common pattern stops
                    // the whole search once it passes 200 million comparisons.
                    foreach (var c in cells) { if (++comparisons > 200000000) throw new InvalidOperationException("Choose a more distinctive pattern or a smaller schematic."); if (b.Data[start + c.Key] != c.Value) { same = false; break; } }
                    if (!same) continue;
                    if (++matches > 10000) throw new InvalidOperationException("Too many repeated blocks. Choose a more distinctive pattern.");
                    foreach (var c in anchors) result.Add(start + c.Key);
                    if (result.Count > 250000) throw new InvalidOperationException("Too many repeated blocks. Choose a more distinctive pattern.");
                }
        return result;
    }

    /// <summary>
    /// Flood-fills breadth-first from start. An out-of-range or non-solid start gives an empty set.
    /// Result also serves as the visited set, so no cell is queued twice.
    /// </summary>
    public static HashSet<int> Connected(Build b, int start, bool volume, BuildSection scope) {
        var result = new HashSet<int>(); if (start < 0 || start >= b.Data.Length || !b.Solid(b.Data[start])) return result;
        // The family is the palette text before the first '['. Entries that differ only in their
        // bracketed part count as the same material, and null entries never do.
        int material = b.Data[start]; string family = b.Palette[material].Split('[')[0];
        bool[] usable = b.Palette.Select(s => s != null && s.Split('[')[0] == family).ToArray();
        var q = new Queue<int>(); result.Add(start); q.Enqueue(start);
        while (q.Count > 0) {
            // Decodes the flat index. For example, with W=10 and L=20, i=245 gives x=5, y=1 and
            // z=24%20=4.
            int i = q.Dequeue(), x = i % b.W, y = i / (b.W * b.L), z = i / b.W % b.L;
            // A value of -1 marks a side that falls off the grid. Up and down neighbours are only
            // used when volume is set, so otherwise the fill stays on the start layer.
            int[] ns = new[] { x > 0 ? i - 1 : -1, x < b.W - 1 ? i + 1 : -1, z > 0 ? i - b.W : -1, z < b.L - 1 ? i + b.W : -1, volume && y > 0 ? i - b.W * b.L : -1, volume && y < b.H - 1 ? i + b.W * b.L : -1 };
            foreach (int n in ns) if (n >= 0 && usable[b.Data[n]] && !result.Contains(n) && (scope == null || scope.Contains(n % b.W, n / (b.W * b.L), n / b.W % b.L))) { result.Add(n); q.Enqueue(n); if (result.Count > 250000) throw new InvalidOperationException("This connected group exceeds 250,000 blocks. Select a section or use this-layer selection."); }
        }
        return result;
    }

    /// <summary>
    /// Takes a flat pattern from layer y between corners a and c, using Point.Y as z. It searches
    /// every layer of the scope, or the whole height, not only layer y.
    /// </summary>
    public static HashSet<int> Pattern(Build b, int y, Point a, Point c, BuildSection scope) {
        // For example, a=(5,2) and c=(3,4) give x0=3, z0=2 and a 3 by 3 pattern.
        int x0 = Math.Min(a.X, c.X), z0 = Math.Min(a.Y, c.Y), pw = Math.Abs(a.X - c.X) + 1, pl = Math.Abs(a.Y - c.Y) + 1;
        if (pw * pl > 4096) throw new InvalidOperationException("Choose a pattern of at most 4,096 cells."); 
        var offsets = new List<int>(); var values = new List<int>(); int anchor = -1;
        for (int z = 0; z < pl; z++) for (int x = 0; x < pw; x++) {
                int value = b.At(x0 + x, y, z0 + z);
                offsets.Add(x + z * b.W); values.Add(value);
                // The anchor is the first solid cell in row order. A pattern with no solid cell is
                // rejected below.
                if (anchor < 0 && b.Solid(value)) anchor = values.Count - 1;
            }
        if (anchor < 0) throw new InvalidOperationException("The pattern must contain at least one block.");
        // ax and az recover the anchor's column and row, so ax + az*W equals offsets[anchor].
        int ax = anchor % pw, az = anchor / pw; var result = new HashSet<int>(); int matches = 0; long comparisons = 0;
        // A scope limits the layers to Y0..Y1. It also limits the start x and z, here stepped by
        // y0, so the pattern's far edge stays within X1 and Z1.
        for (int sy = scope == null ? 0 : scope.Y0; sy <= (scope == null ? b.H - 1 : scope.Y1); sy++)
            for (int y0 = scope == null ? 0 : scope.Z0; y0 + pl - 1 <= (scope == null ? b.L - 1 : scope.Z1); y0++)
                for (int x = scope == null ? 0 : scope.X0; x + pw - 1 <= (scope == null ? b.W - 1 : scope.X1); x++) {
                    int start = x + y0 * b.W + sy * b.W * b.L;
                    if (b.Data[start + ax + az * b.W] != values[anchor]) continue;
                    bool same = true;
                    for (int i = 0; i < values.Count; i++) { if (++comparisons > 200000000) throw new InvalidOperationException("This pattern is too common to search efficiently. Choose a smaller section or a more distinctive pattern."); if (b.Data[start + offsets[i]] != values[i]) { same = false; break; } }
                    if (!same) continue;
                    if (++matches > 10000) throw new InvalidOperationException("Too many pattern matches. Choose a larger pattern or a smaller section.");
                    // As in VolumePattern, non-solid pattern cells must match but are not
                    // selected.
                    for (int i = 0; i < values.Count; i++) if (b.Solid(values[i])) result.Add(start + offsets[i]);
                    if (result.Count > 250000) throw new InvalidOperationException("Too many pattern matches. Choose a larger pattern or a smaller section.");
                }
        return result;
    }
}

/// <summary>
/// Format defaults to 1; Mappings pairs strings as keys and values.
/// </summary>
class ReplacementPreset { public int Format = 1; public Dictionary<string, string> Mappings = new Dictionary<string, string>(); }

class MaterialChip { public int Id, Need, Have; public string Name; public Image Image; public Color Color; }
/// <summary>
/// Scrolls chips horizontally by a pixel offset. Hit rectangles and the content width come from the
/// last paint, so clicks and scroll limits follow what was drawn.
/// </summary>
class MaterialRibbon : Control {
    public List<MaterialChip> Items = new List<MaterialChip>();
    /// <summary>
    /// Holds a chip Id, not a list index, and is compared with chip.Id when painting. A value of -1
    /// selects nothing.
    /// </summary>
    public int Selected = -1;
    private int offset, total, hovered = -1;
    public Action<int, bool> Pick;
    private List<KeyValuePair<Rectangle, int>> hit = new List<KeyValuePair<Rectangle, int>>();
    public MaterialRibbon() { Height = 62; DoubleBuffered = true; BackColor = StudioTheme.Card; Cursor = Cursors.Hand; }
    /// <summary>
    /// Clamps offset to 0..total-Width. For example, with 387 pixels of content and Width 300,
    /// offset stays within 0..87.
    /// </summary>
    public void Scroll(int amount) { offset = Math.Max(0, Math.Min(Math.Max(0, total - Width), offset + amount)); Invalidate(); }
    /// <summary>
    /// Each wheel notch moves 220 pixels, and wheeling up scrolls back toward the first chip.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { Scroll(-Math.Sign(e.Delta) * 220); base.OnMouseWheel(e); }
    /// <summary>
    /// Pick's second argument is true for a right click. The first hit rectangle containing the
    /// point wins.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); foreach (var r in hit) if (r.Key.Contains(e.Location)) { Selected = r.Value; Invalidate(); if (Pick != null) Pick(r.Value, e.Button == MouseButtons.Right); break; } }
    /// <summary>
    /// A double click always passes true, whichever button was used.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e) { base.OnMouseDoubleClick(e); foreach (var r in hit) if (r.Key.Contains(e.Location) && Pick != null) { Pick(r.Value, true); break; } }
    /// <summary>
    /// The hint is only rebound when the hovered Id changes. Empty space gives the general ribbon
    /// hint.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); int id=-1; foreach(var r in hit) if(r.Key.Contains(e.Location)){id=r.Value;break;} if(id==hovered)return; hovered=id; var chip=Items.FirstOrDefault(c=>c.Id==id); ControlHelp.Bind(this,chip==null?"Materials needed for this layer or build. Scroll to see more.":chip.Name+" · "+chip.Have.ToString("N0")+" / "+chip.Need.ToString("N0")+" collected. Right-click to mark collected, change the amount, or choose a replacement."); }
    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics; g.Clear(BackColor); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; hit.Clear();
        int x = 8 - offset; using (var small = new Font("Segoe UI", 9, FontStyle.Bold)) {
            foreach (var chip in Items) {
                // Width is the text width plus 82, kept between 165 and 290. A 40-pixel name gives
                // 165, and longer names are cut with an ellipsis.
                int w = Math.Min(290, Math.Max(165, TextRenderer.MeasureText(chip.Name, small).Width + 82));
                Rectangle r = new Rectangle(x, 8, w, Height - 16);
                // Only chips that overlap the visible area are drawn and given hit rectangles, but
                // x advances for every chip.
                if (r.Right >= 0 && r.Left < Width) {
                    using (var p = StudioTheme.Round(r, 9)) { using (var fill = new SolidBrush(chip.Id == Selected ? Color.FromArgb(33, 67, 64) : Color.FromArgb(28, 37, 44))) using (var pen = new Pen(chip.Id == Selected ? StudioTheme.Accent : StudioTheme.Border)) { g.FillPath(fill, p); g.DrawPath(pen, p); } }
                    if (chip.Image != null) g.DrawImage(chip.Image, new Rectangle(x + 9, 14, 32, 32)); else using (var b = new SolidBrush(chip.Color)) g.FillRectangle(b, x + 12, 20, 22, 22);
                    TextRenderer.DrawText(g, chip.Name, small, new Rectangle(x + 49, 13, w - 55, 18), StudioTheme.Text, TextFormatFlags.EndEllipsis);
                    TextRenderer.DrawText(g, (chip.Have >= chip.Need ? "✓ " : "") + chip.Have.ToString("N0") + " / " + chip.Need.ToString("N0") + " collected", Font, new Rectangle(x + 49, 31, w - 55, 17), StudioTheme.Muted, TextFormatFlags.EndEllipsis);
                    hit.Add(new KeyValuePair<Rectangle, int>(r, chip.Id));
                }
                x += w + 7;
            }
        }
        // Adding offset back gives the full content width: the 8-pixel lead plus each chip's width
        // and 7-pixel gap.
        total = x + offset;
    }
}
/// <summary>
/// Never assigns Value itself; the owner must set Value and repaint in response to Changed.
/// </summary>
class VerticalLayerSlider : Control {
    public int Minimum, Maximum, Value;
    public Action<int> Changed;
    public VerticalLayerSlider() { DoubleBuffered = true; Width = 48; Cursor = Cursors.Hand; TabStop = true; AccessibleName = "Vertical layer slider"; AccessibleRole = AccessibleRole.Slider; }
    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics; g.Clear(BackColor); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Minimum sits at Height-14 and Maximum at 14. When Minimum equals Maximum, the thumb
        // stays at the bottom.
        float x = Width / 2f, y = Height - 14 - (Height - 28) * (Maximum == Minimum ? 0 : (Value - Minimum) / (float)(Maximum - Minimum));
        using (var p = new Pen(StudioTheme.Border, 3)) g.DrawLine(p, x, 14, x, Height - 14);
        using (var p = new Pen(StudioTheme.Accent, 3)) g.DrawLine(p, x, y, x, Height - 14);
        using (var b = new SolidBrush(StudioTheme.Card)) g.FillEllipse(b, x - 7, y - 7, 14, 14);
        using (var p = new Pen(StudioTheme.Accent, 2)) g.DrawEllipse(p, x - 7, y - 7, 14, 14);
    }
    /// <summary>
    /// Inverts the paint mapping and clamps it to the track. For example, Min 0, Max 10 and Height
    /// 228 give 200 usable pixels, so y=114 gives (214-114)/200 = 0.5, which is 5.
    /// </summary>
    private void SetY(int y) { int v = Minimum + (int)Math.Round((Maximum - Minimum) * Math.Max(0, Math.Min(1, (Height - 14.0 - y) / Math.Max(1, Height - 28)))); if (Changed != null) Changed(v); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { Focus(); Capture = true; SetY(e.Y); } }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (Capture) SetY(e.Y); }
    protected override void OnMouseUp(MouseEventArgs e) { Capture = false; base.OnMouseUp(e); }
    /// <summary>
    /// Each wheel notch moves one layer, clamped to the range.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { if (Changed != null) Changed(Math.Max(Minimum, Math.Min(Maximum, Value + Math.Sign(e.Delta)))); base.OnMouseWheel(e); }
    /// <summary>
    /// Without this, Up and Down would move focus instead of reaching OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys key) { return key == Keys.Up || key == Keys.Down || base.IsInputKey(key); }
    protected override void OnKeyDown(KeyEventArgs e) { if (Changed != null && e.KeyCode == Keys.Up) Changed(Math.Min(Maximum, Value + 1)); if (Changed != null && e.KeyCode == Keys.Down) Changed(Math.Max(Minimum, Value - 1)); base.OnKeyDown(e); }
}
class ImportedBuildMetadata { public string Name; public string[] Palette, Warnings; public int[] Origin; }

/// <summary>
/// A kind of "hytale" shows as Hytale; any other kind, including null, shows as Minecraft.
/// </summary>
class ImportWorld { public string id, kind, name; public string[] dimensions; public override string ToString() { return name + "  ·  " + (kind == "hytale" ? "Hytale" : "Minecraft"); } }
class ImportReply { public string error; public ImportWorld[] worlds; public string[] warnings; public int blocks; }

static class NativeRotation {
    /// <summary>
    /// Reads the digits after "hytale_rotation=" up to the next ',' or ']'. It returns 0 when the
    /// key is missing, the text is not a number, or the value is outside 0..63.
    /// </summary>
    public static int Read(string state) { const string key = "hytale_rotation="; int at = state.IndexOf(key, StringComparison.Ordinal); if (at < 0) return 0; string raw = state.Substring(at + key.Length).Split(new []{',', ']'})[0]; int n; return int.TryParse(raw, out n) && n >= 0 && n < 64 ? n : 0; }
    /// <summary>
    /// Returns the same array when n is 0 or the model is null; otherwise it rotates copies of the
    /// quads. Each corner is moved relative to the centre (.5,.5,.5). It gets n/16 quarter turns in
    /// x-y, then n/4%4 in y-z, then n%4 in x-z, so n=22 gives one, one and two.
    /// </summary>
    public static ModelQuad[] Apply(ModelQuad[] model, string state) { int n = Read(state); if (model == null || n == 0) return model; return model.Select(q => { var r = new ModelQuad { Points = (float[])q.Points.Clone(), UV = (float[])q.UV.Clone(), DoubleSided = q.DoubleSided }; for (int i = 0; i < 4; i++) { float x = r.Points[i*3] - .5f, y = r.Points[i*3+1] - .5f, z = r.Points[i*3+2] - .5f; for (int c = 0; c < n / 16; c++) { float t = x; x = -y; y = t; } for (int c = 0; c < n / 4 % 4; c++) { float t = y; y = -z; z = t; } for (int c = 0; c < n % 4; c++) { float t = x; x = z; z = -t; } r.Points[i*3] = x + .5f; r.Points[i*3+1] = y + .5f; r.Points[i*3+2] = z + .5f; } return r; }).ToArray(); }
}
