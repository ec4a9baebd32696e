/// <summary>
/// Plain data record: a float vertex array, three coordinates, a radius and a uint List.
/// </summary>
internal class MeshPart { public float[] Vertices; public double X, Y, Z, Radius; public uint List; }
