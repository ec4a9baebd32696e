/*
 * Checks native prefab export end to end. Open loads a one-row schematic into a Desk, and the
 * tests read the Desk's private build and matches by reflection. NativePrefabExport.Prepare turns
 * them into a plan, and Write or WriteAssetPack serialise a ready plan. The second test shows that
 * an unmatched palette entry leaves the plan not ready, so Write throws, until a per-index choice
 * passed to Prepare covers it.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;
using static TestInputs;

public class ExportTests {
    /// <summary>
    /// Places each non-air palette entry once along x. For example, three entries give a 2 x 1 x 1
    /// schematic with data {1, 2}, so index 1 sits at x = 0 and index 2 at x = 1.
    /// </summary>
    static Desk Open(string folder, params string[] palette) {
        ConnectAssets(); var d = NewDesk(folder);
        d.LoadFile(Schem(folder, "keep", palette.Length - 1, 1, 1, palette, Enumerable.Range(1, palette.Length - 1).ToArray()));
        return d;
    }

    [Fact]
    public void ExportsAPrefabWhoseBlocksMatchTheBuild() {
        string folder = Folder(); var d = Open(folder, "minecraft:air", "minecraft:stone", "minecraft:oak_planks");
        var plan = NativePrefabExport.Prepare(Get<Build>(d, "b"), Get<HytaleMatch[]>(d, "hytaleMatches"), false, null);
        Assert.Equal(NativeExportStatus.ReadyExact, plan.Status);
        string prefab = Path.Combine(folder, "keep.prefab.json");
        NativePrefabExport.Write(prefab, plan, true, false);
        var root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(prefab));
        Assert.Equal(8, root["version"]); Assert.Equal(3, root["blockIdVersion"]);
        // Each placed block is reduced to its x coordinate and name, so the assertion checks both
        // order and position.
        var blocks = ((System.Collections.ArrayList)root["blocks"]).Cast<Dictionary<string, object>>().Select(c => c["x"] + ":" + c["name"]);
        Assert.Equal(new[] { "0:Rock_Stone", "1:Wood_Softwood_Planks" }, blocks);

        string pack = Path.Combine(folder, "keep.zip");
        NativePrefabExport.WriteAssetPack(pack, plan, true, false);
        using (var zip = ZipFile.OpenRead(pack)) Assert.Equal(new[] { "Server/Prefabs/CitadelDesk/keep.prefab.json", "manifest.json" }, zip.Entries.Select(e => e.FullName).ToArray());
        Assert.Equal("My_Fort__1_", NativePrefabExport.SafeName("My Fort (1)"));
    }

    [Fact]
    public void AnUnmatchedMaterialBlocksExportUntilAnExportOnlyChoice() {
        string folder = Folder(); var d = Open(folder, "minecraft:air", "minecraft:stone", "mymod:gizmo");
        // The palette is cloned so the final checks can prove that preparing with choices leaves
        // the build's own palette unchanged.
        Build b = Get<Build>(d, "b"); var matches = Get<HytaleMatch[]>(d, "hytaleMatches"); string[] palette = (string[])b.Palette.Clone();
        var plan = NativePrefabExport.Prepare(b, matches, false, null);
        Assert.False(plan.Ready); Assert.Equal(new[] { 2 }, plan.BlockedSources.Select(s => s.PaletteIndex));
        Assert.Throws<System.InvalidOperationException>(() => NativePrefabExport.Write(Path.Combine(folder, "x.prefab.json"), plan, true));
        var material = NativeExportReview.Materials(plan).First();
        Assert.Equal(new[] { 2 }, material.Ids); Assert.Null(material.Block);
        HytaleBlock trim = HytaleAssets.Blocks["Wood_Softwood_Planks_Half"];
        Assert.True(HytaleAssets.ExportableForMaterial(material.Block, trim));
        Assert.False(HytaleAssets.ExportableForMaterial(trim, trim));
        var choices = new Dictionary<int, HytaleBlock> { { 2, trim } };
        plan = NativePrefabExport.Prepare(b, matches, false, choices);
        Assert.True(plan.Ready);
        // The chosen indices still appear in BlockedSources even though the plan is now ready, so
        // a choice makes export possible without removing the entry from that list.
        Assert.True(new HashSet<int>(choices.Keys).SetEquals(plan.BlockedSources.Select(s => s.PaletteIndex)));
        Assert.Equal(palette, b.Palette);
        // A state's properties do not hide its reviewed export substitute.
        Assert.Equal("Wood_Softwood_Planks_Stairs", HytaleAssets.ExportSubstitution("minecraft:oak_stairs[facing=east,half=bottom]", null).Block.Id);
    }
}
