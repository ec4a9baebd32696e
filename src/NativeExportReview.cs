/*
 * Builds a plain-text review of a planned export, based on per-palette-index block counts and on
 * whether each index has a native match. Materials and Text use the same filter: indices with a
 * nonzero count that are solid and not utility markers. An index counts as blocked when the plan's
 * palette has no entry for it. WarningSummary collapses repeated per-state warnings into totals,
 * and Category buckets blocked states for the report.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
internal static class NativeExportReview {
    /// <summary>
    /// Groups by material key, or by the raw index when individual is true. Name trims block state,
    /// for example "minecraft:oak_stairs[facing=east]" becomes "oak stairs". Groups that have
    /// blocked cells come first, sorted by blocked count and then by name.
    /// </summary>
    public static NativeExportMaterial[] Materials(NativeExportPlan plan,bool individual=false) {
        var b=plan.Build;
        return Enumerable.Range(0,b.Palette.Length).Where(i=>plan.Counts[i]>0&&b.Solid(i)&&!NativePrefabExport.Utility(b.Palette[i]))
            .GroupBy(i=>individual?i.ToString():b.MaterialKey(i))
            .Select(g=>{int first=g.First();HytaleBlock block=null;if(plan.Palette[first]!=null)HytaleAssets.Blocks.TryGetValue(plan.Palette[first].Name,out block);return new NativeExportMaterial{Key=g.Key,Id=first,Block=block,Ids=g.ToArray(),Name=(individual?b.Palette[first]:b.Palette[first].Split('[')[0]).Replace("minecraft:","").Replace('_',' ')+(b.TreeTargets.ContainsKey(first)?" [tree group]":""),Count=g.Sum(i=>plan.Counts[i]),Blocked=g.Where(i=>plan.Palette[i]==null).Sum(i=>plan.Counts[i])};})
            .OrderByDescending(g=>g.Blocked>0).ThenByDescending(g=>g.Blocked).ThenBy(g=>g.Name).ToArray();
    }
    public static string WarningSummary(NativeExportPlan plan) {
        // Matches warnings shaped "label (1,234 blocks): message"; other warnings are passed
        // through unchanged.
        var label=new Regex("^(.+?) \\(([0-9,]+) blocks\\): (.*)$");
        return string.Join("\r\n",plan.Warnings.Select(w=>new{Text=w,Match=label.Match(w)}).GroupBy(w=>w.Match.Success?w.Match.Groups[3].Value:w.Text).Select(g=>{
            // Deduplicates by label and keeps the first match, so a repeated label adds its count
            // once. Example: "oak (1,200 blocks): X" and "birch (300 blocks): X" give "1,500 cells
            // / 2 states: X".
            var hits=g.Where(w=>w.Match.Success).GroupBy(w=>w.Match.Groups[1].Value).Select(w=>w.First().Match).ToArray();
            return hits.Length==0?g.Key:hits.Sum(m=>long.Parse(m.Groups[2].Value.Replace(",",""))).ToString("N0")+" cells / "+hits.Length+" states: "+g.Key;
        }).ToArray());
    }
    /// <summary>
    /// Tests run in order and the first hit wins, so an id containing both "glass" and "door" is
    /// filed under glass.
    /// </summary>
    public static string Category(string source) {
        string id=source.Split('[')[0];
        if(id.Contains("glass"))return "Glass / panes";
        if(id.Contains("door"))return "Doors / trapdoors";
        if(id.Contains("chest")||id.Contains("bed"))return "Containers / beds";
        if(id.Contains("stairs")||id.Contains("slab"))return "Stair / slab shape";
        if(HytaleAssets.Workstation(source))return "Workstations";
        if(id.Contains("water")||id.Contains("lava"))return "Fluids";
        return "Other objects / missing native matches";
    }
    public static string Text(NativeExportPlan plan) {
        var b=plan.Build;var mats=Materials(plan);
        var solid=Enumerable.Range(0,b.Palette.Length).Where(i=>plan.Counts[i]>0&&b.Solid(i)&&!NativePrefabExport.Utility(b.Palette[i])).ToArray();
        var bad=solid.Where(i=>plan.Palette[i]==null).ToArray();
        // Sums into long so that very large counts cannot overflow int. Utility markers are
        // counted here even though they are excluded from every other total.
        var ignored=Enumerable.Range(0,b.Palette.Length).Where(i=>b.Solid(i)&&NativePrefabExport.Utility(b.Palette[i])).Sum(i=>(long)plan.Counts[i]);
        var lines=new List<string>();
        lines.Add(plan.Ready?"READY FOR REVIEW":"EXPORT NEEDS MATERIAL CHOICES");
        lines.Add(plan.Blocks.ToString("N0")+" source cells ready · "+bad.Sum(i=>(long)plan.Counts[i]).ToString("N0")+" source cells blocked");
        lines.Add(mats.Count(g=>g.Blocked>0)+" material groups / "+bad.Length+" source states need attention. Utility markers omitted: "+ignored.ToString("N0"));
        lines.Add("Only a complete build can be written; blocked blocks are never silently skipped.");lines.Add("");
        // Shows the categories with the most blocked cells first.
        foreach(var grp in bad.GroupBy(i=>Category(b.Palette[i])).OrderByDescending(g=>g.Sum(i=>(long)plan.Counts[i])))
            lines.Add(grp.Key+": "+grp.Sum(i=>(long)plan.Counts[i]).ToString("N0")+" blocked blocks / "+grp.Count()+" states");
        lines.AddRange(new[]{"","BLOCKERS (must resolve):",plan.Errors.Count==0?"None":string.Join("\r\n",plan.Errors.ToArray()),"","WARNINGS:","Entities, inventories, sign text and Minecraft behavior are not exported.",WarningSummary(plan)});
        return string.Join("\r\n",lines.ToArray());
    }
}
