using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

/// <summary>A named display colour and where it came from; Path and Image are set for sampled textures.</summary>
class MaterialSample { public string Name, Path, Source; public Color Color; public Image Image; }

/// <summary>
/// Default display colours of source blocks: a table of average Minecraft texture colours, then
/// family fallbacks, then neutral grey. Also samples the connected Hytale archive's textures.
/// </summary>
static class MaterialColors {
    // Average texture colours of common Minecraft blocks (hex RGB).
    static readonly Dictionary<string, int> table = new Dictionary<string, int> {
        {"stone",0x7e7e7e},{"cobblestone",0x7f7f7f},{"mossy_cobblestone",0x6e775f},{"smooth_stone",0x9f9f9f},{"stone_bricks",0x7a7a7a},{"mossy_stone_bricks",0x737969},{"cracked_stone_bricks",0x767676},{"chiseled_stone_bricks",0x777777},
        {"granite",0x956756},{"polished_granite",0x9a6a59},{"diorite",0xbcbcbc},{"polished_diorite",0xc0c1c2},{"andesite",0x888888},{"polished_andesite",0x848685},
        {"deepslate",0x505053},{"cobbled_deepslate",0x4d4d51},{"polished_deepslate",0x484849},{"deepslate_bricks",0x464646},{"deepslate_tiles",0x373737},{"tuff",0x6c6d66},{"calcite",0xdfe0dc},
        {"dirt",0x866043},{"coarse_dirt",0x77553b},{"rooted_dirt",0x90674c},{"grass_block",0x7f6b4a},{"podzol",0x5b3f1d},{"mycelium",0x6f6265},{"mud",0x3c393d},{"packed_mud",0x8e6b50},{"mud_bricks",0x89684f},{"clay",0xa0a6b3},
        {"sand",0xdbcfa3},{"red_sand",0xbe6621},{"sandstone",0xd8cb9b},{"smooth_sandstone",0xdfd6aa},{"cut_sandstone",0xd9cd9f},{"chiseled_sandstone",0xd8ca9b},{"red_sandstone",0xba631d},{"smooth_red_sandstone",0xb5621f},{"cut_red_sandstone",0xbd6520},
        {"gravel",0x837f7e},{"bricks",0x966153},{"terracotta",0x985e43},{"snow_block",0xf9fefe},{"snow",0xf9fefe},{"ice",0x91b7fd},{"packed_ice",0x8db4fa},{"blue_ice",0x74a8fd},
        {"oak_planks",0xa2834f},{"spruce_planks",0x735531},{"birch_planks",0xc0af79},{"jungle_planks",0xa07351},{"acacia_planks",0xa85a32},{"dark_oak_planks",0x432b14},{"mangrove_planks",0x763631},{"cherry_planks",0xe2b2ac},{"bamboo_planks",0xc2ad51},{"crimson_planks",0x653046},{"warped_planks",0x2b6963},{"pale_oak_planks",0xe3d9d6},
        {"oak_log",0x6d5533},{"spruce_log",0x3b2611},{"birch_log",0xd8d7d2},{"jungle_log",0x554419},{"acacia_log",0x676157},{"dark_oak_log",0x3c2e1a},{"mangrove_log",0x544329},{"cherry_log",0x36212a},{"crimson_stem",0x5c1a1e},{"warped_stem",0x3a3a4d},
        {"oak_leaves",0x3b7a1d},{"spruce_leaves",0x3d5d3d},{"birch_leaves",0x5c8a3c},{"jungle_leaves",0x319a1a},{"acacia_leaves",0x4a8a1c},{"dark_oak_leaves",0x2f6b12},{"mangrove_leaves",0x4b7f1d},{"cherry_leaves",0xe5adc2},{"azalea_leaves",0x5a7530},
        {"glass",0xc0dbe0},{"glass_pane",0xc0dbe0},{"tinted_glass",0x2c2630},{"water",0x3f76e4},{"lava",0xcf5b14},{"obsidian",0x0f0a18},{"crying_obsidian",0x200a3c},{"bedrock",0x555555},
        {"netherrack",0x622626},{"nether_bricks",0x2c1519},{"red_nether_bricks",0x450709},{"soul_sand",0x513e32},{"soul_soil",0x4b3a2f},{"basalt",0x505156},{"polished_basalt",0x636264},{"smooth_basalt",0x48484e},{"blackstone",0x2a2329},{"polished_blackstone",0x35303b},{"polished_blackstone_bricks",0x302a31},{"glowstone",0xab8654},{"magma_block",0x8e3f1f},
        {"end_stone",0xdbdea0},{"end_stone_bricks",0xdae0a2},{"purpur_block",0xa97da9},{"purpur_pillar",0xab81ab},{"prismarine",0x639c97},{"prismarine_bricks",0x63ac9e},{"dark_prismarine",0x335b4b},{"sea_lantern",0xacc7be},
        {"quartz_block",0xebe5de},{"smooth_quartz",0xebe5de},{"quartz_bricks",0xeae5dd},{"quartz_pillar",0xebe6e0},{"chiseled_quartz_block",0xe8e3d9},
        {"iron_block",0xdcdcdc},{"gold_block",0xf6d03d},{"diamond_block",0x62ede4},{"emerald_block",0x2acb57},{"lapis_block",0x1f438c},{"redstone_block",0xaf1805},{"coal_block",0x101010},{"copper_block",0xc06b4f},{"netherite_block",0x423d3f},{"amethyst_block",0x8561bf},
        {"bookshelf",0x75603c},{"crafting_table",0x81623b},{"furnace",0x6e6e6e},{"chest",0x9c6e2c},{"barrel",0x86643a},{"hay_block",0xa68b0c},{"pumpkin",0xc67318},{"melon",0x6f9120},{"tnt",0xb63d2b},{"sponge",0xc3c04a},
        {"torch",0xfdd35a},{"lantern",0x6a5b53},{"cobweb",0xe5e9ea},{"iron_bars",0x88898a},{"chain",0x363b45},{"ladder",0x7c613a},{"scaffolding",0xaa8349},{"dried_kelp_block",0x323a27},{"moss_block",0x596d2d},{"moss_carpet",0x596d2d},
    };
    // Dye colours shared by wool, concrete, terracotta, glass and carpet of that colour.
    static readonly string[] dyes = { "light_gray", "light_blue", "white", "orange", "magenta", "yellow", "lime", "pink", "gray", "cyan", "purple", "blue", "brown", "green", "red", "black" };
    /// <summary>
    /// Paired with dyes by index, so both arrays must keep the same order and length.
    /// </summary>
    static readonly int[] dyeColors = { 0x8e8e86, 0x3aafd9, 0xe9ecec, 0xf07613, 0xbd44b3, 0xf8c527, 0x70b919, 0xed8dac, 0x3e4447, 0x158991, 0x792aac, 0x35399d, 0x724728, 0x546d1b, 0xa12722, 0x141519 };
    /// <summary>
    /// Crimson and warped resolve their logs to the "_stem" key below; every other wood uses
    /// "_log".
    /// </summary>
    static readonly string[] woods = { "pale_oak", "dark_oak", "oak", "spruce", "birch", "jungle", "acacia", "mangrove", "cherry", "bamboo", "crimson", "warped" };

