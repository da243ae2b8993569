using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace ShipTurret;

/// <summary>
/// The turret's meshes and palette, read from the mod's embedded resources,
/// so the mod needs no prefab and no asset bundle.
/// </summary>
internal static class Art
{
    private const string BinName = "turret.bin";

    internal static readonly Dictionary<string, Mesh> Meshes = new();
    internal static Texture2D Palette;

    /// <summary>Where the barrel comes out at yaw 0 pitch 0, in the mesh's own units.</summary>
    internal static readonly Vector3 Muzzle = new(0f, -0.198f, 0.65f);

    /// <summary>The camera's seat at yaw 0 pitch 0, in the mesh's own units.</summary>
    internal static readonly Vector3 Cam = new(0f, 0.2f, 0.2f);

    /// <summary>Where the lens disc sits, forward of the muzzle tip.</summary>
    internal static readonly Vector3 LensFront = new(0f, 0f, 0.34f);

    /// <summary>How high the base's top sits, in the mesh's own units.</summary>
    internal const float BaseTop = 0.4f;

    /// <summary>The axle height, and the radius the turret sweeps.</summary>
    internal const float Axle = 0.42f, SweepRadius = 0.7f;

    /// <summary>How much the mesh is scaled up.</summary>
    internal const float Scale = 1.3f;

    /// <summary>Half the foot's side, before scaling.</summary>
    internal const float FootHalf = 0.5f;

    /// <summary>The turret's height, for the height box.</summary>
    internal const float Height = 1.12f;

    /// <summary>
    /// Failures are logged, not thrown, so the game keeps running with whatever loaded. A throw
    /// while reading the meshes also skips the palette, leaving Palette null.
    /// </summary>
    internal static void Load()
    {
        try
        {
            // The resource holds, gzipped: "BBD1", a mesh count, then for each mesh a
            // length-prefixed UTF-8 name, a vertex count and an index count.
            ReadMeshes(Res(BinName));
            Palette = Tex("palette");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Ship Turret: art failed to load: " + e);
        }
        // Checked after the try, so even after a failure the log names every mesh that is absent.
        string[] need = { "Base", "Yaw", "Head", "Lens", "Coil" };
        foreach (string n in need)
            if (!Meshes.ContainsKey(n))
                Plugin.Log.LogError($"Ship Turret: mesh {n} missing from {BinName}.");
    }

    /// <summary>
    /// Resource names carry the "ShipTurret." prefix. A missing one gives null, which both callers
    /// check.
    /// </summary>
    private static Stream Res(string name)
        => typeof(Art).Assembly.GetManifestResourceStream("ShipTurret." + name);

    private static void ReadMeshes(Stream s)
    {
        if (s == null) { Plugin.Log.LogError($"Ship Turret: {BinName} is missing."); return; }
        using (s)
        using (var gz = new GZipStream(s, CompressionMode.Decompress))
        using (var r = new BinaryReader(gz))
        {
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "BBD1")
            {
                Plugin.Log.LogError($"Ship Turret: {BinName} isn't BBD1.");
                return;
            }
            int count = r.ReadInt32();
            for (int c = 0; c < count; c++)
            {
                string name = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                int nv = r.ReadInt32(), ni = r.ReadInt32();
                var v = new Vector3[nv];
                var n = new Vector3[nv];
                var u = new Vector2[nv];
                // Each vertex is eight floats (position, normal, uv), so 100 vertices and 300
                // indices take 100*32 + 300*2 = 3800 bytes after the header.
                for (int i = 0; i < nv; i++)
                {
                    v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    n[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    u[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                }
                var tris = new int[ni];
                // Indices are 16-bit, so one mesh can reach at most 65,536 vertices.
                for (int i = 0; i < ni; i++) tris[i] = r.ReadUInt16();
                var m = new Mesh { name = "ShipTurret." + name };
                m.vertices = v;
                m.normals = n;
                m.uv = u;
                m.triangles = tris;
                m.RecalculateBounds();
                // The file carries no tangents, so they are worked out here.
                m.RecalculateTangents();
                // Passing true frees the CPU copy, so scripts can't read these vertices back
                // afterwards.
                m.UploadMeshData(true);
                // A repeated name replaces the earlier mesh.
                Meshes[name] = m;
            }
        }
    }

    private static Texture2D Tex(string name)
    {
        using var s = Res(name + ".png");
        if (s == null)
        {
            Plugin.Log.LogError($"Ship Turret: texture {name} is missing.");
            return null;
        }
        var ms = new MemoryStream();
        s.CopyTo(ms);
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, true)
        {
            name = "ShipTurret." + name,
            wrapMode = TextureWrapMode.Clamp,
            anisoLevel = 4,
        };
        // LoadImage resizes the 2x2 placeholder to the PNG's own size. Passing false keeps the
        // pixels readable.
        ImageConversion.LoadImage(t, ms.ToArray(), false);
        t.filterMode = FilterMode.Trilinear;
        return t;
    }
}
