/*
 * Turns a build into per-chunk vertex arrays and draws them with OpenGL display lists, with its
 * own fly and orbit camera and ray picking. ConfigureTextures packs face images into one shared
 * atlas and copies models; SetScene then snapshots those arrays into a MeshInput, meshes on a
 * worker, and Accept keeps a result only if its generation token is still current. Textures
 * configured after SetScene therefore show only from the next SetScene. Render uploads the atlas
 * when marked dirty, compiles display lists on first draw, then draws opaque chunks and after them
 * see-through chunks sorted far to near. The camera is shared by Fit, Turn, Dolly, mouse drags and
 * the key timer, and PickBlock tests cells with the same visibility rule as the mesh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The 3D view: meshes a build into chunked quad lists and draws them with fixed-function OpenGL
/// through GL.cs. Block units, cell centres at +.5; yaw 0 looks toward -Z and positive yaw turns
/// toward +X; negative pitch looks down. Meshing, the camera and picking need no GL context.
/// </summary>
class FlyView : Control {
    /// <summary>
    /// OpenGL enum values handed to the GL wrapper, each named after its GL_ counterpart.
    /// </summary>
    const uint DEPTH_TEST = 0x0B71, BLEND = 0x0BE2, TEXTURE_2D = 0x0DE1, ALPHA_TEST = 0x0BC0, SRC_ALPHA = 0x0302, ONE_MINUS_SRC_ALPHA = 0x0303,
        COLOR_BUFFER_BIT = 0x4000, DEPTH_BUFFER_BIT = 0x0100, PROJECTION = 0x1701, MODELVIEW = 0x1700, COMPILE = 0x1300, VERTEX_ARRAY = 0x8074,
        COLOR_ARRAY = 0x8076, TEXTURE_COORD_ARRAY = 0x8078, FLOAT = 0x1406, QUADS = 0x0007, GREATER = 0x0204, RGBA = 0x1908, BGRA = 0x80E1,
        UNSIGNED_BYTE = 0x1401, MAG_FILTER = 0x2800, MIN_FILTER = 0x2801, NEAREST = 0x2600, PACK_ALIGNMENT = 0x0D05, UNPACK_ALIGNMENT = 0x0CF5;
    /// <summary>
    /// Stride is floats per vertex: 3 position, 2 texture, 4 colour. The atlas is 64 tiles of 16
    /// pixels a side, 1024 pixels and 4096 tiles in all; each mesh part covers a 16-cell cube.
    /// </summary>
    const int Stride = 9, Tile = 16, AtlasTiles = 64, Atlas = Tile * AtlasTiles, Chunk = 16;
    /// <summary>
    /// Vertical field of view in degrees, shared by Fit, PickBlock and the frustum in Render.
    /// </summary>
    const double Fov = 60;
    static readonly string[] markers = { "air", "cave_air", "void_air", "light", "barrier", "structure_void" };

    /// <summary>0 for invisible markers, below 1 for see-through blocks, 1 for everything else.</summary>
    public static float Opacity(string state) {
        // Drops any properties after '[' and any namespace before ':', so
        // "minecraft:water[level=0]" becomes "water".
        string n = (state ?? "").Split('[')[0]; n = n.Substring(n.IndexOf(':') + 1).ToLowerInvariant();
        if (markers.Contains(n) || n == "empty") return 0f;
        // Any name containing "glass" matches, panes included; values below 1 send a cell's faces
        // to the blended glass lists in BuildMesh.
        if (n.Contains("glass") || n == "ice" || n == "water" || n == "slime_block" || n == "honey_block" || n.StartsWith("bubble_column")) return n == "water" ? .55f : .45f;
        return 1f;
    }
    /// <summary>Whether octant (x,y,z), each 0 or 1, of the cell split 2x2x2 is solid.</summary>
    public static bool Filled(BlockPlacement p, int x, int y, int z) {
        // The base half (lower, or upper when upside down) is whole; the other half is filled only
        // where the stair's tread is.
        if (p.Kind == "stairs") { int baseHalf = p.Position == "upside down" ? 1 : 0; return y == baseHalf || p.StairTreadFilled(x, z); }
        // Any slab position other than bottom or top, such as double, fills all eight octants.
        if (p.Kind == "slab") return p.Position == "bottom" ? y == 0 : p.Position == "top" ? y == 1 : true;
        return true;
    }

    /// <summary>
    /// Receives status lines for the host; left null, nothing is reported.
    /// </summary>
    public Action<string> Report;
    public event Action NavigationStarted, NavigationStopped;
    /// <summary>
    /// generation rises on every SetScene and ClearScene, so a mesh finished under an older token
    /// is thrown away; viewDistance 0 means no distance culling.
    /// </summary>
    Build scene; Color[] colors; int mode, layer, generation, viewDistance;
    /// <summary>
    /// ready is false from SetScene until its mesh is accepted; meshDirty is set on accept and
    /// cleared by Render.
    /// </summary>
    SceneMesh mesh; bool ready = true, meshDirty;
    readonly CameraData cam = new CameraData();
    /// <summary>
    /// rc stays zero when no GL context could be made, and OnPaint then only clears; atlasId 0
    /// means no texture has been created yet.
    /// </summary>
    IntPtr dc, rc; bool glFailed; uint atlasId;
    // Per palette id: atlas tile per face (0 = plain white), model quads and flags, copied on the UI thread.
    int[][] faceTiles; ModelQuad[][] models; bool[] leaves, fullbright, flat;
    /// <summary>
    /// Atlas pixels as ARGB ints, Atlas by Atlas; atlasDirty asks the next Render to upload them.
    /// </summary>
    int[] atlasPixels; bool atlasDirty;
    Point dragStart; MouseButtons dragButton; readonly HashSet<Keys> held = new HashSet<Keys>(); bool shift, navigating;
    /// <summary>
    /// Fires Step about sixty times a second while any movement key is held.
    /// </summary>
    readonly Timer move = new Timer { Interval = 16 };

    public FlyView() {
        // GL paints the whole client area and swaps its own buffers, so background painting and
        // the control's double buffer are turned off.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque | ControlStyles.Selectable, true);
        SetStyle(ControlStyles.OptimizedDoubleBuffer, false);
        TabStop = true; BackColor = StudioTheme.Canvas;
        move.Tick += delegate { Step(); };
    }

    /// <summary>
    /// Negative values become 0, which turns off distance culling.
    /// </summary>
    public int ViewDistance { get { return viewDistance; } set { viewDistance = Math.Max(0, value); Invalidate(); } }
    public CameraData Camera {
        get { return new CameraData { X = cam.X, Y = cam.Y, Z = cam.Z, Yaw = cam.Yaw, Pitch = cam.Pitch }; }
        set {
            // Null or non-finite cameras are ignored; pitch is held inside ±89.9 so Forward never
            // points straight up or down.
            if (value == null || new[] { value.X, value.Y, value.Z, value.Yaw, value.Pitch }.Any(v => double.IsNaN(v) || double.IsInfinity(v))) return;
            cam.X = value.X; cam.Y = value.Y; cam.Z = value.Z; cam.Yaw = value.Yaw; cam.Pitch = Math.Max(-89.9, Math.Min(89.9, value.Pitch)); Invalidate();
        }
    }
    public bool Ready { get { return ready; } }
    public bool NavigationActive { get { return navigating; } }
    /// <summary>True while the view holds a scene of this build; section and cut views share its Data.</summary>
    public bool HasScene(Build b) { return b != null && scene != null && (ReferenceEquals(scene.Data, b.Data) || scene.Key == b.Key); }

    public void ClearScene() {
        // Bumping generation makes any mesh still being built be dropped when it arrives.
        generation++; scene = null; colors = null; ready = true; faceTiles = null; models = null; atlasPixels = null;
        // Lists are deleted before the mesh reference is cleared, since DropLists finds them
        // through it.
        DropLists(); mesh = null; Invalidate();
    }

    /// <summary>Copies the textures now: the images may be disposed later and are not read from the worker.</summary>
    public void ConfigureTextures(Build build, HytaleVisual[] visuals, Dictionary<int, Image> textures, Dictionary<string, int> customColors) {
        // A null build leaves the previous texture state in place.
        if (build == null) return;
        // Fresh arrays, indexed by palette id, so a MeshInput already handed to a worker keeps its
        // old ones.
        int n = build.Palette.Length; faceTiles = new int[n][]; models = new ModelQuad[n][]; leaves = new bool[n]; fullbright = new bool[n]; flat = new bool[n];
        // Tile 0 is the top-left 16x16 block set to -1, opaque white, so untextured faces take
        // their colour from the vertex colour alone.
        atlasPixels = new int[Atlas * Atlas]; for (int i = 0; i < Tile * Tile; i++) atlasPixels[(i / Tile) * Atlas + i % Tile] = -1;
        var tiles = new Dictionary<Image, int>(); int next = 1;
        // Tiles are shared per Image reference; a null image or a full atlas gives tile 0, and
        // real tiles start at 1.
        Func<Image, int> tileOf = image => {
            int t; if (image == null) return 0; if (tiles.TryGetValue(image, out t)) return t;
            if (next >= AtlasTiles * AtlasTiles) return 0;
            t = tiles[image] = next++;
            // Each image is scaled to 16x16 with nearest-neighbour sampling, so pixel-art textures
            // stay sharp.
            using (var small = new Bitmap(Tile, Tile, PixelFormat.Format32bppArgb)) {
                using (Graphics g = Graphics.FromImage(small)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor; g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half; g.DrawImage(image, new Rectangle(0, 0, Tile, Tile)); }
                var data = small.LockBits(new Rectangle(0, 0, Tile, Tile), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                // Tile t sits at column t % 64 and row t / 64; tile 65, for example, starts at
                // pixel (16, 16).
                var row = new int[Tile]; int ox = t % AtlasTiles * Tile, oy = t / AtlasTiles * Tile;
                for (int y = 0; y < Tile; y++) { Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, Tile); Array.Copy(row, 0, atlasPixels, (oy + y) * Atlas + ox, Tile); }
                small.UnlockBits(data);
            }
            return t;
        };
        for (int i = 0; i < n; i++) {
            faceTiles[i] = new int[6];
            // Same priority as the plan: a custom colour, a user texture, then the Hytale visual.
            if (customColors != null && customColors.ContainsKey(build.Palette[i])) { flat[i] = true; continue; }
            Image user; HytaleVisual v = visuals != null && i < visuals.Length ? visuals[i] : null;
            // A user texture goes on all six faces of the block.
            if (textures != null && textures.TryGetValue(i, out user)) { int t = tileOf(user); for (int f = 0; f < 6; f++) faceTiles[i][f] = t; continue; }
            if (v == null) continue;
            // Faces are indexed in the same order Box draws them.
            for (int f = 0; f < 6; f++) faceTiles[i][f] = tileOf(v.Faces[f]);
            leaves[i] = v.Leaves; fullbright[i] = v.Fullbright;
            if (v.Model != null) {
                // Copied here, since the caller's cached models must not be read from the worker.
                models[i] = ModelPlacement.Turn(v.Model, v.Posed ? 0 : Math.Max(0, BlockPlacement.Read(build.Palette[i]).Direction));
            }
        }
        // The atlas reaches GL on the next paint, inside the context.
        atlasDirty = true;
    }

    /// <summary>mode 1: only layer; 2: layers 0..layer; 3: all. Meshes on a worker once the window exists.</summary>
    public void SetScene(Build build, Color[] palette, int viewMode, int viewLayer) {
        // Only a change of the Data array counts as a new build, so changing mode or layer keeps
        // the camera where it is.
        bool newBuild = scene == null || build == null || !ReferenceEquals(scene.Data, build.Data);
        scene = build; colors = palette; mode = viewMode; layer = viewLayer;
        if (build == null) { ClearScene(); return; }
        if (newBuild) Fit();
        int token = ++generation; ready = false;
        var input = new MeshInput { Build = build, Colors = palette, Mode = viewMode, Layer = viewLayer, Tiles = faceTiles, Models = models, Leaves = leaves, Fullbright = fullbright, Flat = flat };
        // Without a window handle there is nothing to marshal back to, so meshing runs here and is
        // accepted at once.
        if (!IsHandleCreated) { Accept(token, BuildMesh(input)); return; }
        Task.Run(() => BuildMesh(input)).ContinueWith(t => {
            // A faulted task or a closed window ends here without touching the view.
            if (t.IsFaulted || IsDisposed || !IsHandleCreated) return;
            // Back on the UI thread; a handle destroyed between the check and BeginInvoke throws,
            // which is ignored.
            try { BeginInvoke((Action)delegate { Accept(token, t.Result); }); } catch (InvalidOperationException) { }
        });
    }
    void Accept(int token, SceneMesh result) {
        // Only the newest request's mesh is kept.
        if (token != generation) return;
        // The previous mesh's display lists are deleted before the new mesh replaces it.
        DropLists(); mesh = result; meshDirty = true; ready = true; Invalidate();
        if (Report != null) Report(glFailed ? "3D drawing is unavailable: OpenGL could not start" : result.Faces.ToString("N0") + " faces ready  ·  Left drag: orbit  •  Right drag: look  •  WASD: fly  •  E/Q: up/down  •  F: fit");
    }

    /// <summary>
    /// Snapshot of everything BuildMesh reads, so the worker never touches the control's fields.
    /// </summary>
    class MeshInput { public Build Build; public Color[] Colors; public int Mode, Layer; public int[][] Tiles; public ModelQuad[][] Models; public bool[] Leaves, Fullbright, Flat; }

    static bool CellVisible(Build b, int mode, int layer, int x, int y, int z) {
        // Mode 1 shows only the chosen layer and mode 2 layers up to it; a cell must also be solid
        // and not an invisible marker.
        if (mode == 1 && y != layer || mode == 2 && y > layer) return false;
        int id = b.At(x, y, z); return b.Solid(id) && Opacity(b.Palette[id]) > 0;
    }

    static SceneMesh BuildMesh(MeshInput m) {
        Build b = m.Build; int n = b.Palette.Length;
        // Per-palette lookups are worked out once here, so the cell loop only indexes arrays.
        var opacity = b.Palette.Select(Opacity).ToArray();
        var place = b.Palette.Select(BlockPlacement.Read).ToArray();
        var shape = b.Palette.Select(BlockShape.Read).ToArray();
        // A full cube hides its neighbours' faces; partial shapes and models do not.
        var cube = Enumerable.Range(0, n).Select(i => m.Models == null || m.Models[i] == null ? shape[i].Boxes == null && shape[i].Kind != "web" && !(place[i].Kind == "stairs" || place[i].Kind == "slab" && place[i].Position != "double") : false).ToArray();
        // Opaque and see-through faces go to separate dictionaries keyed by chunk.
        var parts = new Dictionary<int, List<float>>(); var glass = new Dictionary<int, List<float>>(); int faces = 0;
        // Neighbour offsets in face order: +X east, -X west, +Y up, -Y down, +Z south, -Z north,
        // matching Box.
        int[,] step = { { 1, 0, 0 }, { -1, 0, 0 }, { 0, 1, 0 }, { 0, -1, 0 }, { 0, 0, 1 }, { 0, 0, -1 } };
        // Mode 1 scans one layer and mode 2 layers 0..layer; a layer outside the build gives an
        // empty range, e.g. layer 5 with H 3 gives y0 5 and y1 2.
        int y0 = m.Mode == 1 ? Math.Max(0, m.Layer) : 0, y1 = m.Mode == 1 ? Math.Min(b.H - 1, m.Layer) : m.Mode == 2 ? Math.Min(b.H - 1, m.Layer) : b.H - 1;
        for (int y = y0; y <= y1; y++) for (int z = 0; z < b.L; z++) for (int x = 0; x < b.W; x++) {
            if (!CellVisible(b, m.Mode, m.Layer, x, y, z)) continue;
            // Cells are stored x fastest, then z, then y; Highlight holds these same indices.
            int index = x + z * b.W + y * b.W * b.L, id = b.Data[index];
            // With a highlight set, cells outside it, or palette ids outside HighlightPalette, are
            // dimmed to alpha .22 and so drawn as glass.
            bool dim = b.Highlight != null && !b.Highlight.Contains(index) || b.HighlightPalette != null && !b.HighlightPalette.Contains(id);
            float alpha = dim ? .22f : opacity[id];
            // Chunk coordinates packed in base 4096: cell (40, 3, 20) is chunk (2, 0, 1), key 2 +
            // 1 * 4096 = 4098, unpacked again at the part builder below.
            int key = x / Chunk + (z / Chunk) * 4096 + (y / Chunk) * 4096 * 4096;
            var dict = alpha < 1 ? glass : parts; List<float> v;
            if (!dict.TryGetValue(key, out v)) dict[key] = v = new List<float>();
            // Missing per-id entries fall back to grey, tile 0, normal shading and no model.
            Color c = m.Colors != null && id < m.Colors.Length ? m.Colors[id] : Color.Gray;
            int[] tiles = m.Tiles != null && id < m.Tiles.Length && m.Tiles[id] != null ? m.Tiles[id] : new int[6];
            bool bright = m.Fullbright != null && id < m.Fullbright.Length && m.Fullbright[id];
            ModelQuad[] model = m.Models != null && id < m.Models.Length ? m.Models[id] : null;
            // Models are drawn whole with the first face's tile and per-quad shading, and never
            // culled against neighbours.
            if (model != null) { foreach (var q in model) { Quad(v, q.Points, q.UV, x, y, z, tiles[0], Shade(q.Points, bright), c, tiles[0] != 0, alpha); faces++; } continue; }
            var boxes = shape[id].Boxes;
            // Stairs and half slabs become up to eight half-size octant boxes; a bottom slab, for
            // example, gives the four lower ones.
            if (place[id].Kind == "stairs" || place[id].Kind == "slab" && place[id].Position != "double") {
                var list = new List<ShapeBox>();
                for (int oy = 0; oy < 2; oy++) for (int oz = 0; oz < 2; oz++) for (int ox = 0; ox < 2; ox++) if (Filled(place[id], ox, oy, oz)) list.Add(new ShapeBox(ox * .5f, oy * .5f, oz * .5f, .5f, .5f, .5f));
                boxes = list.ToArray();
            }
            if (boxes == null) boxes = new[] { new ShapeBox(0, 0, 0, 1, 1, 1) };
            // Only single-box full cubes take part in face culling.
            bool full = boxes.Length == 1 && cube[id];
            for (int f = 0; f < 6; f++) {
                if (full) {
                    int nx = x + step[f, 0], ny = y + step[f, 1], nz = z + step[f, 2];
                    // A face is skipped when its visible neighbour is a full cube that is either
                    // opaque (and this cell is not dimmed) or the same block, so touching glass of
                    // one kind hides the faces between.
                    if (CellVisible(b, m.Mode, m.Layer, nx, ny, nz)) { int other = b.At(nx, ny, nz); if (cube[other] && (opacity[other] >= 1 && !dim || other == id)) continue; }
                }
                // Side shading without fullbright: east and west .7, south and north .85, top 1,
                // bottom .5.
                foreach (var box in boxes) { Box(v, box, f, x, y, z, tiles[f], bright ? 1f : new[] { .7f, .7f, 1f, .5f, .85f, .85f }[f], c, tiles[f] != 0, alpha); faces++; }
            }
        }
        // Each part is centred on its chunk; radius 16 * .87 covers half the chunk's diagonal
        // (about 13.86) for distance culling.
        Func<KeyValuePair<int, List<float>>, MeshPart> part = p => new MeshPart { Vertices = p.Value.ToArray(), X = (p.Key % 4096) * Chunk + Chunk / 2.0, Z = (p.Key / 4096 % 4096) * Chunk + Chunk / 2.0, Y = (p.Key / 4096 / 4096) * Chunk + Chunk / 2.0, Radius = Chunk * .87 };
        return new SceneMesh { Parts = parts.Select(part).ToList(), Glass = glass.Select(part).ToList(), Faces = faces };
    }
    static float Shade(float[] p, bool bright) {
        if (bright) return 1f;
        // Flat shading from the quad's normal: tops brightest, bottoms darkest.
        float ax = p[3] - p[0], ay = p[4] - p[1], az = p[5] - p[2], bx = p[9] - p[0], by = p[10] - p[1], bz = p[11] - p[2];
        float nx = ay * bz - az * by, ny = az * bx - ax * bz, nz = ax * by - ay * bx, len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
        // A normal of (0, 1, 0) gives 1, (0, -1, 0) gives .5 and (1, 0, 0) gives .7; a degenerate
        // quad gets .8.
        return len == 0 ? .8f : .75f + .25f * ny / len - .05f * Math.Abs(nx / len);
    }
    static void Vertex(List<float> v, float x, float y, float z, int tile, float u, float t, float shade, Color c, bool textured, float alpha) {
        // Texture coordinates land inside the tile, half a texel in from its edges.
        float tu = (tile % AtlasTiles * Tile + .5f + Math.Max(0, Math.Min(1, u)) * (Tile - 1)) / Atlas, tv = (tile / AtlasTiles * Tile + .5f + Math.Max(0, Math.Min(1, t)) * (Tile - 1)) / Atlas;
        // Nine floats per vertex in Stride order: position, texture, then colour and alpha below.
        v.Add(x); v.Add(y); v.Add(z); v.Add(tu); v.Add(tv);
        // Textured vertices carry only grey shade so the texture gives the colour; untextured ones
        // carry palette colour times shade over the white tile 0.
        if (textured) { v.Add(shade); v.Add(shade); v.Add(shade); } else { v.Add(c.R / 255f * shade); v.Add(c.G / 255f * shade); v.Add(c.B / 255f * shade); }
        v.Add(alpha);
    }
    static void Quad(List<float> v, float[] p, float[] uv, int x, int y, int z, int tile, float shade, Color c, bool textured, float alpha) {
        // Without an 8-value UV array the corners get (0,0), (1,0), (1,1), (0,1) in order.
        for (int k = 0; k < 4; k++) Vertex(v, x + p[k * 3], y + p[k * 3 + 1], z + p[k * 3 + 2], tile, uv != null && uv.Length >= 8 ? uv[k * 2] : k == 1 || k == 2 ? 1 : 0, uv != null && uv.Length >= 8 ? uv[k * 2 + 1] : k >= 2 ? 1 : 0, shade, c, textured, alpha);
    }
    /// <summary>Face f of a box in the order East, West, Up, Down, South, North, as the face textures are.</summary>
    static void Box(List<float> v, ShapeBox s, int f, int x, int y, int z, int tile, float shade, Color c, bool textured, float alpha) {
        // Box corners are in cell fractions; Quad adds the cell position.
        float x0 = s.X, x1 = s.X + s.W, y0 = s.Y, y1 = s.Y + s.H, z0 = s.Z, z1 = s.Z + s.D; float[] p;
        switch (f) {
            // For side faces the first two corners lie on the top edge, so the default v of 0 maps
            // to the top of the texture.
            case 0: p = new[] { x1, y1, z1, x1, y1, z0, x1, y0, z0, x1, y0, z1 }; break;
            case 1: p = new[] { x0, y1, z0, x0, y1, z1, x0, y0, z1, x0, y0, z0 }; break;
            case 2: p = new[] { x0, y1, z0, x1, y1, z0, x1, y1, z1, x0, y1, z1 }; break;
            case 3: p = new[] { x0, y0, z1, x1, y0, z1, x1, y0, z0, x0, y0, z0 }; break;
            case 4: p = new[] { x0, y1, z1, x1, y1, z1, x1, y0, z1, x0, y0, z1 }; break;
            default: p = new[] { x1, y1, z0, x0, y1, z0, x0, y0, z0, x1, y0, z0 }; break;
        }
        Quad(v, p, null, x, y, z, tile, shade, c, textured, alpha);
    }

    /// <summary>
    /// Mode 1 centres on the middle of its layer, mode 2 on half the shown height, (layer + 1) / 2,
    /// mode 3 on half of H.
    /// </summary>
    double[] Centre() { return scene == null ? new double[] { 0, 0, 0 } : new[] { scene.W / 2.0, (mode == 1 ? layer + .5 : mode == 2 ? (layer + 1) / 2.0 : scene.H / 2.0), scene.L / 2.0 }; }
    /// <summary>
    /// The scene's diagonal, or 16 without a scene; it scales Fit, Step speed and the far plane.
    /// </summary>
    double SceneSize() { return scene == null ? 16 : Math.Sqrt((double)scene.W * scene.W + (double)scene.H * scene.H + (double)scene.L * scene.L); }
    /// <summary>
    /// Yaw 0, pitch 0 gives (0, 0, -1); yaw 90 gives (1, 0, 0).
    /// </summary>
    double[] Forward() { double y = cam.Yaw * Math.PI / 180, p = cam.Pitch * Math.PI / 180; return new[] { Math.Sin(y) * Math.Cos(p), Math.Sin(p), -Math.Cos(y) * Math.Cos(p) }; }

    /// <summary>Places the camera so the whole scene fits, keeping the viewing direction.</summary>
    public void Fit() {
        // Unless already looking down by 10 degrees or more, the view tilts to 25 degrees down.
        if (cam.Pitch > -10) cam.Pitch = -25;
        // Backs off far enough for a sphere of the scene's diagonal to fill the vertical view:
        // diagonal 100 gives 50 / sin 30° = 100, then * 1.05 + 1 = 106.
        double[] c = Centre(), f = Forward(); double d = SceneSize() / 2 / Math.Sin(Fov / 2 * Math.PI / 180) * 1.05 + 1;
        cam.X = c[0] - f[0] * d; cam.Y = c[1] - f[1] * d; cam.Z = c[2] - f[2] * d; Invalidate();
    }
    /// <summary>Orbits the camera about the scene's vertical axis.</summary>
    public void Turn(double degrees) {
        // The offset from the centre is turned in the XZ plane and yaw gains the same angle, so
        // the camera keeps facing the same way relative to the scene.
        double[] c = Centre(); double a = degrees * Math.PI / 180, vx = cam.X - c[0], vz = cam.Z - c[2];
        cam.X = c[0] + vx * Math.Cos(a) - vz * Math.Sin(a); cam.Z = c[2] + vz * Math.Cos(a) + vx * Math.Sin(a); cam.Yaw += degrees; Invalidate();
    }
    /// <summary>Moves along the view: factor above 1 goes farther from the scene centre, below 1 nearer.</summary>
    public void Dolly(double factor) {
        // Steps d * (1 - factor) along Forward: .8 moves in by 20% of the distance to the centre,
        // 1.25 back by 25%.
        double[] c = Centre(), f = Forward(); double d = Math.Sqrt(Math.Pow(cam.X - c[0], 2) + Math.Pow(cam.Y - c[1], 2) + Math.Pow(cam.Z - c[2], 2)), s = d * (1 - factor);
        cam.X += f[0] * s; cam.Y += f[1] * s; cam.Z += f[2] * s; Invalidate();
    }

    /// <summary>The first visible solid cell under the pixel, by a voxel walk along the view ray.</summary>
    public bool PickBlock(Point p, out int x, out int y, out int z) {
        x = y = z = -1; if (scene == null || Width < 1 || Height < 1) return false;
        // The pixel mapped onto the plane one unit ahead, x scaled by the aspect ratio.
        double t = Math.Tan(Fov / 2 * Math.PI / 180), cx = (2.0 * p.X / Width - 1) * t * Width / Height, cy = (1 - 2.0 * p.Y / Height) * t;
        double yaw = cam.Yaw * Math.PI / 180, pitch = cam.Pitch * Math.PI / 180;
        // Camera space (cx, cy, -1) turned by pitch about X, then by yaw about Y.
        double ry = cy * Math.Cos(pitch) + Math.Sin(pitch), rz = cy * Math.Sin(pitch) - Math.Cos(pitch);
        // Then turned by yaw about Y, giving the ray direction in world space.
        double dx = cx * Math.Cos(yaw) - rz * Math.Sin(yaw), dz = cx * Math.Sin(yaw) + rz * Math.Cos(yaw), dy = ry;
        double[] o = { cam.X, cam.Y, cam.Z }, d = { dx, dy, dz }, size = { scene.W, scene.H, scene.L };
        // Enter the grid's box first.
        double tmin = 0, tmax = double.MaxValue;
        for (int a = 0; a < 3; a++) {
            // A ray parallel to an axis misses when its origin lies outside that slab.
            if (Math.Abs(d[a]) < 1e-12) { if (o[a] < 0 || o[a] > size[a]) return false; continue; }
            // Slab method: the ray's entry and exit distances for each axis pair are intersected
            // into tmin..tmax.
            double t0 = (0 - o[a]) / d[a], t1 = (size[a] - o[a]) / d[a]; if (t0 > t1) { double s = t0; t0 = t1; t1 = s; }
            tmin = Math.Max(tmin, t0); tmax = Math.Min(tmax, t1);
        }
        if (tmin > tmax) return false;
        // Nudged just past the entry point so Floor lands in the first cell inside the grid; the
        // clamp below absorbs rounding.
        double[] q = { o[0] + d[0] * (tmin + 1e-6), o[1] + d[1] * (tmin + 1e-6), o[2] + d[2] * (tmin + 1e-6) };
        int[] cell = new int[3], stepDir = new int[3]; double[] next = new double[3], delta = new double[3];
        for (int a = 0; a < 3; a++) {
            // Grid walk setup: delta is the ray distance to cross one cell on an axis, next the
            // distance to the first boundary.
            cell[a] = Math.Max(0, Math.Min((int)size[a] - 1, (int)Math.Floor(q[a]))); stepDir[a] = d[a] > 0 ? 1 : -1;
            delta[a] = Math.Abs(d[a]) < 1e-12 ? double.MaxValue : Math.Abs(1 / d[a]);
            next[a] = Math.Abs(d[a]) < 1e-12 ? double.MaxValue : ((d[a] > 0 ? cell[a] + 1 : cell[a]) - q[a]) / d[a];
        }
        // A straight ray crosses at most W + H + L cells, so the loop is bounded with a small
        // margin.
        for (int i = 0; i < scene.W + scene.H + scene.L + 3; i++) {
            if (cell[0] < 0 || cell[1] < 0 || cell[2] < 0 || cell[0] >= scene.W || cell[1] >= scene.H || cell[2] >= scene.L) return false;
            if (CellVisible(scene, mode, layer, cell[0], cell[1], cell[2])) { x = cell[0]; y = cell[1]; z = cell[2]; return true; }
            // Steps on whichever axis reaches its next boundary first.
            int a = next[0] < next[1] ? (next[0] < next[2] ? 0 : 2) : (next[1] < next[2] ? 1 : 2);
            cell[a] += stepDir[a]; next[a] += delta[a];
        }
        return false;
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        try {
            dc = GL.GetDC(Handle);
            // Asks for 24-bit colour and 24-bit depth.
            var pfd = new GL.PFD { version = 1, flags = 4 | 0x20 | 1, colorBits = 24, depthBits = 24 }; pfd.size = (ushort)Marshal.SizeOf(pfd);
            int format = GL.ChoosePixelFormat(dc, ref pfd);
            if (format == 0 || !GL.SetPixelFormat(dc, format, ref pfd)) throw new InvalidOperationException("no pixel format");
            rc = GL.wglCreateContext(dc); if (rc == IntPtr.Zero || !GL.wglMakeCurrent(dc, rc)) throw new InvalidOperationException("no context");
            // Display lists and textures belong to the new context, so the atlas is uploaded again
            // if pixels are held and lists are compiled afresh.
            atlasId = 0; meshDirty = true; atlasDirty = atlasPixels != null; glFailed = false;
        } catch (Exception) { glFailed = true; rc = IntPtr.Zero; if (Report != null) Report("3D drawing is unavailable: OpenGL could not start"); }
    }
    protected override void OnHandleDestroyed(EventArgs e) {
        // The context is made current so deletions reach it, then released and deleted.
        if (rc != IntPtr.Zero) { GL.wglMakeCurrent(dc, rc); DropLists(); if (atlasId != 0) GL.glDeleteTextures(1, ref atlasId); atlasId = 0; GL.wglMakeCurrent(IntPtr.Zero, IntPtr.Zero); GL.wglDeleteContext(rc); rc = IntPtr.Zero; }
        if (dc != IntPtr.Zero) { GL.ReleaseDC(Handle, dc); dc = IntPtr.Zero; }
        base.OnHandleDestroyed(e);
    }
    void DropLists() {
        if (mesh == null) return;
        // List ids are zeroed even without a context, so Compile builds them again later.
        foreach (var p in mesh.Parts.Concat(mesh.Glass)) { if (p.List != 0 && rc != IntPtr.Zero) GL.glDeleteLists(p.List, 1); p.List = 0; }
    }
    static void Compile(MeshPart p) {
        // Already compiled or empty parts are skipped; if no list id is given, the part stays
        // undrawn and is tried again next frame.
        if (p.List != 0 || p.Vertices.Length == 0) return;
        p.List = GL.glGenLists(1); if (p.List == 0) return;
        // Array data is copied into the list while it is compiled, so the pin is needed only for
        // the duration of this call.
        var pin = GCHandle.Alloc(p.Vertices, GCHandleType.Pinned);
        try {
            IntPtr a = pin.AddrOfPinnedObject();
            // Byte offsets within a 36-byte vertex: position at 0, texture at 12, colour at 20.
            GL.glVertexPointer(3, FLOAT, Stride * 4, a); GL.glTexCoordPointer(2, FLOAT, Stride * 4, a + 12); GL.glColorPointer(4, FLOAT, Stride * 4, a + 20);
            GL.glNewList(p.List, COMPILE); GL.glDrawArrays(QUADS, 0, p.Vertices.Length / Stride); GL.glEndList();
        } finally { pin.Free(); }
    }

    void Render() {
        GL.glViewport(0, 0, Math.Max(1, Width), Math.Max(1, Height));
        GL.glClearColor(StudioTheme.Canvas.R / 255f, StudioTheme.Canvas.G / 255f, StudioTheme.Canvas.B / 255f, 1); GL.glClear(COLOR_BUFFER_BIT | DEPTH_BUFFER_BIT);
        if (mesh == null) { GL.glFlush(); return; }
        if (atlasDirty && atlasPixels != null) {
            if (atlasId == 0) GL.glGenTextures(1, out atlasId);
            // Nearest filtering plus the half-texel inset in Vertex keeps sampling inside each
            // tile, so neighbouring tiles do not bleed in.
            GL.glBindTexture(TEXTURE_2D, atlasId); GL.glTexParameteri(TEXTURE_2D, MAG_FILTER, (int)NEAREST); GL.glTexParameteri(TEXTURE_2D, MIN_FILTER, (int)NEAREST); GL.glPixelStorei(UNPACK_ALIGNMENT, 1);
            // Format32bppArgb pixels lie in memory as B, G, R, A bytes, hence BGRA.
            var pin = GCHandle.Alloc(atlasPixels, GCHandleType.Pinned); try { GL.glTexImage2D(TEXTURE_2D, 0, (int)RGBA, Atlas, Atlas, 0, BGRA, UNSIGNED_BYTE, pin.AddrOfPinnedObject()); } finally { pin.Free(); }
            atlasDirty = false;
        }
        // The far plane grows with scene size and camera distance from the origin, never below
        // 1000; h and w are the half extents at the near plane.
        double far = Math.Max(1000, SceneSize() * 4 + Math.Sqrt(cam.X * cam.X + cam.Y * cam.Y + cam.Z * cam.Z) * 2), near = .05, h = Math.Tan(Fov / 2 * Math.PI / 180) * near, w = h * Width / Math.Max(1, Height);
        GL.glMatrixMode(PROJECTION); GL.glLoadIdentity(); GL.glFrustum(-w, w, -h, h, near, far);
        // The inverse of the camera: move the world by -position, then turn by yaw and pitch.
        GL.glMatrixMode(MODELVIEW); GL.glLoadIdentity(); GL.glRotated(-cam.Pitch, 1, 0, 0); GL.glRotated(cam.Yaw, 0, 1, 0); GL.glTranslated(-cam.X, -cam.Y, -cam.Z);
        // Texels with alpha .1 or less are dropped, so cut-out textures leave real holes.
        GL.glEnable(DEPTH_TEST); GL.glEnable(ALPHA_TEST); GL.glAlphaFunc(GREATER, .1f);
        if (atlasId != 0) { GL.glEnable(TEXTURE_2D); GL.glBindTexture(TEXTURE_2D, atlasId); } else GL.glDisable(TEXTURE_2D);
        GL.glEnableClientState(VERTEX_ARRAY); GL.glEnableClientState(COLOR_ARRAY); GL.glEnableClientState(TEXTURE_COORD_ARRAY);
        Func<MeshPart, double> distance = p => Math.Sqrt(Math.Pow(p.X - cam.X, 2) + Math.Pow(p.Y - cam.Y, 2) + Math.Pow(p.Z - cam.Z, 2));
        // A chunk is drawn if its bounding sphere comes within viewDistance of the camera.
        Func<MeshPart, bool> near3 = p => viewDistance == 0 || distance(p) - p.Radius <= viewDistance;
        foreach (var p in mesh.Parts.Where(near3)) { Compile(p); if (p.List != 0) GL.glCallList(p.List); }
        // See-through parts last, far to near, blended without writing depth.
        GL.glEnable(BLEND); GL.glBlendFunc(SRC_ALPHA, ONE_MINUS_SRC_ALPHA); GL.glDepthMask(0);
        foreach (var p in mesh.Glass.Where(near3).OrderByDescending(distance)) { Compile(p); if (p.List != 0) GL.glCallList(p.List); }
        GL.glDepthMask(1); GL.glDisable(BLEND);
        GL.glDisableClientState(VERTEX_ARRAY); GL.glDisableClientState(COLOR_ARRAY); GL.glDisableClientState(TEXTURE_COORD_ARRAY);
        GL.glFlush(); meshDirty = false;
    }
    protected override void OnPaint(PaintEventArgs e) {
        // Without a working context the control is just cleared to the canvas colour.
        if (rc == IntPtr.Zero || !GL.wglMakeCurrent(dc, rc)) { e.Graphics.Clear(StudioTheme.Canvas); return; }
        Render(); GL.SwapBuffers(dc);
        // Mesa's software renderer learns a new window size only at a swap, so the first frame at
        // a new size is drawn again.
        if (ClientSize != frameSize) { frameSize = ClientSize; Render(); GL.SwapBuffers(dc); }
    }
    /// <summary>
    /// Size of the last frame drawn; Empty at start, so the first paint draws twice.
    /// </summary>
    System.Drawing.Size frameSize = System.Drawing.Size.Empty;
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); }

    /// <summary>The current frame, rows flipped from GL's bottom-up order; a blank canvas without a context.</summary>
    public Bitmap CaptureFrame() {
        // At least one pixel each way.
        int w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height); var bitmap = new Bitmap(w, h, PixelFormat.Format32bppRgb);
        if (rc == IntPtr.Zero || !GL.wglMakeCurrent(dc, rc)) { using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(StudioTheme.Canvas); return bitmap; }
        Render();
        // Four bytes a pixel keep every row a multiple of four, so no row padding is added.
        var pixels = new byte[w * h * 4]; var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try { GL.glPixelStorei(PACK_ALIGNMENT, 4); GL.glReadPixels(0, 0, w, h, BGRA, UNSIGNED_BYTE, pin.AddrOfPinnedObject()); } finally { pin.Free(); }
        var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        // GL rows run bottom-up, so bitmap row y takes GL row h - 1 - y.
        for (int y = 0; y < h; y++) Marshal.Copy(pixels, (h - 1 - y) * w * 4, data.Scan0 + y * data.Stride, w * 4);
        // The read came from the back buffer; the swap then shows that same frame.
        bitmap.UnlockBits(data); GL.SwapBuffers(dc); return bitmap;
    }

    void Navigation(bool active) {
        // Events fire only on a change of state.
        if (active == navigating) return; navigating = active;
        var handler = active ? NavigationStarted : NavigationStopped; if (handler != null) handler();
    }
    /// <summary>
    /// Focus is taken so the movement keys reach this control.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { Focus(); dragStart = e.Location; dragButton = e.Button; if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right) Navigation(true); base.OnMouseDown(e); }
    /// <summary>
    /// Navigation ends on mouse up only when no movement key is still held.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e) { dragButton = MouseButtons.None; if (held.Count == 0) Navigation(false); base.OnMouseUp(e); }
    protected override void OnMouseMove(MouseEventArgs e) {
        int dx = e.X - dragStart.X, dy = e.Y - dragStart.Y;
        // Right drag looks around in place at .25 degrees per pixel; dragStart is reset each move
        // so deltas stay incremental.
        if (dragButton == MouseButtons.Right && (e.Button & MouseButtons.Right) != 0) { cam.Yaw += dx * .25; cam.Pitch = Math.Max(-89.9, Math.Min(89.9, cam.Pitch - dy * .25)); dragStart = e.Location; Invalidate(); }
        else if (dragButton == MouseButtons.Left && (e.Button & MouseButtons.Left) != 0) {
            // Orbit about the scene centre at the current distance.
            double[] c = Centre(); double d = Math.Sqrt(Math.Pow(cam.X - c[0], 2) + Math.Pow(cam.Y - c[1], 2) + Math.Pow(cam.Z - c[2], 2));
            // Left drag turns the view, then puts the camera back at the same distance behind the
            // centre along Forward, so the centre stays in front.
            cam.Yaw += dx * .4; cam.Pitch = Math.Max(-89.9, Math.Min(89.9, cam.Pitch - dy * .4)); double[] f = Forward();
            cam.X = c[0] - f[0] * d; cam.Y = c[1] - f[1] * d; cam.Z = c[2] - f[2] * d; dragStart = e.Location; Invalidate();
        }
        base.OnMouseMove(e);
    }
    /// <summary>
    /// Wheel up moves in by 20% and wheel down back by 25%; facing the centre, .8 then 1.25 returns
    /// to the starting distance.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { Dolly(e.Delta > 0 ? .8 : 1.25); base.OnMouseWheel(e); }
    static readonly Keys[] moveKeys = { Keys.W, Keys.A, Keys.S, Keys.D, Keys.E, Keys.Q };
    protected override void OnKeyDown(KeyEventArgs e) {
        shift = e.Shift;
        if (e.KeyCode == Keys.F) { Fit(); e.Handled = true; }
        else if (moveKeys.Contains(e.KeyCode)) { held.Add(e.KeyCode); Navigation(true); if (!move.Enabled) { Step(); move.Start(); } e.Handled = true; }
        base.OnKeyDown(e);
    }
    /// <summary>
    /// The timer stops with the last key released; navigation ends only if no mouse drag is in
    /// progress.
    /// </summary>
    protected override void OnKeyUp(KeyEventArgs e) { shift = e.Shift; held.Remove(e.KeyCode); if (held.Count == 0) { move.Stop(); if (dragButton == MouseButtons.None) Navigation(false); } base.OnKeyUp(e); }
    /// <summary>
    /// Key releases that come while focus is elsewhere are not seen here, so all held keys are
    /// dropped now.
    /// </summary>
    protected override void OnLostFocus(EventArgs e) { held.Clear(); move.Stop(); Navigation(false); base.OnLostFocus(e); }
    void Step() {
        // At least .15 cells per tick, else the scene diagonal / 160; a diagonal of 160 gives 1
        // cell per tick, four times that with Shift.
        double speed = Math.Max(.15, SceneSize() / 160) * (shift || (ModifierKeys & Keys.Shift) != 0 ? 4 : 1), yaw = cam.Yaw * Math.PI / 180; double[] f = Forward();
        foreach (Keys k in held) {
            // W and S follow the full view direction, pitch included; A and D move sideways level,
            // at right angles to the view's horizontal part; E and Q move straight up or down.
            if (k == Keys.W || k == Keys.S) { double s = k == Keys.W ? speed : -speed; cam.X += f[0] * s; cam.Y += f[1] * s; cam.Z += f[2] * s; }
            if (k == Keys.D || k == Keys.A) { double s = k == Keys.D ? speed : -speed; cam.X += Math.Cos(yaw) * s; cam.Z += Math.Sin(yaw) * s; }
            if (k == Keys.E) cam.Y += speed; if (k == Keys.Q) cam.Y -= speed;
        }
        Invalidate();
    }
    /// <summary>
    /// The movement timer is disposed with the control.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) move.Dispose(); base.Dispose(disposing); }
}
