/*
 * Tests MaterialColors and the asset connection. Resolve tries an exact table entry, then a colour
 * family taken from the name, then a grey shared by unknown ids, and Average ignores transparent
 * pixels. A zip that is not the game archive is refused without dropping the connected one, and
 * Match with MaterialReviewItem shows which palette entries need review.
 */
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;
using static TestInputs;

public class MaterialTests {
    [Fact]
    public void ResolvesTableColoursThenFamiliesThenGrey() {
        // The bracketed state is ignored, so stone[foo=bar] resolves to the stone entry.
        var stone = MaterialColors.Resolve("minecraft:stone[foo=bar]");
        Assert.Equal("stone", stone.Name); Assert.Equal(Color.FromArgb(126, 126, 126).ToArgb(), stone.Color.ToArgb()); Assert.True(MaterialColors.HasExact("minecraft:stone"));
        var wool = MaterialColors.Resolve("minecraft:lime_wool");
        Assert.False(MaterialColors.HasExact("minecraft:lime_wool")); Assert.Contains("lime", wool.Source);
        // Stairs take the colour of the matching planks.
        Assert.Equal(MaterialColors.Resolve("minecraft:oak_planks").Color, MaterialColors.Resolve("minecraft:oak_stairs[facing=east]").Color);
        var unknown = MaterialColors.Resolve("mymod:gizmo");
        // An unknown id keeps the part after the colon as its name, and ids from two unrelated
        // mods get the same colour.
        Assert.Equal("gizmo", unknown.Name); Assert.Equal(unknown.Color, MaterialColors.Resolve("othermod:widget").Color);
    }

    [Fact]
    public void AverageLeavesOutTransparentPixels() {
        using (var image = new Bitmap(3, 1)) {
            image.SetPixel(0, 0, Color.FromArgb(255, 200, 0, 0)); image.SetPixel(1, 0, Color.FromArgb(255, 100, 0, 0)); image.SetPixel(2, 0, Color.FromArgb(0, 0, 0, 255));
            // (200 + 100) / 2 = 150 red. The fully transparent blue pixel counts for nothing;
            // otherwise blue would not be 0.
            Assert.Equal(Color.FromArgb(150, 0, 0).ToArgb(), MaterialColors.Average(image).ToArgb());
        }
    }

    [Fact]
    public void ChoosingAZipThatIsNotTheGameKeepsTheConnectedArchive() {
        ConnectAssets(); string connected = HytaleAssets.ArchivePath, other = Path.Combine(Folder(), "mods.zip");
        using (var zip = ZipFile.Open(other, ZipArchiveMode.Create)) zip.CreateEntry("readme.txt");
        Assert.False(HytaleAssets.ChoosePath(other));
        Assert.NotNull(HytaleAssets.Error);
        Assert.Equal(connected, HytaleAssets.ArchivePath); Assert.True(HytaleAssets.Ensure());
        Assert.Contains(MaterialColors.Hytale, s => s.Name == "Rock_Stone" && s.Color.R == 126);
    }

    [Fact]
    public void MatchesStoneAndListsUncertainMaterialsForReview() {
        ConnectAssets();
        Assert.Equal("Rock_Stone", HytaleAssets.Match("minecraft:stone").Block.Id);
        string folder = Folder(); var d = NewDesk(folder);
        d.LoadFile(Schem(folder, "odd", 2, 1, 1, new[] { "minecraft:air", "minecraft:stone", "mymod:gizmo" }, new[] { 1, 2 }));
        Build b = Get<Build>(d, "b"); var matches = Get<HytaleMatch[]>(d, "hytaleMatches");
        // Only index 2, the unknown mod block, is listed for review; stone is not.
        var review = (System.Collections.Generic.List<int>)Call(d, "MatchReviewIds");
        Assert.Equal(new[] { 2 }, review);
        var item = new MaterialReviewItem(2, b, matches[2], null);
        Assert.Equal("mymod:gizmo", item.Name); Assert.Null(item.Image); Assert.Equal(matches[2].Reason, item.Match.ShortText);
        var stone = new MaterialReviewItem(1, b, matches[1], null);
        // The matched block carries its texture path inside the archive and loads an image, while
        // the unmatched one has none.
        Assert.Equal("BlockTextures/Rock_Stone.png", stone.Texture.RelativePath); Assert.NotNull(stone.Image);
    }
}
