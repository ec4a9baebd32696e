/*
 * Builds the test fixtures. NbtWriter assembles NBT tags as byte arrays that nest by
 * concatenation, and Schem uses it to write version 2 or 3 schematics, while Cdb writes build
 * files directly. TestInputs also gives each test a fresh temp folder, creates Desks that save
 * into it, reaches private members by reflection and connects the asset archive once per process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>Big-endian NBT tags, written the way the game and the schematic tools write them.</summary>
static class NbtWriter {
    /// <summary>
    /// Reverses the bytes BitConverter gives, turning a little-endian host's order into NBT's
    /// big-endian order.
    /// </summary>
    static byte[] BE(byte[] b) { Array.Reverse(b); return b; }
    /// <summary>
    /// A name or string is a 2-byte big-endian byte count followed by the UTF-8 bytes.
    /// </summary>
    static byte[] Name(string s) { var b = Encoding.UTF8.GetBytes(s); return BE(BitConverter.GetBytes((short)b.Length)).Concat(b).ToArray(); }
    static byte[] Tag(byte type, string name, byte[] payload) { return new[] { type }.Concat(Name(name)).Concat(payload).ToArray(); }
    public static byte[] Byte(string n, byte v) { return Tag(1, n, new[] { v }); }
    public static byte[] Short(string n, short v) { return Tag(2, n, BE(BitConverter.GetBytes(v))); }
    public static byte[] Int(string n, int v) { return Tag(3, n, BE(BitConverter.GetBytes(v))); }
    public static byte[] String(string n, string v) { return Tag(8, n, Name(v)); }
    public static byte[] Bytes(string n, byte[] v) { return Tag(7, n, BE(BitConverter.GetBytes(v.Length)).Concat(v).ToArray()); }
    public static byte[] Longs(string n, long[] v) { return Tag(12, n, BE(BitConverter.GetBytes(v.Length)).Concat(v.SelectMany(x => BE(BitConverter.GetBytes(x)))).ToArray()); }
    public static byte[] Compound(string n, params byte[][] children) { return Tag(10, n, CompoundBody(children)); }
    /// <summary>
    /// The children run back to back and end with one 0 byte, the end tag.
    /// </summary>
    static byte[] CompoundBody(byte[][] children) { return children.SelectMany(c => c).Concat(new byte[] { 0 }).ToArray(); }
    /// <summary>A list of compounds, each given as its children.</summary>
    public static byte[] CompoundList(string n, params byte[][][] items) { return Tag(9, n, new byte[] { 10 }.Concat(BE(BitConverter.GetBytes(items.Length))).Concat(items.SelectMany(CompoundBody)).ToArray()); }
    public static byte[] IntList(string n, params int[] v) { return Tag(9, n, new byte[] { 3 }.Concat(BE(BitConverter.GetBytes(v.Length))).Concat(v.SelectMany(x => BE(BitConverter.GetBytes(x)))).ToArray()); }
    /// <summary>
    /// ToArray runs after the GZipStream is disposed, so the gzip trailer has been written, and
    /// MemoryStream still allows ToArray once closed.
    /// </summary>
    public static byte[] Gzip(byte[] raw) { using (var m = new MemoryStream()) { using (var z = new GZipStream(m, CompressionMode.Compress)) z.Write(raw, 0, raw.Length); return m.ToArray(); } }
}

static class TestInputs {
    public static string Folder() { string d = Path.Combine(Path.GetTempPath(), "citadel-tests", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    /// <summary>
    /// Encodes 7 bits per byte, low bits first, with the high bit set while more bytes follow. For
    /// example, 300 becomes 0xAC 0x02, and a negative value is read as unsigned and takes five
    /// bytes.
    /// </summary>
    static byte[] Varints(int[] data) { var o = new List<byte>(); foreach (int v in data) { uint u = (uint)v; do { byte b = (byte)(u & 0x7f); u >>= 7; o.Add((byte)(u != 0 ? b | 0x80 : b)); } while (u != 0); } return o.ToArray(); }
    /// <summary>A gzipped Sponge schematic: version 2 keeps Palette/BlockData at the root, version 3 nests Blocks {Palette, Data}.</summary>
    public static string Schem(string folder, string name, int w, int h, int l, string[] palette, int[] data, int version = 2, byte[] blockData = null) {
        var pal = NbtWriter.Compound("Palette", palette.Select((p, i) => NbtWriter.Int(p, i)).ToArray());
        var bytes = NbtWriter.Bytes(version == 3 ? "Data" : "BlockData", blockData ?? Varints(data));
        var dims = new[] { NbtWriter.Int("Version", version), NbtWriter.Short("Width", (short)w), NbtWriter.Short("Height", (short)h), NbtWriter.Short("Length", (short)l) };
        var body = version == 3 ? dims.Concat(new[] { NbtWriter.Compound("Blocks", pal, bytes) }) : dims.Concat(new[] { pal, bytes });
        // Version 3 wraps a Schematic compound inside an unnamed root; version 2 makes Schematic
        // the root itself.
        var root = version == 3 ? NbtWriter.Compound("", NbtWriter.Compound("Schematic", body.ToArray())) : NbtWriter.Compound("Schematic", body.ToArray());
        string path = Path.Combine(folder, name + ".schem"); File.WriteAllBytes(path, NbtWriter.Gzip(root)); return path;
    }
    /// <summary>A CDB1 build as the importer writes it; extra changes the stated JSON length by that many bytes.</summary>
    public static byte[] Cdb(int w, int h, int l, string[] palette, int[] data, string name = "Imported", int extra = 0) {
        byte[] meta = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "Name", name }, { "Palette", palette }, { "Warnings", new string[0] }, { "Origin", new[] { 0, 0, 0 } } }));
        // The layout is ASCII CDB1, then width, height and length as little-endian ints, the JSON
        // length plus extra, the JSON bytes without a BOM, and then one int per cell.
        using (var m = new MemoryStream()) using (var wr = new BinaryWriter(m)) { wr.Write(Encoding.ASCII.GetBytes("CDB1")); wr.Write(w); wr.Write(h); wr.Write(l); wr.Write(meta.Length + extra); wr.Write(meta); foreach (int i in data) wr.Write(i); wr.Flush(); return m.ToArray(); }
    }
    /// <summary>A small house: stone floor, planks walls with one glass pane, a log on top. 5 x 3 x 5.</summary>
    public static readonly string[] HousePalette = { "minecraft:air", "minecraft:stone", "minecraft:oak_planks", "minecraft:glass", "minecraft:oak_log[axis=y]", "minecraft:oak_log[axis=x]" };
    public static int[] House() {
        var d = new int[5 * 3 * 5];
        for (int y = 0; y < 3; y++) for (int z = 0; z < 5; z++) for (int x = 0; x < 5; x++) {
            // Cells are indexed as x + z * 5 + y * 25. The y = 0 layer is stone; y = 1 has planks
            // around the edge with glass at (2, 1, 0); y = 2 holds a y-axis log at (2, 2, 2) and
            // an x-axis log at (1, 2, 2).
            int v = 0; if (y == 0) v = 1; else if (y == 1 && (x == 0 || x == 4 || z == 0 || z == 4)) v = x == 2 && z == 0 ? 3 : 2; else if (y == 2 && x == 2 && z == 2) v = 4; else if (y == 2 && x == 1 && z == 2) v = 5;
            d[x + z * 5 + y * 25] = v;
        }
        return d;
    }
    public static string HouseSchem(string folder) { return Schem(folder, "house", 5, 3, 5, HousePalette, House()); }

    /// <summary>
    /// Sets Desk.Testing before construction and points the private saveDir at folder/data, so
    /// saved files stay in the test folder.
    /// </summary>
    public static Desk NewDesk(string folder) { Desk.Testing = true; var d = new Desk(); Set(d, "saveDir", Path.Combine(folder, "data")); return d; }
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    public static object Call(object o, string name, params object[] args) {
        // Takes the first method with that name and parameter count, of any access and whether
        // instance or static, so overloads with equal counts are not told apart.
        var m = o.GetType().GetMethods(All).First(x => x.Name == name && x.GetParameters().Length == args.Length);
        // Dropping the TargetInvocationException wrapper lets Assert.Throws see the method's own
        // exception.
        try { return m.Invoke(o, args); } catch (TargetInvocationException e) { throw e.InnerException; }
    }
    public static T Get<T>(object o, string name) { var f = o.GetType().GetField(name, All); return f != null ? (T)f.GetValue(o) : (T)o.GetType().GetProperty(name, All).GetValue(o); }
    public static void Set(object o, string name, object value) { o.GetType().GetField(name, All).SetValue(o, value); }

    static string assets;
    /// <summary>The stand-in Assets.zip, written once and connected.</summary>
    public static void ConnectAssets() {
        if (assets == null) { assets = Path.Combine(Folder(), "Assets.zip"); HytaleAssetsStandIn.Write(assets); }
        // Reconnects when another archive is active or the current one fails Ensure; when the path
        // already differs, the || skips Ensure().
        if (HytaleAssets.ArchivePath != assets || !HytaleAssets.Ensure()) HytaleAssets.Ensure(assets);
    }
}
