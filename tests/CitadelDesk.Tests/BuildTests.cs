/*
 * Checks that Build.Load reads Sponge schematics of versions 2 and 3 and imported CDB1 builds, and
 * that Build and Nbt refuse damaged input. Inputs are written with TestInputs, and failures are
 * matched by exact exception type and message, so rewording a message breaks these tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

public class BuildTests {
    [Fact]
    public void LoadsSpongeVersion2WithBlockDataAtTheRoot() {
        string path = TestInputs.HouseSchem(TestInputs.Folder());
        Build b = Build.Load(path);
        Assert.Equal(new[] { 5, 3, 5 }, new[] { b.W, b.H, b.L });
        // At gives a cell's palette index, so Palette[At(...)] is that cell's block state; Air and
        // Solid below are indexed the same way.
        Assert.Equal("minecraft:glass", b.Palette[b.At(2, 1, 0)]);
        Assert.Equal("house", b.Name);
        // BitConverter.ToString writes "AB-CD-…", so dropping the dashes makes upper-case hex: the
        // key must be the file's SHA-256 in exactly that form.
        using (var sha = SHA256.Create()) Assert.Equal(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", ""), b.Key);
    }

    [Fact]
    public void LoadsSpongeVersion3WithNestedBlocks() {
        Build b = Build.Load(TestInputs.Schem(TestInputs.Folder(), "v3", 5, 3, 5, TestInputs.HousePalette, TestInputs.House(), 3));
        Assert.Equal("minecraft:oak_log[axis=y]", b.Palette[b.At(2, 2, 2)]);
        Assert.True(b.Air[b.At(2, 1, 2)]);
    }

    [Fact]
    public void LoadsImportedCdbBuilds() {
        string path = Path.Combine(TestInputs.Folder(), "world.cdb");
        File.WriteAllBytes(path, TestInputs.Cdb(2, 1, 2, new[] { "minecraft:air", "hytale:Rock_Stone" }, new[] { 0, 1, 1, 0 }, "Castle"));
        Build b = Build.Load(path);
        Assert.Equal("Castle", b.Name);
        // In the x + z·W + y·W·L order, data {0, 1, 1, 0} puts stone at entries 1 and 2, which are
        // cells (1,0,0) and (0,0,1).
        Assert.Equal("hytale:Rock_Stone", b.Palette[b.At(1, 0, 0)]);
        Assert.True(b.Solid(b.At(0, 0, 1)) && !b.Solid(b.At(0, 0, 0)));
    }

    [Fact]
    public void RefusesDamagedBuilds() {
        string folder = TestInputs.Folder(), empty = Path.Combine(folder, "empty.schem");
        File.WriteAllBytes(empty, new byte[0]);
        // Assert.Throws wants the exact type: these cases expect a plain Exception, while the
        // short CDB expects InvalidDataException.
        Assert.Equal("File is empty.", Assert.Throws<Exception>(() => Build.Load(empty)).Message);
        var data = TestInputs.House(); data[3] = 99;
        Assert.Equal("Unknown palette ID.", Assert.Throws<Exception>(() => Build.Load(TestInputs.Schem(folder, "badid", 5, 3, 5, TestInputs.HousePalette, data))).Message);
        byte[] extra = new byte[5 * 3 * 5 + 1];
        Assert.Equal("Unexpected extra block data.", Assert.Throws<Exception>(() => Build.Load(TestInputs.Schem(folder, "extra", 5, 3, 5, TestInputs.HousePalette, null, 2, extra))).Message);
        string cdb = Path.Combine(folder, "short.cdb");
        File.WriteAllBytes(cdb, TestInputs.Cdb(2, 1, 2, new[] { "minecraft:air", "minecraft:stone" }, new[] { 0, 1, 1, 0 }, "x", 4));
        Assert.Equal("Invalid imported build size.", Assert.Throws<InvalidDataException>(() => Build.Load(cdb)).Message);
    }

    [Fact]
    public void NbtRefusesLengthsPastTheDataAndDeepNesting() {
        // Tag 10 opens a compound whose big-endian name length 0x7fff = 32767 has no bytes after
        // it.
        byte[] longName = { 10, 0x7f, 0xff };
        Assert.Equal("Invalid NBT length.", Assert.Throws<Exception>(() => new Nbt(longName).Read()).Message);
        byte[] deep = NbtWriter.Compound("", Enumerable.Range(0, 70).Aggregate(NbtWriter.Int("v", 1), (inner, i) => NbtWriter.Compound("c", inner)));
        Assert.Equal("NBT nesting limit.", Assert.Throws<Exception>(() => new Nbt(deep).Read()).Message);
    }
}
