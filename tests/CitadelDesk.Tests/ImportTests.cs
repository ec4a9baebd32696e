/*
 * Covers the import path. Import calls the Desk's private PrepareImport by reflection, which
 * returns a converted build path or null, and then loads that path as a Build. The tests feed it a
 * gzipped structure file, a zipped world save whose area is picked in a dialog driven by a timer,
 * and an unreadable format whose error must surface as the exception message.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static TestInputs;

public class ImportTests {
    static Build Import(Desk d, string path) { string cdb = (string)Call(d, "PrepareImport", path); return cdb == null ? null : Build.Load(cdb); }

    [Fact]
    public void StructureNbtOpensThroughTheImporter() {
        string folder = Folder(), path = Path.Combine(folder, "tower.nbt");
        // The stairs' properties are written half then facing, yet the expected palette entry
        // reads facing then half, so the importer orders properties by name.
        File.WriteAllBytes(path, NbtWriter.Gzip(NbtWriter.Compound("",
            NbtWriter.IntList("size", 2, 2, 1),
            NbtWriter.CompoundList("palette", new[] { NbtWriter.String("Name", "minecraft:stone") },
                new[] { NbtWriter.String("Name", "minecraft:oak_stairs"), NbtWriter.Compound("Properties", NbtWriter.String("half", "bottom"), NbtWriter.String("facing", "east")) }),
            NbtWriter.CompoundList("blocks", new[] { NbtWriter.IntList("pos", 0, 0, 0), NbtWriter.Int("state", 0) }, new[] { NbtWriter.IntList("pos", 1, 1, 0), NbtWriter.Int("state", 1) }))));
        Build b = Import(NewDesk(folder), path);
        Assert.Equal(new[] { 2, 2, 1 }, new[] { b.W, b.H, b.L });
        Assert.Equal("minecraft:stone", b.Palette[b.At(0, 0, 0)]);
        Assert.Equal("minecraft:oak_stairs[facing=east,half=bottom]", b.Palette[b.At(1, 1, 0)]);
        Assert.True(b.Air[b.At(1, 0, 0)]);
    }

    /// <summary>A world archive: level.dat and one region file whose chunk (0,0) holds stone at (1,2,1).</summary>
    static string World(string folder) {
        // For (1, 2, 1), the index is y * 256 + z * 16 + x = 529. At 4 bits per entry and 16
        // entries per long, that is long 33, shifted by 1 * 4 = 4; the value 1 is stone in the
        // section palette.
        var longs = new long[256]; int index = 2 * 256 + 1 * 16 + 1; longs[index / 16] = 1L << (index % 16 * 4);
        byte[] chunk = NbtWriter.Compound("", NbtWriter.Int("DataVersion", 3700), NbtWriter.CompoundList("sections", new[] {
            NbtWriter.Byte("Y", 0), NbtWriter.Compound("block_states", NbtWriter.CompoundList("palette", new[] { NbtWriter.String("Name", "minecraft:air") }, new[] { NbtWriter.String("Name", "minecraft:stone") }), NbtWriter.Longs("data", longs)) }));
        // The zlib header bytes are written by hand ahead of a raw deflate stream. leaveOpen keeps
        // m usable for ToArray after the deflater is disposed and flushed.
        byte[] packed; using (var m = new MemoryStream()) { m.WriteByte(0x78); m.WriteByte(0x9c); using (var z = new DeflateStream(m, CompressionMode.Compress, true)) z.Write(chunk, 0, chunk.Length); packed = m.ToArray(); }
        // The region is 8192 header bytes, followed by the chunk with its 4-byte length and 1-byte
        // compression type, rounded up to whole 4096-byte sectors.
        var region = new byte[8192 + ((packed.Length + 5 + 4095) / 4096) * 4096];
        // This is chunk (0, 0)'s location entry: a big-endian sector offset of 2, which is byte
        // 8192, and a size of one sector.
        region[2] = 2; region[3] = 1;
        // The stored length counts the compression-type byte, hence the + 1; type 2 marks zlib.
        int length = packed.Length + 1; region[8192] = (byte)(length >> 24); region[8193] = (byte)(length >> 16); region[8194] = (byte)(length >> 8); region[8195] = (byte)length; region[8196] = 2;
        Array.Copy(packed, 0, region, 8197, packed.Length);
        string path = Path.Combine(folder, "saves.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create)) {
            using (var s = zip.CreateEntry("Valley/level.dat").Open()) s.Write(new byte[] { 1 }, 0, 1);
            using (var s = zip.CreateEntry("Valley/region/r.0.0.mca").Open()) s.Write(region, 0, region.Length);
        }
        return path;
    }

    [Fact]
    public void WorldArchiveIsInspectedThenTheChosenAreaConverted() {
        string folder = Folder();
        // A Windows Forms timer ticks on the UI thread while Import waits on the dialog, so it can
        // find the dialog, fill it in and accept it.
        var pick = new Timer { Interval = 100 };
        pick.Tick += delegate {
            Form area = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Choose the world area"); if (area == null) return;
            pick.Stop();
            var boxes = area.Controls.OfType<ComboBox>().ToArray();
            Assert.Equal("Valley  ·  Minecraft", boxes[0].Text); Assert.Equal("minecraft:overworld", boxes[1].Text);
            // The six fields get 0, 0, 0 and 3, 3, 3. The inclusive range 0 to 3 on each axis
            // yields the 4 x 4 x 4 build asserted below.
            var numbers = area.Controls.OfType<NumericUpDown>().ToArray(); decimal[] values = { 0, 0, 0, 3, 3, 3 };
            for (int i = 0; i < 6; i++) numbers[i].Value = values[i];
            ((IButtonControl)area.AcceptButton).PerformClick();
        };
        pick.Start();
        Build b = Import(NewDesk(folder), World(folder));
        pick.Dispose();
        Assert.Equal(new[] { 4, 4, 4 }, new[] { b.W, b.H, b.L });
        Assert.Equal("minecraft:stone", b.Palette[b.At(1, 2, 1)]);
        // Exactly one cell is solid: the stone written into the chunk.
        Assert.Equal(1, Enumerable.Range(0, b.Data.Length).Count(i => b.Solid(b.Data[i])));
    }

    [Fact]
    public void AnImporterErrorReachesTheUserAsItsText() {
        string folder = Folder(), path = Path.Combine(folder, "old.bp");
        File.WriteAllText(path, "blueprint");
        // Call unwraps the reflection exception, so the importer's InvalidDataException arrives
        // here as thrown.
        var error = Assert.Throws<InvalidDataException>(() => Import(NewDesk(folder), path));
        Assert.Contains(".bp format is not read", error.Message);
    }
}