    /// <summary>
    /// Drops the block state after '[' and the namespace before ':'.
    /// "minecraft:oak_stairs[facing=north]" gives "oak_stairs". A name without ':' is kept whole
    /// because IndexOf returns -1, and null gives "".
    /// </summary>
    static string Name(string source) { string n = (source ?? "").Split('[')[0]; return n.Substring(n.IndexOf(':') + 1); }
    /// <summary>
    /// Alpha is always 255. For example, 0x956756 gives (149, 103, 86).
    /// </summary>
    static Color Rgb(int v) { return Color.FromArgb(255, (v >> 16) & 255, (v >> 8) & 255, v & 255); }
    /// <summary>
    /// True only for the exact table, not for the family fallbacks in Resolve.
    /// </summary>
    public static bool HasExact(string source) { return table.ContainsKey(Name(source)); }

    /// <summary>
    /// Rules are tried in order, and the first hit wins: exact table entry, dye prefix, wood
    /// family, shaped-block suffix, family substring, then grey. It never returns null.
    /// </summary>
    public static MaterialSample Resolve(string source) {
        string name = Name(source); int v;
        if (table.TryGetValue(name, out v)) return new MaterialSample { Name = name, Color = Rgb(v), Source = "Minecraft texture average" };
        // The trailing underscore is required, so a bare "red" does not match the dye rule.
        for (int i = 0; i < dyes.Length; i++) if (name.StartsWith(dyes[i] + "_")) return new MaterialSample { Name = name, Color = Rgb(dyeColors[i]), Source = "Dye family: " + dyes[i].Replace('_', ' ') };
        foreach (string w in woods) if (name.StartsWith(w + "_") || name.StartsWith("stripped_" + w + "_")) {
            // Stripped logs are excluded from the log key and fall to planks: "stripped_birch_log"
            // reads "birch_planks".
            bool log = name.EndsWith("_log") || name.EndsWith("_wood") || name.EndsWith("_stem") || name.EndsWith("_hyphae");
            string key = w + (name.EndsWith("_leaves") ? "_leaves" : log && !name.StartsWith("stripped_") ? (w == "crimson" || w == "warped" ? "_stem" : "_log") : "_planks");
            // A key that is not in the table, such as "pale_oak_log", does not return here. The
            // loop goes on to the other woods and then to the later rules.
            if (table.TryGetValue(key, out v)) return new MaterialSample { Name = name, Color = Rgb(v), Source = "Wood family: " + w.Replace('_', ' ') };
        }
        // Shaped blocks take their material's colour: stone_brick_stairs reads stone_bricks.
        foreach (string suffix in new[] { "_stairs", "_slab", "_wall", "_fence_gate", "_fence", "_pressure_plate", "_button" }) if (name.EndsWith(suffix)) {
            string b = name.Substring(0, name.Length - suffix.Length);
            // Candidate keys are tried in this order: "quartz_slab" misses "quartz" and "quartzs",
            // then hits "quartz_block".
            foreach (string key in new[] { b, b + "s", b + "_block", b + "_planks" }) if (table.TryGetValue(key, out v)) return new MaterialSample { Name = name, Color = Rgb(v), Source = "Material family: " + key.Replace('_', ' ') };
        }
        // Contains matches anywhere in the name, so order matters. Deepslate, blackstone and
        // sandstone come before "stone", and sandstone comes before "sand", so those names are not
        // read as plain stone or sand.
        string[] families = { "water", "lava", "deepslate", "blackstone", "sandstone", "stone", "brick", "copper", "quartz", "prismarine", "purpur", "ice", "glass", "leaves", "dirt", "sand" };
        foreach (string f in families) if (name.Contains(f)) { string key = f == "brick" ? "bricks" : f == "copper" ? "copper_block" : f == "quartz" ? "quartz_block" : f == "leaves" ? "oak_leaves" : f == "purpur" ? "purpur_block" : f; if (table.TryGetValue(key, out v)) return new MaterialSample { Name = name, Color = Rgb(v), Source = "Material family: " + f }; }
        // The same grey that Average returns for a fully transparent image.
        return new MaterialSample { Name = name, Color = Color.FromArgb(132, 137, 133), Source = "Neutral default color" };
    }

