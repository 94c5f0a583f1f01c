using UnityEngine;

namespace UnholyRites.Rendering;

/// <summary>
/// <see cref="VoxelShape"/> to mesh, for the backends that draw a mesh.
/// </summary>
/// <remarks>
/// Each mesh is built once, shared by every slot that asks for it, and kept until <see cref="Release"/>.
/// </remarks>
internal static class VoxelMeshes
{
    /// <summary>
    /// Huge bounds, because the instances are placed by the shader and nothing asks Unity.
    /// </summary>
    /// <remarks>
    /// A mesh with zero bounds is not drawn — the renderer folds the mesh's bounds into the object's —
    /// and the instances span the battlefield, so anything tighter than this would cull itself.
    /// </remarks>
    private static readonly Bounds Everywhere = new(Vector3.zero, Vector3.one * 10000f);

    /// <summary>
    /// Half the side of the meshes, so a per-instance scale of 1 draws a unit block.
    /// </summary>
    private const float Extent = 0.5f;

    /// <summary>
    /// Built lazily by Quad and Cube, and null again after Release, so the first request after
    /// Release builds a fresh mesh.
    /// </summary>
    private static Mesh _quad;
    private static Mesh _cube;

    /// <summary>
    /// The mesh for a shape: the cube for <see cref="VoxelShape.Cube"/>, the quad for anything else.
    /// </summary>
    internal static Mesh For(VoxelShape shape) => shape == VoxelShape.Cube ? Cube() : Quad();

    /// <summary>
    /// Two triangles facing -Z; a billboard is drawn with culling off, so either side shows.
    /// </summary>
    private static Mesh Quad()
    {
        if (_quad != null) return _quad;

        var mesh = New("UnholyRites_VoxelQuad");
        mesh.SetVertices(new[]
        {
            new Vector3(-Extent, -Extent, 0f),
            new Vector3(Extent, -Extent, 0f),
            new Vector3(-Extent, Extent, 0f),
            new Vector3(Extent, Extent, 0f),
        });
        mesh.SetNormals(new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back });
        mesh.SetUVs(0, new[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f),
        });
        // Triangles 0,2,1 and 2,3,1. The cube uses the same winding per face, so the quad and the
        // cube agree on which side is the front.
        mesh.SetTriangles(new[] { 0, 2, 1, 2, 3, 1 }, 0);
        mesh.bounds = Everywhere;
        // Passing true drops the CPU-side copy, so the mesh can no longer be edited; everything,
        // bounds included, has to be set before this call.
        mesh.UploadMeshData(true);
        return _quad = mesh;
    }

    /// <summary>
    /// A unit cube centred on the origin.
    /// </summary>
    /// <remarks>
    /// Six faces at four vertices apiece, because a face has one normal and a corner cannot have
    /// three at once.
    /// </remarks>
    private static Mesh Cube()
    {
        if (_cube != null) return _cube;

        var mesh = New("UnholyRites_VoxelCube");

        var normals = new[]
        {
            Vector3.up, Vector3.down, Vector3.forward, Vector3.back, Vector3.right, Vector3.left,
        };

        var vertices = new Vector3[24];
        var ns = new Vector3[24];
        var uvs = new Vector2[24];
        // 24 vertices = 6 faces × 4; 36 indices = 6 faces × 2 triangles × 3.
        var triangles = new int[36];

        for (int f = 0; f < 6; f++)
        {
            var normal = normals[f];

            // Each face needs two directions along itself. Up and down are parallel to world up,
            // so they take right as the reference instead.
            var reference = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
            var across = Vector3.Cross(normal, reference);
            // The second cross makes reference perpendicular to the normal as well as to across,
            // and turns it so that reference, across and the normal sit as the quad's right, up
            // and back do. For the up face: across = (0,0,-1), reference = (-1,0,0).
            reference = Vector3.Cross(normal, across);

            // Each face sits Extent out along its normal, so opposite faces are 1 apart and the
            // cube spans -0.5 to 0.5 on every axis.
            var centre = normal * Extent;
            int v = f * 4;
            vertices[v + 0] = centre - reference * Extent - across * Extent;
            vertices[v + 1] = centre + reference * Extent - across * Extent;
            vertices[v + 2] = centre - reference * Extent + across * Extent;
            vertices[v + 3] = centre + reference * Extent + across * Extent;

            uvs[v + 0] = new Vector2(0f, 0f);
            uvs[v + 1] = new Vector2(1f, 0f);
            uvs[v + 2] = new Vector2(0f, 1f);
            uvs[v + 3] = new Vector2(1f, 1f);
            for (int c = 0; c < 4; c++) ns[v + c] = normal;

            // Two triangles per face, wound as the quad's are.
            int t = f * 6;
            triangles[t + 0] = v + 0;
            triangles[t + 1] = v + 2;
            triangles[t + 2] = v + 1;
            triangles[t + 3] = v + 2;
            triangles[t + 4] = v + 3;
            triangles[t + 5] = v + 1;
        }

        mesh.SetVertices(vertices);
        mesh.SetNormals(ns);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.bounds = Everywhere;
        mesh.UploadMeshData(true);
        return _cube = mesh;
    }

    /// <summary>
    /// HideAndDontSave keeps the mesh out of scene saves and unused-asset unloads, so it lives
    /// until Release destroys it.
    /// </summary>
    private static Mesh New(string name) => new()
    {
        name = name,
        hideFlags = HideFlags.HideAndDontSave,
    };

    /// <summary>
    /// Destroys the meshes.
    /// </summary>
    internal static void Release()
    {
        if (_quad != null)
        {
            Object.Destroy(_quad);
            _quad = null;
        }
        if (_cube != null)
        {
            Object.Destroy(_cube);
            _cube = null;
        }
    }
}
