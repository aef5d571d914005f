/*
 * Redraws a SkinnedMeshRenderer's mesh as two world-space water layers by skinning it on the CPU
 * in each Update. The constructor hides the source renderer and builds body and rim meshes that
 * share its triangles and UVs. Update moves every rest vertex and smoothed normal by the source's
 * current bones, optionally combs and clamps mane vertices, and writes per-vertex colors from
 * DragonWaterLook.Shade. Centroid and Point read the positions from the last Update and report
 * false before the first one.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace TobiramaSenju
{
    /// <summary>
    /// World-space translucent water drawn by skinning the hidden source body's mesh
    /// to its bones every frame, so the visible water follows the dragon.
    /// </summary>
    public class WaterSkin
    {
        readonly SkinnedMeshRenderer src;
        readonly Mesh body, rim;
        readonly MeshRenderer bodyR, rimR;
        readonly Vector3[] restV, restN, outV, outN;
        readonly Color[] bc, rc;
        readonly float[] tip;
        readonly float baseAlpha;
        readonly float[] maneW; readonly Vector3[] maneBase, maneTip;
        readonly BoneWeight[] w;
        readonly Matrix4x4[] bind, skin;
        bool valid = false;
        public WaterSkin(Transform parent, string name, SkinnedMeshRenderer s, Mesh m,
            Vector3[] smooth, float[] tips, float alpha,
            float[] mW = null, Vector3[] mBase = null, Vector3[] mTip = null)
        {
            src = s; tip = tips; baseAlpha = alpha; maneW = mW; maneBase = mBase; maneTip = mTip;
            // With no renderer or mesh the arrays stay null, so Update does nothing and Centroid
            // and Point return false.
            if (!s || !m) return;
            s.forceRenderingOff = true;
            restV = m.vertices; restN = smooth; w = m.boneWeights; bind = m.bindposes;
            skin = new Matrix4x4[bind.Length]; outV = new Vector3[restV.Length];
            outN = new Vector3[restV.Length];
            bc = new Color[restV.Length]; rc = new Color[restV.Length];
            body = new Mesh(); body.vertices = restV; body.uv = m.uv;
            body.triangles = m.triangles; body.colors = bc; body.MarkDynamic();
            rim = new Mesh(); rim.vertices = restV; rim.uv = m.uv;
            rim.triangles = m.triangles; rim.colors = rc; rim.MarkDynamic();
            GameObject node = new GameObject(name); node.transform.SetParent(parent, false);
            bodyR = StormFx.Part(node, "Water", body, DragonRig.tubeBody);
            rimR = StormFx.Part(node, "Rim", rim, DragonRig.tubeRim);
        }
        public bool Centroid(out Vector3 c)
        {
            c = Vector3.zero;
            if (outV == null || !valid) return false;
            foreach (Vector3 v in outV) c += v;
            c /= outV.Length;
            return true;
        }
        public bool Point(int index, out Vector3 p) { p = Vector3.zero; if (outV == null || !valid || index < 0 || index >= outV.Length) return false; p = outV[index]; return true; }
        /// <summary>
        /// Applies the first three bone influences, as the loop in Update does; a fourth weight is
        /// not used.
        /// </summary>
        Vector3 Skin(Vector3 p, BoneWeight bw)
        {
            Vector3 v = skin[bw.boneIndex0].MultiplyPoint3x4(p) * bw.weight0
                + skin[bw.boneIndex1].MultiplyPoint3x4(p) * bw.weight1;
            if (bw.weight2 > 0f) v += skin[bw.boneIndex2].MultiplyPoint3x4(p) * bw.weight2;
            return v;
        }
        public void Update(Vector3 cam, float time, float tipPow = 1f, float mul = 1f,
            Vector3? comb = null, Vector3 axisO = default, Vector3 axisD = default, float maxR = 0f)
        {
            if (!src || restV == null) return;
            Transform[] bones = src.bones;
            for (int b = 0; b < skin.Length; b++)
                skin[b] = bones[b]
                    ? bones[b].localToWorldMatrix * bind[b]
                    : Matrix4x4.identity;
            valid = true;
            // A mul of 0.01 or less hides both layers, but positions are still computed for
            // Centroid and Point.
            bodyR.enabled = rimR.enabled = mul > 0.01f;

            for (int i = 0; i < restV.Length; i++)
            {
                BoneWeight weight = w[i];
                Matrix4x4 m0 = skin[weight.boneIndex0], m1 = skin[weight.boneIndex1];
                Vector3 v = m0.MultiplyPoint3x4(restV[i]) * weight.weight0
                    + m1.MultiplyPoint3x4(restV[i]) * weight.weight1;
                Vector3 n = m0.MultiplyVector(restN[i]) * weight.weight0
                    + m1.MultiplyVector(restN[i]) * weight.weight1;
                if (weight.weight2 > 0f)
                {
                    v += skin[weight.boneIndex2].MultiplyPoint3x4(restV[i]) * weight.weight2;
                    n += skin[weight.boneIndex2].MultiplyVector(restN[i]) * weight.weight2;
                }
                if (maneW != null && comb != null && maneW[i] > 0f)
                {
                    Vector3 base_ = Skin(maneBase[i], weight);
                    Vector3 tip_ = Skin(maneTip[i], weight) - base_;
                    float tm = tip_.magnitude;
                    if (tm > 1e-4f)
                    {
                        // The base-to-tip direction turns toward comb by 0.95 times the mane
                        // weight and keeps its length, so w = 1 swings it 95% of the way.
                        v = base_ + Vector3.Slerp(tip_ / tm, comb.Value, 0.95f * maneW[i]) * tm;
                    }
                    if (maxR > 0f)
                    {
                        Vector3 d = v - axisO; float ax = Vector3.Dot(d, axisD);
                        Vector3 radial = d - axisD * ax;
                        float rm = radial.magnitude;
                        // Pulls the distance from the axis line toward maxR, fully once the weight
                        // reaches 0.4. With rm = 3, maxR = 2 and w = 0.2, the blend is 0.5, giving
                        // 2.5.
                        float bm = Mathf.Lerp(rm, Mathf.Min(rm, maxR),
                            Mathf.Clamp01(maneW[i] * 2.5f));
                        if (rm > 1e-4f) v = axisO + axisD * ax + radial * (bm / rm);
                    }
                }
                n.Normalize();
                outV[i] = v; outN[i] = n;
                Vector3 rayDir = cam - v;
                float rayDist = rayDir.magnitude;
                rayDir /= Mathf.Max(0.001f, rayDist);
                // edge is 0 where the surface faces the camera and 1 at the silhouette.
                float edge = 1f - Mathf.Abs(Vector3.Dot(n, rayDir));
                // fade is 0 within 3 units of the camera and 1 beyond 7.
                float fade = Mathf.SmoothStep(0f, 1f, (rayDist - 3f) / 4f);
                // tipGate is 0 while tip^tipPow is 0.1 or less, and 1 from 0.55 up. A tip of 0.325
                // with tipPow 1 gives 0.5 before fade and mul.
                float tipGate = Mathf.SmoothStep(0f, 1f, (Mathf.Pow(tip[i], tipPow) - 0.1f) / 0.45f) * fade;
                tipGate *= mul;
                float M = maneW != null ? maneW[i] : 0f;
                Vector3 lv = restV[i];
                // Noise coordinates come from rest positions, so the pattern stays fixed to the
                // mesh as it moves.
                DragonWaterLook.Shade(n, rayDir, edge, baseAlpha, tipGate, M * 0.55f,
                    lv.x * 3f + lv.z * 2f, lv.y * 3f + lv.z, time, out bc[i], out rc[i]);
                if (M > 0.25f)
                {
                    // Strong mane vertices add a rim glint. graze reaches full at a weight of
                    // 0.75, and sp gates it by time-scrolled Perlin noise between 0.35 and 0.55.
                    float graze = Mathf.Clamp01((M - 0.25f) * 2f) * fade * mul * 0.6f;
                    float sp = Mathf.SmoothStep(0f, 1f, (Mathf.PerlinNoise(lv.x * 4f, lv.y * 4f - time * 2f) - 0.35f) / 0.2f);
                    rc[i] = Color.Lerp(rc[i], Color.white * graze * sp, 0.7f);
                }
            }

            body.vertices = outV; body.normals = outN; body.colors = bc; body.RecalculateBounds();
            // The rim uses the same vertices as the body, so it reuses the body's bounds instead
            // of recomputing them.
            rim.vertices = outV; rim.normals = outN; rim.colors = rc; rim.bounds = body.bounds;
            StormFx.Scroll(bodyR, new Vector2(time * 0.07f, -time * 1.3f), Vector2.one * 2f);
            StormFx.Scroll(rimR, new Vector2(-time * 0.1f, -time * 2f), Vector2.one * 2f);
        }

        public void Dispose()
        {
            if (body) UnityEngine.Object.Destroy(body);
            if (rim) UnityEngine.Object.Destroy(rim);
        }
    }
}
