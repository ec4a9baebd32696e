/*
 * Mesh container: only Glass is initialized, so Parts starts null.
 */
using System.Collections.Generic;

internal class SceneMesh { public float[] Opaque; public List<MeshPart> Parts, Glass = new List<MeshPart>(); public int Faces; }
