// Stand-in for the installed Hytale game's Assets.zip, which cannot be had here. It writes a small
// archive in the layout HytaleAssets and the native export read: block definitions under
// Server/Item/Items, plain-colour textures and icons under Common, one .blockymodel, the English
// names, a prefab header, and the fluid and hitbox files. Point Citadel Desk at the result with
// data/hytale-assets-path.txt beside the exe, or with Project > Connect Hytale textures.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web.Script.Serialization;

static class HytaleAssetsStandIn {
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static Dictionary<string, object> D(params object[] pairs) { var d = new Dictionary<string, object>(); for (int i = 0; i < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1]; return d; }
    static Dictionary<string, object> V(double x, double y, double z) { return D("x", x, "y", y, "z", z); }
    /// <summary>A blockymodel box node, in model units (32 a block), centred at the given position.</summary>
    static Dictionary<string, object> Box(string name, double sx, double sy, double sz, double px, double py, double pz) {
        var face = D("offset", D("x", 0, "y", 0));
        return D("name", name, "position", V(px, py, pz), "orientation", D("x", 0, "y", 0, "z", 0, "w", 1), "children", new object[0],
            "shape", D("type", "box", "offset", V(0, 0, 0), "stretch", V(1, 1, 1), "settings", D("size", V(sx, sy, sz)),
                "textureLayout", D("right", face, "left", face, "top", face, "bottom", face, "front", face, "back", face)));
    }
    static void Text(ZipArchive zip, string name, string text) { using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text); }
    static void Png(ZipArchive zip, string name, Color color, bool holes = false) {
        using (var image = new Bitmap(16, 16, PixelFormat.Format32bppArgb)) {
            for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++) image.SetPixel(x, y, holes && (x + y) % 3 == 0 ? Color.Transparent : color);
            using (var s = zip.CreateEntry(name).Open()) using (var m = new MemoryStream()) { image.Save(m, ImageFormat.Png); m.Position = 0; m.CopyTo(s); }
        }
    }
    static void Block(ZipArchive zip, List<string> lang, string folder, string id, string name, Color color, Dictionary<string, object> blockType) {
        string texture = "BlockTextures/" + id + ".png", icon = "Icons/ItemsGenerated/" + id + ".png";
        blockType["TextureComputedColor"] = ColorTranslator.ToHtml(color);
        if (!blockType.ContainsKey("Textures") && !blockType.ContainsKey("CustomModelTexture")) blockType["Textures"] = new object[] { D("All", texture) };
        if (blockType.ContainsKey("CustomModelTexture")) blockType["CustomModelTexture"] = new object[] { D("Texture", texture) };
        Png(zip, "Common/" + texture, color, id.StartsWith("Plant_Leaves_")); Png(zip, "Common/" + icon, color);
        Text(zip, "Server/Item/Items/" + folder + "/" + id + ".json", json.Serialize(D("TranslationProperties", D("Name", "server.items." + id + ".name"), "Icon", icon, "BlockType", blockType)));
        lang.Add("items." + id + ".name=" + name);
    }

    public static void Write(string path) {
        if (File.Exists(path)) File.Delete(path);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create)) {
            var lang = new List<string>();
            Block(zip, lang, "Rock", "Rock_Stone", "Stone", Color.FromArgb(126, 126, 126), D("DrawType", "Cube", "Opacity", "Opaque"));
            Block(zip, lang, "Rock", "Rock_Stone_Cobble", "Cobblestone", Color.FromArgb(120, 120, 118), D("DrawType", "Cube", "Opacity", "Opaque"));
            Block(zip, lang, "Wood", "Wood_Softwood_Planks", "Softwood Planks", Color.FromArgb(162, 131, 79), D("DrawType", "Cube", "Opacity", "Opaque"));
            Block(zip, lang, "Wood", "Wood_Softwood_Planks_Stairs", "Softwood Planks Stairs", Color.FromArgb(162, 131, 79), D("DrawType", "Model", "Opacity", "Opaque", "CustomModel", "Blocks/Stairs.blockymodel", "CustomModelTexture", null));
            Block(zip, lang, "Wood", "Wood_Softwood_Planks_Half", "Softwood Planks Slab", Color.FromArgb(162, 131, 79), D("DrawType", "Model", "Opacity", "Opaque", "CustomModel", "Blocks/Slab.blockymodel", "CustomModelTexture", null));
            Block(zip, lang, "Wood", "Wood_Oak_Trunk", "Oak Trunk", Color.FromArgb(109, 85, 51), D("DrawType", "Cube", "Opacity", "Opaque"));
            Block(zip, lang, "Plant", "Plant_Leaves_Oak", "Oak Leaves", Color.FromArgb(59, 122, 29), D("DrawType", "Model", "Opacity", "Cutout", "CustomModel", "Blocks/Foliage/Leaves.blockymodel", "CustomModelTexture", null));
            Block(zip, lang, "Glass", "Glass_Clear", "Clear Glass", Color.FromArgb(192, 219, 224), D("DrawType", "Cube", "Opacity", "Transparent"));
            Block(zip, lang, "Rock", "Rock_Crystal_Yellow_Block", "Yellow Crystal Block", Color.FromArgb(230, 200, 80), D("DrawType", "Cube", "Opacity", "Opaque", "Light", D("Color", "#ffcc66"), "CubeShadingMode", "Fullbright"));
            Text(zip, "Common/Blocks/Foliage/Leaves.blockymodel", json.Serialize(D("nodes", new object[] { Box("leaves", 32, 32, 32, 0, 16, 0) })));
            Text(zip, "Common/Blocks/Slab.blockymodel", json.Serialize(D("nodes", new object[] { Box("slab", 32, 16, 32, 0, 8, 0) })));
            Text(zip, "Common/Blocks/Stairs.blockymodel", json.Serialize(D("nodes", new object[] { Box("base", 32, 16, 32, 0, 8, 0), Box("step", 32, 16, 16, 0, 24, -8) })));
            Text(zip, "Server/Languages/en-US/server.lang", string.Join("\n", lang) + "\n");
            Text(zip, "Server/Prefabs/Examples/Stone_Pillar.prefab.json", "{\"version\": 8, \"blockIdVersion\": 3, \"anchorX\": 0, \"anchorY\": 0, \"anchorZ\": 0, \"blocks\": [{\"x\": 0, \"y\": 0, \"z\": 0, \"name\": \"Rock_Stone\"}], \"fluids\": []}");
            Text(zip, "Server/Item/Block/Fluids/Water_Source.json", "{\"MaxFluidLevel\": 1}");
            Text(zip, "Server/Item/Block/Fluids/Water.json", "{\"MaxFluidLevel\": 8}");
            Text(zip, "Server/Item/Block/Hitboxes/Furniture/Chest/Chest_Large.json", "{\"Boxes\": [{\"Min\": {\"X\": -0.9, \"Y\": 0, \"Z\": 0.05}, \"Max\": {\"X\": 0.9, \"Y\": 1, \"Z\": 0.95}}]}");
            Text(zip, "Server/Item/Block/Hitboxes/Furniture/Door/Door.json", "{\"Boxes\": [{\"Min\": {\"X\": 0, \"Y\": 0, \"Z\": 0.4}, \"Max\": {\"X\": 1, \"Y\": 2, \"Z\": 0.6}}]}");
        }
    }
}
