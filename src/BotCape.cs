/*
 * Builds a two-sided cape mesh under a given transform and reshapes it every frame. The
 * constructor creates the object, the mesh, the fixed triangle list and the renderer once. Animate
 * eases a wind value toward 1 while moving and toward 0 at rest, rebuilds the shared vertex array
 * from time and wind, and uploads it. Set toggles visibility and tint, and Dispose destroys both
 * the object and the mesh. Animate returns early while the cape is hidden, so wind stays frozen
 * until it is shown again.
 */
using System.Collections.Generic;
using UnityEngine;
namespace VelriRix;

/// <summary>Native fabric strips with deterministic draping and wind animation.</summary>
internal sealed class BotCape
{
    /// <summary>
    /// The grid is 9 columns by 13 rows, so each face has 117 vertices.
    /// </summary>
    private const int Columns = 9, Rows = 13, Count = Columns * Rows;
    private readonly GameObject cape;
    private readonly Mesh mesh;
    private readonly Material material;
    private readonly CompanionKind kind;
    private float wind;
    private Color color;
    /// <summary>
    /// The first Count entries are the front face and the second Count entries repeat the same
    /// positions for the back face.
    /// </summary>
    private readonly Vector3[] vertices = new Vector3[Count * 2];
    internal BotCape(Transform parent, CompanionKind kind, Material material)
    {
        this.kind = kind; this.material = material;
        cape = new GameObject("Companion Cape"); cape.transform.SetParent(parent, false);
        mesh = new Mesh { name = "VelriRix animated cape" }; mesh.MarkDynamic();
        var t = new List<int>(Rows * (Columns - 1) * 12);
        for (var r = 0; r < Rows - 1; r++)
            for (var c = 0; c < Columns - 1; c++)
            {
                // a is the quad's top-left vertex, b its right neighbour, d the vertex below and e
                // the diagonal; for r=1, c=2 these are 11, 12, 20 and 21.
                var a = r * Columns + c; var b = a + 1; var d = a + Columns; var e = d + 1;
                t.Add(a); t.Add(d); t.Add(b); t.Add(b); t.Add(d); t.Add(e);
                // The back face reuses the quad with reversed winding and indices offset by Count,
                // so the cape is visible from both sides.
                t.Add(a + Count); t.Add(b + Count); t.Add(d + Count); t.Add(b + Count); t.Add(e + Count); t.Add(d + Count);
            }
        // Vertices are filled and assigned before the triangles, so every index already refers to
        // an existing vertex.
        UpdateVertices(0f); mesh.vertices = vertices; mesh.triangles = t.ToArray(); mesh.RecalculateNormals(); mesh.RecalculateBounds();
        cape.AddComponent<MeshFilter>().sharedMesh = mesh;
        cape.AddComponent<MeshRenderer>().sharedMaterial = material;
        // Caching the colour lets Set write the material only when the tint actually changes.
        color = material.color;
    }
    internal void Set(bool enabled, Color tint)
    {
        // Unity reports a destroyed object as null, so calls after Dispose do nothing.
        if (cape == null) return;
        if (cape.activeSelf != enabled) cape.SetActive(enabled);
        if (tint != color) { color = tint; material.color = tint; }
    }
    private void UpdateVertices(float t)
    {
        // These defaults apply to any kind not listed below.
        var shoulder = 0.79f; var waist = -0.19f; var hem = 0.61f; var hipWidth = 0.145f; var hemWidth = 0.3f; var drop = 0.08f;
        switch (kind)
        {
            case CompanionKind.PrivelixBot: shoulder = .92f; waist = -.382f; hem=.70f; hipWidth=.25f; hemWidth=.39f; drop=.18f; break;
            case CompanionKind.GuardianDrone: shoulder = .91f; waist=-.28f; hem=.57f; hipWidth=.14f; hemWidth=.25f; drop=.10f; break;
            case CompanionKind.RoboticPet: shoulder = .57f; waist=-.38f; hem=.42f; hipWidth=.16f; hemWidth=.24f; drop=.10f; break;
            case CompanionKind.GhostCompanion: shoulder=.90f; waist=-.31f; hem=.60f; hipWidth=.20f; hemWidth=.32f; drop=.08f; break;
            case CompanionKind.SpiderBot: shoulder=.56f; waist=-.44f; hem=.40f; hipWidth=.19f; hemWidth=.31f; drop=.10f; break;
        }
        for (var r = 0; r < Rows; r++)
        {
            // v runs from 0 at the top row to 1 at the hem.
            var v = r / 12f;
            for (var c = 0; c < Columns; c++)
            {
                // u runs from -1 at the left column to 1 at the right; column 4 gives 0.
                var u = c / 8f * 2f - 1f;
                var width = Mathf.Lerp(hipWidth, hemWidth, v);
                // The sway is scaled by v squared, so the top row stays pinned and the hem moves
                // most; its frequency rises from 3 to 8 as wind goes from 0 to 1.
                var x = u * width + Mathf.Sin(t * (3f + wind*5f) + v*5f + u*2.2f)*0.04f*v*v;
                var z = waist - drop * Mathf.Sin(v * Mathf.PI * .5f) - (.09f + wind*.3f)*v*v + 0.025f*Mathf.Cos(u*Mathf.PI*3)*v + Mathf.Sin(t*(3+wind*5)+v*5+u*2.2f)*0.04f*v*v*.4f;
                z += 0.036f * u * u * (1f-v);
                // With wind at 1 the hem rises by up to .16, and the outer edges sit slightly
                // higher than the centre.
                var y = shoulder - hem*v + wind*.16f*v*v + .025f*Mathf.Abs(u)*v*v;
                var i = r * Columns + c; vertices[i] = new Vector3(x,y,z);
                vertices[i + Count] = vertices[i];
            }
        }
    }
    internal void Animate(float time, bool moving)
    {
        if (cape == null || !cape.activeSelf) return;
        // At 3 units per second, a full change between rest and moving takes about a third of a
        // second.
        wind = Mathf.MoveTowards(wind, moving ? 1f : 0f, Time.deltaTime * 3f);
        // Normals and bounds are recomputed every frame because the shape changes, which keeps
        // lighting and culling in step with the sway.
        UpdateVertices(time); mesh.vertices = vertices; mesh.RecalculateNormals(); mesh.RecalculateBounds();
    }
    internal void Dispose() { if (cape != null) UnityEngine.Object.Destroy(cape); if (mesh != null) UnityEngine.Object.Destroy(mesh); }
}
