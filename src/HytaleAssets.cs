using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// Static holder: every member shares the one open archive and the catalogs Ensure fills, so a
/// reload through Ensure or ChoosePath changes what all of them see.
/// </summary>
internal static class HytaleAssets {
    /// <summary>
    /// The open zip, or null when nothing is connected or the last load failed; readers such as
    /// ImageFor and ModelFor check it before touching entries.
    /// </summary>
    private static ZipArchive archive;
    /// <summary>
    /// Set on the first Ensure call so later calls without a path reuse that outcome instead of
    /// reopening the archive; passing a path always reloads.
    /// </summary>
    private static bool tried;
    /// <summary>
    /// Message of the last failed load or rejected path, reset to null on success; Match returns it
    /// as the Reason while no archive is connected.
    /// </summary>
    public static string Error;
    /// <summary>
    /// Set as soon as the zip opens, before definitions are parsed, and not reset by the failure
    /// handler; OpenFolder falls back to the default install path while it is null.
    /// </summary>
    public static string ArchivePath;
    static readonly HashSet<string> vanillaNames = ReadVanillaNames();
    /// <summary>
    /// Reads the resource as a JSON array of strings; duplicate names collapse in the set, and a
    /// missing resource yields an empty set rather than an error.
    /// </summary>
    static HashSet<string> ReadVanillaNames() {
        using (var s = typeof(HytaleAssets).Assembly.GetManifestResourceStream("vanilla-blocks.json")) {
            if (s == null) return new HashSet<string>();
            using (var r = new StreamReader(s)) return new HashSet<string>(new JavaScriptSerializer().Deserialize<string[]>(r.ReadToEnd()));
        }
    }
    /// <summary>
    /// Compares the base name (text before the first '[' with the prefix removed) against a fixed
    /// list of workstation names; "minecraft:furnace[facing=north]" becomes "furnace" and returns
    /// true, while "furnace_minecart" does not match.
    /// </summary>
    public static bool Workstation(string source) {
        string s = source.Split('[')[0].Replace("minecraft:", "");
        return new[] { "crafting_table", "crafter", "fletching_table", "smithing_table", "cartography_table", "loom", "composter", "furnace", "blast_furnace", "smoker", "enchanting_table", "brewing_stand", "stonecutter", "grindstone", "lectern", "anvil", "chipped_anvil", "damaged_anvil" }.Contains(s);
    }
    /// <summary>
    /// Material families keyed by shape-stripped base names; ExtraMatch looks these up, then
    /// ReviewedVariant picks a stairs, slab, wall or fence variant, and the result is always
    /// flagged for review.
    /// </summary>
    private static readonly Dictionary<string, string> expanded = new Dictionary<string, string> {
        {"bricks","Soil_Clay_Brick"},{"brick","Soil_Clay_Brick"},{"end_stone","Rock_Sandstone_White"},{"end_stone_bricks","Rock_Sandstone_White_Brick"},{"end_stone_brick","Rock_Sandstone_White_Brick"},
        {"basalt","Rock_Basalt"},{"smooth_basalt","Rock_Basalt_Brick_Smooth"},{"polished_basalt","Rock_Basalt_Brick_Smooth"},{"polished_blackstone_bricks","Rock_Basalt_Brick"},{"bedrock","Rock_Basalt_Cobble"},{"obsidian","Rock_Basalt_Brick_Smooth"},{"netherite_block","Metal_Iron_Smooth"},{"gravel","Soil_Gravel"},{"mud","Soil_Mud"},{"rooted_dirt","Soil_Dirt"},{"dirt_path","Soil_Dirt_Dry"},{"farmland","Soil_Dirt"},{"soul_sand","Soil_Sand"},{"soul_soil","Soil_Dirt_Dry"},{"podzol","Soil_Dirt_Dry"},{"powder_snow","Soil_Snow"},{"snow","Soil_Snow"},{"frosted_ice","Rock_Ice"},{"dripstone_block","Rock_Sandstone_Red"},{"polished_tuff","Rock_Shale_Brick_Smooth"},{"tuff_bricks","Rock_Shale_Brick"},{"tuff_brick","Rock_Shale_Brick"},{"cut_red_sandstone","Rock_Sandstone_Red_Brick"},{"reinforced_deepslate","Rock_Slate_Brick"},{"amethyst_block","Rock_Crystal_Purple_Block"},{"budding_amethyst","Rock_Crystal_Purple_Block"},{"purpur_block","Rock_Calcite_Brick_Smooth"},{"purpur_pillar","Rock_Calcite_Brick"},{"purpur","Rock_Calcite_Brick_Smooth"},{"lapis_ore","Ore_Cobalt_Shale"},{"deepslate_coal_ore","Rock_Slate_Cobble"},{"nether_gold_ore","Ore_Gold_Basalt"},{"nether_quartz_ore","Rock_Volcanic_Cobble"},{"gilded_blackstone","Ore_Gold_Basalt"},{"resin_bricks","Soil_Clay_Brick"},{"resin_brick","Soil_Clay_Brick"},{"resin_block","Soil_Clay_Smooth_Orange"},{"pale_moss_block","Plant_Moss_Block_Green"},{"dried_kelp_block","Plant_Moss_Block_Green"},{"bamboo_block","Wood_Bamboo_Trunk"},{"stripped_bamboo_block","Wood_Stripped_Deco"},{"mangrove_roots","Wood_Redwood_Trunk"},{"muddy_mangrove_roots","Wood_Redwood_Trunk"},
    };
    private static readonly Dictionary<string, Bitmap> standInImages = new Dictionary<string, Bitmap>();
    /// <summary>
    /// Same normalization as Workstation: "minecraft:oak_log[axis=y]" becomes "oak_log". Properties
    /// are dropped, so every state of a block shares one base name.
    /// </summary>
    private static string BaseName(string s) {
        return s.Split('[')[0].Replace("minecraft:", "");
    }
    /// <summary>
    /// Handles prefixed and family names that the reviewed table does not list; it returns null
    /// when no rule applies so callers can fall through with ??. The prefix rules recurse on the
    /// unprefixed name, so "infested_cracked_stone_bricks" peels one prefix per call.
    /// </summary>
    static HytaleMatch ExtraMatch(string source) {
        string b = BaseName(source), n = ShapeBase(b);
        // "infested_stone" takes Substring(9) to give "stone", tries the reviewed table first
        // (Rock_Stone) and only then recurses into these extra rules.
        if (b.StartsWith("infested_")) return ReviewedMatch("minecraft:" + b.Substring(9)) ?? ExtraMatch("minecraft:" + b.Substring(9));
        if (b.StartsWith("cracked_")) return ReviewedMatch("minecraft:" + b.Substring(8)) ?? ExtraMatch("minecraft:" + b.Substring(8));
        // Unlike the two prefixes above, suspicious blocks try the extra rules first, so
        // "suspicious_gravel" reaches the expanded family Soil_Gravel before the reviewed table is
        // consulted.
        if (b.StartsWith("suspicious_")) return ExtraMatch("minecraft:" + b.Substring(11)) ?? ReviewedMatch("minecraft:" + b.Substring(11));
        // Pale oak is treated as birch and only through the reviewed table; if that gives null, no
        // later rule in this method runs for the name.
        if (b.Contains("pale_oak")) return ReviewedMatch("minecraft:" + b.Replace("pale_oak", "birch"));
        string family;
        // Family lookup uses the shape-stripped name but the variant uses the full name:
        // "tuff_brick_stairs" gives n "tuff_brick", family Rock_Shale_Brick, then ReviewedVariant
        // looks for Rock_Shale_Brick_Stairs and falls back to the plain block.
        if (expanded.TryGetValue(n, out family)) { var x = Get(family); if (x != null) { x = ReviewedVariant(x, b); return new HytaleMatch { Block = x, NeedsReview = true, Reason = "Same building material family and source shape; texture and tone are approximate." }; } }
        // "chiseled_tuff_bricks" resolves "tuff_bricks" to Rock_Shale_Brick, then tries
        // Rock_Shale_Brick_Decorative after removing any "_Smooth"; the base block is kept when no
        // decorative id exists, and review is forced either way.
        if (b.StartsWith("chiseled_")) { var it = b.Substring(9); var exact = ReviewedMatch("minecraft:" + it) ?? ExtraMatch("minecraft:" + it); if (exact != null && exact.Block != null) { var deco = Get(exact.Block.Id.Replace("_Smooth", "") + "_Decorative"); if (deco != null) exact.Block = deco; exact.NeedsReview = true; return exact; } }
        // The dead_ test comes first, so "dead_brain_coral_block" is Dead rather than Pink; any
        // color not listed (such as tube) falls to Blue.
        if (b.EndsWith("_coral_block")) { string c = b.StartsWith("dead_") ? "Dead" : b.StartsWith("brain_") ? "Pink" : b.StartsWith("bubble_") ? "Purple" : b.StartsWith("fire_") ? "Red" : b.StartsWith("horn_") ? "Yellow" : "Blue"; var cb = Get("Plant_Coral_Block_" + c); if (cb != null) return new HytaleMatch { Block = cb, NeedsReview = true, Reason = "Solid coral block, with the closest coral color family." }; }
        return null;
    }
    static bool ForceStandIn(string source) {
        string b=BaseName(source);
        return b=="water" || b=="lava" || (b.StartsWith("dead_") && b.EndsWith("_coral_wall_fan")) || Workstation(source) || b.Contains("glass") || b.EndsWith("_carpet") || b=="moss_carpet" || b=="pale_moss_carpet";
    }
    /// <summary>
    /// Final step of Match; it works on the full state but only for `minecraft:` sources, and other
    /// namespaces pass through unchanged.
    /// </summary>
    static HytaleMatch FinishVisualMatch(string source, HytaleMatch result) {
        if (!source.StartsWith("minecraft:")) return result;
        if (ForceStandIn(source)) return StandIn(source, "Source footprint preserved instead of a differently sized game model.");
        var extra=ExtraMatch(source);
        // ExtraMatch replaces the incoming result only when the incoming result has no block or an
        // incompatible one and the extra block is itself compatible.
        if (((result==null || result.Block==null) || !Compatible(source,result.Block)) && extra!=null && extra.Block!=null && Compatible(source,extra.Block)) result=extra;
        if (result != null && result.Block != null && Compatible(source,result.Block)) return result;
        // SafeFallback is only tried for object categories; for "cube" and "unknown" it would
        // return no block anyway.
        if (SourceCategory(source) != "cube" && SourceCategory(source) != "unknown") { var b=SafeFallback(source); if (b.Block != null && Compatible(source,b.Block)) return b; }
        return vanillaNames.Contains(BaseName(source)) ? StandIn(source, "No suitable installed Hytale object was found for this shape and material.") : (result ?? new HytaleMatch { NeedsReview = true, Reason = "Unknown mod block; select its intended material." });
    }
    static HytaleMatch StandIn(string source, string why) {
        string name = BaseName(source), id = "Citadel_StandIn_" + name;
        HytaleBlock proxy;
        if (!Blocks.TryGetValue(id, out proxy)) {
            proxy = new HytaleBlock { Id=id, Name=Title(name).Replace('_',' ')+" · stand-in", StandInSource="minecraft:"+name, Draw="Cube", Model="", Icon="", Opacity=name.Contains("glass")?"Transparent":"Opaque",
                Color=StandInColor(source), Leaves=name.Contains("leaves"), EmitsLight=SourceCanLight(source), DefaultLight=SourceLit(source), Fullbright=SourceLit(source) };
            // Every face path is set to empty so nothing for this block is read from the archive;
            // ImageFor and IconFor route it to StandInImage through StandInSource.
            for (int f=0; f<6; f++) proxy.Faces[f]="";
            Blocks[id]=proxy;
        }
        return new HytaleMatch { Block=proxy, NeedsReview=false, Reason=why+" Original Citadel display stand-in, not a vanilla Hytale block. Use a matching server/mod block or choose another material; no game functionality is added." };
    }
    /// <summary>
    /// Exact table colors win, and water and lava always use MaterialColors. Otherwise dye prefixes
    /// and then name keywords are checked in order, and the first match decides; anything left over
    /// gets the neutral gray at the end.
    /// </summary>
    static Color StandInColor(string source) {
        if (MaterialColors.HasExact(source) || BaseName(source)=="water" || BaseName(source)=="lava") return MaterialColors.Resolve(source).Color;
        string name=BaseName(source);
        string[] dye={"light_gray","light_blue","white","orange","magenta","yellow","lime","pink","gray","cyan","purple","blue","brown","green","red","black"};
        int[] colors={0xb8beb9,0x70aaca,0xdedfd7,0xc97733,0xb061aa,0xd4b94b,0x85ae48,0xd59caf,0x646b6a,0x468d91,0x875a9d,0x4a648f,0x7b5941,0x577c42,0xab5149,0x30373b};
        // The hex values are 0xRRGGBB, which FromArgb(int) reads with alpha 0, so the outer
        // FromArgb(255, …) makes them opaque; "cyan_carpet" matches index 9 and gets 0x468d91.
        for(int i=0;i<dye.Length;++i) if(name.StartsWith(dye[i]+"_")) return Color.FromArgb(255,Color.FromArgb(colors[i]));
        if(name.Contains("glass")) return Color.FromArgb(188,214,220);
        if(name=="enchanting_table" || name.Contains("ender_chest")) return Color.FromArgb(54,64,74);
        if(name=="tnt") return Color.FromArgb(178,69,47);
        if(name.Contains("melon")) return Color.FromArgb(113,140,58);
        if(name.Contains("pumpkin")) return Color.FromArgb(202,125,46);
        if(name.Contains("crimson") || name.Contains("red_mushroom")) return Color.FromArgb(142,57,65);
        if(name.Contains("warped")) return Color.FromArgb(46,123,116);
        if(name.Contains("furnace") || name=="grindstone" || name=="stonecutter" || name.Contains("anvil")) return Color.FromArgb(101,110,112);
        if(Workstation(source) || name.Contains("piston") || name.Contains("shelf")) return Color.FromArgb(151,113,70);
        if(name.Contains("plant") || name.Contains("grass") || name.Contains("vines") || name.Contains("roots") || name.Contains("kelp")) return Color.FromArgb(87,123,61);
        if(name.Contains("resin")||name.Contains("pumpkin")) return Color.FromArgb(194,115,43);
        return Color.FromArgb(132,137,133);
    }
    static int ClampColor(int v) { return Math.Max(0,Math.Min(255,v)); }
    /// <summary>
    /// Draws a deterministic texture per block and face and caches it. A noisy base in the block
    /// color comes first, then an overlay chosen by the first matching name rule. The cached bitmap
    /// is shared with every caller.
    /// </summary>
    public static Bitmap StandInImage(HytaleBlock b, int face) {
        string key=b.Id+"/"+face; Bitmap cached; if(standInImages.TryGetValue(key,out cached)) return cached;
        // The seed is a fixed 17·31 rolling hash over the name characters rather than GetHashCode,
        // so the same name always gives the same pattern. Adding the face index gives each face
        // its own noise.
        Bitmap img=new Bitmap(64,64); string name=BaseName(b.StandInSource); int seed=17; foreach(char c in name) seed=unchecked(seed*31+c); var rng=new Random(seed+face);
        Color color=b.Color;
        // Next(-9,10) yields -9 through 9, and the same offset goes to all three channels, so each
        // pixel is a slightly lighter or darker shade clamped into 0..255.
        for(int y=0;y<64;++y) for(int x=0;x<64;++x){ int n=rng.Next(-9,10); img.SetPixel(x,y,Color.FromArgb(ClampColor(color.R+n),ClampColor(color.G+n),ClampColor(color.B+n))); }
        // p is a dark, semi-transparent 2 px pen and thin a light 1 px pen; every overlay below
        // uses these two. Face indices follow Ensure's order East, West, Up, Down, South, North.
        using(Graphics g=Graphics.FromImage(img)) using(Pen p=new Pen(Color.FromArgb(105,24,29,31),2)) using(Pen thin=new Pen(Color.FromArgb(125,236,219,185))) {
            // Clears to transparent and draws 15 branches from (32,61) to tips along an arc, with
            // the highest tip at i=7 (y=7). Each side twig starts 55% of the way along its branch:
            // for i=0 the tip is (4,15.4) and the twig starts at (16.6,35.92).
            if(name.StartsWith("dead_") && name.EndsWith("_coral_wall_fan")) { g.Clear(Color.Transparent); using(Pen br=new Pen(color,2)) for(int i=0;i<15;++i){ float x=4+i*4, y=7+Math.Abs(i-7)*1.2f; g.DrawLine(br,32,61,x,y); g.DrawLine(br,x*.55f+14.4f,y*.55f+27.45f,x-3,y+10); } }
            else if(name.Contains("glass")) { g.Clear(Color.FromArgb(90,color)); g.DrawRectangle(thin,1,1,61,61); g.DrawLine(thin,8,20,20,8); g.DrawLine(thin,38,55,55,38); }
            else if(name.Contains("carpet")||name.Contains("wool")||name.Contains("banner")||name.EndsWith("_bed"))  { for(int i=2;i<64;i+=4) g.DrawLine(thin,0,i,64,i); for(int i=3;i<64;i+=5) g.DrawLine(p,i,0,i,64); }
            else if(Workstation(b.StandInSource)) { g.DrawRectangle(p,2,2,59,59); if(name=="enchanting_table") { g.DrawRectangle(thin,7,7,49,49); g.DrawEllipse(thin,19,19,26,26); } else if(face==2) { for(int i=13;i<64;i+=16) g.DrawLine(p,0,i,64,i); if(name.Contains("furnace")||name=="smoker") { for(int i=13;i<54;i+=8) g.DrawLine(p,i,10,i,52); } else if(name=="fletching_table") { g.DrawLine(thin,15,47,44,17); g.DrawLine(thin,30,48,48,29); g.DrawEllipse(p,9,11,15,15); } else if(name=="cartography_table") { g.FillRectangle(Brushes.Beige,10,9,42,43); g.DrawEllipse(p,17,19,19,25); g.DrawLine(p,17,30,43,24); } else if(name=="smithing_table" || name.Contains("anvil")) { g.FillRectangle(Brushes.SlateGray,10,10,44,44); g.DrawLine(thin,14,15,48,15); } else { g.DrawRectangle(thin,10,9,40,43); g.DrawLine(p,15,16,44,44); g.DrawLine(p,44,16,15,44); } } else { g.DrawLine(p,10,0,10,64); g.DrawLine(p,53,0,53,64); if(name.Contains("furnace")||name=="smoker") { g.FillRectangle(Brushes.DimGray,14,13,36,15); g.FillRectangle(Brushes.Black,14,36,36,15); g.DrawLine(thin,16,34,48,34); } else if(name=="loom") { for(int i=17;i<49;i+=4) g.DrawLine(thin,i,9,i,54); } else { g.DrawRectangle(p,16,14,31,33); g.DrawLine(thin,21,20,41,20); g.DrawLine(p,16,38,47,38); } }
            }
            else if(name=="tnt") { for(int i=9;i<64;i+=14) g.DrawLine(p,i,0,i,64); if(face != 2 && face != 3) { g.FillRectangle(Brushes.Beige,0,24,64,17); g.DrawLine(p,10,33,53,33); } }
            else if(name.Contains("pumpkin")||name.Contains("melon")) { for(int i=7;i<64;i+=11) g.DrawLine(p,i,0,i,64); if(face==2) g.FillRectangle(Brushes.Olive,26,24,12,16); }
            else if(name.Contains("piston")||name.Contains("dispenser")||name.Contains("dropper")||name.Contains("observer")) { g.DrawRectangle(p,3,3,57,57); g.DrawRectangle(thin,10,10,43,43); if(face==4) g.FillRectangle(Brushes.DimGray,23,23,18,18); }
            else if(name.Contains("plank")||name.Contains("shelf")) { for(int i=15;i<64;i+=16) g.DrawLine(p,0,i,64,i); g.DrawLine(thin,21,0,21,15); g.DrawLine(thin,43,16,43,32); }
            else if(name.Contains("ore")||name.Contains("amethyst")) { for(int i=0;i<24;++i){ int x=rng.Next(58),y=rng.Next(58); g.DrawRectangle(thin,x,y,3,3); } }
            else { for(int i=0;i<22;++i){ int x=rng.Next(60),y=rng.Next(60); g.DrawLine(thin,x,y,x+3,y); } }
        }
        // The bitmap stays in the cache, so callers must not dispose it.
        standInImages[key]=img; return img;
    }
    /// <summary>
    /// Any non-object value, including null and JSON arrays, becomes a fresh empty dictionary, so
    /// chained lookups such as Obj(Val(Obj(Val(d,"a")),"b")) never throw on missing keys.
    /// </summary>
    static Dictionary<string, object> Obj(object o) {
        return o as Dictionary<string, object> ?? new Dictionary<string, object>();
    }
    static object Val(Dictionary<string, object> o, string k) {
        object v;
        return o.TryGetValue(k, out v) ? v : null;
    }
    /// <summary>
    /// Convert.ToString(null) returns an empty string, so a missing key reads as "" and callers
    /// test against "" rather than null.
    /// </summary>
    static string Str(Dictionary<string, object> o, string k) {
        return Convert.ToString(Val(o, k));
    }
    /// <summary>
    /// Returns the first element of a JSON array as an object, and an empty dictionary when the
    /// value is not an array or the array is empty.
    /// </summary>
    static Dictionary<string, object> First(object o) {
        object[] a = o as object[];
        return a != null && a.Length > 0 ? Obj(a[0]) : new Dictionary<string, object>();
    }
    static string Read(ZipArchiveEntry e) {
        using (StreamReader r = new StreamReader(e.Open()))
            return r.ReadToEnd();
    }
    /// <summary>
    /// Deep merge in which the child wins. Nested objects present on both sides merge recursively,
    /// while arrays and scalars are replaced whole. Parent
    /// {BlockType:{DrawType:Cube,Opacity:Solid}} with child {BlockType:{Opacity:Transparent}} gives
    /// {BlockType:{DrawType:Cube,Opacity:Transparent}}.
    /// </summary>
    static Dictionary<string, object> Merge(Dictionary<string, object> parent, Dictionary<string, object> child) {
        // Copies the parent dictionary so the parent is not modified, although nested values the
        // child does not touch are the same objects in both.
        var m = new Dictionary<string, object>(parent);
        foreach (var kv in child) {
            object old;
            if (kv.Value is Dictionary<string, object> && m.TryGetValue(kv.Key, out old) && old is Dictionary<string, object>)
                m[kv.Key] = Merge(Obj(old), Obj(kv.Value));
            else m[kv.Key] = kv.Value;
        }
        return m;
    }
    /// <summary>
    /// Parsed item definitions keyed by file name without extension, ignoring case; when two files
    /// share a name, the one later in archive order wins.
    /// </summary>
    static Dictionary<string, Dictionary<string, object>> raw = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Limits are raised to 16 MiB of text and nesting depth 128 for large definition and model
    /// files.
    /// </summary>
    static JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16777216, RecursionLimit = 128 };
    /// <summary>
    /// Resolves the Parent chain by merging each child over its resolved parent. The seen set makes
    /// unknown ids and repeats return empty, so for A→B→A the result is Merge(Merge(empty,B),A).
    /// Each lookup needs a fresh set, which is why every caller passes a new HashSet.
    /// </summary>
    static Dictionary<string, object> Definition(string id, HashSet<string> seen) {
        Dictionary<string, object> d;
        if (!raw.TryGetValue(id, out d) || !seen.Add(id)) return new Dictionary<string, object>();
        string parent = Str(d, "Parent");
        return parent == "" ? d : Merge(Definition(parent, seen), d);
    }
    public static readonly Dictionary<string, HytaleBlock> Blocks = new Dictionary<string, HytaleBlock>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Loads or reloads the archive; the returned bool reports whether an archive is usable. Every
    /// failure is caught, stored in Error, and leaves archive null.
    /// </summary>
    public static bool Ensure(string path = null) {
        // Repeated calls without a path return the first outcome; a failed first attempt is not
        // retried until a path is given.
        if (tried && path == null) return archive != null;
        tried = true;
        try {
            if (path == null) {
                string f = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "hytale-assets-path.txt");
                // Without an explicit path, the path saved in data/hytale-assets-path.txt next to
                // the executable is used, or the default install location when that file is
                // missing.
                path = File.Exists(f) ? File.ReadAllText(f).Trim() : HytaleAssetSetup.DefaultArchive;
            }
            // The message of this exception becomes Error in the catch below.
            if (!File.Exists(path)) throw new FileNotFoundException("Choose your Hytale Assets.zip to enable automatic Hytale matches and textures.");
            if (archive != null) archive.Dispose();
            archive = ZipFile.OpenRead(path);
            ArchivePath = path;
            // Every cache built from the previous archive is cleared so no texture, model or match
            // from it survives the reload.
            Blocks.Clear(); raw.Clear(); matches.Clear(); images.Clear(); models.Clear(); modelPlans.Clear();
            var lang = new Dictionary<string, string>();
            ZipArchiveEntry le = archive.GetEntry("Server/Languages/en-US/server.lang");
            // Reads key=value lines, splitting at the first '='. Lines with no '=' or a leading
            // '=' are skipped, and a repeated key keeps its last value.
            if (le != null) { foreach (string line in Read(le).Split('\n')) { int e = line.IndexOf('='); if (e > 0) lang[line.Substring(0, e).Trim()] = line.Substring(e + 1).Trim(); } }
            foreach (ZipArchiveEntry e in archive.Entries) {
                if (!e.FullName.StartsWith("Server/Item/Items/") || !e.FullName.EndsWith(".json")) continue;
                // Files that fail to parse are skipped silently and never become blocks.
                try { raw[Path.GetFileNameWithoutExtension(e.Name)] = Obj(json.DeserializeObject(Read(e))); } catch { }
            }
            foreach (string id in raw.Keys) {
                // Works on the fully inherited definition; items without a BlockType object are
                // not blocks.
                Dictionary<string, object> d = Definition(id, new HashSet<string>()), t = Obj(Val(d, "BlockType"));
                if (t.Count == 0) continue;
                string draw = Str(t, "DrawType");
                // A missing DrawType reads as "" and is skipped like "Empty".
                if (draw == "Empty" || draw == "") continue;
                var b = new HytaleBlock { Id = id, Draw = draw, Opacity = Str(t, "Opacity"), Model = Str(t, "CustomModel"), Icon = Str(d, "Icon"), Leaves = id.StartsWith("Plant_Leaves_") };
                // The translation key drops "server." before lookup; an untranslated id such as
                // "Rock_Stone" falls back to "Rock Stone".
                string key = Str(Obj(Val(d, "TranslationProperties")), "Name").Replace("server.", ""), name; b.Name = lang.TryGetValue(key, out name) ? name : id.Replace('_', ' ');
                // Names that still contain placeholder syntax ('{' or '$') also fall back to the
                // id with spaces.
                if (b.Name.Contains("{") || b.Name.Contains("$")) b.Name = id.Replace('_', ' ');
                var tex = First(Val(t, "Textures")); string all = Str(tex, "All"), sides = Str(tex, "Sides"), ud = Str(tex, "UpDown");
                string[] names = { "East", "West", "Up", "Down", "South", "North" };
                // Per-face precedence: the named face, then UpDown for indices 2 and 3 or Sides
                // for the rest, then All, then CustomModelTexture. With
                // {All:"a.png",UpDown:"b.png"}, Up and Down get b.png and the four sides a.png.
                for (int i = 0; i < 6; i++) { string f = Str(tex, names[i]); if (f == "") f = i == 2 || i == 3 ? ud : sides; if (f == "") f = all; if (f == "") f = Str(First(Val(t, "CustomModelTexture")), "Texture"); b.Faces[i] = f; }
                // An empty string gives Color.Empty from FromHtml, which the throw sends to the
                // same gray fallback as a malformed value.
                try { b.Color = ColorTranslator.FromHtml(Str(t, "TextureComputedColor")); if (b.Color.IsEmpty) throw new Exception(); }
                catch { b.Color = Color.Gray; }
                // Tint is read only for Plant_ model blocks; it may be an array, where the first
                // entry is used, or a single string, and an unreadable value is ignored.
                if (id.StartsWith("Plant_", StringComparison.Ordinal) && draw == "Model") {
                    var tints = Val(t, "Tint") as object[];
                    try { string text = tints != null && tints.Length > 0 ? Convert.ToString(tints[0]) : Val(t, "Tint") as string; if (!string.IsNullOrEmpty(text)) b.Tint = ColorTranslator.FromHtml(text); } catch { }
                }
                // The summary color is tinted the same way ImageFor tints textures, so catalog
                // swatches match the rendered faces.
                b.Color = TintColor(b.Color, b.Tint); ReadLight(b, t);
                Blocks[id] = b;
            }
            Error = null; return true;
        } catch (Exception ex) { Error = ex.Message; if (archive != null) { archive.Dispose(); archive = null; } return false; }
    }
    /// <summary>
    /// A file that is not the game's archive is refused with Error set, and the connected archive
    /// stays as it was.
    /// </summary>
    public static bool ChoosePath(string path) {
        // The archive check runs before Ensure, so a wrong file never disposes the archive that is
        // already connected.
        if (!HytaleAssetSetup.IsGameArchive(path)) { Error = "That file is not the Hytale Assets.zip: it has no block definitions and textures."; return false; }
        return Ensure(path);
    }
    /// <summary>Opens the folder of the connected archive, else of the default install; failures are ignored.</summary>
    public static void OpenFolder() {
        // Walks up to the nearest existing ancestor folder, then opens it through the shell.
        try { string dir = Path.GetDirectoryName(ArchivePath ?? HytaleAssetSetup.DefaultArchive); while (!Directory.Exists(dir) && Path.GetDirectoryName(dir) != null) dir = Path.GetDirectoryName(dir); Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true }); } catch { }
    }
    /// <summary>The block texture PNGs of the connected archive (entry path under Common/), empty when none is connected.</summary>
    internal static IEnumerable<ZipArchiveEntry> BlockTextureEntries() {
        // Ensure may load the archive here on first use; ToArray fixes the list so it does not
        // change while the caller enumerates it.
        if (!Ensure()) return new ZipArchiveEntry[0];
        return archive.Entries.Where(e => e.FullName.StartsWith("Common/BlockTextures/", StringComparison.Ordinal) && e.FullName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)).ToArray();
    }
    /// <summary>
    /// Match results keyed by the whole state string, so "[facing=north]" and "[facing=south]" are
    /// cached separately.
    /// </summary>
    private static Dictionary<string, HytaleMatch> matches = new Dictionary<string, HytaleMatch>();
    /// <summary>
    /// Channels are multiplied and divided by 255 with integer division, and alpha is kept:
    /// (200,100,50) tinted by (128,255,0) gives (100,100,0).
    /// </summary>
    static Color TintColor(Color color, Color tint) { return Color.FromArgb(color.A, color.R * tint.R / 255, color.G * tint.G / 255, color.B * tint.B / 255); }
    private static HytaleBlock Get(string id) {
        HytaleBlock b;
        return Blocks.TryGetValue(id, out b) ? b : null;
    }
    /// <summary>
    /// Upper-cases the first letter of each underscore part: "light_gray" becomes "Light_Gray".
    /// Empty parts from doubled underscores are kept as they are.
    /// </summary>
    private static string Title(string value) { return string.Join("_", value.Split('_').Select(x => x.Length == 0 ? x : char.ToUpperInvariant(x[0]) + x.Substring(1))); }
    /// <summary>
    /// Removes at most one shape suffix: "stone_brick_stairs" becomes "stone_brick", and names
    /// without a listed suffix come back unchanged.
    /// </summary>
    private static string ShapeBase(string s) { foreach (var suffix in new[] { "_stairs", "_slab", "_wall", "_fence_gate", "_fence" }) if (s.EndsWith(suffix)) return s.Substring(0, s.Length - suffix.Length); return s; }
    /// <summary>
    /// Tries the block id plus the shape suffix, then the id without "_Planks", then without
    /// "_Smooth": Wood_Softwood_Planks with "_stairs" tries Wood_Softwood_Planks_Stairs, then
    /// Wood_Softwood_Stairs. The block itself is returned when none exists.
    /// </summary>
    private static HytaleBlock Variant(HytaleBlock b, string source) {
        if (b == null) return null;
        string suffix = source.EndsWith("_stairs") ? "_Stairs" : source.EndsWith("_slab") ? "_Half" : source.EndsWith("_wall") ? "_Wall" : source.EndsWith("_fence") ? "_Fence" : "";
        return suffix == "" ? b : (Get(b.Id + suffix) ?? Get(b.Id.Replace("_Planks", "") + suffix) ?? Get(b.Id.Replace("_Smooth", "") + suffix) ?? b);
    }
    /// <summary>
    /// Public lookup for one source state. Its result may carry no block, and NeedsReview tells the
    /// caller whether a person should confirm it.
    /// </summary>
    public static HytaleMatch Match(string state) {
        state = state ?? "";
        string name = state.Split('[')[0];
        // Air, light, barrier and structure markers need no block and return a match with no block
        // and no review flag, even without an archive.
        if (new[] { "minecraft:air", "minecraft:cave_air", "minecraft:void_air", "minecraft:light", "minecraft:barrier", "minecraft:structure_void" }.Contains(name))
            return new HytaleMatch { Reason = "Source utility marker — no Hytale block required" };
        if (!Ensure()) return new HytaleMatch { NeedsReview = true, Reason = Error };
        if (name.StartsWith("hytale:", StringComparison.Ordinal)) return NativeMatch(name);
        // Campfires are resolved before the cache lookup and are never stored in it, so they are
        // recomputed on each call.
        var campfire = CampfireMatch(state ?? "");
        if (campfire != null) return LightingMatch(state, campfire);
        HytaleMatch later;
        if (matches.TryGetValue(state, out later)) return later;
        // The lookup uses the name without properties, while LightingMatch and FinishVisualMatch
        // see the full state, for example lit=false. SafeFallback never returns null, so
        // EnforceCategory always receives a match.
        later = FinishVisualMatch(state, LightingMatch(state, EnforceCategory(name, ExtraMatch(name) ?? ReviewedMatch(name) ?? SafeFallback(name))));
        matches[state] = later;
        return later;
    }
    /// <summary>
    /// Shared bitmap cache for face textures (keyed by path and mode suffixes), icons (keyed by
    /// icon path) and rotated wood faces ("wood-axis:" keys).
    /// </summary>
    static readonly Dictionary<string, Bitmap> images = new Dictionary<string, Bitmap>();
    public static Bitmap ImageFor(HytaleBlock b, int face, bool full = false) {
        if (b != null && b.TreeTextureSource != null) return ImageFor(b.TreeTextureSource, face, full);
        if (b != null && b.StandInSource != null) return StandInImage(b,face);
        if (b == null || archive == null) return null;
        string f = b.Faces[face];
        if (f == "") return null;
        bool model = full && b.Draw == "Model";
        // The key separates the three image kinds: the path alone, "#model", or "#leaf:" plus the
        // model path for cropped leaves. Non-white tints append "#tint:" and the ARGB value, so
        // two blocks sharing a texture with different tints are cached apart.
        string key = f + (model ? "#model" : b.Leaves && !full ? "#leaf:" + b.Model : "")+(b.Tint.ToArgb()==Color.White.ToArgb()?"":"#tint:"+b.Tint.ToArgb());
        Bitmap cached;
        if (images.TryGetValue(key, out cached)) return cached;
        ZipArchiveEntry e = archive.GetEntry("Common/" + f);
        if (e == null) return null;
        using (Stream s = e.Open())
        using (Image img = Image.FromStream(s)) {
            Rectangle crop = new Rectangle(0, 0, img.Width, img.Height);
            // Leaf textures not requested in full are cropped to the first usable UV rectangle of
            // the block's model.
            if (b.Leaves && !full) crop = LeafTextureCrop(ModelFor(b), img.Width, img.Height);
            crop.Intersect(new Rectangle(0, 0, img.Width, img.Height));
            if (crop.Width == 0 || crop.Height == 0) return null;
            // Model images are shrunk so the longer side is at most 512 and never enlarged: a
            // 1024x256 crop has scale 0.5 and becomes 512x128. Other images are always resized to
            // 64x64.
            float scale = model ? Math.Min(1f, 512f / Math.Max(crop.Width, crop.Height)) : 0f;
            int size = model ? Math.Max(1,(int)(crop.Width*scale)) : 64;
            int height = model ? Math.Max(1,(int)(crop.Height*scale)) : 64;
            cached = new Bitmap(size, height);
            // Nearest-neighbor sampling with a half-pixel offset keeps texels sharp and aligned
            // when resizing.
            using (Graphics g = Graphics.FromImage(cached)) { g.InterpolationMode = InterpolationMode.NearestNeighbor; g.PixelOffsetMode = PixelOffsetMode.Half; g.DrawImage(img, new Rectangle(0, 0, size, height), crop, GraphicsUnit.Pixel); }
            // Per-pixel tinting is slow, but it runs once per key because the result is cached.
            if (b.Tint.ToArgb() != Color.White.ToArgb()) for (int y = 0; y < cached.Height; y++) for (int x = 0; x < cached.Width; x++) cached.SetPixel(x, y, TintColor(cached.GetPixel(x, y), b.Tint));
            images[key] = cached;
            return cached;
        }
    }
    /// <summary>
    /// Returns the pixel rectangle of the first quad that has eight UVs and a non-empty area. UVs
    /// run 0..1: u from 0.25 to 0.5 and v from 0 to 0.5 on a 64x64 image give (16,0)–(32,32).
    /// Without such a quad the whole image is used.
    /// </summary>
    internal static Rectangle LeafTextureCrop(ModelQuad[] model, int width, int height) {
        if (model != null) foreach (ModelQuad q in model) {
            if (q.UV == null || q.UV.Length != 8) continue;
            float minU=1,maxU=0,minV=1,maxV=0; for(int i=0;i<4;i++){ minU=Math.Min(minU,q.UV[i*2]);maxU=Math.Max(maxU,q.UV[i*2]);minV=Math.Min(minV,q.UV[i*2+1]);maxV=Math.Max(maxV,q.UV[i*2+1]); }
            var r=Rectangle.FromLTRB((int)Math.Round(minU*width),(int)Math.Round(minV*height),(int)Math.Round(maxU*width),(int)Math.Round(maxV*height)); r.Intersect(new Rectangle(0,0,width,height));
            if(r.Width>0&&r.Height>0) return r;
        }
        return new Rectangle(0,0,width,height);
    }
    /// <summary>
    /// Fallback families used only by SemanticMatch during export, keyed by shape-stripped names. A
    /// repeated key in a collection initializer throws when the type initializes, so every key must
    /// be unique, which also holds for the tables below.
    /// </summary>
    private static readonly Dictionary<string, string> semantic = new Dictionary<string, string> {
        {"andesite","Rock_Stone"},{"polished_andesite","Rock_Stone_Brick_Smooth"},{"smooth_stone","Rock_Stone_Brick_Smooth"},{"cracked_deepslate_tiles","Rock_Slate_Brick"},{"deepslate_lapis_ore","Rock_Gem_Sapphire"},{"cobweb","Deco_SpiderWeb_Full"},{"diamond_block","Rock_Crystal_Cyan_Block"},{"emerald_block","Rock_Crystal_Green_Block"},{"lapis_block","Rock_Crystal_Blue_Block"},{"redstone_block","Rock_Crystal_Red_Block"},
        {"dandelion","Plant_Flower_Common_Yellow"},{"poppy","Plant_Flower_Common_Red"},{"potted_poppy","Plant_Flower_Common_Red"},{"fern","Plant_Fern"},{"large_fern","Plant_Fern_Tall"},{"short_grass","Plant_Grass_Lush_Short"},{"tall_grass","Plant_Grass_Lush_Tall"},{"small_dripleaf","Plant_Fern_Wet"},{"pitcher_plant","Plant_Fern_Wet_Giant"},{"dead_bush","Plant_Bush_Dead"},{"moss_block","Plant_Moss_Block_Green"},{"glow_lichen","Plant_Moss_Wall_Green"},{"beetroots","Plant_Crop_Onion_Block"},{"torchflower_crop","Plant_Flower_Common_Orange"},{"nether_wart","Plant_Crop_Mushroom_Block_Red"},{"nether_wart_block","Plant_Moss_Block_Red"},
        {"beehive","Deco_Hive"},{"lantern","Deco_Lantern"},{"soul_lantern","Furniture_Temple_Light_Lantern"},{"torch","Furniture_Crude_Torch"},{"end_rod","Furniture_Temple_Light_Lantern"},{"candle","Furniture_Crude_Candle"},{"yellow_candle","Furniture_Crude_Candle"},{"sea_lantern","Rock_Crystal_White_Block"},{"glowstone","Rock_Crystal_Yellow_Block"},{"ochre_froglight","Rock_Crystal_Yellow_Block"},{"shroomlight","Rock_Crystal_Yellow_Block"},{"redstone_lamp","Deco_Lantern"},{"furnace","Bench_Furnace"},{"crafting_table","Bench_WorkBench"},
        {"magma_block","Rock_Magma"},{"netherrack","Rock_Volcanic"},{"red_nether_bricks","Rock_Volcanic_Brick"},{"nether_bricks","Rock_Basalt_Brick"},{"blackstone","Rock_Basalt"},{"deepslate","Rock_Slate"},{"tuff","Rock_Shale"},{"granite","Rock_Granite"},{"polished_granite","Rock_Granite_Brick_Smooth"},{"dark_prismarine","Rock_Aqua_Brick_Smooth"},{"prismarine_bricks","Rock_Aqua_Brick"},{"ancient_debris","Rock_Basalt_Cobble"},{"honey_block","Rock_Crystal_Yellow_Block"},{"honeycomb_block","Deco_Hive"},{"sponge","Plant_Coral_Block_Yellow"},{"wet_sponge","Plant_Coral_Block_Yellow"},
        {"water","Fluid_Water"},{"lava","Fluid_Lava"},{"fire","Fluid_Lava"},{"nether_portal","Rock_Crystal_Purple_Block"},{"raw_iron_block","Metal_Iron"},{"iron_ore","Ore_Iron_Stone"},{"gold_ore","Ore_Gold_Stone"},{"diamond_ore","Rock_Gem_Diamond"},{"emerald_ore","Rock_Gem_Emerald"},{"coal_ore","Ore_Coal_Stone"},
    };
    /// <summary>
    /// Reviewed choices consulted first by ReviewedMatch, keyed by the name after ShapeBase; the id
    /// on the right is expected to exist in the loaded catalog, and Choice reports it when it does
    /// not.
    /// </summary>
    private static readonly Dictionary<string, string> reviewed = new Dictionary<string, string> {
        {"stone","Rock_Stone"},{"andesite","Rock_Stone"},{"polished_andesite","Rock_Stone_Brick_Smooth"},{"smooth_stone","Rock_Stone_Brick_Smooth"},{"diorite","Rock_Calcite_Cobble"},{"polished_diorite","Rock_Calcite_Brick_Smooth"},{"calcite","Rock_Calcite"},{"granite","Rock_Sandstone_Red"},{"polished_granite","Rock_Sandstone_Red_Brick_Smooth"},{"tuff","Rock_Shale"},
        {"quartz","Rock_Marble_Brick_Smooth"},{"quartz_block","Rock_Marble_Brick_Smooth"},{"smooth_quartz","Rock_Marble_Brick_Smooth"},{"quartz_bricks","Rock_Marble_Brick"},{"quartz_pillar","Rock_Marble_Brick"},{"chiseled_quartz_block","Rock_Marble_Brick_Decorative"},
        {"stone_brick","Rock_Stone_Brick"},{"stone_bricks","Rock_Stone_Brick"},{"mossy_stone_brick","Rock_Stone_Brick_Mossy"},{"mossy_stone_bricks","Rock_Stone_Brick_Mossy"},{"chiseled_stone_bricks","Rock_Stone_Brick_Decorative"},{"cobblestone","Rock_Stone_Cobble"},{"mossy_cobblestone","Rock_Stone_Cobble_Mossy"},
        {"deepslate","Rock_Slate"},{"cobbled_deepslate","Rock_Slate_Cobble"},{"polished_deepslate","Rock_Slate_Brick_Smooth"},{"deepslate_brick","Rock_Slate_Brick"},{"deepslate_bricks","Rock_Slate_Brick"},{"deepslate_tile","Rock_Slate_Brick"},{"deepslate_tiles","Rock_Slate_Brick"},{"cracked_deepslate_tiles","Rock_Slate_Brick"},
        {"blackstone","Rock_Basalt"},{"polished_blackstone","Rock_Basalt_Brick_Smooth"},{"polished_blackstone_brick","Rock_Basalt_Brick"},{"nether_brick","Rock_Basalt_Brick"},{"nether_bricks","Rock_Basalt_Brick"},{"red_nether_brick","Rock_Volcanic_Brick"},{"red_nether_bricks","Rock_Volcanic_Brick"},{"netherrack","Rock_Volcanic"},
        {"sandstone","Rock_Sandstone_White"},{"smooth_sandstone","Rock_Sandstone_White_Brick_Smooth"},{"cut_sandstone","Rock_Sandstone_White_Brick"},{"chiseled_sandstone","Rock_Sandstone_White_Brick_Decorative"},{"red_sandstone","Rock_Sandstone_Red"},{"smooth_red_sandstone","Rock_Sandstone_Red_Brick_Smooth"},{"chiseled_red_sandstone","Rock_Sandstone_Red_Brick_Decorative"},{"end_stone_brick","Rock_Sandstone_White_Brick"},
        {"prismarine","Rock_Aqua"},{"prismarine_brick","Rock_Aqua_Brick"},{"prismarine_bricks","Rock_Aqua_Brick"},{"dark_prismarine","Rock_Aqua_Brick_Smooth"},{"mud_brick","Soil_Clay_Brick"},{"mud_bricks","Soil_Clay_Brick"},
        {"dirt","Soil_Dirt"},{"coarse_dirt","Soil_Dirt_Dry"},{"packed_mud","Soil_Mud_Dry"},{"grass_block","Soil_Grass_Sunny"},{"sand","Soil_Sand"},{"red_sand","Soil_Sand_Red"},{"snow_block","Soil_Snow"},{"clay","Soil_Clay_Smooth_Grey2"},{"terracotta","Soil_Clay_Smooth_Orange"},
        {"bone_block","Deco_Bone_Full"},{"cobweb","Deco_SpiderWeb_Full"},{"chain","Deco_Iron_Chain_Small"},{"iron_bars","Deco_Iron_Bars"},{"lever","Deco_Lever"},{"anvil","Bench_Weapon"},{"chipped_anvil","Bench_Weapon"},{"damaged_anvil","Bench_Weapon"},{"cauldron","Alchemy_Cauldron"},{"water_cauldron","Alchemy_Cauldron"},{"barrel","Furniture_Tavern_Barrel"},{"bookshelf","Furniture_Village_Bookcase"},{"skeleton_skull","Deco_Bone_Skulls"},{"skeleton_wall_skull","Deco_Bone_Skulls_Wall"},
        {"furnace","Bench_Furnace"},{"blast_furnace","Bench_Furnace"},{"crafting_table","Bench_WorkBench"},{"fletching_table","Bench_Weapon"},{"cartography_table","Furniture_Village_Table"},{"smithing_table","Bench_Weapon"},{"loom","Bench_Loom"},{"composter","Bench_Farming"},{"scaffolding","Furniture_Jungle_Table"},{"hay_block","Ingredient_Hay"},
        {"lantern","Deco_Lantern"},{"soul_lantern","Furniture_Temple_Light_Lantern"},{"torch","Furniture_Crude_Torch"},{"candle","Furniture_Crude_Candle"},{"fire","Deco_Fire"},{"water","Fluid_Water"},{"lava","Fluid_Lava"},{"magma_block","Rock_Magma_Cooled"},{"ancient_debris","Rock_Basalt_Cobble"},
        {"coal_block","Rock_Slate"},{"iron_block","Metal_Iron_Smooth"},{"gold_block","Rock_Gold_Brick_Smooth"},{"raw_gold_block","Rock_Gold_Brick"},{"raw_iron_block","Metal_Iron"},{"iron_ore","Ore_Iron_Stone"},{"deepslate_iron_ore","Ore_Iron_Slate"},{"gold_ore","Ore_Gold_Stone"},{"deepslate_gold_ore","Ore_Gold_Basalt"},{"coal_ore","Rock_Basalt_Cobble"},
        {"diamond_ore","Rock_Gem_Diamond"},{"deepslate_diamond_ore","Rock_Gem_Diamond"},{"emerald_ore","Rock_Gem_Emerald"},{"deepslate_emerald_ore","Rock_Gem_Emerald"},{"deepslate_lapis_ore","Rock_Gem_Sapphire"},{"diamond_block","Rock_Crystal_Cyan_Block"},{"emerald_block","Rock_Crystal_Green_Block"},{"lapis_block","Rock_Crystal_Blue_Block"},{"redstone_block","Rock_Crystal_Red_Block"},
        {"sea_lantern","Rock_Crystal_White_Block"},{"glowstone","Rock_Crystal_Yellow_Block"},{"ochre_froglight","Rock_Crystal_Yellow_Block"},{"shroomlight","Rock_Crystal_Yellow_Block"},{"honey_block","Rock_Crystal_Yellow_Block"},{"nether_portal","Rock_Crystal_Purple_Block"},{"redstone_lamp","Deco_Lantern"},{"end_rod","Furniture_Temple_Light_Lantern"},
        {"moss_block","Plant_Moss_Block_Green"},{"glow_lichen","Plant_Moss_Wall_Green"},{"nether_wart_block","Plant_Moss_Block_Red"},{"warped_wart_block","Plant_Moss_Block_Green"},{"crimson_nylium","Plant_Crop_Mushroom_Block_Red_Mycelium"},{"warped_nylium","Plant_Crop_Mushroom_Block_Blue_Mycelium"},{"mycelium","Plant_Crop_Mushroom_Block_Brown_Mycelium"},{"brown_mushroom_block","Plant_Crop_Mushroom_Block_Brown"},{"red_mushroom_block","Plant_Crop_Mushroom_Block_Red"},{"mushroom_stem","Plant_Crop_Mushroom_Block_White_Trunk"},{"nether_wart","Plant_Crop_Mushroom_Block_Red"},
        {"beehive","Deco_Hive"},{"honeycomb_block","Deco_Hive"},{"dandelion","Plant_Flower_Common_Yellow"},{"poppy","Plant_Flower_Common_Red"},{"potted_poppy","Plant_Flower_Common_Red"},{"fern","Plant_Fern"},{"large_fern","Plant_Fern_Tall"},{"short_grass","Plant_Grass_Lush_Short"},{"tall_grass","Plant_Grass_Lush_Tall"},{"dead_bush","Plant_Bush_Dead"},{"small_dripleaf","Plant_Fern_Wet"},{"pitcher_plant","Plant_Fern_Wet_Giant"},{"beetroots","Plant_Crop_Onion_Block"},{"torchflower_crop","Plant_Flower_Common_Orange"},
        {"sponge","Plant_Coral_Block_Yellow"},{"wet_sponge","Plant_Coral_Block_Yellow"},{"horn_coral_block","Plant_Coral_Block_Yellow"},{"packed_ice","Rock_Ice"},{"blue_ice","Rock_Ice_Permafrost"},{"ice","Rock_Ice"},
    };
    /// <summary>
    /// n is the full base name and core the shape-stripped one. Rules run in order and the first
    /// block found wins, and null means no rule produced a block.
    /// </summary>
    static HytaleBlock SemanticMatch(string n, string core) {
        string fam; if (semantic.TryGetValue(core, out fam)) { HytaleBlock b = Get(fam); if (b != null) return b; }
        if (n.Contains("glass")) return Get("Furniture_Crude_Window") ?? Get("Furniture_Ancient_Window");
        // Strips "deepslate_" and retries, so "deepslate_iron_ore" resolves as "iron_ore" to
        // Ore_Iron_Stone.
        if (core.StartsWith("deepslate_") && core.EndsWith("_ore")) return SemanticMatch(core.Substring(10), core.Substring(10));
        if (core.Contains("copper")) return Get(core.Contains("oxidized") || core.Contains("weathered") ? "Metal_Copper_Ornate" : "Metal_Copper");
        if (core.EndsWith("_shulker_box")) return Get("Furniture_Crude_Chest_Small") ?? Get("Furniture_Ancient_Chest_Small");
        if (core.EndsWith("_candle")) return Get("Furniture_Crude_Candle");
        if (core.StartsWith("potted_")) return Get("Plant_Leaves_Cherry") ?? Get("Plant_Bush_Green");
        if (core.EndsWith("_concrete") || core.EndsWith("_concrete_powder") || core.EndsWith("_terracotta")) {
            string c = core.Replace("_concrete_powder", "").Replace("_concrete", "").Replace("_glazed_terracotta", "").Replace("_terracotta", "");
            // "Light_Gray" is replaced before "Gray" so it becomes "GreyLight" and not
            // "Light_Grey": "light_gray_concrete" tries Soil_Clay_Smooth_GreyLight, then
            // Soil_Clay_GreyLight.
            string name = Title(c).Replace("Light_Gray", "GreyLight").Replace("Gray", "Grey").Replace("Light_Blue", "Cyan").Replace("Magenta", "Purple").Replace("Brown", "Beige");
            return Get("Soil_Clay_Smooth_" + name) ?? Get("Soil_Clay_" + name);
        }
        if (core == "brown_wool" || core == "brown_carpet") return Get("Cloth_Block_Wool_Orange_Dark") ?? Get("Cloth_Block_Wool_Gray");
        if (core.Contains("granite")) return Get("Rock_Sandstone_Red_Brick_Smooth") ?? Get("Rock_Sandstone_Red");
        return null;
    }
    /// <summary>
    /// Wraps a reviewed id. A missing catalog id yields a review match with no block, and a
    /// requested shape with no variant keeps the base block but forces review.
    /// </summary>
    private static HytaleMatch Choice(string id, string source, string reason, bool review) {
        HytaleBlock b = Get(id);
        if (b == null) return new HytaleMatch { NeedsReview = true, Reason = "Reviewed choice unavailable in this catalog: " + id };
        // shapeMissing holds when the source has a shape suffix but ReviewedVariant gave back the
        // same block: "granite_wall" with no Rock_Sandstone_Red_Wall, _Cobble_Wall or _Brick_Wall
        // stays Rock_Sandstone_Red and is flagged.
        var exact = ReviewedVariant(b, source); bool shapeMissing = ShapeBase(source) != source && exact == b;
        return new HytaleMatch { Block = exact, NeedsReview = review || shapeMissing, Reason = reason + (shapeMissing ? "; requested shape unavailable — review" : "") };
    }
    /// <summary>
    /// Like Variant, but it also handles fence gates, and walls try "_Cobble_Wall" and
    /// "_Brick_Wall": "stone_wall" tries Rock_Stone_Wall, then Rock_Stone_Cobble_Wall, then
    /// Rock_Stone_Brick_Wall.
    /// </summary>
    static HytaleBlock ReviewedVariant(HytaleBlock block, string source) {
        string suffix = source.EndsWith("_fence_gate") ? "_Fence_Gate" : source.EndsWith("_fence") ? "_Fence" : source.EndsWith("_stairs") ? "_Stairs" : source.EndsWith("_slab") ? "_Half" : source.EndsWith("_wall") ? "_Wall" : "";
        if (suffix == "") return block;
        string id = block.Id; var exact = Get(id + suffix) ?? Get(id.Replace("_Planks", "") + suffix) ?? Get(id.Replace("_Smooth", "") + suffix);
        if (exact == null && suffix == "_Wall") exact = Get(id + "_Cobble_Wall") ?? Get(id + "_Brick_Wall");
        return exact ?? block;
    }
    /// <summary>
    /// Returns null for non-`minecraft:` names and for names no rule covers. Each rule returns at
    /// once, so the table is checked first, then wood species, dyes, copper, glass and the listed
    /// one-offs.
    /// </summary>
    private static HytaleMatch ReviewedMatch(string source) {
        if (!source.StartsWith("minecraft:")) return null;
        string b = source.Substring(10), shape = ShapeBase(b);
        string exactColor;
        if (reviewed.TryGetValue(shape, out exactColor)) {
            // Table entries in this list are deliberate substitutes and are always flagged; other
            // table entries are flagged only when their shape variant is missing.
            bool reviewChoice = new[] { "coal_ore","quartz_pillar","chipped_anvil","damaged_anvil","cauldron","water_cauldron","skeleton_skull","skeleton_wall_skull","fletching_table","cartography_table","composter","scaffolding","fire","magma_block","ancient_debris","raw_gold_block","raw_iron_block","diamond_ore","deepslate_diamond_ore","emerald_ore","deepslate_emerald_ore","deepslate_lapis_ore","diamond_block","emerald_block","lapis_block","redstone_block","sea_lantern","glowstone","ochre_froglight","shroomlight","honey_block","nether_portal","redstone_lamp","end_rod","nether_wart","beetroots","potted_poppy","small_dripleaf","pitcher_plant","sponge","wet_sponge" }.Contains(shape);
            return Choice(exactColor, source, reviewChoice ? "Reviewed visual/role substitute — shape or function differs; review" : "Reviewed material and shape match", reviewChoice);
        }
        // species, trunk, leaves and logs are parallel arrays read by the same index:
        // "spruce_planks" is index 2 and gives Wood_Hardwood_Planks, "jungle_leaves" is index 4
        // and gives Plant_Leaves_Jungle.
        string[] species={"dark_oak","mangrove","spruce","birch","jungle","acacia","bamboo","cherry","crimson","warped","oak"}, trunk={"Darkwood","Redwood","Hardwood","Lightwood","Softwood","Redwood","Tropicalwood","Lightwood","Darkwood","Greenwood","Softwood"}, leaves={"Ash","Redwood","Fir","Birch","Jungle","Dry","Bamboo","Crystal","Azure","Stormbark","Oak"},
            logs={"Wood_Oak_Trunk","Wood_Redwood_Trunk","Wood_Beech_Trunk","Wood_Birch_Trunk","Wood_Beech_Trunk","Wood_Cedar_Trunk","Wood_Birch_Trunk","Wood_Birch_Trunk","Wood_Azure_Trunk","Wood_Stormbark_Trunk","Wood_Birch_Trunk"};
        // The stripped_ prefix is removed for species matching, but the original name still
        // decides between the stripped and bark texture below.
        string usable=b.StartsWith("stripped_")?b.Substring(9):b;
        for(int i=0;i<species.Length;++i) if(usable.StartsWith(species[i]+"_")) { string part=usable.Substring(species[i].Length+1);
            bool approximate=species[i]=="crimson"||species[i]=="warped"||species[i]=="cherry";
            if(part=="leaves") return Choice("Plant_Leaves_"+leaves[i],source,"Reviewed foliage species/family",approximate||species[i]=="acacia"||species[i]=="mangrove"||species[i]=="dark_oak");
            // Stripped logs use logs[i]; other logs use the leaves name: "birch_wood" gives
            // Wood_Birch_Trunk_Full, "stripped_birch_log" gives Wood_Birch_Trunk with review.
            if(part=="log"||part=="wood"||part=="stem"||part=="hyphae"){ bool strippedPath=b.StartsWith("stripped_"); string id=strippedPath?logs[i]:"Wood_"+leaves[i]+"_Trunk"+((part=="wood")||(part=="hyphae")?"_Full":""); return Choice(id,source,strippedPath?"Reviewed wood tone and vertical grain; bark/stripping differs — review":"Reviewed log texture; preserves log rather than plank material",strippedPath||approximate); }
            if(part=="trapdoor"||part=="door"||part.EndsWith("sign")) { string f=species[i]=="bamboo"?"Jungle":species[i]=="birch"||species[i]=="cherry"?"Desert":species[i]=="dark_oak"||species[i]=="spruce"?"Tavern":species[i]=="acacia"||species[i]=="mangrove"?"Lumberjack":"Crude"; return Choice("Furniture_"+f+(part=="trapdoor"?"_Trapdoor":part=="door"?"_Door":"_Sign"),source,"Reviewed matching object type; style/size may differ — review",true); }
            // Shapes share the planks id and ReviewedVariant adds the shape, so "oak_stairs"
            // starts from Wood_Softwood_Planks and looks for its _Stairs variant; buttons and
            // plates are flagged because only the material matches.
            if(new[]{"planks","mosaic","stairs","slab","mosaic_stairs","mosaic_slab","fence","fence_gate","button","pressure_plate"}.Contains(part)) return Choice("Wood_"+trunk[i]+"_Planks",source,"Reviewed wood tone and shape"+(approximate||part=="button"||part=="pressure_plate"?"; material-only substitute — review":""),approximate||part=="button"||part=="pressure_plate"); }
        // dye, soil, soilSmooth and soilClay are parallel arrays: "light_blue_wool" is index 3 and
        // gives Cloth_Block_Wool_Cyan_Light.
        string[] dye={"white","orange","magenta","light_blue","yellow","lime","pink","gray","light_gray","cyan","purple","blue","brown","green","red","black"}, soil={"White","Orange","Purple_Light","Cyan_Light","Yellow","Green_Light","Pink_Light","Gray","Gray_Light","Cyan","Purple","Blue","Orange","Green","Red","Black"},
            soilSmooth={"White","Yellow2","Purple","Cyan","Yellow2","Lime","Pink","Grey","Grey2","Cyan","Purple","Blue","Red","GreenDark","Red2","Black"}, soilClay={"White","Orange","Pink","Blue","Yellow","Lime","Red2","Grey","Grey2","Grey","Purple","Blue","Red","Green","Red","Black"};
        for(int i=0;i<dye.Length;++i) if(b.StartsWith(dye[i]+"_")) { string part=b.Substring(dye[i].Length+1);
            if(part=="wool"||part=="carpet") return Choice("Cloth_Block_Wool_"+soil[i],source,part=="carpet"?"Cloth texture substitute; no plain matching carpet thickness — review":dye[i]=="brown"?"Warm cloth substitute; no brown cloth in catalog — review":"Reviewed cloth color and weave",part=="carpet"||dye[i]=="brown");
            // Terracotta names use soilClay and concrete names use soilSmooth: "red_terracotta"
            // gives Soil_Clay_Smooth_Red. Every clay substitute is flagged.
            if(part=="concrete"||part=="concrete_powder"||part=="terracotta"||part=="glazed_terracotta") return Choice("Soil_Clay_Smooth_"+(part.Contains("terracotta")?soilClay[i]:soilSmooth[i]),source,"Reviewed smooth clay color substitute"+(part=="glazed_terracotta"?"; glazed pattern unavailable — review":part=="concrete_powder"?"; granular texture differs — review":"; exact tint differs"),true);
            if(part=="candle") return Choice("Furniture_Crude_Candle",source,"Candle shape; dyed wax color unavailable — review",true);
            if(part=="shulker_box") return Choice("Furniture_Crude_Chest_Small",source,"Storage chest substitute; shulker shape/color/function unavailable — review",true); }
        // Oxidized and weathered copper become a patina-colored stone, "cut_" copper becomes
        // Metal_Copper, and all other copper becomes Metal_Copper_Smooth.
        if(b.Contains("copper")) { bool weathered=b.Contains("oxidized")||b.Contains("weathered"); return Choice(weathered?"Rock_Aqua_Brick_Smooth":(b.Contains("cut_")?"Metal_Copper":"Metal_Copper_Smooth"),source,weathered?"Blue-green patina appearance substitute; stone rather than copper — review":"Reviewed copper material; cut/waxed surface may differ",weathered); }
        if(b.Contains("glass")) return Choice("Furniture_Crude_Window",source,"Window substitute; no equivalent transparent glass cube/pane confirmed — review",true);
        if(b=="horn_coral_fan") return Choice("Plant_Coral_Bush_Yellow",source,"Branching yellow coral; fan silhouette differs — review",true);
        if(b=="note_block") return Choice("Wood_Hardwood_Decorative",source,"Decorative wood casing substitute; no musical function — review",true);
        if(b=="sculk") return Choice("Rock_Aqua",source,"Dark blue-green stone substitute; no sculk texture or behavior — review",true);
        // Pistons return a review match with no block, so the ?? chain in Match does not go on to
        // SafeFallback for them.
        if(b=="piston_head"||b=="piston"||b=="sticky_piston") return new HytaleMatch { NeedsReview=true, Reason="No defensible piston equivalent found; choose a replacement manually" };
        if(b=="iron_trapdoor") return Choice("Furniture_Temple_Light_Trapdoor",source,"Pale framed trapdoor substitute; material differs — review",true);
        if(b=="flowering_azalea_leaves") return Choice("Plant_Leaves_Wisteria_Wild",source,"Green foliage with purple flowers; blossom layout differs — review",true);
        if(b=="azalea"||b=="azalea_leaves") return Choice(b=="azalea"?"Plant_Bush_Green":"Plant_Leaves_Oak",source,"Reviewed bush/leaf shape substitute — review",true);
        if(b=="potted_cherry_sapling") return Choice("Plant_Sapling_Crystal",source,"Pink flowering sapling substitute; pot differs — review",true);
        return null;
    }
    /// <summary>
    /// Coarse object family for both source names and catalog ids, which are lower-cased first; the
    /// first rule that matches wins, and "" means no family. "fence_gate" is checked before
    /// "fence", "chain" before "lantern", and "trapdoor" before "door".
    /// </summary>
    public static string ObjectFamily(string value) {
        string b=value.ToLowerInvariant().Replace("minecraft:","").Split('[')[0];
        if(b.Contains("campfire")||b=="fire"||b=="soul_fire"||b=="deco_fire"||b=="fluid_fire"||b.Contains("brazier")) return "fire";
        // Examples: "Wood_Softwood_Planks_Stairs" is stairs, "Wood_Oak_Trunk" contains "_trunk"
        // and is log, and "oak_wall_sign" is sign.
        if(b.Contains("fence_gate")) return "gate"; if(b.Contains("trapdoor")) return "trapdoor"; if(b.Contains("stairs")) return "stairs"; if(b.EndsWith("_slab")||b.EndsWith("_half")) return "slab"; if(b.Contains("fence")) return "fence"; if(b.Contains("iron_bars")) return "bars"; if(b.Contains("chain")) return "chain"; if(b.Contains("lantern")) return "lantern"; if(b.Contains("torch")) return "torch"; if(b.Contains("candle")) return "candle"; if(b.Contains("leaves")) return "leaves"; if(b.Contains("sapling")) return "sapling"; if(b.Contains("flower")||b.Contains("poppy")||b.Contains("dandelion")) return "flower"; if(b.Contains("fern")) return "fern"; if(b.Contains("bush")||b=="azalea") return "bush"; if(b.Contains("coral")) return "coral"; if(b.Contains("cobweb")||b.Contains("spiderweb")) return "web"; if(b.Contains("window")||b.Contains("glass")||b.Contains("pane")) return "window"; if(b.EndsWith("door")) return "door"; if(b.Contains("bookshelf")||b.Contains("bookcase")) return "bookshelf"; if(b.Contains("barrel")) return "barrel"; if(b.Contains("chest")||b.Contains("shulker")) return "storage"; if(b.Contains("cauldron")) return "cauldron"; if(b.Contains("anvil")||b=="bench_weapon") return "anvil"; if(b.Contains("furnace")) return "furnace"; if(b.Contains("lever")) return "lever"; if(b.Contains("carpet")) return "carpet"; if(b.Contains("wool")||b.StartsWith("cloth_")) return "cloth"; if(b.Contains("planks")||b.Contains("mosaic")) return "planks"; if(b.Contains("_log")||b.Contains("_wood")||b.Contains("_trunk")||b.EndsWith("_stem")||b.EndsWith("_hyphae")) return "log"; if(b.Contains("_sign")) return "sign"; if(b.EndsWith("_wall")) return "wall";
        return "";
    }
    static bool DevelopmentBlock(HytaleBlock b) {
        return b.StandInSource != null || b.Id.StartsWith("Build_") && !b.EmitsLight || b.Id.StartsWith("Debug") || b.Id.StartsWith("Prototype") || b.Id.StartsWith("Template") || b.Id.Contains("_State_") || b.Name.IndexOf("Prototype", StringComparison.OrdinalIgnoreCase)>=0;
    }
    /// <summary>
    /// Ranking score: the suggested block wins outright when compatible; otherwise family, light
    /// and naming terms add or subtract, and color distance subtracts. With no suggestion and an
    /// unlit source, "minecraft:oak_log" against Wood_Oak_Trunk scores 3000 for the log family plus
    /// 70 for "oak" in the id, before any color term.
    /// </summary>
    public static double Relevance(string source, HytaleBlock candidate, HytaleBlock suggested) {
        if (candidate == suggested && Compatible(source, candidate)) return 100000;
        string sf=ObjectFamily(source), cf=ObjectFamily(candidate.Id); double score=DevelopmentBlock(candidate)?-10000:0;
        // Lit sources swing 30000 points between emitting and non-emitting candidates, which
        // outweighs every term except the exact-suggestion score.
        if(SourceLit(source)) score+=candidate.EmitsLight?10000:-20000;
        if(sf!="") score += sf==cf?3000:-2000;
        if (suggested != null) { var ss=ObjectFamily(suggested.Id); if (ss!="" && ss==cf) score+=900;
            // Each suggested-id token longer than two letters that also appears in the candidate
            // id adds 100: Rock_Stone_Brick against Rock_Stone_Brick_Smooth adds 300.
            var tokens=suggested.Id.Split('_'); var candidateParts=candidate.Id.Split('_'); score+=tokens.Where(p=>p.Length>2).Count(p=>candidateParts.Contains(p))*100;
            if (candidate.Draw == suggested.Draw) score += 60;
            // The RGB distance to the suggestion is divided by 12: a difference of (30,40,0) is 50
            // and subtracts about 4.2.
            var dr=candidate.Color.R-suggested.Color.R; var dg=candidate.Color.G-suggested.Color.G; var db=candidate.Color.B-suggested.Color.B; score -= Math.Sqrt(dr*dr+dg*dg+db*db)/12;
        }
        // When the source has an exact material color, distance from it weighs three times per
        // unit, so 50 subtracts 150.
        if (MaterialColors.HasExact(source) && Compatible(source,candidate)) { Color c=MaterialColors.Resolve(source).Color; var dr=c.R-candidate.Color.R; var dg=c.G-candidate.Color.G; var db=c.B-candidate.Color.B; score -= Math.Sqrt(dr*dr+dg*dg+db*db)*3; }
        string name=source.Split('[')[0].Replace("minecraft:","");
        // Words of three or more letters except block, stripped and waxed each add 70 when found
        // in the candidate id or name, ignoring case.
        var words=name.Split('_').Where(w=>w.Length>2 && w!="block" && w!="stripped" && w!="waxed").ToArray();
        score += words.Count(w=>(candidate.Id+" "+candidate.Name).IndexOf(w,StringComparison.OrdinalIgnoreCase)>=0)*70;
        return score;
    }
    /// <summary>
    /// Never returns null. `hytale:` ids are looked up directly; cube and unknown sources get no
    /// guess; everything else gets the best-ranked compatible non-development block, with ties
    /// broken by id, and is always flagged.
    /// </summary>
    static HytaleMatch SafeFallback(string source) {
        if(source.StartsWith("hytale:")){var exact=Get(source.Substring(7));return new HytaleMatch{Block=exact,NeedsReview=exact==null,Reason=exact==null?"Hytale block not found in this catalog":"Hytale catalog block"};}
        string family=SourceCategory(source); if(family=="cube"||family=="unknown") return new HytaleMatch { NeedsReview=true, Reason="No confirmed object/material equivalent; choose manually instead of a color-only guess" };
        var b=Blocks.Values.Where(x=>!DevelopmentBlock(x) && Compatible(source,x)).OrderByDescending(x=>Relevance(source,x,null)).ThenBy(x=>x.Id).FirstOrDefault();
        return new HytaleMatch { Block=b, NeedsReview=true, Reason=b==null?"No matching object family in this catalog — choose manually":"Same object-family suggestion — review material, shape, and behavior" };
    }
    /// <summary>
    /// Only campfire and soul_campfire are handled, and null for anything else lets Match continue.
    /// A "lit=false" substring chooses the extinguished block; otherwise a brazier, and
    /// Bench_Campfire when the first choice is missing.
    /// </summary>
    static HytaleMatch CampfireMatch(string state) {
        string n=state.Split('[')[0]; if(n!="minecraft:campfire" && n!="minecraft:soul_campfire") return null; bool unlit=state.Contains("lit=false");
        var b=Get(unlit?"Deco_Campfire_Off":"Furniture_Crude_Brazier") ?? Get("Bench_Campfire"); return new HytaleMatch{Block=b,NeedsReview=b==null||n.Contains("soul_"),Reason=unlit?"Unlit campfire → dead embers":n.Contains("soul_")?"Campfire shape preserved; blue soul flame differs — review":"Small campfire: logs and fire, without an unrelated solid block"};
    }
    /// <summary>
    /// A missing key returns the fallback; numbers of any JSON type go through Convert.ToSingle,
    /// and non-numeric text throws, which ModelFor catches.
    /// </summary>
    private static float Num(Dictionary<string, object> d, string key, float fallback = 0f) {
        object v = Val(d, key);
        return v == null ? fallback : Convert.ToSingle(v);
    }
    /// <summary>
    /// Rotates p by the node's orientation quaternion and then adds its position; a missing
    /// orientation reads as w=1, the identity. With q=(0,0.7071,0,0.7071), a 90° turn about Y, the
    /// point (1,0,0) becomes (0,0,-1).
    /// </summary>
    private static float[] Transform(float[] p, Dictionary<string, object> node) {
        Dictionary<string, object> o = Obj(Val(node, "orientation"));
        float qx = Num(o, "x"), qy = Num(o, "y"), qz = Num(o, "z"), qw = Num(o, "w", 1f);
        float length = (float)Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
        // Normalizing keeps slightly off-unit quaternions from scaling the point.
        if (length > 0f) { qx /= length; qy /= length; qz /= length; qw /= length; }
        // t is twice the cross product of the quaternion's vector part with p; the next return
        // adds w·t plus the cross product of that vector part with t.
        float tx = 2f * (qy * p[2] - qz * p[1]), ty = 2f * (qz * p[0] - qx * p[2]), tz = 2f * (qx * p[1] - qy * p[0]);
        var pos = Obj(Val(node, "position"));
        return new float[] { p[0] + qw * tx + qy * tz - qz * ty + Num(pos, "x"), p[1] + qw * ty + qz * tx - qx * tz + Num(pos, "y"), p[2] + qw * tz + qx * ty - qy * tx + Num(pos, "z") };
    }
    /// <summary>
    /// Model quads keyed by block id, model path and face-0 texture, since UVs are normalized to
    /// that texture's size.
    /// </summary>
    private static Dictionary<string, ModelQuad[]> models = new Dictionary<string, ModelQuad[]>();
    /// <summary>
    /// Returns the block's model as quads in block units, or null when there is no model, archive,
    /// model file or texture. Failures are not cached, so the next call tries again.
    /// </summary>
    public static ModelQuad[] ModelFor(HytaleBlock block) {
        if (block == null || block.Model == "" || archive == null) return null;
        string key = block.Id + "|" + block.Model + "|" + block.Faces[0];
        ModelQuad[] cached;
        if (models.TryGetValue(key, out cached)) return cached;
        ZipArchiveEntry modelEntry = archive.GetEntry("Common/" + block.Model), texture = archive.GetEntry("Common/" + block.Faces[0]);
        if (modelEntry == null || texture == null) return null;
        try {
            int tw, th;
            // Only the texture size is needed here, to turn pixel UVs into 0..1 values.
            using (var stream = texture.Open()) using (Image image = Image.FromStream(stream)) { tw = image.Width; th = image.Height; }
            var model = Obj(json.DeserializeObject(Read(modelEntry)));
            var result = new List<ModelQuad>();
            var definition = Obj(Val(Definition(block.Id, new HashSet<string>()), "BlockType"));
            // CustomModelScale defaults to 1 and multiplies every vertex in WalkModel.
            float scale = Num(definition, "CustomModelScale", 1f);
            WalkModel(Val(model, "nodes") as object[], new List<Dictionary<string, object>>(), result, tw, th, scale);
            cached = result.ToArray(); models[key] = cached;
            return cached;
        } catch { return null; }
    }
    /// <summary>
    /// One row per face, in WalkModel's order right, left, top, bottom, front, back; each row holds
    /// four corners as 0/1 x, y, z triples. Single quads always use row 4.
    /// </summary>
    static readonly int[][] modelCorners={new[]{1,0,0,1,1,0,1,1,1,1,0,1},new[]{0,0,1,0,1,1,0,1,0,0,0,0},new[]{0,1,1,1,1,1,1,1,0,0,1,0},new[]{0,0,0,1,0,0,1,0,1,0,0,1},new[]{1,0,1,1,1,1,0,1,1,0,0,1},new[]{0,0,0,0,1,0,1,1,0,1,0,0}};
    /// <summary>
    /// Depth-first walk over the model nodes, appending quads to result. A node whose shape is
    /// marked invisible is skipped together with all its children. Boxes emit up to six faces and
    /// quads one; faces without a textureLayout cell are skipped.
    /// </summary>
    static void WalkModel(object[] nodes, List<Dictionary<string,object>> ancestors, List<ModelQuad> result, int tw, int th, float scale) {
        if(nodes==null)return;foreach(var rawNode in nodes){var node=Obj(rawNode);var shapeVisible=Obj(Val(node,"shape"));if(Val(shapeVisible,"visible") is bool && !Convert.ToBoolean(Val(shapeVisible,"visible"))) continue;var clist=new List<Dictionary<string,object>>(ancestors);clist.Add(node);var shape=Obj(Val(node,"shape"));string visType=Str(shape,"type");
        // onU and onV are the face's texture span in pixels: the left and right faces use z by y,
        // top and bottom use x by z, and front and back (and quads) use x by y.
        if((visType=="box"||visType=="quad")&&(!(Val(shape,"visible") is bool)||Convert.ToBoolean(Val(shape,"visible")))){var settings=Obj(Val(shape,"settings"));var size=Obj(Val(settings,"size"));var offset=Obj(Val(shape,"offset"));var stretch=Obj(Val(shape,"stretch"));float[] dim={Num(size,"x"),Num(size,"y"),Num(size,"z")};var layout=Obj(Val(shape,"textureLayout"));string[] faces={"right","left","top","bottom","front","back"};for(int n=0;n<(visType=="box"?6:1);n++){string face=visType=="quad"?"front":faces[n];var cell=Obj(Val(layout,face));if(cell.Count==0)continue;var tp=Obj(Val(cell,"offset"));var mirror=Obj(Val(cell,"mirror"));float onU=visType=="quad"?dim[0]:(n<2?dim[2]:dim[0]),onV=visType=="quad"?dim[1]:(n==2||n==3?dim[2]:dim[1]);
            var q=new ModelQuad{Points=new float[12],UV=new float[8],DoubleSided=visType=="quad"||Convert.ToBoolean(Val(shape,"doubleSided")??false)};
            // Corners are centered on the origin and scaled by size; quads lie flat at z=0 and are
            // turned toward their normal. Stretch and offset follow, then each ancestor from the
            // innermost outward adds its shape offset and applies its transform. Dividing by 32
            // and adding 0.5 to x and z puts a vertex at x=16 on the block edge at 1.0; y gets no
            // shift.
            for(int p=0;p<4;p++){int[] c=modelCorners[visType=="quad"?4:n];float[] v={(c[p*3]-.5f)*dim[0],(c[p*3+1]-.5f)*dim[1],visType=="quad"?0:(c[p*3+2]-.5f)*dim[2]};if(visType=="quad"){string normal=Str(settings,"normal");if(normal=="+Y"||normal=="-Y"){float y=v[1];v[1]=0;v[2]=normal=="+Y"?-y:y;}else if(normal=="+X"||normal=="-X"){float x=v[0];v[0]=0;v[2]=normal=="+X"?-x:x;}else if(normal=="-Z")v[0]=-v[0];}v[0]=v[0]*Num(stretch,"x",1)+Num(offset,"x");v[1]=v[1]*Num(stretch,"y",1)+Num(offset,"y");v[2]=v[2]*Num(stretch,"z",1)+Num(offset,"z");for(int i=clist.Count-1;i>=0;i--){if(i<clist.Count-1){var o=Obj(Val(Obj(Val(clist[i],"shape")),"offset"));v[0]+=Num(o,"x");v[1]+=Num(o,"y");v[2]+=Num(o,"z");}v=Transform(v,clist[i]);}q.Points[p*3]=v[0]/32*scale+.5f;q.Points[p*3+1]=v[1]/32*scale;q.Points[p*3+2]=v[2]/32*scale+.5f;
                // Mirroring negates u or v, and the angle turns the UV in 90° steps, normalized so
                // -90 gives 3 turns. Adding the cell offset and dividing by the texture size gives
                // 0..1: offset 16 with onU 8 on a 64 px texture spans u 0.25 to 0.375.
                int au=p==0||p==1?1:0,av=p==0||p==3?1:0;if(visType=="box"&&(n==2||n==3)){au=c[p*3];av=c[p*3+2];}float u=au*onU*(Convert.ToBoolean(Val(mirror,"x")??false)?-1:1),v2=av*onV*(Convert.ToBoolean(Val(mirror,"y")??false)?-1:1);int turns=(((int)Num(cell,"angle")/90)%4+4)%4;for(int i=0;i<turns;i++){float old=u;u=-v2;v2=old;}q.UV[p*2]=(Num(tp,"x")+u)/tw;q.UV[p*2+1]=(Num(tp,"y")+v2)/th;}result.Add(q);}}WalkModel(Val(node,"children") as object[],clist,result,tw,th,scale);}}
    public static Bitmap IconFor(HytaleBlock b) {
        if (b != null && b.TreeTextureSource != null) return ImageFor(b.TreeTextureSource, 2);
        if (b != null && b.StandInSource != null) return StandInImage(b, 2);
        if (b == null || archive == null || b.Icon == "") return null;
        Bitmap icon;
        if (images.TryGetValue(b.Icon, out icon)) return icon;
        ZipArchiveEntry e = archive.GetEntry("Common/" + b.Icon);
        if (e == null) return null;
        using (Stream s = e.Open()) using (Image img = Image.FromStream(s)) icon = new Bitmap(img);
        images[b.Icon] = icon;
        return icon;
    }
    /// <summary>
    /// Shape category of a source name; the first matching rule wins, and the listed exceptions
    /// come before ObjectFamily. "jack_o_lantern" is cube though its family is lantern,
    /// "potted_poppy" is flower through the pot strip, and planks, cloth and log all collapse to
    /// cube.
    /// </summary>
    public static string SourceCategory(string source) {
        string n=source.Split('[')[0].Replace("minecraft:","");
        if(n=="sea_lantern"||n=="jack_o_lantern"||n=="shroomlight"||n.EndsWith("froglight")) return "cube";
        if(n.EndsWith("_rail")||n=="rail") return "rail";
        if(n=="ladder") return "ladder";
        if(n.Contains("dripleaf")) return "fern";
        if(n=="bamboo"||n=="sugar_cane") return "sapling";
        if(n.Contains("eyeblossom")||n=="spore_blossom") return "flower";
        if(n=="cactus"||n=="potted_cactus") return "cactus";
        // && binds tighter than ||, so this is either a mushroom that is not a block or stem, or
        // any name ending in _fungus.
        if(n.Contains("mushroom")&&!n.EndsWith("_block")&&!n.EndsWith("_stem")||n.EndsWith("_fungus")) return "mushroom";
        if(n=="kelp"||n=="kelp_plant") return "aquatic";
        if(n=="lily_pad") return "waterlily";
        if(n.Contains("vines")||n.EndsWith("_roots")||n=="pale_hanging_moss") return "vine";
        if(n=="short_dry_grass"||n=="tall_dry_grass"||n=="nether_sprouts") return "grass";
        if(n.Contains("propagule")) return "sapling";
        if(n.Contains("melon_stem")||n.Contains("pumpkin_stem")||n=="pitcher_crop"||n=="cocoa") return "crop";
        string plant=n.StartsWith("potted_")?n.Substring(7):n;
        if(flowers.Contains(plant)) return "flower";
        if(n.EndsWith("_coral_block")) return "cube";
        if(n.EndsWith("_coral")||n.Contains("_coral_fan")) return "coral";
        if(n=="grass_block"||n.EndsWith("_nylium")||n=="mycelium"||n.EndsWith("_mushroom_block")||n=="mushroom_stem"||n=="honeycomb_block"||n=="beehive"||n=="bee_nest"||n=="redstone_lamp") return "cube";
        // Panes skip this rule and reach ObjectFamily, which gives them window.
        if(n.Contains("glass")&&!n.EndsWith("_pane")) return "glass block";
        if(n=="scaffolding") return "scaffolding";
        if(n=="end_rod"||n=="lightning_rod") return "rod";
        if(n.EndsWith("_button")) return "button";
        if(n.EndsWith("_pressure_plate")) return "plate";
        if(n.Contains("sapling")) return "sapling";
        if(n=="short_grass"||n=="tall_grass"||n=="grass"||n=="seagrass"||n=="tall_seagrass") return "grass";
        if(n=="glow_lichen"||n=="vine"||n=="hanging_roots") return "vine";
        if(n=="nether_wart"||n=="beetroots"||n=="carrots"||n=="potatoes"||n=="wheat") return "crop";
        if(n.Contains("skull")||n.EndsWith("_head")) return "skull";
        if(n=="water"||n=="lava") return "fluid";
        if(n=="crafting_table"||n=="fletching_table"||n=="smithing_table"||n=="cartography_table"||n=="loom"||n=="composter") return "workstation";
        string family=ObjectFamily(n);
        if(family=="planks"||family=="cloth"||family=="log") return "cube";
        if(family!="") return family;
        // An unmatched `minecraft:` name is treated as a full cube; any other namespace is
        // unknown, which Compatible never accepts.
        return source.StartsWith("minecraft:")?"cube":"unknown";
    }
    public static string TargetCategory(HytaleBlock block) {
        if(block==null) return "unknown";
        if(block.StandInSource!=null) return SourceCategory(block.StandInSource);
        if(block.Id=="Rail") return "rail";
        if(block.Id.EndsWith("_Ladder")) return "ladder";
        if(block.Draw=="Cube"||block.Draw=="CubeWithModel") return "cube";
        string id=block.Id.ToLowerInvariant();
        if(id.StartsWith("plant_cactus")) return "cactus";
        if(id.Contains("mushroom")&&!id.Contains("_block")) return "mushroom";
        if(id=="plant_crop_mana3") return "aquatic";
        if(id.StartsWith("plant_flower_water")) return "waterlily";
        if(id.Contains("flower")) return "flower";
        if(id.Contains("scaffolding")) return "scaffolding";
        if(id.Contains("_button")) return "button";
        if(id.Contains("pressure_plate")) return "plate";
        if(id.Contains("grass")) return "grass";
        if(id.Contains("moss_wall")||id.Contains("vine")||id.Contains("roots")) return "vine";
        if(id.Contains("crop")) return "crop";
        if(id.Contains("skull")) return "skull";
        if(id.StartsWith("fluid_")) return "fluid";
        if(id.StartsWith("bench_")&&!id.Contains("furnace")&&!id.Contains("campfire")&&id!="bench_weapon") return "workstation";
        string family=ObjectFamily(id);
        return family==""?"other":family;
    }
    public static bool Compatible(string source, HytaleBlock target) {
        if(target!=null&&target.StandInSource!=null) return source.Split('[')[0]==target.StandInSource;
        if(!LightCompatible(source,target)) return false;
        string name=source.Split('[')[0];
        if(target!=null) {
            string sf=ObjectFamily(source), tf=ObjectFamily(target.Id);
            // Planks, log, leaves and sapling sources need the same family on the target, so
            // "minecraft:oak_planks" accepts Wood_Softwood_Planks but no trunk.
            if((sf=="planks"||sf=="log"||sf=="leaves"||sf=="sapling")&&sf!=tf) return false;
            if(!name.EndsWith("_trapdoor")&&tf=="trapdoor") return false;
        }
        string sc=SourceCategory(source), tc=TargetCategory(target);
        // Workstations accept any Bench_ block without comparing categories.
        if(sc=="workstation") return target!=null&&target.Id.StartsWith("Bench_");
        return sc!="unknown"&&sc==tc;
    }
    /// <summary>
    /// The typeCorrections table overrides the incoming match whenever its block exists and is
    /// compatible, even if the incoming match was already fine. `hytale:` sources and compatible
    /// matches pass through; other rejected matches try SafeFallback, then an explanatory review
    /// result.
    /// </summary>
    static HytaleMatch EnforceCategory(string source, HytaleMatch match) {
        string n=source.Split('[')[0].Replace("minecraft:","");
        string corrected;
        if(typeCorrections.TryGetValue(n,out corrected)) { var c=Get(corrected); if(c!=null&&Compatible(source,c)) return new HytaleMatch{Block=c,NeedsReview=true,Reason=SourceCategory(source)=="flower"?"Same flower type/color family; species, height, or pot may differ — review":"Full block / ore preserved; material, texture, or behavior differs — review"}; }
        if(match.Block==null||Compatible(source,match.Block)||source.StartsWith("hytale:")) return match;
        var fallback=SafeFallback(source);
        if(fallback.Block!=null) return fallback;
        return new HytaleMatch{NeedsReview=true,Reason="No confirmed "+SourceCategory(source)+" equivalent. The previous "+TargetCategory(match.Block)+" suggestion was rejected to preserve the source object type."};
    }
    /// <summary>
    /// Base names that SourceCategory treats as flowers once any potted_ prefix is removed.
    /// </summary>
    static readonly HashSet<string> flowers=new HashSet<string>{"dandelion","poppy","blue_orchid","allium","azure_bluet","red_tulip","orange_tulip","white_tulip","pink_tulip","oxeye_daisy","cornflower","lily_of_the_valley","wither_rose","sunflower","lilac","rose_bush","peony","torchflower","torchflower_crop","pitcher_plant","pink_petals","wildflowers","cactus_flower"};
    /// <summary>
    /// Applied only when the listed block exists and Compatible accepts it; otherwise
    /// EnforceCategory continues with the incoming match.
    /// </summary>
    static readonly Dictionary<string,string> typeCorrections=new Dictionary<string,string>{{"dandelion","Plant_Flower_Common_Yellow2"},{"poppy","Plant_Flower_Common_Red2"},{"potted_poppy","Plant_Flower_Common_Red2"},{"allium","Plant_Flower_Common_Pink2"},{"oxeye_daisy","Plant_Flower_Common_White2"},{"blue_orchid","Plant_Flower_Common_Blue"},{"cornflower","Plant_Flower_Common_Blue"},{"azure_bluet","Plant_Flower_Common_White"},{"lily_of_the_valley","Plant_Flower_Common_White"},{"red_tulip","Plant_Flower_Common_Red2"},{"orange_tulip","Plant_Flower_Common_Orange2"},{"white_tulip","Plant_Flower_Common_White2"},{"pink_tulip","Plant_Flower_Common_Pink"},{"pitcher_plant","Plant_Flower_Common_Poisoned2"},{"beehive","Wood_Hardwood_Decorative"},{"bee_nest","Wood_Hardwood_Decorative"},{"honeycomb_block","Soil_Clay_Smooth_Yellow2"},{"redstone_lamp","Rock_Crystal_Yellow_Block"},{"diamond_ore","Ore_Mithril_Stone"},{"deepslate_diamond_ore","Ore_Cobalt_Slate"},{"emerald_ore","Ore_Thorium_Mud"},{"deepslate_emerald_ore","Ore_Thorium_Mud"},{"deepslate_lapis_ore","Ore_Cobalt_Slate"}};
    /// <summary>
    /// Top-down plan images keyed by block id plus the optional state key; the texture is not part
    /// of the key.
    /// </summary>
    static Dictionary<string,Bitmap> modelPlans=new Dictionary<string,Bitmap>();
    /// <summary>
    /// Projects the model's x and z onto a 128 px square and paints quads in order of mean height,
    /// so higher faces land on top. Quads that are almost vertical are skipped, and when none is
    /// drawn the icon is centered instead.
    /// </summary>
    public static Bitmap PlanFor(HytaleBlock block,ModelQuad[] model,Image texture, string stateKey=null) {
        if(model==null||texture==null) return IconFor(block);
        Bitmap cached; if(modelPlans.TryGetValue(block.Id+(stateKey??""),out cached)) return cached;
        var result=new Bitmap(128,128);int drawn=0;
        using(Graphics g=Graphics.FromImage(result)) {
            g.Clear(Color.Transparent);g.InterpolationMode=InterpolationMode.NearestNeighbor;g.PixelOffsetMode=PixelOffsetMode.Half;
            foreach(var q in model.OrderBy(v=>(v.Points[1]+v.Points[4]+v.Points[7]+v.Points[10])/4f)) {
                float[] px={q.Points[0]*128,q.Points[3]*128,q.Points[6]*128,q.Points[9]*128};
                float[] pz={q.Points[2]*128,q.Points[5]*128,q.Points[8]*128,q.Points[11]*128};
                float area=0;
                // Shoelace sum over the projected corners, equal to twice the signed area; a flat
                // quad over the whole square gives 32768, and Abs makes winding irrelevant.
                for(int i=0;i<4;i++) area+=px[i]*pz[(i+1)%4]-px[(i+1)%4]*pz[i];
                if(Math.Abs(area)<.1f) continue;
                float u0=q.UV[0],v0=q.UV[1],u1=q.UV[2],v1=q.UV[3],u2=q.UV[4],v2=q.UV[5],u3=q.UV[6],v3=q.UV[7];
                // den is zero when the first three UVs are collinear, and then no affine texture
                // mapping exists for the quad.
                float den=(u1-u0)*(v2-v0)-(u2-u0)*(v1-v0); if(Math.Abs(den)<1e-6f) continue;
                float minU=Math.Min(Math.Min(u0,u1),Math.Min(u2,u3)),maxU=Math.Max(Math.Max(u0,u1),Math.Max(u2,u3));
                float minV=Math.Min(Math.Min(v0,v1),Math.Min(v2,v3)),maxV=Math.Max(Math.Max(v0,v1),Math.Max(v2,v3));
                // Solves (u−u0, v−v0) = a(u1−u0, v1−v0) + b(u2−u0, v2−v0) by Cramer's rule and
                // applies a and b to the projected corners, so (u1,v1) maps to corner 1 and
                // (u2,v2) to corner 2.
                Func<float,float,PointF> pt=(u,v)=>{float a=((u-u0)*(v2-v0)-(u2-u0)*(v-v0))/den,b=((u1-u0)*(v-v0)-(u-u0)*(v1-v0))/den;return new PointF(px[0]+a*(px[1]-px[0])+b*(px[2]-px[0]),pz[0]+a*(pz[1]-pz[0])+b*(pz[2]-pz[0]));};
                var state=g.Save();using(var path=new GraphicsPath()){path.AddPolygon(new[]{new PointF(px[0],pz[0]),new PointF(px[1],pz[1]),new PointF(px[2],pz[2]),new PointF(px[3],pz[3])});g.SetClip(path,CombineMode.Intersect);
                // The three points are the upper-left, upper-right and lower-left corners of the
                // UV bounding box; the clip set above keeps the parallelogram inside the quad
                // outline.
                g.DrawImage(texture,new[]{pt(minU,minV),pt(maxU,minV),pt(minU,maxV)},new RectangleF(minU*texture.Width,minV*texture.Height,(maxU-minU)*texture.Width,(maxV-minV)*texture.Height),GraphicsUnit.Pixel);}
                g.Restore(state);drawn++;
            }
            // The icon is drawn at 78 px with a 25 px margin on each side.
            if(drawn==0){var icon=IconFor(block);if(icon!=null)g.DrawImage(icon,new Rectangle(25,25,78,78));}
        }
        modelPlans[block.Id+(stateKey??"")]=result;return result;
    }
    /// <summary>
    /// Base names that can emit light; SourceCanLight adds candles, candle cakes and copper bulbs
    /// to these.
    /// </summary>
    private static readonly HashSet<string> lightSources=new HashSet<string>{"torch","wall_torch","soul_torch","soul_wall_torch","redstone_torch","redstone_wall_torch","lantern","soul_lantern","campfire","soul_campfire","fire","soul_fire","lava","glowstone","sea_lantern","shroomlight","ochre_froglight","verdant_froglight","pearlescent_froglight","jack_o_lantern","beacon","end_rod","glow_lichen","magma_block","crying_obsidian","amethyst_cluster","large_amethyst_bud","medium_amethyst_bud","small_amethyst_bud","ender_chest","enchanting_table","brewing_stand","dragon_egg","end_portal_frame","nether_portal","end_portal","brown_mushroom","sculk_catalyst","sea_pickle","cave_vines","cave_vines_plant","respawn_anchor","redstone_lamp","redstone_ore","deepslate_redstone_ore","furnace","blast_furnace","smoker"};
    /// <summary>
    /// Null-safe: null reads as an empty name. "minecraft:white_candle[lit=true]" returns true by
    /// the _candle suffix.
    /// </summary>
    public static bool SourceCanLight(string source) {string n=(source??"").Split('[')[0].Replace("minecraft:","");return lightSources.Contains(n)||n=="candle"||n.EndsWith("_candle")||n.EndsWith("_candle_cake")||n=="candle_cake"||n.EndsWith("copper_bulb");}
    /// <summary>
    /// Property text is matched as substrings of the whole state: "minecraft:furnace[lit=false]" is
    /// off, "minecraft:glowstone" is lit, and a sea pickle with waterlogged=false is off.
    /// </summary>
    public static bool SourceLit(string source){if(!SourceCanLight(source))return false;if(source.Contains("lit=false")||source.Contains("charges=0")||source.Contains("berries=false")) return false; if(source.Contains("sea_pickle")&&source.Contains("waterlogged=false")) return false; return true;}
    /// <summary>
    /// A light counts only when its Color, without '#', has a non-zero digit: "#000000" and a
    /// missing Color are not light, while "#ff8800" is.
    /// </summary>
    static bool LightDefinition(object value) {var d=Obj(value);string c=Str(d,"Color").TrimStart('#');return d.Count>0&&c.Any(ch=>ch!='0');}
    /// <summary>
    /// DefaultLight reflects the base Light. EmitsLight is also set when any state definition
    /// lights up, which LightingMatch uses to tell always-lit blocks from blocks that light only in
    /// some state.
    /// </summary>
    static void ReadLight(HytaleBlock block,Dictionary<string,object> bt) {
        block.DefaultLight=LightDefinition(Val(bt,"Light")); block.EmitsLight=block.DefaultLight;
        foreach(var s in Obj(Val(Obj(Val(bt,"State")),"Definitions"))) if(LightDefinition(Val(Obj(s.Value),"Light"))) block.EmitsLight=true;
        block.Fullbright=Str(bt,"CubeShadingMode")=="Fullbright";
    }
    /// <summary>
    /// Unlit and non-light sources accept any target, including null; lit sources need an emitting
    /// target.
    /// </summary>
    public static bool LightCompatible(string source,HytaleBlock target) { return !SourceLit(source) || (target!=null && target.EmitsLight); }
    /// <summary>
    /// Keeps light behavior aligned with the source. Non-light sources pass through. Off sources
    /// keep their block but are flagged if it glows by default. Lit sources keep emitting blocks
    /// and otherwise search for an emitting replacement, which may be null.
    /// </summary>
    static HytaleMatch LightingMatch(string source,HytaleMatch previous) {
        if(!SourceCanLight(source)) return previous;
        if(!SourceLit(source)) { if(previous.Block!=null&&previous.Block.DefaultLight) previous=new HytaleMatch{Block=previous.Block,NeedsReview=true,Reason="Source light is off. This Hytale object emits light by default; its off-state and controls may differ."}; return previous; }
        if(previous.Block!=null&&previous.Block.EmitsLight) return previous.Block.DefaultLight?previous:new HytaleMatch{Block=previous.Block,NeedsReview=true,Reason="This Hytale object has a light-emitting active state. It must be lit or activated; game controls and brightness may differ."};
        // Color names for Build_Lightsource_ ids: "verdant_froglight" is Green and "sea_lantern"
        // White, and anything unlisted is Yellow.
        string n=source.Split('[')[0].Replace("minecraft:",""); string color=n=="sea_lantern"||n=="beacon"?"White":n=="verdant_froglight"?"Green":n=="pearlescent_froglight"||n=="crying_obsidian"?"Pink":n=="magma_block"||n=="shroomlight"||n=="jack_o_lantern"?"Orange":n=="redstone_lamp"||n.Contains("redstone_ore")?"Red":n=="ochre_froglight"?"YellowLight":"Yellow";
        HytaleBlock block=null; if(SourceCategory(source)=="cube") block=Get("Build_Lightsource_"+color);
        // When the color-named block is missing or unfit, default-lit emitters rank first, then
        // Relevance against the previous block.
        if(block==null || !Compatible(source,block) || !block.EmitsLight) block=Blocks.Values.Where(t=>t.EmitsLight && Compatible(source,t)).OrderByDescending(t=>t.DefaultLight).ThenByDescending(t=>Relevance(source,t,previous.Block)).FirstOrDefault();
        return new HytaleMatch{Block=block,NeedsReview=true,Reason=block==null?"No confirmed light-emitting "+SourceCategory(source)+" equivalent in the connected catalog. Choose a replacement manually.":"Light-emitting "+SourceCategory(source)+" preserved. Compare color, brightness, controls and availability; technical Build lights may require creative mode or server access."};
    }
    /// <summary>
    /// "hytale:Id" returns the catalog block. "hytale:*X_State_Definitions_Y" builds a block for
    /// state Y of X by merging that state over X's BlockType, copies name, icon and color from X,
    /// and stores it in Blocks under the starred id. The offset 19 is the length of
    /// "_State_Definitions_", and split&gt;1 needs a base of at least one character.
    /// </summary>
    static HytaleMatch NativeMatch(string source){string id=source.Substring(7);HytaleBlock own;if(Blocks.TryGetValue(id,out own))return new HytaleMatch{Block=own,Reason="Original Hytale block"};int split=id.IndexOf("_State_Definitions_",StringComparison.Ordinal);if(id.StartsWith("*")&&split>1){string baseId=id.Substring(1,split-1),stateId=id.Substring(split+19);var def=Definition(baseId,new HashSet<string>());var bt=Obj(Val(def,"BlockType"));var states=Obj(Val(Obj(Val(bt,"State")),"Definitions"));object state;if(states.TryGetValue(stateId,out state)&&Blocks.TryGetValue(baseId,out own)){var d=Merge(bt,Obj(state));var b=new HytaleBlock{Id=id,Name=own.Name+" · "+stateId.Replace('_',' '),Draw=Str(d,"DrawType"),Opacity=Str(d,"Opacity"),Model=Str(d,"CustomModel"),Icon=own.Icon,Color=own.Color,Leaves=own.Leaves};var t=First(Val(d,"Textures"));string[] names={"East","West","Up","Down","South","North"};for(int i=0;i<6;i++){string f=Str(t,names[i]);if(f=="")f=Str(t,i==2||i==3?"UpDown":"Sides");if(f=="")f=Str(t,"All");if(b.Draw=="Model"||f=="")f=Str(First(Val(d,"CustomModelTexture")),"Texture");b.Faces[i]=f;}ReadLight(b,d);Blocks[id]=b;return new HytaleMatch{Block=b,Reason="Original Hytale block state"};}}
        return new HytaleMatch { NeedsReview=true, Reason="This Hytale block is missing from your connected assets. Connect its game or mod assets, or choose a replacement." };
    }
    /// <summary>
    /// Also lets plank-family cube sources use log-family cube targets, as long as the light test
    /// passes.
    /// </summary>
    public static bool TreeMaterialCompatible(string source,HytaleBlock target){return Compatible(source,target)||(target!=null&&LightCompatible(source,target)&&SourceCategory(source)=="cube"&&TargetCategory(target)=="cube"&&ObjectFamily(source)=="planks"&&ObjectFamily(target.Id)=="log");}
    /// <summary>
    /// Creates, once per source name and trunk, a display block that draws the trunk's bark,
    /// preferring trunk+"_Full". StandInSource makes Compatible accept it only for that source, and
    /// TreeTextureSource makes Exportable refuse it, so ExportSubstitution exports the bark block.
    /// </summary>
    public static HytaleBlock TreeBranchDisplay(string source,string trunk){var full=Get(trunk+"_Full")??Get(trunk);if(full==null)return null;string key=source.Split('[')[0];string id="Citadel_TreeBranch_"+key.Replace("minecraft:","")+"_"+trunk;HytaleBlock cached;if(Blocks.TryGetValue(id,out cached))return cached;cached=new HytaleBlock{Id=id,Name=full.Name+" branch fence | display stand-in",Draw="Cube",Model="",StandInSource=key,TreeTextureSource=full,Color=full.Color};Blocks[id]=cached;return cached;}
    /// <summary>
    /// Rotates a copy 90° clockwise and caches it under the image's hash code, so each distinct
    /// source image is rotated once.
    /// </summary>
    static Image TurnWoodImage(Image source){if(source==null)return null;string key="wood-axis:"+source.GetHashCode();Bitmap cached;if(images.TryGetValue(key,out cached))return cached;cached=new Bitmap(source);cached.RotateFlip(RotateFlipType.Rotate90FlipNone);images[key]=cached;return cached;}
    /// <summary>
    /// faces follow the East, West, Up, Down, South, North order; non-logs and logs without axis=x
    /// or axis=z come back as the same array.
    /// </summary>
    public static Image[] OrientWoodFaces(string state,Image[] faces)
    {
        if(!state.StartsWith("minecraft:")||ObjectFamily(state)!="log") return faces;
        bool axisX=state.Contains("axis=x"), axisZ=state.Contains("axis=z");
        if(!axisX&&!axisZ) return faces;
        // Works on a copy so the caller's array is unchanged; faces[0] (East) supplies the bark
        // side used for the turned faces.
        var adjusted=(Image[])faces.Clone(); var side=faces[0];
        if(axisX) {
            // Hytale logs are vertical-grain pieces. On an east/west axis they must turn.
            adjusted[0]=faces[2]; adjusted[1]=faces[3]; adjusted[2]=adjusted[3]=adjusted[4]=adjusted[5]=TurnWoodImage(side);
        } else {
            // Hytale's South/North faces are the matching vertical cuts. East/West remain the sides.
            adjusted[4]=faces[2]; adjusted[5]=faces[3]; adjusted[3]=adjusted[2]=side; adjusted[1]=adjusted[0]=TurnWoodImage(side);
        }
        return adjusted;
    }
    /// <summary>
    /// Converts the placement direction into a rotation step from 0 to 3; no direction gives 0.
    /// With base 0, direction 1 gives 3; the ancient chests start from base 2, so their direction 3
    /// gives 3.
    /// </summary>
    public static int ExportFacing(string source, HytaleBlock target)
    {
        int dir=BlockPlacement.Read(source).Direction; if(dir < 0) return 0;
        int baseDir=target.Id=="Furniture_Ancient_Chest_Small"||target.Id=="Furniture_Ancient_Chest_Large"?2:0;
        return (4+baseDir-dir)%4;
    }
    /// <summary>
    /// Returns null for blocks without an item container. Otherwise it returns an empty container
    /// of the native capacity, and a capacity outside 1..1000 aborts the export with an exception.
    /// </summary>
    public static Dictionary<string,object> ExportComponents(HytaleBlock block)
    {
        var def=Definition(block.Id,new HashSet<string>()); var bt=Obj(Val(def,"BlockType"));
        var components=Obj(Val(Obj(Val(bt,"BlockEntity")),"Components")); object container;
        if(!components.TryGetValue("ItemContainerBlock",out container)) return null;
        int capacity=Convert.ToInt32(Val(Obj(container),"Capacity")??0);
        if(capacity<1 || capacity>1000) throw new InvalidDataException("Unsupported native container capacity: "+block.Id);
        // The source inventory remains in the viewer only; an empty typed container is emitted
        // instead of inventing or losing items.
        return new Dictionary<string,object>{{"Components",new Dictionary<string,object>{{"ItemContainerBlock",new Dictionary<string,object>{{"Capacity",capacity},{"ItemContainer",new Dictionary<string,object>{{"Capacity",capacity},{"Items",new Dictionary<string,object>()}}}}}}}};
    }
    /// <summary>
    /// Starred state ids resolve their base definition with the state merged in; the
    /// VariantRotation name selects the allowed rotation indices, and an unknown or missing name
    /// allows only 0.
    /// </summary>
    public static int[] ExportRotations(HytaleBlock block)
    {
        string id=block.Id; int split=id.IndexOf("_State_Definitions_",StringComparison.Ordinal);
        var bt=Obj(Val(Definition(split>0?id.Substring(1,split-1):id,new HashSet<string>()),"BlockType")); object state;
        if(split>0 && Obj(Val(Obj(Val(bt,"State")),"Definitions")).TryGetValue(id.Substring(split+19),out state)) bt=Merge(bt,Obj(state));
        switch(Str(bt,"VariantRotation")){case "Wall":return new[]{0,1};case "UpDown":return new[]{0,8};case "Pipe":return new[]{0,4,5};case "DoublePipe":return new[]{0,4,5,6,7,8};case "NESW":return new[]{0,1,2,3};case "UpDownNESW":return new[]{0,1,2,3,8,9,10,11};case "Debug":return Enumerable.Range(0,16).ToArray();case "All":return Enumerable.Range(0,64).ToArray();default:return new[]{0};}
    }
    /// <summary>
    /// Lazy: yields the block first, then the full block behind a "_Half" id when full is set
    /// ("Rock_Stone_Brick_Half" to "Rock_Stone_Brick"), then each state variant. NativeMatch
    /// registers those variants in Blocks as they are enumerated.
    /// </summary>
    public static IEnumerable<HytaleBlock> ExportShapeVariants(HytaleBlock block, bool full)
    {
        yield return block;

        // Hytale uses *_Half rather than exposing half as a visible shape-state.
        HytaleBlock parent;
        if(full && block.Id.EndsWith("_Half",StringComparison.Ordinal) && Blocks.TryGetValue(block.Id.Substring(0,block.Id.Length-5),out parent)) yield return parent;
        var bt=Obj(Val(Definition(block.Id,new HashSet<string>()),"BlockType"));
        foreach(string v in Obj(Val(Obj(Val(bt,"State")),"Definitions")).Keys) { var variant=NativeMatch("hytale:*"+block.Id+"_State_Definitions_"+v).Block; if(variant!=null) yield return variant; }
    }
    /// <summary>
    /// Chooses what is written for a source. In order: a user choice that exports, developer glass
    /// for plain glass, the small native chest for single chests, an exportable display block, bark
    /// for branch displays, then the extra, reviewed and semantic tables; otherwise the display
    /// match comes back unchanged.
    /// </summary>
    public static HytaleMatch ExportSubstitution(string source,HytaleMatch display)
    {
        if(display!=null&&display.UserChosen&&Exportable(display.Block)) return display;
        string b=source.Split('[')[0].Replace("minecraft:","");
        // Plain glass stops here, either with the native cube or with the display match, without
        // trying the later rules.
        if(b=="glass") { var c=Get("Glass_Test_White"); if(c!=null && c.Draw=="Cube" && Exportable(c) && ExportSingleCell(c)) return new HytaleMatch{Block=c,NeedsReview=true,Reason="Native developer glass cube preserves the full-block footprint. Tint/transparency differ; this is a Creative developer item, not a promised survival recipe."}; return display; }
        if(b=="chest"&&source.Contains("type=single")) { var c=Get("Furniture_Ancient_Chest_Small"); if(c!=null&&Exportable(c)&&ExportSingleCell(c)) return new HytaleMatch{Block=c,NeedsReview=true,Reason="Single-cell native small chest replaces the larger viewer chest. Appearance, capacity and native connection behavior differ; source contents are not exported."}; }
        if(display!=null&&Exportable(display.Block)) return display;
        if(display!=null && display.Block!=null && display.Block.TreeTextureSource!=null) return new HytaleMatch{Block=display.Block.TreeTextureSource,NeedsReview=true,Reason="Native bark replaces a display-only branch; shape differs."};
        // The reviewed lookup uses the name without properties, so state details do not change the
        // substitute.
        var m=ExtraMatch(source) ?? ReviewedMatch("minecraft:"+b);
        if (m==null||!Exportable(m.Block)) { var semantic=SemanticMatch(b,ShapeBase(b)); if(semantic!=null) m=new HytaleMatch{Block=semantic,NeedsReview=true}; }
        return m!=null&&Exportable(m.Block)?m:display;
    }
    /// <summary>
    /// Converts a water or lava state into a native fluid name and level; a missing or out-of-range
    /// level property returns false. Source level 0 becomes "_Source" at level 1, levels 1–7 become
    /// 8 minus the level (1 gives 7), and 8 or more becomes 8. The native MaxFluidLevel must reach
    /// that level.
    /// </summary>
    public static bool ExportFluid(string source, out string name, out int level) {
        name=null; level=0; string b=source.Split('[')[0]; if(b!="minecraft:water"&&b!="minecraft:lava") return false;
        int sourceLevel; string l=NativeExportPairs.Prop(source,"level"); if(!int.TryParse(l,out sourceLevel)||sourceLevel<0||sourceLevel>15) return false;
        string family=b=="minecraft:water"?"Water":"Lava"; name=family+(sourceLevel==0?"_Source":""); level=sourceLevel==0?1:(sourceLevel>=8?8:8-sourceLevel);
        var entry=archive.GetEntry("Server/Item/Block/Fluids/"+name+".json"); if(entry==null) return false;
        int maximum=Convert.ToInt32(Val(Obj(json.DeserializeObject(Read(entry))),"MaxFluidLevel")??0); return maximum>=level;
    }
    /// <summary>
    /// True only for the large ancient chest when its Chest_Large hitbox file holds exactly one box
    /// with exactly these bounds; any other layout returns false.
    /// </summary>
    public static bool ExportPairedChest(HytaleBlock block) {
        if(block==null||block.Id!="Furniture_Ancient_Chest_Large"||!Exportable(block))return false;
        var definition=Obj(Val(Definition(block.Id,new HashSet<string>()),"BlockType")); if(Str(definition,"HitboxType")!="Chest_Large")return false;
        var entry=archive.GetEntry("Server/Item/Block/Hitboxes/Furniture/Chest/Chest_Large.json"); if(entry==null)return false;
        var boxes=Val(Obj(json.DeserializeObject(Read(entry))),"Boxes") as object[];
        if(boxes==null||boxes.Length!=1)return false;
        var a=Obj(Val(Obj(boxes[0]),"Min")); var c=Obj(Val(Obj(boxes[0]),"Max"));
        return Convert.ToDouble(Val(a,"X"))==-0.9&&Convert.ToDouble(Val(c,"X"))==0.9&&Convert.ToDouble(Val(a,"Y"))==0&&Convert.ToDouble(Val(c,"Y"))==1&&Convert.ToDouble(Val(a,"Z"))==.05&&Convert.ToDouble(Val(c,"Z"))==.95;
    }
    /// <summary>
    /// Requires IsDoor to be the boolean true and a Door hitbox file with exactly one box matching
    /// these bounds.
    /// </summary>
    public static bool ExportPairedDoor(HytaleBlock block) {
        if(!Exportable(block))return false;
        var definition=Obj(Val(Definition(block.Id,new HashSet<string>()),"BlockType"));
        if(!Equals(true,Val(definition,"IsDoor"))||Str(definition,"HitboxType")!="Door")return false;
        var entry=archive.GetEntry("Server/Item/Block/Hitboxes/Furniture/Door/Door.json");if(entry==null)return false;
        var boxes=Val(Obj(json.DeserializeObject(Read(entry))),"Boxes") as object[];if(boxes==null||boxes.Length!=1)return false;
        var min=Obj(Val(Obj(boxes[0]),"Min"));var max=Obj(Val(Obj(boxes[0]),"Max"));
        return Convert.ToDouble(Val(min,"X"))==0&&Convert.ToDouble(Val(min,"Y"))==0&&Convert.ToDouble(Val(min,"Z"))==.4&&Convert.ToDouble(Val(max,"X"))==1&&Convert.ToDouble(Val(max,"Y"))==2&&Convert.ToDouble(Val(max,"Z"))==.6;
    }
    /// <summary>
    /// Checks that every hitbox box stays inside one cell, with 0.001 tolerance; a missing
    /// coordinate counts as 0. An empty, Full or Empty hitbox passes, while an unlisted hitbox file
    /// or missing Boxes fails, and a box reaching -0.9 on X fails too.
    /// </summary>
    public static bool ExportSingleCell(HytaleBlock block) {
        string id=block.Id; int split=id.IndexOf("_State_Definitions_",StringComparison.Ordinal);
        var bt=Obj(Val(Definition(split>0?id.Substring(1,split-1):id,new HashSet<string>()),"BlockType")); object state;
        if(split>0 && Obj(Val(Obj(Val(bt,"State")),"Definitions")).TryGetValue(id.Substring(split+19),out state)) bt=Merge(bt,Obj(state));
        string hitbox=Str(bt,"HitboxType"); if(hitbox=="" || hitbox=="Full" || hitbox=="Empty") return true;
        // The hitbox file is found by name anywhere under the hitbox folder, and the first match
        // in archive order is used.
        var entry=archive.Entries.FirstOrDefault(e=>e.FullName.StartsWith("Server/Item/Block/Hitboxes/",StringComparison.Ordinal)&&e.Name==hitbox+".json"); if(entry==null) return false;
        var boxes=Val(Obj(json.DeserializeObject(Read(entry))),"Boxes") as object[]; if(boxes==null) return false;
        foreach(object raw in boxes) { var min=Obj(Val(Obj(raw),"Min")); var max=Obj(Val(Obj(raw),"Max"));
            foreach(string axis in new[]{"X","Y","Z"}) { if(Convert.ToDouble(Val(min,axis)??0)<-.001 || Convert.ToDouble(Val(max,axis)??0)>1.001) return false; }
        }
        return true;
    }
    /// <summary>
    /// Whether candidate may stand in for a material in the export alone: another block than the
    /// current one, exportable, and within a single cell.
    /// </summary>
    public static bool ExportableForMaterial(HytaleBlock current, HytaleBlock candidate) {
        // Ids are compared ignoring case, the same way Blocks keys them.
        return candidate != null && (current == null || !string.Equals(current.Id, candidate.Id, StringComparison.OrdinalIgnoreCase)) && Exportable(candidate) && ExportSingleCell(candidate);
    }
    public static bool Exportable(HytaleBlock block) {
        if(block==null||block.StandInSource!=null||block.TreeTextureSource!=null)return false;if(raw.ContainsKey(block.Id))return true;if(!block.Id.StartsWith("*",StringComparison.Ordinal))return false;
        int i=block.Id.IndexOf("_State_Definitions_",StringComparison.Ordinal);if(i<2)return false;
        var bt=Obj(Val(Definition(block.Id.Substring(1,i-1),new HashSet<string>()),"BlockType"));return Obj(Val(Obj(Val(bt,"State")),"Definitions")).ContainsKey(block.Id.Substring(i+19));
    }
    /// <summary>
    /// Reads the first 4096 characters of the first prefab file in archive order and returns its
    /// blockIdVersion. It throws unless "version" is 8 and a blockIdVersion is present, so no
    /// export proceeds on an unchecked format.
    /// </summary>
    public static int ExportBlockIdVersion() {
        if(!Ensure()) throw new InvalidOperationException(Error);
        var prefab=archive.Entries.FirstOrDefault(e=>e.FullName.StartsWith("Server/Prefabs/",StringComparison.Ordinal)&&e.FullName.EndsWith(".prefab.json",StringComparison.Ordinal));
        if(prefab==null) throw new InvalidDataException("No native prefab format reference was found in the connected assets.");
        char[] buffer=new char[4096]; int n; using(var reader=new StreamReader(prefab.Open())) n=reader.Read(buffer,0,buffer.Length);
        string header=new string(buffer,0,n);
        // Both patterns accept only a quoted key followed by a colon and unsigned digits.
        var version=Regex.Match(header,"\\\"version\\\"\\s*:\\s*(\\d+)");var id=Regex.Match(header,"\\\"blockIdVersion\\\"\\s*:\\s*(\\d+)");
        if(!version.Success||version.Groups[1].Value!="8"||!id.Success) throw new InvalidDataException("This game asset version has not been verified for native export. No file was written.");
        return int.Parse(id.Groups[1].Value,CultureInfo.InvariantCulture);
    }
}
