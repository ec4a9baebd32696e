/*
 * Reads block textures for previews from a zip archive laid out like the game's assets. Open
 * accepts an archive only if it holds files under the block texture folder; Texture then resolves
 * a block state to its model file, merges textures through the model's parent chain with
 * ModelTextures, follows "#key" references and returns a square tile cut from the chosen PNG.
 * Without a successful Open, Texture returns null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;

class MinecraftPreviewAssets : IDisposable
{
    ZipArchive archive;

    public bool Open(string path)
    {
    try
        {
            if (archive != null) archive.Dispose();
            archive = ZipFile.OpenRead(path);
            // An archive without any texture entries is released at once, so a later Texture call
            // returns null.
            if (!archive.Entries.Any(e => e.FullName.StartsWith("assets/minecraft/textures/")))
            { Dispose(); return false; }
            return true;
        }
    catch { Dispose(); return false; }
    }

    public void Dispose() { if (archive != null) archive.Dispose(); archive = null; }

    Dictionary<string, string> ModelTextures(string name, int depth = 0)
    {
        var textures = new Dictionary<string, string>();
        // A missing or malformed parent must not hide the child's own textures.
        if (archive == null || depth > 12) return textures;
        // A namespace prefix is dropped, so "minecraft:block/cube_column" reads
        // models/block/cube_column.json.
        string model = name.Contains(":") ? name.Substring(name.IndexOf(':') + 1) : name;
        var entry = archive.GetEntry("assets/minecraft/models/" + model + ".json");
        if (entry == null || entry.Length > 1048576) return textures;
        using (var reader = new StreamReader(entry.Open()))
        {
            Dictionary<string, object> root;
            try { root = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>; }
            catch (ArgumentException) { return textures; }
            if (root == null) return textures;
            object parent;
            // The parent's map is filled first and the child's entries written over it, so a child
            // key overrides an inherited one of the same name.
            if (root.TryGetValue("parent", out parent)) textures = ModelTextures(Convert.ToString(parent), depth + 1);
            object values;
            if (root.TryGetValue("textures", out values) && values is Dictionary<string, object>)
                foreach (var t in (Dictionary<string, object>)values) textures[t.Key] = Convert.ToString(t.Value);
        }
        return textures;
    }

    public Bitmap Texture(string state)
    {
        if (archive == null) return null;
        string baseName = state.Split('[')[0].Replace("minecraft:", "");
        try
        {
            var map = ModelTextures("block/" + baseName);
            var references = new List<string>();
            // Keys are tried in this order, and the plain block path is the last fallback, so a
            // model naming only "top" still yields a texture.
            foreach (string key in new[] { "side", "all", "texture", "particle", "top" })
                if (map.ContainsKey(key)) references.Add(map[key]);
            references.Add("block/" + baseName);
            foreach (string raw in references)
            {
                string reference = raw;
                // A chain such as "#side" to "#all" to "block/stone" is followed at most 12 steps;
                // an unresolved reference skips that candidate.
                for (int depth = 0; depth < 12 && reference.StartsWith("#"); depth++)
                {
                    string next;
                    if (!map.TryGetValue(reference.Substring(1), out next)) break;
                    reference = next;
                }
                if (reference.StartsWith("#")) continue;
                reference = reference.Replace("minecraft:", "");
                var entry = archive.GetEntry("assets/minecraft/textures/" + reference + ".png");
                if (entry == null || entry.Length > 4194304) continue;
                using (var stream = entry.Open()) using (Image image = Image.FromStream(stream))
                {
                    if (image.Width > 4096 || image.Height > 16384) continue;
                    // Only the top-left square is copied, so a 16x64 image yields its top 16x16
                    // square; the returned bitmap belongs to the caller.
                    int side = Math.Min(image.Width, image.Height);
                    var tile = new Bitmap(side, side);
                    using (Graphics graphics = Graphics.FromImage(tile)) graphics.DrawImage(image, new Rectangle(0, 0, side, side), new Rectangle(0, 0, side, side), GraphicsUnit.Pixel);
                    return tile;
                }
            }
        }
        catch { }
        // Any failure while reading or decoding gives null.
        return null;
    }
}
