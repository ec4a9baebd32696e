/*
 * Holds the outcome of planning a native export and checks two-block objects against their source
 * states. NativeExportPlan gathers palette, counts, errors and warnings and derives Ready and
 * Status from them; BlockedSources lists palette ids needing substitution. NativeExportPairs reads
 * properties from bracketed state strings, then for chests and doors visits every cell of one
 * palette id, finds its partner half and requires both halves to map to the same native block;
 * Chest also yields a filler value for the id.
 */
using System.Collections.Generic;

internal class NativeExportEntry
{
    public string Name;
    public int Rotation;
    public int Filler;
    public int FluidLevel;
    public bool Fluid;
    public Dictionary<string, object> Components;
}

/// <summary>
/// Native export contract: the palette, block counts and any errors or warnings found while planning.
/// </summary>
internal class NativeExportPlan
{
    public Build Build;
    public NativeExportEntry[] Palette;
    public readonly List<string> Errors = new List<string>();
    public readonly List<string> Warnings = new List<string>();
    public int BlockIdVersion;
    public int[] Counts;
    public long Blocks;
    /// <summary>
    /// Needs at least one block and no errors; warnings only move Status from ReadyExact to
    /// ReadyWithWarnings.
    /// </summary>
    public bool Ready { get { return Blocks > 0 && Errors.Count == 0; } }
    public NativeExportStatus Status { get { return !Ready ? NativeExportStatus.Blocked : Warnings.Count > 0 ? NativeExportStatus.ReadyWithWarnings : NativeExportStatus.ReadyExact; } }
    /// <summary>Palette ids whose match has no native block, so export needs a replacement for them.</summary>
    public readonly List<NativeExportBlockedSource> BlockedSources = new List<NativeExportBlockedSource>();
}
internal enum NativeExportStatus { Blocked, ReadyExact, ReadyWithWarnings }
internal enum NativeExportCode { TextureRequiresSubstitution }
internal class NativeExportBlockedSource { public NativeExportCode Code; public int PaletteIndex; }

/// <summary>
/// Source-block-driven native placement. Every index is independently checked against the source and
/// selected output; no neighbouring block is guessed or copied silently.
/// </summary>
internal static class NativeExportPairs
{
    public static string Prop(string source, string key)
    {
        // The key must follow '[' or ',' so a key ending in the same text is not matched; for
        // minecraft:chest[facing=north,type=left] and key type this returns left, and an absent
        // key returns an empty string.
        var m = System.Text.RegularExpressions.Regex.Match(source, "(?:\\[|,)" + System.Text.RegularExpressions.Regex.Escape(key) + "=([^,\\]]+)");
        return m.Success ? m.Groups[1].Value : "";
    }

    static string DoorKey(string source)
    {
        // Half is left out, so the lower and upper states of one door give equal keys when facing,
        // hinge, open and powered agree.
        return source.Split('[')[0] + "|" + Prop(source, "facing") + "|" + Prop(source, "hinge") + "|" + Prop(source, "open") + "|" + Prop(source, "powered");
    }

    public static bool Chest(Build b, int id, HytaleBlock target, HytaleMatch[] matches,
        IDictionary<int, HytaleBlock> choices, out int filler, out string error)
    {
        filler = -1; error = null;
        string source = b.Palette[id];
        string type = Prop(source, "type");
        string facing = Prop(source, "facing");
        int dir = BlockPlacement.Read(source).Direction;
        // Chests whose type is neither left nor right, or whose facing cannot be read, cannot be
        // paired.
        if (type != "left" && type != "right" || dir < 0)
        {
            error = "double-chest part or facing is missing";
            return false;
        }
        int outDir = HytaleAssets.ExportFacing(source, target);
        int dx = -1, dz = 0;
        // Rotates (-1, 0) a quarter turn per step via (dx, dz) -> (dz, -dx): outDir 0 gives
        // (-1,0), 1 gives (0,1), 2 gives (1,0), 3 gives (0,-1); the partner is sought one step
        // either way along it.
        for (int r = 0; r < outDir; r++) { int t = dx; dx = dz; dz = -t; }
        for (int i = 0; i < b.Data.Length; i++) if (b.Data[i] == id)
        {
            int x = i % b.W, z = i / b.W % b.L;
            var pair = new int[2]; int found = 0, side = 0;
            for (int sign = -1; sign <= 1; sign += 2)
            {
                int xx = x + sign * dx, zz = z + sign * dz;
                // Neighbours outside the footprint are skipped before their index is formed.
                if (xx < 0 || xx >= b.W || zz < 0 || zz >= b.L) continue;
                int j = i + sign * (dx + dz * b.W), v = b.Data[j];
                string other = b.Palette[v];
                if (other.Split('[')[0] != "minecraft:chest" || Prop(other, "facing") != facing ||
                    Prop(other, "type") != (type == "left" ? "right" : "left")) continue;
                pair[found++] = j; side = sign;
            }
            // Each cell of this id needs exactly one partner; none, or one on each side, fails the
            // whole id.
            if (found != 1) { error = "double chest has a missing or ambiguous matching half"; return false; }
            int m = b.Data[pair[0]];
            var otherMatch = matches[m];
            if (choices != null && choices.ContainsKey(m) || otherMatch == null || otherMatch.Block == null ||
                otherMatch.Block.Id != target.Id) { error = "double-chest halves must use the same native replacement"; return false; }
            // Filler is 0 when the partner lies in the plus direction, otherwise dx and dz packed
            // as 5-bit fields: (-1, 0) gives 31 and (0, 1) gives 32.
            int f = side == 1 ? 0 : dx & 31 | (dz & 31) << 5;
            // All cells of one palette id must agree, since one filler is returned for the whole
            // id.
            if (filler >= 0 && f != filler) { error = "inconsistent double-chest pairing for this source state"; return false; }
            filler = f;
        }
        // With no cell of this id, filler stays -1 and false is returned with no error.
        return filler >= 0;
    }

    public static bool Door(Build b, int id, HytaleBlock target, HytaleMatch[] matches,
        IDictionary<int, HytaleBlock> choices, out string error)
    {
        error = null;
        string source = b.Palette[id];
        string half = Prop(source, "half");
        if (half != "lower" && half != "upper") { error = "door half is missing"; return false; }
        if (BlockPlacement.Read(source).Direction < 0) { error = "door facing is missing"; return false; }
        for (int i = 0; i < b.Data.Length; i++)
        {
            if (b.Data[i] != id) continue;
            // A lower half looks one layer up (index + W*L), an upper half one layer down.
            int plane = b.W * b.L, j = i + (half == "lower" ? 1 : -1) * plane;
            if (i / plane + (half == "lower" ? 1 : -1) < 0 || i / plane + (half == "lower" ? 1 : -1) >= b.H)
            {
                error = "door pair extends outside the schematic"; return false;
            }
            int v = b.Data[j];
            var other = matches[v];
            // The partner must share DoorKey, be the opposite half, have no user choice and match
            // the same native block.
            if (DoorKey(b.Palette[v]) != DoorKey(source) || Prop(b.Palette[v], "half") !=
                (half == "lower" ? "upper" : "lower") || choices != null && choices.ContainsKey(v) ||
                other == null || other.Block == null || other.Block.Id != target.Id)
            {
                error = "door halves do not form a matching native pair; review both source states together";
                return false;
            }
        }
        // Also true when no cell uses this id.
        return true;
    }
}