    /// <summary>The mean colour of the image's non-transparent pixels; grey when every pixel is transparent.</summary>
    public static Color Average(Image image) {
        // Channel sums are long. An int would overflow once an image has more than about 8.4
        // million opaque pixels of value 255.
        long r = 0, g = 0, b = 0, n = 0;
        // Copying into a Bitmap gives GetPixel access for any Image subtype. The copy is disposed
        // after the scan.
        using (var bitmap = new Bitmap(image))
            for (int y = 0; y < bitmap.Height; y++) for (int x = 0; x < bitmap.Width; x++) { Color c = bitmap.GetPixel(x, y); if (c.A == 0) continue; r += c.R; g += c.G; b += c.B; n++; }
        // Integer division truncates each channel mean. Semi-transparent pixels count fully, and
        // only alpha 0 is skipped.
        return n == 0 ? Color.FromArgb(132, 137, 133) : Color.FromArgb((int)(r / n), (int)(g / n), (int)(b / n));
    }

    /// <summary>
    /// The cache is keyed by archive path and starts empty. Switching archives resamples
    /// everything.
    /// </summary>
    static string sampledArchive; static MaterialSample[] sampled = new MaterialSample[0];
    /// <summary>One sample per block texture of the connected Hytale archive, computed once per archive.</summary>
    public static IEnumerable<MaterialSample> Hytale {
        get {
            // When the archive is unavailable, an empty set is returned and the cache is left
            // untouched.
            if (!HytaleAssets.Ensure()) return new MaterialSample[0];
            if (sampledArchive == HytaleAssets.ArchivePath) return sampled;
            var list = new List<MaterialSample>();
            foreach (var e in HytaleAssets.BlockTextureEntries()) {
                // Any entry that fails to open, decode, draw or slice its path is skipped by the
                // empty catch, and sampling goes on.
                try {
                    using (Stream s = e.Open()) using (var image = Image.FromStream(s)) {
                        // The 32×32 preview uses nearest-neighbour scaling so texture pixels stay
                        // sharp. Half pixel offset keeps the edge rows from shifting by half a
                        // pixel. The preview is kept in the sample, not disposed here.
                        var small = new Bitmap(32, 32);
                        using (Graphics g = Graphics.FromImage(small)) { g.InterpolationMode = InterpolationMode.NearestNeighbor; g.PixelOffsetMode = PixelOffsetMode.Half; g.DrawImage(image, new Rectangle(0, 0, 32, 32)); }
                        // The colour is averaged from the full-size image, not from the 32×32
                        // preview.
                        list.Add(new MaterialSample { Name = System.IO.Path.GetFileNameWithoutExtension(e.Name), Path = e.FullName.Substring("Common/".Length), Color = Average(image), Image = small, Source = "Hytale texture" });
                    }
                } catch { }
            }
            // The cache is replaced only after the whole pass, so an exception thrown outside the
            // per-entry catch leaves the previous cache in place.
            sampledArchive = HytaleAssets.ArchivePath; sampled = list.ToArray(); return sampled;
        }
    }
}
