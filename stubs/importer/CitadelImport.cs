// Stand-in for CitadelImport.exe, the outside format importer that Citadel Desk starts for every
// build file that is not .schem/.cdb. Protocol: CitadelImport.exe "<request.json>" "<result.json>".
// Request {source, action: "inspect"|"convert", output, and for world archives world, format,
// dimension, x0,y0,z0,x1,y1,z1 inclusive}. Reply {error, worlds, warnings, blocks}. A conversion
// writes a CDB1 build at output (see Build.ReadImported). It reads Minecraft structure .nbt,
// .litematic, Hytale .prefab.json and Java world .zip archives (Anvil regions of current versions).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

static class CitadelImport {
    class Grid { public int W, H, L; public int[] Data; public List<string> Palette = new List<string> { "minecraft:air" }; public Dictionary<string, int> Ids = new Dictionary<string, int> { { "minecraft:air", 0 } }; public List<string> Warnings = new List<string>(); public int[] Origin = { 0, 0, 0 };
        public Grid(int w, int h, int l) { if (w < 1 || h < 1 || l < 1 || (long)w * h * l > 60000000) throw new InvalidDataException("The area must hold between 1 and 60 million cells."); W = w; H = h; L = l; Data = new int[w * h * l]; }
        public int Id(string state) { int id; if (!Ids.TryGetValue(state, out id)) { Ids[state] = id = Palette.Count; Palette.Add(state); } return id; }
        public void Set(int x, int y, int z, int id) { if (x >= 0 && y >= 0 && z >= 0 && x < W && y < H && z < L) Data[x + z * W + y * W * L] = id; }
    }
    static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 268435456 };

    static int Main(string[] args) {
        if (args.Length < 2) { Console.Error.WriteLine("usage: CitadelImport <request.json> <result.json>"); return 2; }
        var reply = new Dictionary<string, object>();
        try {
            var request = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[0]));
            string source = (string)request["source"], action = Convert.ToString(request["action"]), name = Path.GetFileName(source).ToLowerInvariant();
            if (action == "inspect") { if (!name.EndsWith(".zip")) throw new InvalidDataException("Only world .zip archives can be inspected."); reply["worlds"] = Worlds(source); }
            else {
                Grid grid;
                if (name.EndsWith(".prefab.json")) grid = Prefab(source);
                else if (name.EndsWith(".litematic")) grid = Litematic(source);
                else if (name.EndsWith(".nbt")) grid = Structure(source);
                else if (name.EndsWith(".zip")) grid = World(source, request);
                else throw new InvalidDataException("The " + (Path.GetExtension(name).Length > 0 ? Path.GetExtension(name) : name) + " format is not read by this importer.");
                Write((string)request["output"], grid, Path.GetFileName(source).Split('.')[0]);
                reply["warnings"] = grid.Warnings.ToArray(); reply["blocks"] = grid.Data.Count(i => i != 0);
            }
        } catch (Exception e) { reply["error"] = e.Message; }
        File.WriteAllText(args[1], json.Serialize(reply), new UTF8Encoding(false));
        return 0;
    }

    static void Write(string path, Grid g, string name) {
        byte[] meta = new UTF8Encoding(false).GetBytes(json.Serialize(new Dictionary<string, object> { { "Name", name }, { "Palette", g.Palette.ToArray() }, { "Warnings", g.Warnings.ToArray() }, { "Origin", g.Origin } }));
        using (var w = new BinaryWriter(File.Create(path))) { w.Write(Encoding.ASCII.GetBytes("CDB1")); w.Write(g.W); w.Write(g.H); w.Write(g.L); w.Write(meta.Length); w.Write(meta); foreach (int i in g.Data) w.Write(i); }
    }

    static Dictionary<string, object> ReadNbt(byte[] raw) {
        if (raw.Length > 1 && raw[0] == 31 && raw[1] == 139) using (var z = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress)) using (var m = new MemoryStream()) { z.CopyTo(m); raw = m.ToArray(); }
        return new Nbt(raw).Read();
    }
    static Dictionary<string, object> C(object o) { return o as Dictionary<string, object> ?? new Dictionary<string, object>(); }
    static List<object> Li(object o) { return o as List<object> ?? new List<object>(); }
    static int I(object o) { return o is byte[] b && b.Length == 8 ? (int)Long(b, 0) : Convert.ToInt32(o); }
    static long Long(byte[] b, int at) { long v = 0; for (int i = 0; i < 8; i++) v = v << 8 | b[at + i]; return v; }
    /// <summary>"minecraft:oak_stairs[facing=east,half=bottom]" from a palette compound, properties sorted.</summary>
    static string State(Dictionary<string, object> entry) {
        string n = Convert.ToString(entry["Name"]); if (!n.Contains(":")) n = "minecraft:" + n;
        var p = C(entry.ContainsKey("Properties") ? entry["Properties"] : null);
        return p.Count == 0 ? n : n + "[" + string.Join(",", p.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + k.Value)) + "]";
    }

    static Grid Structure(string path) {
        var root = ReadNbt(File.ReadAllBytes(path));
        var size = Li(root["size"]).Select(I).ToArray();
        var palette = Li(root.ContainsKey("palette") ? root["palette"] : Li(root["palettes"]).FirstOrDefault()).Select(p => State(C(p))).ToArray();
        var g = new Grid(size[0], size[1], size[2]); var ids = palette.Select(g.Id).ToArray();
        foreach (var o in Li(root["blocks"])) { var b = C(o); var pos = Li(b["pos"]).Select(I).ToArray(); int s = I(b["state"]); if (s < 0 || s >= ids.Length) throw new InvalidDataException("A block names a missing palette entry."); g.Set(pos[0], pos[1], pos[2], ids[s]); }
        if (root.ContainsKey("entities") && Li(root["entities"]).Count > 0) g.Warnings.Add("Entities in the structure are not imported.");
        return g;
    }

    static Grid Litematic(string path) {
        var regions = C(ReadNbt(File.ReadAllBytes(path))["Regions"]);
        if (regions.Count == 0) throw new InvalidDataException("The litematic has no regions.");
        // Each region spans Position..Position+Size-1, or Position+Size+1..Position for a negative size.
        var boxes = regions.Values.Select(r => { var rc = C(r); var p = C(rc["Position"]); var s = C(rc["Size"]);
            int[] pos = { I(p["x"]), I(p["y"]), I(p["z"]) }, sz = { I(s["x"]), I(s["y"]), I(s["z"]) }, min = new int[3];
            for (int a = 0; a < 3; a++) min[a] = sz[a] < 0 ? pos[a] + sz[a] + 1 : pos[a];
            return new { Region = rc, Min = min, Size = sz.Select(Math.Abs).ToArray() }; }).ToArray();
        int[] lo = Enumerable.Range(0, 3).Select(a => boxes.Min(b => b.Min[a])).ToArray(), hi = Enumerable.Range(0, 3).Select(a => boxes.Max(b => b.Min[a] + b.Size[a])).ToArray();
        var g = new Grid(hi[0] - lo[0], hi[1] - lo[1], hi[2] - lo[2]); g.Origin = lo;
        foreach (var box in boxes) {
            var palette = Li(box.Region["BlockStatePalette"]).Select(p => g.Id(State(C(p)))).ToArray();
            byte[] bits = box.Region["BlockStates"] as byte[] ?? new byte[0];
            int width = Math.Max(2, (int)Math.Ceiling(Math.Log(Math.Max(2, palette.Length), 2))); int sx = box.Size[0], sy = box.Size[1], sz = box.Size[2];
            // Entries are packed tightly and may span two longs.
            for (long i = 0; i < (long)sx * sy * sz; i++) {
                long bit = i * width; int at = (int)(bit >> 6), shift = (int)(bit & 63); if ((at + 1) * 8 > bits.Length) throw new InvalidDataException("The litematic's block data is truncated.");
                ulong v = (ulong)Long(bits, at * 8) >> shift; if (shift + width > 64) v |= (ulong)Long(bits, (at + 1) * 8) << (64 - shift);
                int id = (int)(v & ((1UL << width) - 1)); if (id >= palette.Length) throw new InvalidDataException("The litematic names a missing palette entry.");
                int x = (int)(i % sx), z = (int)(i / sx % sz), y = (int)(i / ((long)sx * sz));
                if (palette[id] != 0) g.Set(box.Min[0] - lo[0] + x, box.Min[1] - lo[1] + y, box.Min[2] - lo[2] + z, palette[id]);
            }
        }
        return g;
    }

    static Grid Prefab(string path) {
        var root = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
        if (root == null || !root.ContainsKey("blocks")) throw new InvalidDataException("The prefab has no blocks list.");
        Func<string, IEnumerable<Dictionary<string, object>>> list = key => root.ContainsKey(key) && root[key] is System.Collections.IEnumerable ? ((System.Collections.IEnumerable)root[key]).Cast<object>().Select(C) : new Dictionary<string, object>[0];
        var cells = list("blocks").Concat(list("fluids")).ToArray();
        if (cells.Length == 0) throw new InvalidDataException("The prefab is empty.");
        int[] lo = { cells.Min(c => I(c["x"])), cells.Min(c => I(c["y"])), cells.Min(c => I(c["z"])) };
        var g = new Grid(cells.Max(c => I(c["x"])) - lo[0] + 1, cells.Max(c => I(c["y"])) - lo[1] + 1, cells.Max(c => I(c["z"])) - lo[2] + 1); g.Origin = lo;
        foreach (var c in cells) {
            string n = Convert.ToString(c["name"]); if (n == "Empty" || n == "") continue;
            int rotation = c.ContainsKey("rotation") ? I(c["rotation"]) : 0;
            g.Set(I(c["x"]) - lo[0], I(c["y"]) - lo[1], I(c["z"]) - lo[2], g.Id("hytale:" + n + (rotation != 0 ? "[hytale_rotation=" + rotation + "]" : "")));
        }
        return g;
    }

    /// <summary>Each folder with a level.dat is a world; its dimensions are the region folders beside it.</summary>
    static object[] Worlds(string path) {
        using (var zip = ZipFile.OpenRead(path)) {
            var names = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToArray();
            return names.Where(n => n == "level.dat" || n.EndsWith("/level.dat")).Select(n => {
                string folder = n.Substring(0, n.Length - "level.dat".Length);
                var dims = names.Where(e => e.StartsWith(folder) && e.EndsWith(".mca")).Select(e => Dimension(e.Substring(folder.Length))).Where(d => d != null).Distinct().ToArray();
                return (object)new Dictionary<string, object> { { "id", folder }, { "kind", "minecraft" }, { "name", folder.Length == 0 ? Path.GetFileNameWithoutExtension(path) : folder.TrimEnd('/').Split('/').Last() }, { "dimensions", dims } };
            }).ToArray();
        }
    }
    static string Dimension(string relative) {
        var p = relative.Split('/'); if (p.Length < 2 || p[p.Length - 2] != "region") return null;
        if (p.Length == 2) return "minecraft:overworld";
        if (p.Length == 3) return p[0] == "DIM-1" ? "minecraft:the_nether" : p[0] == "DIM1" ? "minecraft:the_end" : null;
        return p.Length == 5 && p[0] == "dimensions" ? p[1] + ":" + p[2] : null;
    }
    static string RegionFolder(string world, string dimension) {
        switch (dimension) { case "minecraft:overworld": case "default": return world + "region/"; case "minecraft:the_nether": return world + "DIM-1/region/"; case "minecraft:the_end": return world + "DIM1/region/"; }
        var p = dimension.Split(':'); return world + "dimensions/" + p[0] + "/" + p[p.Length - 1] + "/region/";
    }

    static Grid World(string path, Dictionary<string, object> request) {
        if (!request.ContainsKey("world")) throw new InvalidDataException("Choose a world in the archive first.");
        if (Convert.ToString(request["format"]) != "minecraft") throw new InvalidDataException("The " + request["format"] + " world format is not read by this importer.");
        int[] a = { I(request["x0"]), I(request["y0"]), I(request["z0"]) }, b = { I(request["x1"]), I(request["y1"]), I(request["z1"]) }, lo = new int[3], hi = new int[3];
        for (int i = 0; i < 3; i++) { lo[i] = Math.Min(a[i], b[i]); hi[i] = Math.Max(a[i], b[i]); }
        var g = new Grid(hi[0] - lo[0] + 1, hi[1] - lo[1] + 1, hi[2] - lo[2] + 1); g.Origin = lo;
        string folder = RegionFolder(Convert.ToString(request["world"]), Convert.ToString(request["dimension"]));
        int missing = 0;
        using (var zip = ZipFile.OpenRead(path))
            for (int cx = lo[0] >> 4; cx <= hi[0] >> 4; cx++) for (int cz = lo[2] >> 4; cz <= hi[2] >> 4; cz++) {
                var chunk = Chunk(zip, folder, cx, cz); if (chunk == null) { missing++; continue; }
                var level = chunk.ContainsKey("Level") ? C(chunk["Level"]) : chunk;
                foreach (var so in Li(level.ContainsKey("sections") ? level["sections"] : level.ContainsKey("Sections") ? level["Sections"] : null)) {
                    var s = C(so); if (!s.ContainsKey("block_states")) continue; var states = C(s["block_states"]);
                    int sy = Convert.ToInt32(s["Y"] is byte ? (int)(sbyte)(byte)s["Y"] : s["Y"]);
                    if ((sy << 4) + 15 < lo[1] || (sy << 4) > hi[1]) continue;
                    var palette = Li(states["palette"]).Select(p => g.Id(State(C(p)))).ToArray();
                    byte[] data = states.ContainsKey("data") ? states["data"] as byte[] : null;
                    int width = palette.Length <= 1 ? 0 : Math.Max(4, (int)Math.Ceiling(Math.Log(palette.Length, 2))), perLong = width == 0 ? 0 : 64 / width;
                    for (int i = 0; i < 4096; i++) {
                        int x = (cx << 4) + (i & 15), z = (cz << 4) + (i >> 4 & 15), y = (sy << 4) + (i >> 8);
                        if (x < lo[0] || x > hi[0] || y < lo[1] || y > hi[1] || z < lo[2] || z > hi[2]) continue;
                        int id = 0;
                        if (width > 0 && data != null) { int at = i / perLong; if ((at + 1) * 8 > data.Length) throw new InvalidDataException("A chunk section's block data is truncated."); id = (int)((ulong)Long(data, at * 8) >> (i % perLong * width) & ((1UL << width) - 1)); }
                        if (id >= palette.Length) throw new InvalidDataException("A chunk section names a missing palette entry.");
                        g.Set(x - lo[0], y - lo[1], z - lo[2], palette[id]);
                    }
                }
            }
        if (missing > 0) g.Warnings.Add(missing + " chunk(s) of the chosen area were never generated and stay empty.");
        return g;
    }
    /// <summary>One chunk's NBT from its region file: 4 KiB sector table, then length, compression type and data.</summary>
    static Dictionary<string, object> Chunk(ZipArchive zip, string folder, int cx, int cz) {
        var entry = zip.GetEntry(folder + "r." + (cx >> 5) + "." + (cz >> 5) + ".mca"); if (entry == null) return null;
        byte[] region; using (var s = entry.Open()) using (var m = new MemoryStream()) { s.CopyTo(m); region = m.ToArray(); }
        int slot = ((cx & 31) + (cz & 31) * 32) * 4; if (region.Length < 8192) return null;
        int sector = region[slot] << 16 | region[slot + 1] << 8 | region[slot + 2]; if (sector == 0) return null;
        int at = sector * 4096; if (at + 5 > region.Length) throw new InvalidDataException("A region file is truncated.");
        int length = region[at] << 24 | region[at + 1] << 16 | region[at + 2] << 8 | region[at + 3]; byte type = region[at + 4];
        if (length < 1 || at + 4 + length > region.Length) throw new InvalidDataException("A region file is truncated.");
        using (var input = new MemoryStream(region, at + 5, length - 1)) using (var m = new MemoryStream()) {
            if (type == 2) { input.ReadByte(); input.ReadByte(); using (var z = new DeflateStream(input, CompressionMode.Decompress)) z.CopyTo(m); }
            else if (type == 1) using (var z = new GZipStream(input, CompressionMode.Decompress)) z.CopyTo(m);
            else if (type == 3) input.CopyTo(m);
            else throw new InvalidDataException("A chunk uses an unknown compression.");
            return new Nbt(m.ToArray()).Read();
        }
    }
}
