/*
 * Turns a build's palette into a native Hytale prefab in two stages. Prepare walks every used
 * solid palette entry and picks its target block, from a saved user choice, the reviewed match or
 * a native substitution. It also works out the rotation, filler and components for each entry and
 * gathers warnings, errors and blocked sources into a NativeExportPlan. Write then maps each cell
 * of build.Data through that plan's palette and streams JSON to a temporary file. WriteAssetPack
 * wraps that prefab and a manifest in a zip. Both writers refuse a plan that is not Ready, and
 * Write also refuses unacknowledged warnings. The stair and slab helpers test rotated models
 * against eight sample points by ray casting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// One material row for a list; ToString gives its status.
/// </summary>
sealed class NativeExportMaterial
{
    public int[] Ids;
    /// <summary>The group key, the first palette id, and the Hytale block the plan now uses for it.</summary>
    public string Key;
    public int Id;
    public HytaleBlock Block;
    public string Name;
    public int Count;
    public int Blocked;

    /// <summary>
    /// With Name "Stone", Blocked 3 and Count 1200 this gives "Stone · 3 blocked / 1,200 total
    /// cells". With Blocked 0 it gives "Stone · Ready · 1,200 total cells". The group separator
    /// follows the current culture.
    /// </summary>
    public override string ToString()
    {
        return Name + " · " + (Blocked > 0
            ? Blocked.ToString("N0") + " blocked / " : "Ready · ")
            + Count.ToString("N0") + " total cells";
    }
}

static class NativePrefabExport
{
    /// <summary>
    /// Compares only the id before any '[' state list, so a marker carrying properties is still
    /// recognised.
    /// </summary>
    public static bool Utility(string source)
    {
        string[] editor = new[] { "minecraft:light", "minecraft:barrier",
            "minecraft:structure_void" };
        return editor.Contains(source.Split('[')[0]);
    }

    /// <summary>
    /// Builds the plan without writing anything. Each palette id ends in one of three ways: an
    /// entry in plan.Palette, an error, or no entry with only a warning. It throws only when the
    /// matches do not line up one-to-one with the palette, or when a cell index is out of range.
    /// </summary>
    public static NativeExportPlan Prepare(Build build, HytaleMatch[] matches,
        bool nativeSubstitutions = false,
        IDictionary<int, HytaleBlock> exportChoices = null)
    {
        if (build == null || matches == null || matches.Length != build.Palette.Length)
            throw new ArgumentException("Open a build with reviewed Hytale materials first.");
        NativeExportPlan plan = new NativeExportPlan {
            Build = build,
            Palette = new NativeExportEntry[build.Palette.Length],
            BlockIdVersion = HytaleAssets.ExportBlockIdVersion()
        };
        // Counts the cells per palette id; only ids that occur in the build are planned, and their
        // counts add up to plan.Blocks.
        int[] counts = new int[build.Palette.Length];
        foreach (int id in build.Data)
        {
            if (id < 0 || id >= counts.Length)
                throw new InvalidDataException("Invalid build palette index.");
            counts[id]++;
        }
        plan.Counts = counts;
        for (int id = 0; id < counts.Length; id++)
        {
            // Unused and non-solid ids get no entry, so air cells are written only when Write is
            // asked to include air.
            if (counts[id] == 0 || !build.Solid(id)) continue;
            string source = build.Palette[id];
            string label = source + " (" + counts[id].ToString("N0") + " blocks)";
            if (Utility(source))
            {
                plan.Warnings.Add(label + ": source utility markers are omitted.");
                continue;
            }
            HytaleBlock choiceBlock = null;
            // A saved choice replaces the reviewed match entirely. The wrapper marks it
            // UserChosen, and that later turns off native substitutions, fluids and paired objects
            // for this id.
            bool userChoice = exportChoices != null
                && exportChoices.TryGetValue(id, out choiceBlock);
            HytaleMatch match = userChoice
                ? new HytaleMatch { Block = choiceBlock, UserChosen = true }
            : matches[id];
            if (nativeSubstitutions && !userChoice)
            {
                HytaleMatch native = HytaleAssets.ExportSubstitution(source, match);
                // A substitution counts only when ExportSubstitution returns a different object
                // with a block. If it hands back the same match, nothing changes.
                if (!object.ReferenceEquals(native, match) && native != null && native.Block != null)
                {
                    plan.Warnings.Add(label + ": native export substitutes " + native.Block.Id
                        + ". " + (native.Reason ?? "Shape or behavior may differ; review this alternative."));
                    if (source.Split('[')[0].EndsWith("glass_pane"))
                        plan.Warnings.Add(label + ": a native window replaces this pane; its thickness and connections differ from the source.");
                    match = native;
                }
            }
            // Fluids become a fluid entry with a level instead of a block. They still add to
            // plan.Blocks, so a build of pure water can pass the empty check below.
            if (nativeSubstitutions && !userChoice
                && (match == null || !match.UserChosen)
                && HytaleAssets.ExportFluid(source, out string fluidName, out int fluidLevel))
            {
                plan.Palette[id] = new NativeExportEntry {
                    Name = fluidName, Fluid = true, FluidLevel = fluidLevel
                };
                plan.Blocks += counts[id];
                plan.Warnings.Add(label + ": native fluid " + fluidName + " level " + fluidLevel
                    + ". Source positions are retained; Hytale fluid flow and waterlogging behavior differ and can change after placement.");
                continue;
            }
            HytaleBlock block = match == null ? null : match.Block;
            // A source whose own match cannot be exported needs a substitution, chosen or not.
            if (!HytaleAssets.Exportable(userChoice ? matches[id]?.Block : block))
                plan.BlockedSources.Add(new NativeExportBlockedSource { Code = NativeExportCode.TextureRequiresSubstitution, PaletteIndex = id });
            if (!HytaleAssets.Exportable(block))
            {
                plan.Errors.Add(label + ": " + (block != null && block.StandInSource != null
                    ? "display-only material; select a real Hytale replacement"
                    : "no installed native Hytale replacement") + ".");
                continue;
            }
            // Water or lava that reaches this point did not take the fluid path above, so it
            // becomes an error. Its message depends on whether substitutions were off, the state
            // was unsupported, or a saved choice was the cause.
            bool fluidSource = HytaleAssets.TargetCategory(block) == "fluid"
                || !userChoice && (source.Split('[')[0] == "minecraft:water"
                || source.Split('[')[0] == "minecraft:lava");
            if (fluidSource)
            {
                plan.Errors.Add(label + ": " + (!nativeSubstitutions
                    ? "Enable reviewed native substitutions for supported water/lava; native flow differs."
                    : (!(match != null && match.UserChosen)
                        ? "The fluid state or installed native definition is unsupported. Choose an explicit solid replacement or correct a copy of the source."
                        : "Your saved viewer choice cannot be used as a native fluid. Review that choice or select an explicit solid replacement.")));
                continue;
            }
            bool pairedChest = false, pairedDoor = false; int filler = 0;
            string chestWarning = null;
            // Paired objects are only tried for native substitutions, never for user choices. If
            // the pair check fails, this id turns into an error rather than falling back to a
            // single cell.
            if (nativeSubstitutions && !userChoice && source.Split('[')[0] == "minecraft:chest"
                && HytaleAssets.ExportPairedChest(block))
            {
                pairedChest = NativeExportPairs.Chest(build, id, block, matches,
                    exportChoices, out filler, out chestWarning);
                if (!pairedChest)
                {
                    plan.Errors.Add(label + ": " + chestWarning + ".");
                    continue;
                }
                plan.Warnings.Add(label + ": paired native large chest preserves both occupied source cells using an anchor and filler. Appearance/capacity differ; source inventory is not exported.");
            }
            string doorWarning = null;
            if (nativeSubstitutions && !userChoice
                && source.Split('[')[0].EndsWith("_door", StringComparison.Ordinal)
                && HytaleAssets.ExportPairedDoor(block))
            {
                pairedDoor = NativeExportPairs.Door(build, id, block, matches,
                    exportChoices, out doorWarning);
                if (!pairedDoor)
                {
                    plan.Errors.Add(label + ": " + doorWarning + ".");
                    continue;
                }
                plan.Warnings.Add(label + ": paired native door preserves the two-cell footprint. "
                    + "Native doors are centered and start closed; Minecraft open/hinge/powered state and appearance are not reproduced. "
                    + "Review this substitution.");
            }
            int rotation = 0;
            string warning = null;
            // A user choice keeps the source facing only when the chosen block allows that
            // rotation; otherwise it stays at 0.
            if (userChoice)
            {
                BlockPlacement chosen = BlockPlacement.Read(source);
                if (chosen.Direction >= 0)
                {
                    int facing = HytaleAssets.ExportFacing(source, block);
                    if (HytaleAssets.ExportRotations(block).Contains(facing)) rotation = facing;
                }
                plan.Warnings.Add(label + ": your export-only replacement is " + block.Id
                    + " in its selected native orientation. The source shape/state is intentionally replaced.");
                if (!HytaleAssets.ExportSingleCell(block))
                {
                    plan.Errors.Add(label + ": choose a verified single-cell native export replacement.");
                    continue;
                }
            }
            else if (source.StartsWith("hytale:", StringComparison.Ordinal))
            {
                // The regex needs the digits to end with ',' or ']'. Values above 63 are refused,
                // because rotation packs three 2-bit turn counts (0..63), the same ones
                // LogRotation unpacks.
                if (source.Contains("hytale_rotation="))
                {
                    Match rotationMatch = Regex.Match(source, @"hytale_rotation=(\d+)(?:,|\])");
                    if (!rotationMatch.Success || !int.TryParse(rotationMatch.Groups[1].Value, out int raw)
                        || raw > 63)
                    { plan.Errors.Add(label + ": invalid native rotation."); continue; }
                }
                rotation = NativeRotation.Read(source);
            }
            else
            {
                BlockPlacement placement = BlockPlacement.Read(source);
                if (placement.Kind == "stairs" || placement.Kind == "slab")
                {
                    if (placement.Position == "unknown")
                    { plan.Errors.Add(label + ": missing stair/slab orientation."); continue; }
                    // The sentinel -1 means no exact shape yet. The loop stops at the first
                    // variant that matches all eight sample points, and uses that variant as the
                    // block.
                    rotation = -1;
                    foreach (HytaleBlock variant in HytaleAssets.ExportShapeVariants(block,
                        placement.Kind == "slab" && placement.Position == "double"))
                    {
                        rotation = ShapeRotation(source, variant, placement, out warning);
                        if (rotation >= 0)
                        {
                            if (variant.Id != block.Id)
                                plan.Warnings.Add(label + ": native shape state " + variant.Id
                                    + " preserves the source shape.");
                            block = variant; break;
                        }
                    }
                    // For corner stairs only, the fallback takes the variant and rotation with the
                    // fewest mismatched samples. It accepts up to 2 of 8 as an approximation, for
                    // example a corner where one quarter differs.
                    if (rotation < 0 && nativeSubstitutions && placement.Kind == "stairs"
                        && placement.Shape != "straight")
                    {
                        int bestScore = int.MaxValue, bestRotation = -1;
                        HytaleBlock bestBlock = null;
                        foreach (HytaleBlock variant in HytaleAssets.ExportShapeVariants(block, false))
                        {
                            int score, candidate = ClosestShapeRotation(variant, placement, out score);
                            if (candidate >= 0 && score < bestScore)
                            { bestScore = score; bestRotation = candidate; bestBlock = variant; }
                        }
                        if (bestScore <= 2)
                        {
                            rotation = bestRotation; block = bestBlock;
                            warning = "Native corner-stair profile is approximate. It uses a legal Hytale rotation but differs from the Minecraft half-block profile; inspect it in game.";
                        }
                    }
                    // If nothing was accepted, the error reuses the warning from the last
                    // ShapeRotation call, which says whether a model was missing or the shape did
                    // not match.
                    if (rotation < 0)
                    { plan.Errors.Add(label + ": " + warning); continue; }
                }
                else if (HytaleAssets.ObjectFamily(source) == "log")
                {
                    rotation = LogRotation(source, block);
                    if (rotation < 0)
                    {
                        plan.Errors.Add(label + ": the native material does not support this log axis.");
                        continue;
                    }
                }
                else if (placement.Direction >= 0)
                {
                    rotation = HytaleAssets.ExportFacing(source, block);
                    // A facing that the block does not allow drops back to rotation 0, and a
                    // warning about the orientation is always added for directional sources.
                    if (!HytaleAssets.ExportRotations(block).Contains(rotation)) rotation = 0;
                    warning = "The replacement's front/state may differ; check its native orientation in a test world.";
                }
                // These state checks are plain substring tests on the source string. They only add
                // warnings and never change the entry.
                if (source.Contains("waterlogged=true")) plan.Warnings.Add(label + ": waterlogging is not exported.");
                if (source.Contains("open=true") || source.Contains("powered=")
                    || source.Contains("lit=") || source.Contains("age=") || source.Contains("level="))
                    plan.Warnings.Add(label + ": Minecraft behavior/state is not transferred; the selected Hytale block uses its native behavior.");
            }
            // Paired chests and doors skip the single-cell check, because their filler makes up
            // for the multi-cell footprint.
            if (!pairedChest && !pairedDoor && !HytaleAssets.ExportSingleCell(block))
            {
                plan.Errors.Add(label + ": the native collision footprint is multi-cell or unavailable. Filler/anchor conversion is not verified for this object yet.");
                continue;
            }
            if (warning != null) plan.Warnings.Add(label + ": " + warning);
            if (match.NeedsReview) plan.Warnings.Add(label + ": review the suggested material " + block.Id + ".");
            NativeExportEntry entry = new NativeExportEntry { Name = block.Id, Rotation = rotation,
                Filler = pairedChest ? filler : pairedDoor && NativeExportPairs.Prop(source, "half") == "upper" ? 1024 : 0 };
            if (entry.Filler == 0) entry.Components = HytaleAssets.ExportComponents(block);
            plan.Palette[id] = entry;
            plan.Blocks += counts[id];
        }
        // This catches plans where every id was skipped, omitted or failed.
        if (plan.Blocks == 0) plan.Errors.Add("No exportable blocks remain.");
        return plan;
    }

    /// <summary>
    /// Accepts only an exact match, with all eight samples agreeing. Any partial result gives -1
    /// plus a warning that tells a missing model apart from a shape that does not match.
    /// </summary>
    internal static int ShapeRotation(string source, HytaleBlock target, BlockPlacement placement,
        out string warning)
    {
        warning = null;
        int score;
        int found = ClosestShapeRotation(target, placement, out score);
        if (found >= 0 && score == 0) return found;
        warning = found < 0
            ? "The native shape model is unavailable. Choose a replacement with installed model assets."
            : "The selected native shape cannot reproduce this stair/slab state. Choose a matching native shape; export will not flatten it silently.";
        return -1;
    }

    /// <summary>
    /// Scores each allowed rotation by how many of the eight half-block octants differ from the
    /// filled octants of the source placement. Scores run from 0 to 8. It returns the best rotation
    /// and stops early on 0, or returns -1 with score int.MaxValue when there is no model.
    /// </summary>
    private static int ClosestShapeRotation(HytaleBlock target, BlockPlacement placement, out int score)
    {
        score = int.MaxValue;
        // A double slab fills the whole cell, so a cube-drawn block matches it at rotation 0
        // without needing a model.
        if (placement.Kind == "slab" && placement.Position == "double" && target.Draw == "Cube")
        {
            score = 0; return 0;
        }
        ModelQuad[] model = HytaleAssets.ModelFor(target);
        if (model == null) return -1;
        int found = -1;
        foreach (int rotation in HytaleAssets.ExportRotations(target))
        {
            ModelQuad[] rotated = NativeRotation.Apply(model,
                "hytale:" + target.Id + "[hytale_rotation=" + rotation + "]");
            int error = 0;
            // Each sample sits just past the centre of its octant, at offsets of .251, .247 and
            // .253 instead of .25. This keeps the test rays off model edges and vertices, where a
            // crossing could be counted twice or missed.
            for (int y = 0; y < 2; y++)
            for (int z = 0; z < 2; z++)
            for (int x = 0; x < 2; x++)
                if (Inside(rotated, x * .5 + .251, y * .5 + .247, z * .5 + .253)
                    != FlyView.Filled(placement, x, y, z)) error++;
            if (error < score)
            {
                score = error;
                found = rotation;
            }
            if (score == 0) break;
        }
        return found;
    }

    /// <summary>
    /// Unpacks each allowed rotation into three turn counts and applies them to the up vector
    /// (0,1,0): rotation/16 turns in the x-y plane, then rotation/4%4 in y-z, then rotation%4 in
    /// x-z. It returns the first rotation whose result lies on the source axis. For axis=x,
    /// rotation 16 turns (0,1,0) into (-1,0,0), which matches. A source with no axis property
    /// counts as y, so rotation 0 matches.
    /// </summary>
    private static int LogRotation(string source, HytaleBlock target)
    {
        int sourceAxis = source.Contains("axis=x") ? 0 : source.Contains("axis=z") ? 2 : 1;
        foreach (int rotation in HytaleAssets.ExportRotations(target))
        {
            int x = 0, y = 1, z = 0;
            for (int i = 0; i < rotation / 16; i++) { int o = x; x = -y; y = o; }
            for (int i = 0; i < rotation / 4 % 4; i++) { int o = y; y = -z; z = o; }
            for (int i = 0; i < rotation % 4; i++) { int o = x; x = z; z = -o; }
            if (Math.Abs(sourceAxis == 0 ? x : sourceAxis == 1 ? y : z) == 1) return rotation;
        }
        return -1;
    }

    /// <summary>
    /// Casts a ray in the +x direction from the point and counts how many triangles it crosses. An
    /// odd count means the point is inside. The method assumes the model's quads form a closed
    /// surface.
    /// </summary>
    private static bool Inside(ModelQuad[] model, double x, double y, double z)
    {
        List<double> crossings = new List<double>();
        foreach (ModelQuad quad in model)
        {
            // Each four-point quad is split along the 0–2 diagonal into two triangles.
            int[][] triangles = { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } };
            foreach (int[] triangle in triangles)
            {
                double ax = quad.Points[triangle[0] * 3], ay = quad.Points[triangle[0] * 3 + 1], az = quad.Points[triangle[0] * 3 + 2];
                double bx = quad.Points[triangle[1] * 3], by = quad.Points[triangle[1] * 3 + 1], bz = quad.Points[triangle[1] * 3 + 2];
                double cx = quad.Points[triangle[2] * 3], cy = quad.Points[triangle[2] * 3 + 1], cz = quad.Points[triangle[2] * 3 + 2];
                double e1x = bx - ax, e1y = by - ay, e1z = bz - az;
                double e2x = cx - ax, e2y = cy - ay, e2z = cz - az;
                // This solves the hit in the y-z plane. When the determinant is near zero, the
                // triangle lies edge-on to the x ray and cannot be crossed, so it is skipped.
                double determinant = e1z * e2y - e1y * e2z;
                if (Math.Abs(determinant) < 1e-8) continue;
                double dx = y - ay, dy = z - az;
                double u = (-dx * e2z + dy * e2y) / determinant;
                double v = (e1z * dx - e1y * dy) / determinant;
                if (u < 0 || v < 0 || u + v > 1) continue;
                // The distance is the x of the hit point minus the sample's x. Only hits in front
                // of the point count. A hit within 1e-5 of one already counted is dropped, so a
                // shared edge between two triangles is counted once.
                double distance = ax + u * (bx - ax) + v * (cx - ax) - x;
                if (distance > 1e-7 && !crossings.Any(t => Math.Abs(t - distance) < 1e-5))
                    crossings.Add(distance);
            }
        }
        return crossings.Count % 2 == 1;
    }

    /// <summary>
    /// Writes a native Hytale prefab.
    /// </summary>
    public static void Write(string path, NativeExportPlan plan, bool acknowledgeWarnings,
        bool includeAir = false)
    {
        // Nothing is written unless the plan is Ready and any warnings are acknowledged. The
        // extension is checked as well, and WriteAssetPack relies on that check.
        if (plan == null || !plan.Ready)
            throw new InvalidOperationException("Resolve every export blocker first; no partial prefab will be written.");
        if (plan.Warnings.Count > 0 && !acknowledgeWarnings)
            throw new InvalidOperationException("Review and acknowledge export warnings first.");
        if (!path.EndsWith(".prefab.json", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a .prefab.json output file.");
        // The temporary file sits in the target folder, so the final Replace or Move is a rename
        // in the same directory. CreateNew makes sure no existing file is opened.
        string temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)),
            Guid.NewGuid().ToString("N") + ".tmp");
        JavaScriptSerializer json = new JavaScriptSerializer();
        try
        {
            using (FileStream stream = new FileStream(temp, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write("{\"version\":8,\"blockIdVersion\":" + plan.BlockIdVersion
                    + ",\"anchorX\":0,\"anchorY\":0,\"anchorZ\":0,\"blocks\":[");
                // Despite its name, first means a block has already been written and the next one
                // needs a comma.
                bool first = false; Build build = plan.Build;
                for (int i = 0; i < build.Data.Length; i++)
                {
                    int id = build.Data[i]; NativeExportEntry entry = plan.Palette[id];
                    // Fluid cells are left out of the blocks array. With includeAir they are
                    // written as "Empty" so the space is cleared, and the fluid itself goes into
                    // the fluids array.
                    if (entry != null && entry.Fluid)
                    {
                        if (!includeAir) continue; entry = null;
                    }
                    else if (entry == null && (!includeAir || build.Solid(id))) continue;
                    if (first) writer.Write(',');
                    first = true;
                    // Cells are stored x-fastest, then z, then y. With W=4 and L=3, index 17 gives
                    // x=1, y=1 and z=1, since 1 + 4*(1 + 3*1) = 17.
                    int x = i % build.W, y = i / (build.W * build.L), z = i / build.W % build.L;
                    writer.Write("{\"x\":" + x + ",\"y\":" + y + ",\"z\":" + z + ",\"name\":"
                        + json.Serialize(entry == null ? "Empty" : entry.Name));
                    if (entry != null && entry.Rotation != 0) writer.Write(",\"rotation\":" + entry.Rotation);
                    if (entry != null && entry.Filler != 0) writer.Write(",\"filler\":" + entry.Filler);
                    if (entry != null && entry.Components != null) writer.Write(",\"components\":" + json.Serialize(entry.Components));
                    writer.Write('}');
                    // The size is checked only at every 4096th index, after a flush, so the file
                    // can run a little past the 256 MiB limit before that check catches it. A
                    // final check runs after the closing bracket.
                    if (i % 4096 == 0)
                    {
                        writer.Flush();
                        if (stream.Length > 268435456L)
                            throw new InvalidDataException("Native prefab exceeds the 256 MiB export limit. Export a smaller source structure.");
                    }
                }
                writer.Write("],\"fluids\":[");
                first = false;
                // A second pass over the same cells writes only the fluid entries, each with its
                // level.
                for (int i = 0; i < build.Data.Length; i++)
                {
                    NativeExportEntry entry = plan.Palette[build.Data[i]];
                    if (entry == null || !entry.Fluid) continue;
                    if (first) writer.Write(','); first = true;
                    writer.Write("{\"x\":" + i % build.W + ",\"y\":" + i / (build.W * build.L)
                        + ",\"z\":" + i / build.W % build.L + ",\"name\":" + json.Serialize(entry.Name)
                        + ",\"level\":" + entry.FluidLevel + "}");
                    if (i % 4096 == 0)
                    {
                        writer.Flush();
                        if (stream.Length > 268435456L)
                            throw new InvalidDataException("Native prefab exceeds the export limit.");
                    }
                }
                writer.Write("]}");
                writer.Flush();
                if (stream.Length > 268435456L)
                    throw new InvalidDataException("Native prefab exceeds the export limit.");
            }
            // Replace is used when the target exists and Move when it does not. Both put the
            // finished file into place only after it has been fully written.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Every character other than ASCII letters, digits and '_' becomes '_'. The result is cut to
    /// 60 characters, and null or empty input falls back to "Build". For example, "My House!"
    /// becomes "My_House_".
    /// </summary>
    public static string SafeName(string name)
    {
        string safeName = Regex.Replace(name ?? "Build", "[^A-Za-z0-9_]", "_");
        if (safeName.Length > 60) safeName = safeName.Substring(0, 60);
        return safeName.Length == 0 ? "Build" : safeName;
    }

    /// <summary>Writes a small experimental asset pack.</summary>
    public static void WriteAssetPack(string path, NativeExportPlan plan, bool acknowledgeWarnings,
        bool includeAir = false)
    {
        // Unlike Write, this method checks the extension before the plan. Warning acknowledgment
        // is left to the call to Write.
        if (!path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a .zip asset-pack output.");
        if (plan == null || !plan.Ready)
            throw new InvalidOperationException("Resolve every export blocker first; no partial asset pack will be written.");
        string stamp = Guid.NewGuid().ToString("N");
        string parent = Path.GetDirectoryName(Path.GetFullPath(path));
        // The intermediate prefab gets a .prefab.json name, so Write's extension check passes. The
        // random stamp keeps it from colliding with existing files.
        string prefab = Path.Combine(parent, stamp + ".prefab.json");
        string temp = Path.Combine(parent, stamp + ".tmp");
        string safeName = SafeName(plan.Build.Name);
        try
        {
            Write(prefab, plan, acknowledgeWarnings, includeAir);
            using (ZipArchive zip = ZipFile.Open(temp, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(prefab,
                    "Server/Prefabs/CitadelDesk/" + safeName + ".prefab.json");
                var manifest = new Dictionary<string, object> {
                    { "Group", "CitadelDeskExports" },
                    { "Name", safeName + "_" + stamp.Substring(0, 8) },
                    { "Version", "0.1.0" },
                    { "ServerVersion", "=0.7.4" },
                    { "Description", "Converted building prefab. Material substitutions require review. Exported by Citadel Desk experimental native export." },
                    { "IncludesAssetPack", true },
                    { "DisabledByDefault", false }
                };
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("manifest.json").Open(), new UTF8Encoding(false)))
                    writer.Write(new JavaScriptSerializer().Serialize(manifest));
            }
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        finally
        {
            // The loose prefab is always removed, because only its copy inside the zip is kept.
            // The temporary zip is removed if it was never moved into place.
            if (File.Exists(prefab)) File.Delete(prefab);
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
