/*
 * Parses uncompressed NBT bytes into dictionaries, lists, numbers, strings and raw byte arrays.
 * Read checks that the root is a compound and discards its name. Tag then recurses by tag type and
 * counts nesting depth.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
class Nbt{
 BinaryReader r; int depth;
 public Nbt(byte[] b){ r=new BinaryReader(new MemoryStream(b)); }
 byte[] Bytes(int n){ if(n<0||n>256*1024*1024||n>r.BaseStream.Length-r.BaseStream.Position) throw new Exception("Invalid NBT length."); return r.ReadBytes(n); }
 /// <summary>
 /// NBT is big-endian, so the bytes are reversed before BitConverter reads them in little-endian
 /// host order.
 /// </summary>
 int I(){ byte[] a=Bytes(4); Array.Reverse(a); return BitConverter.ToInt32(a,0); }
 short S(){ byte[] a=Bytes(2); Array.Reverse(a); return BitConverter.ToInt16(a,0); }
 string Str(){ return Encoding.UTF8.GetString(Bytes((ushort)S())); }
 object Tag(int t){ if(++depth>64)throw new Exception("NBT nesting limit."); object v=null; switch(t){
  // Longs, doubles and floats are kept as raw big-endian bytes, not numbers.
  case 1:v=r.ReadByte();break; case 2:v=S();break; case 3:v=I();break;case 4: case 6:v=Bytes(8);break;case 5:v=Bytes(4);break;case 7:v=Bytes(I());break;case 8:v=Str();break;
  case 9:int e=r.ReadByte(),n=I();if(n<0||n>10000000)throw new Exception("NBT list limit.");var list=new List<object>();for(int i=0;i<n;i++)list.Add(Tag(e));v=list;break;
  // Entries are read until an end tag; a repeated name throws from Dictionary.Add.
  case 10:var c=new Dictionary<string,object>();while(true){byte q=r.ReadByte();if(q==0)break;c.Add(Str(),Tag(q));}v=c;break;
  case 11:int u=I();if(u<0||u>10000000)throw new Exception("NBT array limit.");var w=new int[u];for(int i=0;i<u;i++)w[i]=I();v=w;break;
  case 12:int m=I();v=Bytes(checked(m*8));break;
  default:throw new Exception("Unsupported NBT tag: "+t);} depth--;return v;
 }
 public Dictionary<string,object> Read(){ if(r.ReadByte()!=10) throw new Exception("Expected an NBT compound."); Str();return (Dictionary<string,object>)Tag(10); }
}
