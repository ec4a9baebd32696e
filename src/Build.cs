/*
 * Loads a build file into a grid of palette indices, with block names, air flags and a SHA-256
 * key. Load picks the format from the leading bytes. One container goes to ReadImported; otherwise
 * any gzip is expanded and the NBT schematic is parsed. At and Solid answer per-cell queries, and
 * MaterialKey and InventoryKey name materials by palette index.
 */
using System;using System.Collections.Generic;using System.IO;using System.IO.Compression;using System.Security.Cryptography;using System.Linq;using System.Web.Script.Serialization;
class Build{
 public HashSet<int> Highlight,HighlightPalette;public BuildSection Clip;public int W,H,L;public int[] Data;public string[] Palette;public bool[] Air;public string Key,Name;public Dictionary<string,object> Root;public int[] Origin;public string[] ImportWarnings;public int TreeCells;
 /// <summary>
 /// Cells run x fastest, then z, then y, so in a 4×3×5 build the cell (1,2,3) is at 1+3*4+2*4*5=53.
 /// The result is -1 outside the bounds, or outside Clip when one is set.
 /// </summary>
 public int At(int x,int y,int z){return x<0||y<0||z<0||x>=W||y>=H||z>=L||(Clip!=null&&!Clip.Contains(x,y,z))?-1:Data[x+z*W+y*W*L];}
 public bool Solid(int id){return id>=0&&!Air[id];}
 public static Build Load(string path){byte[] raw=File.ReadAllBytes(path),b=raw;
  // Gzip output is expanded in 64 KB chunks and stops with an error once it would pass 256 MB,
  // before any NBT parsing.
  if(b.Length<3)throw new Exception("File is empty.");if(b.Length>=4&&System.Text.Encoding.ASCII.GetString(b,0,4)=="CDB1")return ReadImported(b,path);if(b[0]==31&&b[1]==139){using(var g=new GZipStream(new MemoryStream(b),CompressionMode.Decompress))using(var o=new MemoryStream()){var x=new byte[65536];int n;while((n=g.Read(x,0,x.Length))>0){if(o.Length+n>268435456)throw new Exception("Expanded file exceeds 256 MB.");o.Write(x,0,n);}b=o.ToArray();}}
  var nbt=new Nbt(b).Read();if(nbt.ContainsKey("Schematic"))nbt=(Dictionary<string,object>)nbt["Schematic"];
  // NBT shorts are signed, so the 0xffff mask reads sizes up to 65535; a stored -1 becomes 65535.
  var st=new Build();st.Root=nbt;st.W=Convert.ToInt32(nbt["Width"])&0xffff;st.H=Convert.ToInt32(nbt["Height"])&0xffff;st.L=Convert.ToInt32(nbt["Length"])&0xffff;
  long count=(long)st.W*st.H*st.L;if(count<1||count>60000000)throw new Exception("Build must contain between 1 and 60 million cells.");
  var blocks=nbt.ContainsKey("Blocks")?nbt["Blocks"] as Dictionary<string,object>:nbt;if(blocks==null||!blocks.ContainsKey("Palette"))throw new Exception("Use a Sponge .schem file (versions 1–3).");
  var pal=(Dictionary<string,object>)blocks["Palette"];int max=pal.Values.Max(v=>Convert.ToInt32(v));if(max<0||max>1000000)throw new Exception("Invalid palette.");
  // The array is sized by the highest id, so ids that no name uses stay null; a repeated id
  // throws.
  st.Palette=new string[max+1];foreach(var k in pal){int id=Convert.ToInt32(k.Value);if(id<0||st.Palette[id]!=null)throw new Exception("Invalid palette ID.");st.Palette[id]=k.Key;}
  st.Air=st.Palette.Select(s=>s=="minecraft:air"||s=="minecraft:cave_air"||s=="minecraft:void_air"||s=="air").ToArray();
  st.Data=new int[(int)count];var bytes=(byte[])blocks[blocks==nbt?"BlockData":"Data"];int q=0;
  // Each id is a varint: seven bits per byte, low bits first, with the high bit meaning more bytes
  // follow. Bytes 0x81 0x01 give 1|1<<7=129. The shift cap rejects ids longer than five bytes.
  for(int i=0;i<st.Data.Length;i++){uint id=0;int shift=0;while(true){if(q>=bytes.Length||shift>28)throw new Exception("Truncated or invalid block data.");byte v=bytes[q++];id|=((uint)v&0x7f)<<shift;if((v&0x80)==0)break;shift+=7;}if(id>=st.Palette.Length||st.Palette[id]==null)throw new Exception("Unknown palette ID.");st.Data[i]=(int)id;}
  // The key hashes the bytes as read from disk, before decompression.
  if(q!=bytes.Length)throw new Exception("Unexpected extra block data.");st.Name=Path.GetFileNameWithoutExtension(path);using(var sha=SHA256.Create())st.Key=BitConverter.ToString(sha.ComputeHash(raw)).Replace("-", "");return st;}
 public static Build ReadImported(byte[] raw,string path){using(var r=new BinaryReader(new MemoryStream(raw))){r.ReadInt32();var st=new Build{W=r.ReadInt32(),H=r.ReadInt32(),L=r.ReadInt32()};long n=(long)st.W*st.H*st.L;if(st.W<1||st.H<1||st.L<1||n>60000000)throw new InvalidDataException("Invalid imported dimensions.");
   // What remains must be exactly the JSON plus four bytes per cell, so short or padded files fail
   // before decoding.
   int jsonLength=r.ReadInt32();if(jsonLength<2||jsonLength>16777216||r.BaseStream.Length-r.BaseStream.Position!=jsonLength+n*4)throw new InvalidDataException("Invalid imported build size.");
   var meta=new JavaScriptSerializer{MaxJsonLength=16777216}.Deserialize<ImportedBuildMetadata>(System.Text.Encoding.UTF8.GetString(r.ReadBytes(jsonLength)));
   if(meta==null||meta.Palette==null||meta.Palette.Length==0||meta.Palette.Length>100000||meta.Palette.Any(s=>string.IsNullOrEmpty(s)||s.Length>8192))throw new InvalidDataException("Invalid imported palette.");
   st.Name=meta.Name??Path.GetFileNameWithoutExtension(path);st.Palette=meta.Palette;st.Origin=meta.Origin;st.ImportWarnings=meta.Warnings;
   st.Air=st.Palette.Select(s=>s=="minecraft:air"||s=="minecraft:cave_air"||s=="minecraft:void_air"||s=="hytale:Empty"||s=="hytale:Air").ToArray();
   st.Data=new int[(int)n];Buffer.BlockCopy(raw,(int)r.BaseStream.Position,st.Data,0,st.Data.Length*4);foreach(var i in st.Data)if(i<0||i>=st.Palette.Length)throw new InvalidDataException("Invalid imported block index.");
   using(var sha=SHA256.Create())st.Key=BitConverter.ToString(sha.ComputeHash(raw)).Replace("-","");st.Root=new Dictionary<string,object>();return st;}}
 /// <summary>
 /// Drops block state from the first '[', so minecraft:oak_stairs[facing=east] becomes
 /// minecraft:oak_stairs, then appends |tree: and the target when TreeTargets holds the id.
 /// </summary>
 public string MaterialKey(int id){string b=Palette[id].Split('[')[0],t;return b+(TreeTargets.TryGetValue(id,out t)?"|tree:"+t:"");}
 public string InventoryKey(int id){return TreeTargets.ContainsKey(id)?MaterialKey(id):Palette[id];}
 public Dictionary<int,string> TreeTargets=new Dictionary<int,string>();public List<string> TreeReports=new List<string>();
}
