/*
 * Flood-fills same-type blocks within one layer into a group with a unit-square outline, and
 * rewrites the wood of compact tree-shaped wood clusters near leaves to Hytale trunk blocks. Find
 * walks horizontal neighbours from a start cell, bounded by its layer, an optional section, a size
 * cap and periodic cancellation checks, then emits one edge for each cell side that borders a
 * non-member or the build edge. Apply flags wood and leaf palette entries, grows clusters from
 * wood near leaves, filters them by size, shape and crown, picks a trunk type, then gives
 * converted cells cloned palette ids whose targets live in TreeTargets. Both read Data as x + z*W
 * + y*W*L.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// Blocks of one type joined through shared faces within a single layer. <see cref="Cells"/> holds
/// every block; <see cref="Edges"/> is the outline around them.
/// </summary>
internal class ConnectedGroup
{
    /// <summary>
    /// Cell indices; a duplicate Add returns false, which is what stops the fill from revisiting a
    /// block.
    /// </summary>
    public HashSet<int> Cells = new HashSet<int>();
    /// <summary>
    /// Unit-length segments on the x/z grid, one per exposed cell side, filled only after the fill
    /// completes.
    /// </summary>
    public List<ConnectedEdge> Edges = new List<ConnectedEdge>();
    /// <summary>
    /// Set when the fill passes 250000 cells, in which case Cells is cleared and Edges stays empty.
    /// </summary>
    public bool TooLarge;

    // Breadth-first over the four horizontal neighbours in the start block's layer.
    public static ConnectedGroup Find(Build build, int start, BuildSection scope, CancellationToken cancel)
    {
        var result = new ConnectedGroup();
        // An out-of-range or non-solid start returns an empty group rather than throwing.
        if (start < 0 || start >= build.Data.Length || !build.Solid(build.Data[start])) return result;
        int plane = build.W * build.L, y = start / plane;
        // Blocks match on the state name before '[', so states of one block name that differ only
        // in properties join the same group.
        string type = build.Palette[build.Data[start]].Split('[')[0];
        // Per-palette-index lookup so each membership test is one array read; null palette entries
        // never match.
        bool[] allowed = build.Palette.Select(p => p != null && p.Split('[')[0] == type).ToArray();
        var queue = new Queue<int>();
        queue.Enqueue(start);
        // The start is added before any allowed or scope test, so it is always a member.
        result.Cells.Add(start);
        int work = 0;
        var add = new Action<int>(i =>
        {
            // Rejects cells outside the start layer, of another type, outside the optional scope,
            // or already taken; Cells.Add both tests and records membership.
            if (i < y * plane || i >= (y + 1) * plane || !allowed[build.Data[i]] || scope != null &&
                !scope.Contains(i % build.W, y, i / build.W % build.L) || !result.Cells.Add(i)) return;
            queue.Enqueue(i);
        });
        while (queue.Count > 0)
        {
            // Checks cancellation when work is 0, 128, 256 and so on, rather than on every cell.
            if ((work++ & 127) == 0) cancel.ThrowIfCancellationRequested();
            int i = queue.Dequeue(), x = i % build.W, z = i / build.W % build.L;
            // The x and z guards stop index arithmetic from wrapping: at x = 0, i - 1 would be the
            // last cell of the previous row.
            if (x > 0) add(i - 1);
            if (x < build.W - 1) add(i + 1);
            if (z > 0) add(i - build.W);
            if (z < build.L - 1) add(i + build.W);
            // Checked once per dequeued cell, so Cells can exceed 250000 by at most four before
            // the group is dropped.
            if (result.Cells.Count > 250000)
            {
                result.TooLarge = true;
                result.Cells.Clear();
                return result;
            }
        }
        foreach (int i in result.Cells)
        {
            if ((work++ & 127) == 0) cancel.ThrowIfCancellationRequested();
            int x = i % build.W, z = i / build.W % build.L;
            // Each test short-circuits at the build edge before the neighbour lookup; a lone cell
            // at x=2, z=3 yields (2,3)-(2,4), (3,3)-(3,4), (2,3)-(3,3) and (2,4)-(3,4).
            if (x == 0 || !result.Cells.Contains(i - 1)) result.Edges.Add(new ConnectedEdge(x, z, x, z + 1));
            if (x == build.W - 1 || !result.Cells.Contains(i + 1)) result.Edges.Add(new ConnectedEdge(x + 1, z, x + 1, z + 1));
            if (z == 0 || !result.Cells.Contains(i - build.W)) result.Edges.Add(new ConnectedEdge(x, z, x + 1, z));
            if (z == build.L - 1 || !result.Cells.Contains(i + build.W)) result.Edges.Add(new ConnectedEdge(x, z + 1, x + 1, z + 1));
        }
        return result;
    }
}

/// <summary>
/// Finds small wooden structures standing under a leaf crown and maps their wood blocks to the
/// matching Hytale trunk blocks. User overrides and log blocks are left untouched.
/// </summary>
internal static class TreeMaterials
{
    /// <summary>
    /// Reduces a state to its name without properties or the minecraft: prefix; null becomes an
    /// empty string.
    /// </summary>
    static string Bare(string state) { return (state ?? "").Split('[')[0].Replace("minecraft:", ""); }
    static bool Woody(string state)
    {
        if (state == null || !state.StartsWith("minecraft:")) return false;
        string n = Bare(state);
        string[] woods = new[] { "oak", "spruce", "birch", "jungle", "acacia", "dark_oak", "mangrove", "cherry", "pale_oak" };
        // A name qualifies only with a listed species prefix, optionally after stripped_, and then
        // a log family or a planks, stairs, slab or fence suffix.
        if (!woods.Any(s => n.StartsWith(s + "_") || n.StartsWith("stripped_" + s + "_"))) return false;
        return HytaleAssets.ObjectFamily(state) == "log" || n.EndsWith("_planks") || n.EndsWith("_stairs") ||
            n.EndsWith("_slab") || n.EndsWith("_fence");
    }
    static bool Leaf(string state) { return state != null && state.StartsWith("minecraft:") && Bare(state).EndsWith("_leaves"); }
    static int Index(Build b, int x, int y, int z)
    {
        // Returns -1 for any coordinate outside the build, so callers can probe neighbours without
        // their own bounds checks.
        return x < 0 || x >= b.W || y < 0 || y >= b.H || z < 0 || z >= b.L ? -1 : x + z * b.W + y * b.W * b.L;
    }

    public static void Apply(Build b, Dictionary<string, string> userOverrides = null)
    {
        // Nothing changes when the asset set cannot be loaded.
        if (!HytaleAssets.Ensure(null)) return;
        var wood = b.Palette.Select(Woody).ToArray();
        var leaf = b.Palette.Select(Leaf).ToArray();
        if (!leaf.Any(v => v) || !wood.Any(v => v)) return;
        var near = new HashSet<int>();
        // Collects every wood cell within a 5x5x5 cube around any leaf; these are only seeds, and
        // clusters grown from them may reach further.
        for (int i = 0; i < b.Data.Length; i++) if (leaf[b.Data[i]])
        {
            int x = i % b.W, y = i / (b.W * b.L), z = i / b.W % b.L;
            for (int yy = -2; yy <= 2; yy++) for (int zz = -2; zz <= 2; zz++) for (int xx = -2; xx <= 2; xx++)
            {
                int j = Index(b, x + xx, y + yy, z + zz);
                if (j >= 0 && wood[b.Data[j]]) near.Add(j);
            }
        }
        var seen = new HashSet<int>();
        var overrides = new Dictionary<int, string>();
        // Seeds run in ascending index order, so which clusters form and the report order follow
        // the grid, not HashSet order.
        foreach (int start in near.OrderBy(i => i))
        {
            if (seen.Contains(start)) continue;
            var wq = new List<int> { start };
            var comp = new HashSet<int> { start };
            bool tooLarge = false;
            // Grows a cluster through all 26 neighbours; once it passes 128 blocks the inner loops
            // stop and the partial cluster is later discarded.
            for (int qi = 0; qi < wq.Count; qi++)
            {
                int i = wq[qi], x = i % b.W, y = i / (b.W * b.L), z = i / b.W % b.L;
                for (int dy = -1; dy <= 1 && !tooLarge; dy++) for (int dz = -1; dz <= 1 && !tooLarge; dz++) for (int dx = -1; dx <= 1 && !tooLarge; dx++)
                {
                    if (dx == 0 && dy == 0 && dz == 0) continue;
                    int j = Index(b, x + dx, y + dy, z + dz);
                    if (j >= 0 && wood[b.Data[j]] && comp.Add(j)) { wq.Add(j); if (wq.Count > 128) tooLarge = true; }
                }
            }
            // Marking the cluster seen stops later seeds inside it from rebuilding it.
            seen.UnionWith(comp);
            if (tooLarge || wq.Count < 4) continue;
            // Coordinates are recovered from the index as x = i % W, y = i / (W*L), z = i % (W*L)
            // / W.
            int minX = wq.Min(i => i % b.W), maxX = wq.Max(i => i % b.W);
            int minY = wq.Min(i => i / (b.W * b.L)), maxY = wq.Max(i => i / (b.W * b.L));
            int minZ = wq.Min(i => i % (b.W * b.L) / b.W), maxZ = wq.Max(i => i % (b.W * b.L) / b.W);
            // A post that is merely close to a large leaf block is not enough context.
            if (maxY - minY < 3 || maxX - minX > 12 || maxZ - minZ > 12) continue;
            // With at least four layers and at most 13 cells across, some single x/z column must
            // also hold four vertically consecutive wood blocks, e.g. y 5 to 8; a slanted run of
            // the same height fails.
            bool high = wq.GroupBy(i => i % (b.W * b.L)).Any(g =>
            {
                var ys = new HashSet<int>(g.Select(i => i / (b.W * b.L)));
                return ys.Any(v => ys.Contains(v + 1) && ys.Contains(v + 2) && ys.Contains(v + 3));
            });
            if (!high) continue;
            var crown = new List<int>();
            // Leaves are sought from three layers above the cluster bottom to four above its top
            // and three cells beyond it horizontally, clamped to the build.
            for (int yy = Math.Max(0, minY + 3); yy <= Math.Min(b.H - 1, maxY + 4); yy++)
            for (int zz = Math.Max(0, minZ - 3); zz <= Math.Min(b.L - 1, maxZ + 3); zz++)
            for (int xx = Math.Max(0, minX - 3); xx <= Math.Min(b.W - 1, maxX + 3); xx++)
            {
                int j = Index(b, xx, yy, zz);
                if (leaf[b.Data[j]]) crown.Add(j);
            }
            if (crown.Count < 24) continue;
            // Takes the median leaf layer; with minY = 10, a median at 13 rejects the cluster
            // while 14 passes. Fewer than 24 crown leaves already rejected it.
            int centre = crown.OrderBy(i => i / (b.W * b.L)).ElementAt(crown.Count / 2) / (b.W * b.L);
            if (centre < minY + 4) continue;
            // Prefer the trunk block matched by the group's most common log.
            string woodType = wq.GroupBy(i => b.Data[i]).OrderByDescending(g => HytaleAssets.ObjectFamily(b.Palette[g.Key]) == "log" ? g.Count() : -1).Select(g => HytaleAssets.Match(b.Palette[g.Key]).Block).FirstOrDefault(v => v != null && v.Id.Contains("_Trunk"))?.Id.Replace("_Full", "");
            // Otherwise derive the wood from the crown's most common leaf.
            if (woodType == null)
            {
                // The crown's most common leaf, reduced to its species (spruce_leaves gives
                // spruce), is looked up as a vertical wood block of that species.
                string leafType = Bare(b.Palette[crown.GroupBy(i => b.Data[i]).OrderByDescending(g => g.Count()).First().Key]).Replace("_leaves", "");
                var leaves = HytaleAssets.Match("minecraft:" + leafType + "_wood[axis=y]");
                if (leaves.Block != null && leaves.Block.Id.Contains("_Trunk")) woodType = leaves.Block.Id.Replace("_Full", "");
            }
            // Trunk ids have _Full removed so the suffixes below can be appended; with no trunk
            // match the cluster is left alone.
            if (woodType == null) continue;
            int converted = 0;
            foreach (int i in wq)
            {
                string state = Bare(b.Palette[b.Data[i]]);
                // Logs stay as matched, and any block whose base state name is a userOverrides key
                // keeps the user's choice.
                if (HytaleAssets.ObjectFamily(state) == "log" || userOverrides != null && userOverrides.ContainsKey(b.Palette[b.Data[i]].Split('[')[0])) continue;
                bool stairs = state.EndsWith("_stairs");
                bool slab = state.EndsWith("_slab");
                bool fence = state.EndsWith("_fence");
                // Double slabs map to the full block and other slabs to the half variant; planks
                // and any other wood also map to _Full.
                string suffix = stairs ? "_Stairs" : slab ? (b.Palette[b.Data[i]].Contains("type=double") ? "_Full" : "_Half") : fence ? "_Fence" : "_Full";
                string target = woodType + suffix;
                if (!HytaleAssets.Blocks.ContainsKey(target))
                {
                    // Only fences fall back to a branch display block when the wood has no own variant.
                    if (suffix != "_Fence") continue;
                    var display = HytaleAssets.TreeBranchDisplay(b.Palette[b.Data[i]], woodType);
                    if (display == null) continue;
                    target = display.Id;
                }
                overrides[i] = target; converted++;
            }
            // The reported position is the cluster's minimum corner.
            if (converted > 0) b.TreeReports.Add("Tree-shaped group at X" + minX + " / Y" + minY + " / Z" + minZ + " | " + converted + " branch blocks | " + woodType.Replace('_', ' '));
        }
        if (overrides.Count == 0) return;
        var pal = b.Palette.ToList();
        var air = b.Air.ToList();
        var known = new Dictionary<string, int>();
        // Data is cloned so b.Data still yields each cell's source id while new ids are written.
        int[] data = (int[])b.Data.Clone();
        // Cells sharing both source id and target share one new palette id; a different target for
        // the same source gets another.
        foreach (var p in overrides.OrderBy(p => p.Key))
        {
            int source = b.Data[p.Key];
            string key = source + "|" + p.Value;
            int id;
            if (!known.TryGetValue(key, out id))
            {
                id = pal.Count;
                known[key] = id;
                // The new entry repeats the source state and Air flag, so the palette still
                // describes the source block while TreeTargets holds the replacement for the new
                // id.
                pal.Add(b.Palette[source]);
                air.Add(b.Air[source]);
                b.TreeTargets[id] = p.Value;
            }
            data[p.Key] = id;
        }
        b.Palette = pal.ToArray();
        b.Air = air.ToArray();
        b.Data = data;
        b.TreeCells = overrides.Count;
    }
}
