/*
 * Builds the water dragon's skinned meshes, materials, skeleton and looping animations from a JSON
 * model, and spawns copies of that rig. Prepare runs once and fills the static caches: rest
 * matrices per bone, one Mesh per mesh record, extra per-vertex data for the head (body01) and
 * beard meshes, and legacy clips keyed by bone path. Build reads those caches, so it must come
 * after Prepare. Each Build call creates a fresh Transform hierarchy whose renderers share the
 * cached meshes, materials and clips, and returns the handles in a Built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TobiramaSenju
{
    /// <summary>
    /// The dragon's skinned mesh and named skeleton.
    /// </summary>
    public static class DragonRig
    {
        /// <summary>
        /// Set by Prepare; Build dereferences it, so calling Build first throws.
        /// </summary>
        static ModelData data;
        static Mesh[] meshes;
        static Material[] mats;
        static AnimationClip[] clips;
        /// <summary>
        /// Filled in Prepare with each bone's accumulated model-space rest matrix. restRot keeps
        /// the rotation of that matrix and is handed by reference to every Built.
        /// </summary>
        static Matrix4x4[] restRel;
        static Quaternion[] restRot;
        public static Material tubeBody, tubeRim, eye;
        public static Mesh headMesh, beardMesh;
        /// <summary>
        /// Per-vertex factors in 0..1 for the head and beard meshes, high at the core and low
        /// toward the outer edge. The Smooth arrays hold position-welded normals from
        /// SmoothNormals.
        /// </summary>
        public static float[] headTip, beardTip;
        public static Vector3[] headSmooth, beardSmooth;
        /// <summary>
        /// Head mane data per vertex: a weight of 0 means the vertex is not mane, and base and tip
        /// points are set only where the weight is above zero.
        /// </summary>
        public static float[] headManeW; public static Vector3[] headManeBase, headManeTip;

        /// <summary>
        /// Head vertex indices chosen in Prepare. They stay -1 when no vertex is weighted at least
        /// 0.9 to the head bone.
        /// </summary>
        public static int SnoutTipIndex = -1, SkullBackIndex = -1;

        public const float HeadScale = 4.4f;
        public const float BodyLength = 21f;
        public const float BodyBoneScale = 0.94838095f;
        static Vector3 V(float[] a) => new Vector3(a[0], a[1], a[2]);
        static Quaternion Q(float[] a) => new Quaternion(a[0], a[1], a[2], a[3]);

        public static void Prepare()
        {
            data = TobiramaPack.Model("DragonRig.json");

            Material body = StormFx.Mat(StormFx.Tex("Water/srd00.png", TextureWrapMode.Clamp), false,
                new Color(.5f, .78f, 1f, .96f), 1.05f, 3004);
            Material belly = StormFx.Mat(StormFx.Tex("Water/srd01.png", TextureWrapMode.Repeat), false,
                new Color(.92f, .98f, 1f, .75f), 1.3f, 3005);
            Material membrane = StormFx.Mat(StormFx.Tex("Water/srd00.png", TextureWrapMode.Clamp), false,
                new Color(.45f, .74f, 1f, .38f), 1f, 3003);
            eye = StormFx.Mat(StormFx.soft, true, new Color(.85f, 1f, 1f, 1f), 3f, 3006);
            // WaterSkin draws its body and rim meshes with these two materials rather than with
            // the per-mesh ones.
            tubeBody = StormFx.Mat(DragonWaterLook.Soft(StormFx.Tex("Water/srd07.png", TextureWrapMode.Repeat), 0.4f),
                false, new Color(.55f, .83f, 1f, 1f), 1.15f, 3002);
            tubeRim = StormFx.Mat(DragonWaterLook.FoamTex(
                StormFx.Tex("Water/sjh_wtr02.png", TextureWrapMode.Repeat)), true, new Color(.95f, .99f, 1f, 1f),
                1.4f, 3003);

            int boneCount = data.bones.Length;
            Matrix4x4[] restAbs = new Matrix4x4[boneCount];
            restRel = new Matrix4x4[boneCount]; restRot = new Quaternion[boneCount];
            // Parents must come before children in data.bones, because restAbs[b.parent] is read
            // as already computed. For a bone whose parent is 0, the result is restAbs[0] times
            // that bone's local TRS.
            for (int i = 0; i < boneCount; i++)
            {
                BoneData b = data.bones[i];
                Matrix4x4 rel = Matrix4x4.TRS(V(b.rest.p), Q(b.rest.q), V(b.rest.s));
                restAbs[i] = b.parent < 0 ? rel : restAbs[b.parent] * rel;
                restRel[i] = restAbs[i]; restRot[i] = restAbs[i].rotation;
            }

            meshes = new Mesh[data.meshes.Length]; mats = new Material[data.meshes.Length];
            for (int m = 0; m < data.meshes.Length; m++)
            {
                MeshData md = data.meshes[m];
                Mesh mesh = new Mesh { name = "Storm srd00 " + md.name };
                // The arrays are flat: v and n hold 3 floats per vertex, uv holds 2, and bi and bw
                // hold 4. So 300 floats in v give 100 vertices, which need 400 entries each in bi
                // and bw.
                int count = md.v.Length / 3;
                Vector3[] vertices = new Vector3[count], normals = new Vector3[count];
                Vector2[] uv = new Vector2[count];
                BoneWeight[] weights = new BoneWeight[count];
                for (int i = 0; i < count; i++)
                {
                    vertices[i] = new Vector3(md.v[i * 3], md.v[i * 3 + 1], md.v[i * 3 + 2]);
                    normals[i] = new Vector3(md.n[i * 3], md.n[i * 3 + 1], md.n[i * 3 + 2]);
                    uv[i] = new Vector2(md.uv[i * 2], md.uv[i * 2 + 1]);
                    weights[i] = new BoneWeight
                    {
                        boneIndex0 = md.bi[i * 4], boneIndex1 = md.bi[i * 4 + 1],
                        boneIndex2 = md.bi[i * 4 + 2], boneIndex3 = md.bi[i * 4 + 3],
                        weight0 = md.bw[i * 4], weight1 = md.bw[i * 4 + 1],
                        weight2 = md.bw[i * 4 + 2], weight3 = md.bw[i * 4 + 3]
                    };
                }
                mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uv;
                mesh.triangles = md.tri; mesh.boneWeights = weights;
                // One bind pose per bone, the inverse of its model-space rest matrix. Every mesh
                // of the rig therefore shares the same bone indexing.
                mesh.bindposes = restAbs.Select(x => x.inverse).ToArray();
                StormFx.White(mesh);
                if (md.name == "body01")
                {
                    // Mane weight grows with distance from the mesh centroid. It is zero inside
                    // 40% of span, the largest distance, and rises by SmoothStep to 1 at 90%. A
                    // vertex at 0.65 span gives (0.65 - 0.4) / 0.5 = 0.5, so w = 0.5.
                    Vector3 ctr = Vector3.zero;
                    foreach (Vector3 p in vertices) ctr += p;
                    ctr /= Mathf.Max(1, count);
                    float span = vertices.Max(p => (p - ctr).magnitude);
                    headManeW = new float[count]; headManeBase = new Vector3[count]; headManeTip = new Vector3[count];
                    Color32[] manePaint = new Color32[count];
                    for (int i = 0; i < count; i++)
                    {
                        Vector3 dir = vertices[i] - ctr;
                        float mag = dir.magnitude;
                        float w = mag > 0.4f * span
                            ? Mathf.SmoothStep(0f, 1f, (mag / span - 0.4f) / 0.5f) : 0f;
                        headManeW[i] = w;
                        if (w > 0f)
                        {
                            Vector3 rad = dir / mag;
                            // The base sits at the 40% radius along the vertex's own direction,
                            // and the tip 30% of the way from there to the vertex; at 0.65 span
                            // the tip lies at 0.475 span.
                            headManeBase[i] = ctr + rad * (0.4f * span);
                            headManeTip[i] = ctr + rad * (0.4f * span + (mag - 0.4f * span) * 0.3f);
                        }
                        // Alpha is 255 for w up to 0.1 and falls to about 20 for w of 0.7 or more.
                        // For w = 0.4, SmoothStep(0.5) = 0.5, so 255 * (1 - 0.46) gives 137.
                        manePaint[i] = new Color32(255, 255, 255, (byte)(255f *
                            (1f - 0.92f * Mathf.SmoothStep(0f, 1f, (w - 0.1f) / 0.6f))));
                    }
                    mesh.colors32 = manePaint;
                }
                mesh.RecalculateBounds();
                meshes[m] = mesh;
                if (md.name == "body01" || md.name == "beard")
                {
                    // SmoothNormals walks the triangles of md.tri.
                    Vector3[] smooth = SmoothNormals(vertices, md.tri);
                    float[] tips = new float[count];
                    if (md.name == "body01")
                    {
                        // Head tips are the painted alpha scaled back to 0..1: 1 at the core,
                        // about 0.08 at the outer mane.
                        Color32[] cs = mesh.colors32;
                        for (int i = 0; i < count; i++) tips[i] = cs[i].a / 255f;
                        headMesh = mesh; headTip = tips; headSmooth = smooth;
                        int headBone = Array.FindIndex(data.bones, b => b.name.EndsWith("_head00"));
                        // Among vertices bound to the head bone at weight 0.9 or more, the highest
                        // rest y becomes SnoutTipIndex and the lowest becomes SkullBackIndex.
                        float bestY = -99f, lowestY = 99f;
                        for (int i = 0; i < count; i++)
                        {
                            if (weights[i].boneIndex0 != headBone || weights[i].weight0 < 0.9f) continue;
                            if (vertices[i].y > bestY) { bestY = vertices[i].y; SnoutTipIndex = i; }
                            if (vertices[i].y < lowestY) { lowestY = vertices[i].y; SkullBackIndex = i; }
                        }
                    }
                    else
                    {
                        Vector3 ctr = Vector3.zero;
                        foreach (Vector3 p in vertices) ctr += p;
                        ctr /= Mathf.Max(1, count);
                        float span = vertices.Max(p => (p - ctr).magnitude);
                        for (int i = 0; i < count; i++)
                            tips[i] = 1f - 0.95f * Mathf.SmoothStep(0f, 1f, ((vertices[i] - ctr).magnitude / span - 0.3f) / 0.6f);
                        beardMesh = mesh; beardTip = tips; beardSmooth = smooth;
                    }
                }
                // Names ending in _eye get the eye material, body01 and beard get the body
                // material, and body03 gets the membrane one. Every other mesh gets the belly
                // material.
                mats[m] = md.name.EndsWith("_eye") ? eye
                    : md.name == "body01" || md.name == "beard" ? body
                    : md.name == "body03" ? membrane : belly;
            }

            // Each clip is a legacy looping clip at 30 frames per second, with frame f keyed at
            // f/30 seconds. Every frame must hold a pose for every bone.
            clips = data.clips.Select(c =>
            {
                AnimationClip clip = new AnimationClip { legacy = true, frameRate = 30, wrapMode = WrapMode.Loop };
                for (int b = 0; b < boneCount; b++)
                {
                    string path = data.bones[b].name;
                    // The path prepends parent names up to the root. This matches the hierarchy
                    // Build creates under the group that carries the Animation component.
                    for (int parent = data.bones[b].parent; parent >= 0; parent = data.bones[parent].parent)
                        path = data.bones[parent].name + "/" + path;
                    // Axes 0-2 key localPosition x, y, z from p, and axes 3-6 key localRotation x,
                    // y, z, w from q. Scale is not animated.
                    for (int axis = 0; axis < 7; axis++)
                    {
                        Keyframe[] keys = new Keyframe[c.frames.Length];
                        for (int f = 0; f < keys.Length; f++)
                        {
                            PoseData t = c.frames[f].bones[b];
                            keys[f] = new Keyframe(f / 30f, axis < 3 ? t.p[axis] : t.q[axis - 3]);
                        }
                        clip.SetCurve(path, typeof(Transform),
                            axis < 3 ? "localPosition." + "xyz"[axis] : "localRotation." + "xyzw"[axis - 3],
                            new AnimationCurve(keys));
                    }
                }
                clip.EnsureQuaternionContinuity();
                clip.name = c.name; return clip;
            }).ToArray();
        }

        // Averages normals for vertices sharing a coincident position.
        static Vector3[] SmoothNormals(Vector3[] v, int[] tri)
        {
            // Positions are snapped to a 1/500 grid, so vertices split at seams and lying within
            // about 0.002 share a key; for example x = 0.1234 becomes 62.
            Dictionary<Vector3Int, Vector3> sum = new Dictionary<Vector3Int, Vector3>();
            Vector3Int[] key = new Vector3Int[v.Length];
            for (int i = 0; i < v.Length; i++)
                key[i] = new Vector3Int(Mathf.RoundToInt(v[i].x * 500f), Mathf.RoundToInt(v[i].y * 500f), Mathf.RoundToInt(v[i].z * 500f));
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                // The cross product is left unnormalized, so larger triangles weigh more in the
                // sum.
                Vector3 normal = Vector3.Cross(v[tri[i + 1]] - v[tri[i]], v[tri[i + 2]] - v[tri[i]]);
                for (int k = 0; k < 3; k++)
                {
                    Vector3Int q = key[tri[i + k]];
                    sum.TryGetValue(q, out Vector3 prior); sum[q] = prior + normal;
                }
            }
            Vector3[] result = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                sum.TryGetValue(key[i], out Vector3 n);
                // A vertex on no triangle, or whose summed normals cancel, gets Vector3.up.
                result[i] = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
            }
            return result;
        }

        public static Built Build(Transform parent)
        {
            Built built = new Built();
            Transform group = new GameObject("StormWaterDragonRig").transform;
            group.SetParent(parent, false);
            group.localScale = Vector3.one * HeadScale;
            built.root = group;
            int boneCount = data.bones.Length;
            built.bones = new Transform[boneCount];
            for (int i = 0; i < boneCount; i++) built.bones[i] = new GameObject(data.bones[i].name).transform;
            for (int i = 0; i < boneCount; i++)
            {
                BoneData bone = data.bones[i];
                built.bones[i].SetParent(bone.parent < 0 ? group : built.bones[bone.parent], false);
                built.bones[i].localPosition = V(bone.rest.p);
                built.bones[i].localRotation = Q(bone.rest.q);
                built.bones[i].localScale = V(bone.rest.s);
            }
            List<SkinnedMeshRenderer> renderers = new List<SkinnedMeshRenderer>();
            for (int m = 0; m < meshes.Length; m++)
            {
                GameObject part = new GameObject(data.meshes[m].name);
                part.transform.SetParent(group, false);
                SkinnedMeshRenderer renderer = part.AddComponent<SkinnedMeshRenderer>();
                // Every renderer gets the full bone array, with bone 0 as root. This matches the
                // per-mesh bone indices and bind poses from Prepare.
                renderer.sharedMesh = meshes[m]; renderer.bones = built.bones;
                renderer.rootBone = built.bones[0]; renderer.sharedMaterial = mats[m];
                renderer.updateWhenOffscreen = true;
                if (data.meshes[m].name == "body02" || data.meshes[m].name == "body03" ||
                    data.meshes[m].name == "body04") part.SetActive(false);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false; renderers.Add(renderer);
                if (data.meshes[m].name == "body01") built.headR = renderer;
                if (data.meshes[m].name == "beard") built.beardR = renderer;
            }
            built.renderers = renderers.ToArray();
            built.anim = group.gameObject.AddComponent<Animation>();
            built.anim.cullingType = AnimationCullingType.AlwaysAnimate;
            foreach (AnimationClip clip in clips) built.anim.AddClip(clip, clip.name);
            built.restRot = restRot;
            // The rig must contain a bone ending in "_trall"; at -1 the trallRest line below
            // indexes out of range.
            built.trall = Array.FindIndex(data.bones, b => b.name.EndsWith("_trall"));
            // T returns null for a suffix that no bone has, so whisker entries may be null.
            Transform T(string s) { int i = Array.FindIndex(data.bones, b => b.name.EndsWith(s)); return i < 0 ? null : built.bones[i]; }
            built.trallRest = built.bones[built.trall].localRotation;
            built.trallRestPos = built.bones[built.trall].localPosition;
            built.whiskers = new[] { T("_beard_l01"), T("_beard_l03"), T("_beard_r01"), T("_beard_r03") };
            built.head = Array.FindIndex(data.bones, b => b.name.EndsWith("_head00"));
            // When no _head00 bone exists, head is -1 and headRestPos stays zero.
            if (built.head >= 0) built.headRestPos = built.bones[built.head].localPosition;
            // Holds the indices of the bones ending _bone01 to _bone12 in order, with -1 for any
            // that are missing; i = 3 searches for _bone03.
            built.chain = Enumerable.Range(1, 12).Select(i => Array.FindIndex(data.bones,
                b => b.name.EndsWith("_bone" + i.ToString("00")))).ToArray();
            return built;
        }

        public class Built
        {
            public Transform root;
            public Transform[] bones;
            public Animation anim;
            public SkinnedMeshRenderer[] renderers;
            public Quaternion[] restRot;
            public Transform[] whiskers; public Quaternion trallRest;
            public Vector3 trallRestPos, headRestPos;
            public SkinnedMeshRenderer headR, beardR;
            public int[] chain;
            public int trall, head;
        }
    }
}
