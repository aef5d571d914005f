/*
 * Provides the shared building blocks for the water effects: cached textures from the mod's asset
 * folder, materials cloned from KitVfx.glow, meshes read from StormWater.json, and helpers that
 * create hand-driven particle systems and mesh children. StormFx.Prepare must run before the
 * sphere, quad, ring, soft and scorch fields or Storm lookups are used. WaterLook.Prepare must run
 * after it, because several of its materials take StormFx.soft. Per-renderer tint and texture
 * scroll go through one static property block rather than new materials. The trailing serializable
 * classes only describe data shapes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace TobiramaSenju
{
    // Mesh set loaded from StormWater.json.
    [Serializable] public class StormMeshData { public StormMeshEntry[] meshes; }
    /// <summary>
    /// Each entry stores flat arrays: v holds x, y, z triples and uv holds u, v pairs for the same
    /// vertices, while tri holds triangle vertex indices; Prepare takes the vertex count as
    /// v.Length / 3.
    /// </summary>
    [Serializable] public class StormMeshEntry { public string name; public float[] v; public float[] uv; public float[] size; public int[] tri; }

    // Builders shared by the water VFX: textures, materials, meshes and
    // hand-emitted particle systems.
    public static class StormFx
    {
        /// <summary>
        /// Cache keyed by the relative path passed to Tex, so every caller asking for the same file
        /// shares one Texture2D.
        /// </summary>
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Meshes built from StormWater.json, keyed by the entry name without the "Storm " prefix
        /// that is added to Mesh.name.
        /// </summary>
        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

        public static Mesh sphere;
        public static Mesh ring;
        public static Mesh quad;
        public static Texture2D soft;
        public static Texture2D scorch;

        public static Texture2D Tex(string path, TextureWrapMode wrap = TextureWrapMode.Repeat)
        {
            Texture2D t;
            // The wrap mode applies only on the first load of a path; later calls return the
            // cached texture with whatever wrap it was given then.
            if (textures.TryGetValue(path, out t)) return t;
            t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            string file = Path.Combine(Visual.Assets, path);
            // LoadImage replaces the 2x2 placeholder with the file's size and pixels; if the file
            // is missing, only a warning is logged and the unloaded texture is still cached, so
            // the warning appears once per path.
            if (File.Exists(file)) ImageConversion.LoadImage(t, File.ReadAllBytes(file));
            else Plugin.instance.Log.LogWarning("Missing texture " + path);
            t.wrapMode = wrap;
            t.filterMode = FilterMode.Bilinear;
            t.name = path;
            textures[path] = t;
            return t;
        }

        public static Material Mat(Texture tex, bool additive, Color tint, float boost = 1, int queue = 3001)
        {
            // Every call makes a new Material from the glow material, so changes to one result
            // never reach other effects.
            var m = new Material(KitVfx.glow) { mainTexture = tex };
            m.SetColor("_TintColor", tint);
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            // Source blend is always SrcAlpha; additive picks One as the destination so colours
            // add up, otherwise OneMinusSrcAlpha gives ordinary alpha blending.
            m.SetInt("_DstBlend", (int)(additive ? UnityEngine.Rendering.BlendMode.One : UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha));
            m.SetFloat("_Boost", boost);
            // The queue defaults to 3001; WaterLook uses 2999 to 3004, and higher queues draw
            // later and end up on top.
            m.renderQueue = queue;
            return m;
        }

        /// <summary>
        /// Returns null for an unknown name or before Prepare has run.
        /// </summary>
        public static Mesh Storm(string name) { Mesh m; meshes.TryGetValue(name, out m); return m; }

        // Loads StormWater.json into meshes and builds the shared sphere, quad,
        // ring and scorch texture.
        public static void Prepare()
        {
            StormMeshData data;
            // File.OpenRead throws if StormWater.json is absent, so Prepare fails before any mesh
            // is built.
            using (FileStream f = File.OpenRead(Path.Combine(Visual.Assets, "StormWater.json")))
                data = (StormMeshData)new DataContractJsonSerializer(typeof(StormMeshData)).ReadObject(f);
            foreach (var entry in data.meshes)
            {
                var m = new Mesh();
                m.name = "Storm " + entry.name;
                var v = new Vector3[entry.v.Length / 3];
                var u = new Vector2[v.Length];
                for (int i = 0; i < v.Length; i++)
                {
                    v[i] = new Vector3(entry.v[3 * i], entry.v[3 * i + 1], entry.v[3 * i + 2]);
                    // The uv array must hold at least two values per vertex, or indexing here
                    // throws.
                    u[i] = new Vector2(entry.uv[2 * i], entry.uv[2 * i + 1]);
                }
                m.vertices = v;
                m.uv = u;
                m.triangles = entry.tri;
                // White must run after the vertices are assigned, because the colour array length
                // has to equal vertexCount.
                White(m);
                m.RecalculateNormals();
                m.RecalculateBounds();
                meshes[entry.name] = m;
            }

            // Unity's own sphere and quad, copied once and then only shared
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Instantiate copies the built-in mesh so White recolours the copy, not Unity's shared
            // primitive; DestroyImmediate removes the temporary object in the same frame.
            sphere = UnityEngine.Object.Instantiate(go.GetComponent<MeshFilter>().sharedMesh);
            White(sphere);
            UnityEngine.Object.DestroyImmediate(go);
            var go2 = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad = UnityEngine.Object.Instantiate(go2.GetComponent<MeshFilter>().sharedMesh);
            White(quad);
            UnityEngine.Object.DestroyImmediate(go2);

            // Flat ring: per rim point an inner vertex at radius 0.72 and an
            // outer one at 1; UV.v runs from 0 inside to 1 outside.
            ring = new Mesh();
            ring.name = "Tobirama shock ring";
            var rv = new List<Vector3>();
            var ruv = new List<Vector2>();
            var ri = new List<int>();
            const int RSEG = 48;
            // The loop runs RSEG + 1 times, giving 49 vertex pairs. The last pair repeats the
            // first position but with u = 48 / 12 = 4, so the texture repeats four times around
            // the ring and the UVs have no seam.
            for (int i = 0; i <= RSEG; i++)
            {
                float a = i * Mathf.PI * 2f / RSEG;
                Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                rv.Add(d * 0.72f); rv.Add(d);
                ruv.Add(new Vector2(i / 12f, 0f)); ruv.Add(new Vector2(i / 12f, 1f));
                if (i < RSEG)
                {
                    int b = i * 2;
                    // Each segment makes two triangles from vertices b (inner), b + 1 (outer), b +
                    // 2 and b + 3 (next inner and outer); 48 segments give 96 triangles.
                    ri.AddRange(new[] { b, b + 1, b + 2, b + 1, b + 3, b + 2 });
                }
            }
            ring.SetVertices(rv);
            ring.SetUVs(0, ruv);
            ring.SetTriangles(ri, 0);
            White(ring);
            ring.RecalculateNormals();
            ring.RecalculateBounds();

            // The glow material's main texture must be a Texture2D, or this cast throws.
            soft = (Texture2D)KitVfx.glow.mainTexture;

            // Soft, noise-edged dark blot for ground decals
            scorch = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // u and v map pixel centres to about -1..1, so r is 0 at the centre and 1 at
                    // the edge midpoints.
                    float u = (x - 31.5f) / 31.5f;
                    float v = (y - 31.5f) / 31.5f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float noise = Mathf.PerlinNoise(x * 0.13f, y * 0.13f);
                    // Noise shifts the edge by up to 0.35 either way. At the centre, (1 - 0) * 1.5
                    // - 0.05 = 1.45 clamps to 1. At r = 1 the base is -0.05, so alpha is 0 unless
                    // noise pushes it up, and corners with r near 1.41 stay at 0.
                    float t = Mathf.Clamp01((1f - r) * 1.5f - 0.05f + (noise - 0.5f) * 0.7f);
                    // Smoothstep softens the alpha ramp at both ends.
                    t = t * t * (3f - 2f * t);
                    scorch.SetPixel(x, y, new Color(0.2f + 0.06f * noise, 0.17f + 0.04f * noise, 0.14f, t));
                }
            // Clamp keeps the edge from wrapping; Apply uploads the pixels and by default rebuilds
            // the mip chain.
            scorch.wrapMode = TextureWrapMode.Clamp;
            scorch.Apply();
        }

        public static void White(Mesh m)
        {
            var c = new Color32[m.vertexCount];
            for (int i = 0; i < c.Length; i++) c[i] = new Color32(255, 255, 255, 255);
            m.colors32 = c;
        }

        // A non-looping world-space particle system that is emitted by hand
        public static ParticleSystem System(GameObject root, string name, Material mat, int max, float gravity, bool stretch, float drag = 0)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before it is configured; with emission and shape
            // disabled below, particles appear only through Emit.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 1;
            main.maxParticles = max;
            // World simulation keeps emitted particles where they were spawned when the root
            // moves, while Hierarchy scaling lets the root's scale affect particle size.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravity;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var e = ps.emission;
            e.enabled = false;
            var sh = ps.shape;
            sh.enabled = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            // Stretched billboards take their length from a fixed 1.5 scale plus 0.08 of speed, so
            // fast particles streak.
            if (stretch) { r.renderMode = ParticleSystemRenderMode.Stretch; r.lengthScale = 1.5f; r.velocityScale = 0.08f; }
            // Drag is added only for a positive value, and it scales with particle speed but not
            // with size.
            if (drag > 0)
            {
                var l = ps.limitVelocityOverLifetime;
                l.enabled = true;
                l.drag = drag;
                l.multiplyDragByParticleSize = false;
                l.multiplyDragByParticleVelocity = true;
            }
            return ps;
        }

        // white sprites keep their look, translucency comes from a palette fade
        // and/or an alpha keyframe
        public static void Fade(ParticleSystem ps, Color a, Color b, float alpha0, float alpha1, float grow)
        {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Alpha starts at alpha0, reaches alpha1 at 35% of lifetime and always ends at 0,
            // while the colour blends from a to b over the whole life.
            g.SetKeys(new[] { new GradientColorKey(a, 0), new GradientColorKey(b, 1) },
                      new[] { new GradientAlphaKey(alpha0, 0), new GradientAlphaKey(alpha1, 0.35f), new GradientAlphaKey(0, 1) });
            col.color = g;
            var s = ps.sizeOverLifetime;
            s.enabled = true;
            // The size multiplier eases from 1 to grow; with grow 3, a particle emitted at size
            // 0.5 ends at 1.5.
            s.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.EaseInOut(0, 1, 1, grow));
            var ro = ps.rotationOverLifetime;
            ro.enabled = true;
            // Two constants give each particle a random spin rate between them.
            ro.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);
        }

        public static void Emit(ParticleSystem ps, Vector3 p, Vector3 v, float size, float life, Color c)
        {
            // Emits one particle with its own position, velocity, size, life and colour; rotation
            // is a random start angle, and applyShapeToPosition false keeps the position exactly
            // as given.
            var ep = new ParticleSystem.EmitParams
            {
                position = p,
                velocity = v,
                startSize = size,
                startLifetime = life,
                startColor = c,
                rotation = UnityEngine.Random.Range(0f, 360f),
                applyShapeToPosition = false
            };
            ps.Emit(ep, 1);
        }

        // a shadowless mesh child with a shared material
        public static MeshRenderer Part(GameObject root, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            // The mesh is assigned as sharedMesh, so the child uses the mesh object passed in
            // rather than a copy.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        // set the tint and scroll on a live renderer through a property block
        public static void Tint(Renderer r, Color c)
        {
            // Reading the renderer's current block first keeps values set by the other helper, so
            // Tint and Scroll can be combined on one renderer.
            r.GetPropertyBlock(block);
            block.SetColor("_TintColor", c);
            r.SetPropertyBlock(block);
        }
        public static void Scroll(Renderer r, Vector2 offset, Vector2 scale)
        {
            r.GetPropertyBlock(block);
            // _MainTex_ST packs tiling in x and y and offset in z and w.
            block.SetVector("_MainTex_ST", new Vector4(scale.x, scale.y, offset.x, offset.y));
            r.SetPropertyBlock(block);
        }

        /// <summary>
        /// One block is reused for every call; it is loaded from the renderer and written back each
        /// time, so it carries nothing from one renderer to the next.
        /// </summary>
        static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            // Cubic ease-out: t = 0.5 gives 1 - 0.125 = 0.875, and the clamped input keeps the
            // result within 0..1.
            return 1 - (1 - t) * (1 - t) * (1 - t);
        }
    }

    // Shared water materials
    public static class WaterLook
    {
        /// <summary>
        /// Materials shared by all the water effects; they are null until Prepare has run.
        /// </summary>
        public static Material body, shell, foam, sheet, sheetAdd, spray, mist, decal, decalAdd, ringMat, droplet, head;

        public static void Prepare()
        {
            // Several materials ask for the same file, such as srd07.png and sjh_wtr02.png; Tex
            // returns one cached texture for each file, while each material is still its own
            // object.
            body = StormFx.Mat(StormFx.Tex("Water/srd07.png", TextureWrapMode.Repeat), false, new Color(0.5f, 0.8f, 1f, 0.68f), 1.15f, 3002);
            shell = StormFx.Mat(StormFx.Tex("Water/sjh_wtr02.png", TextureWrapMode.Repeat), true, new Color(0.55f, 0.9f, 1f, 0.85f), 1.6f, 3003);
            foam = StormFx.Mat(StormFx.Tex("Water/sjh_wtr04.png", TextureWrapMode.Repeat), false, new Color(0.85f, 0.97f, 1f, 0.9f), 1.3f, 3003);
            sheet = StormFx.Mat(StormFx.Tex("Water/sjh_wtr05.png", TextureWrapMode.Repeat), false, new Color(0.7f, 0.92f, 1f, 0.85f), 1.2f, 3002);
            sheetAdd = StormFx.Mat(StormFx.Tex("Water/sjh_wtr02.png", TextureWrapMode.Repeat), true, new Color(0.6f, 0.9f, 1f, 0.7f), 1.4f, 3003);
            // These use StormFx.soft, which only StormFx.Prepare sets, so that method must run
            // first.
            spray = StormFx.Mat(StormFx.soft, false, new Color(0.88f, 0.97f, 1f, 0.95f), 1.3f, 3004);
            mist = StormFx.Mat(StormFx.soft, false, new Color(0.75f, 0.92f, 1f, 0.22f), 1f, 3004);
            // The two decal materials sit at queues 2999 and 3000, below the rest, so ground marks
            // draw before the water above them.
            decal = StormFx.Mat(StormFx.soft, false, new Color(0.05f, 0.16f, 0.22f, 0.55f), 1f, 2999);
            decalAdd = StormFx.Mat(StormFx.Tex("Water/sjh_wtr02.png", TextureWrapMode.Repeat), true, new Color(0.35f, 0.7f, 0.85f, 0.5f), 1.2f, 3000);
            ringMat = StormFx.Mat(StormFx.Tex("Water/srd01.png", TextureWrapMode.Repeat), false, new Color(0.85f, 0.97f, 1f, 0.9f), 1.3f, 3003);
            droplet = StormFx.Mat(StormFx.soft, false, new Color(0.55f, 0.82f, 1f, 0.55f), 1.2f, 3004);
            head = StormFx.Mat(StormFx.Tex("Water/srd07.png", TextureWrapMode.Repeat), false, new Color(0.55f, 0.84f, 1f, 0.93f), 1.2f, 3003);
        }
    }

    /// <summary>
    /// Serializable shapes for another data set: bones, meshes, driver and twist entries, and a
    /// pelvis offset stored as a float array; nothing in this file fills or reads them.
    /// </summary>
    [Serializable] public class StormData { public BoneData[] bones; public MeshData[] meshes;
        public StormDrive[] drive; public StormTwist[] twist; public float[] pelvisOffset; }
    [Serializable] public class StormDrive { public string bone; public string driver; public float[] k; }
    [Serializable] public class StormTwist { public string bone; public string parent; public string child; public float f; }
}
