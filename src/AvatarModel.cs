/*
 * Builds an avatar's head from a text mesh embedded in the assembly. The first Build call runs
 * Load, which parses the resource into groups and caches them statically. Each group is a named
 * mesh with a color and surface values. Later calls reuse that cache and only add child objects
 * under the given parent. A failed load is never retried, so Build keeps returning false and
 * Avatars draws its capsule fallback. Non-tinted groups share one material across avatars, while
 * the 'Band' group gets a fresh material per avatar.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace NestCoop;

// ---------------------------------------------------------------------------
// The head model: mesh groups read from an embedded text resource, one of
// which ('Band') is drawn in the player's own color.
// Falls back to Avatars.cs's capsule if the resource is missing.
// ---------------------------------------------------------------------------

internal static class AvatarModel
{
    const string Resource = "NestCoop.avatar-head.mesh.txt";

    sealed class Group
    {
        public string Name;
        public Color Color;
        public float Metallic, Smoothness;
        public Mesh Mesh;
        public Material Shared;  // null for the tinted group, which each avatar makes its own copy
    }

    /// <summary>
    /// Stays null until a load fully succeeds. tried records that an attempt was made, so a failure
    /// isn't repeated every frame.
    /// </summary>
    static System.Collections.Generic.List<Group> groups;
    static bool tried;

    public static bool Build(Transform parent, Color tint,
                             System.Func<Color, float, float, Material> makeMaterial)
    {
        // makeMaterial builds the shared materials only on the first successful load. After that
        // it is used just for the tinted group.
        if (!Load(makeMaterial)) return false;
        foreach (var g in groups)
        {
            var go = new GameObject("Head " + g.Name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = g.Mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // The tinted group has no shared material: each avatar gets its own,
            // in the avatar's color.
            mr.sharedMaterial = g.Shared ?? makeMaterial(tint, g.Metallic, g.Smoothness);
        }
        return true;
    }

    /// <summary>The group that gets the player's tint.</summary>
    public const string TintGroup = "Band";

    static bool Load(System.Func<Color, float, float, Material> makeMaterial)
    {
        // The cache check comes before tried so that success keeps returning true. tried is set
        // before parsing, so a missing resource or a thrown exception makes every later call
        // return false.
        if (groups != null) return true;
        if (tried) return false;
        tried = true;

        try
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource);
            if (s == null)
            {
                Mod.Log.Warning("AvatarModel: resource " + Resource + " missing; using capsules");
                return false;
            }
            using var reader = new StreamReader(s);

            var parsed = new System.Collections.Generic.List<(Group info, System.Collections.Generic.List<Vector3> verts)>();
            System.Collections.Generic.List<Vector3> current = null;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Only 'g' and 't' lines count. A 't' line before any 'g' line, or without exactly
                // nine numbers, is ignored. A short 'g' line or bad number throws and is caught
                // below, failing the whole model.
                if (line.Length == 0 || line[0] == '#') continue;
                var p = line.Split(' ');
                if (p[0] == "g")
                {
                    var g = new Group
                    {
                        Name = p[1],
                        Color = new Color(F(p[2]), F(p[3]), F(p[4])),
                        Metallic = F(p[5]),
                        Smoothness = F(p[6]),
                    };
                    current = new System.Collections.Generic.List<Vector3>();
                    parsed.Add((g, current));
                }
                else if (p[0] == "t" && current != null && p.Length == 10)
                {
                    // Each 't' line adds one triangle: 't 0 0 0 1 0 0 0 1 0' appends three
                    // vertices.
                    for (int i = 0; i < 3; i++)
                        current.Add(new Vector3(F(p[1 + i * 3]), F(p[2 + i * 3]), F(p[3 + i * 3])));
                }
            }

            var list = new System.Collections.Generic.List<Group>();
            int tris = 0;
            foreach (var (info, verts) in parsed)
            {
                // A group with no triangles gets no mesh and is dropped.
                if (verts.Count == 0) continue;
                var idx = new int[verts.Count];
                // Vertices aren't shared, so vertex i is index i and each run of three forms a
                // triangle. RecalculateNormals therefore gives flat faces.
                for (int i = 0; i < idx.Length; i++) idx[i] = i;

                var mesh = new Mesh { name = "NestCoop head " + info.Name };
                mesh.vertices = verts.ToArray();
                mesh.triangles = idx;
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                // The mesh lives in a static cache across scenes, so it must survive unloading of
                // unused assets.
                mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                info.Mesh = mesh;

                // The tinted group gets its material per avatar, in Build.
                if (info.Name != TintGroup)
                {
                    info.Shared = makeMaterial(info.Color, info.Metallic, info.Smoothness);
                    info.Shared.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                list.Add(info);
                tris += verts.Count / 3;
            }
            // Assigned only after every group is built, so a throw part-way leaves the cache null.
            groups = list;
            Mod.Log.Msg($"AvatarModel: head loaded ({list.Count} parts, {tris} triangles)");
            return true;
        }
        catch (System.Exception ex)
        {
            Mod.Log.Error($"AvatarModel: couldn't load the head model, using capsules: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Invariant culture parses '0.5' the same under any locale.
    /// </summary>
    static float F(string s)
        => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
}
