/*
 * Holds per-build working state: the current layer, finished entries, labels, colors, collected
 * counts, notes, bookmarks, sections and material mappings. Each field starts empty or at a
 * default, so a new instance needs no setup.
 */
using System.Collections.Generic;
class ProgressData{
 /// <summary>
 /// UseTreeMaterials starts true, so new progress uses tree materials unless it is switched off.
 /// </summary>
 public string ActiveSectionId;public bool UseTreeMaterials=true;public List<BuildBookmark> Bookmarks=new List<BuildBookmark>();public List<MatchFeedback> MatchFeedback=new List<MatchFeedback>();
 public List<BuildSection> Sections=new List<BuildSection>();public Dictionary<string,string> HytaleMappings=new Dictionary<string,string>();public int Layer=0;public List<int> Done=new List<int>();public List<int> BlocksDone=new List<int>();public Dictionary<string,string> Labels=new Dictionary<string,string>();public Dictionary<string,int> Colors=new Dictionary<string,int>();public Dictionary<string,string> ColorSources=new Dictionary<string,string>();public Dictionary<string,int> Collected=new Dictionary<string,int>();public string Notes="";
 /// <summary>Export-only replacements by material key; they change neither mappings nor progress.</summary>
 public Dictionary<string,HytaleBlock> NativeExportChoices=new Dictionary<string,HytaleBlock>();public bool ExportOnlyMaterials;
}
