/*
 * Draws a pulsing translucent square over each tile still waiting in a painting job. Draw is
 * called every frame with the job's blocks; it builds one mesh per block the first time it sees
 * it, at most 32 new ones per frame, and caches it by the block list's reference. PaintJob calls
 * Forget when a block list changes or is painted and Clear when a job ends, which destroys the
 * cached meshes. Build holds the geometry and takes the blocks, square size and height function as
 * arguments.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BUG_TerraGrid;

/// <summary>
/// Marks the tiles a painting job has not reached yet with translucent squares, built per block
/// and cached.
/// </summary>
static class PendingTiles
{
    internal static bool Enabled { get; set; } = true;

    private static readonly Color Tint = new(0.35f, 0.85f, 1f);
    private const int BuildsPerFrame = 32;

    private static Material _material;
    private static bool _noShader;
    /// <summary>
    /// Keyed by list reference, not contents: a list changed in place keeps its stale mesh until
    /// Forget is called.
    /// </summary>
    private static readonly Dictionary<List<Vector3>, Mesh> Meshes = new();

    internal static void Draw(PlanetData planet, List<List<Vector3>> blocks)
    {
        if (!Enabled || blocks.Count == 0 || planet != GameMain.localPlanet || planet.data == null || !Ready())
            return;

        // Alpha pulses between 0.15 and 0.45 on unscaled time, so the squares keep pulsing while
        // the game is paused.
        _material.color = new Color(Tint.r, Tint.g, Tint.b, 0.30f + 0.15f * Mathf.Sin(Time.unscaledTime * 4f));
        int built = 0;
        foreach (var block in blocks)
        {
            if (!Meshes.TryGetValue(block, out var mesh))
            {
                if (block.Count == 0)
                    continue;
                // Blocks past the limit are skipped this frame and built on later frames,
                // spreading the mesh work.
                if (++built > BuildsPerFrame)
                    continue;
                mesh = BuildMesh(planet, block);
                Meshes[block] = mesh;
            }
            Graphics.DrawMesh(mesh, Matrix4x4.identity, _material, 0, null, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
        }
    }

    private static Mesh BuildMesh(PlanetData planet, List<Vector3> block)
    {
        var vertices = new List<Vector3>(block.Count * 4);
        var triangles = new List<int>(block.Count * 6);

        // Squares just above the terrain, never lower than just above the planet's radius.
        float floor = planet.realRadius + 0.2f;
        float half = 6.2831855f * planet.realRadius / (planet.factory.platformSystem.segment * 5f) * 0.42f;
        Build(new List<List<Vector3>> { block }, half, p => Math.Max(planet.data.QueryModifiedHeight(p), floor) + 0.15f, vertices, triangles);

        // 16-bit indices reach only 65535 vertices; at four vertices per tile, a block of more
        // than 16383 tiles needs 32-bit indices.
        var mesh = new Mesh { indexFormat = vertices.Count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
        mesh.SetVertices(vertices);
        // White vertex colors leave the tint to the material color set in Draw.
        var colors = new Color[vertices.Count];
        for (int i = 0; i < colors.Length; i++)
            colors[i] = Color.white;
        mesh.colors = colors;
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    internal static void Forget(List<Vector3> block)
    {
        if (Meshes.TryGetValue(block, out var mesh))
        {
            Meshes.Remove(block);
            UnityEngine.Object.Destroy(mesh);
        }
    }

    internal static void Clear()
    {
        foreach (var mesh in Meshes.Values)
            UnityEngine.Object.Destroy(mesh);
        Meshes.Clear();
    }

    internal static void Dispose()
    {
        Clear();
        if (_material != null)
        {
            UnityEngine.Object.Destroy(_material);
            _material = null;
        }
    }

    /// <summary>
    /// Creates the material once; after a failed shader lookup it never tries again, so the warning
    /// is logged only once.
    /// </summary>
    private static bool Ready()
    {
        if (_material != null)
            return true;
        if (_noShader)
            return false;
        Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
        if (shader == null)
        {
            _noShader = true;
            Plugin.Log?.LogWarning("No transparent shader found; pending blocks are not highlighted");
            return false;
        }
        // Queue 3000 is Unity's transparent queue, drawn after opaque geometry.
        _material = new Material(shader) { renderQueue = 3000 };
        return true;
    }

    // ---------------------------------------------------------------- geometry

    internal static void Build(List<List<Vector3>> blocks, float half, Func<Vector3, float> height, List<Vector3> vertices, List<int> triangles)
    {
        foreach (var block in blocks)
        {
            foreach (Vector3 point in block)
            {
                // Builds a local frame on the sphere: up is radial and east is perpendicular to
                // world up, with world right used near the poles, where that cross product
                // vanishes.
                Vector3 up = point.normalized;
                Vector3 east = Vector3.Cross(Vector3.up, up);
                east = east.sqrMagnitude < 1e-6f ? Vector3.right : east.normalized;
                Vector3 north = Vector3.Cross(up, east);
                Vector3 center = up * height(point);
                int at = vertices.Count;
                // Corners go around the square in order and form two triangles, (0,1,2) and
                // (0,2,3).
                vertices.Add(center + (-east - north) * half);
                vertices.Add(center + ( east - north) * half);
                vertices.Add(center + ( east + north) * half);
                vertices.Add(center + (-east + north) * half);
                triangles.Add(at);
                triangles.Add(at + 1);
                triangles.Add(at + 2);
                triangles.Add(at);
                triangles.Add(at + 2);
                triangles.Add(at + 3);
            }
        }
    }
}
