using System.Collections.Generic;
using UnityEngine;

namespace TobiramaSenju {
    // Tandem Formation visual rig: shared materials and meshes, one per layer.
    public static class TandemLook {
        public static Material tag, dome, glow, flame, ember, smoke, debris, shock, scorch, fuse,
            shockThin, dust;
        public static Mesh thinRing, dustRing;

        // Flat ring between two radii; UV.x carries the angle, UV.y the across-width factor.
        static Mesh RingMesh(float inner, float outer) {
            Mesh m = new Mesh { name = "Tobirama thin ring" };
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            const int n = 96;
            // Runs n + 1 times so the seam gets its own vertex pair; UV.x then reaches 96 / 24 =
            // 4, so the texture repeats four times around the ring.
            for (int i = 0; i <= n; i++) {
                float a = i * Mathf.PI * 2f / n;
                var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                v.Add(d * inner);
                v.Add(d * outer);
                uv.Add(new Vector2(i / 24f, 0f));
                uv.Add(new Vector2(i / 24f, 1f));
                if (i < n) {
                    int k = i * 2;
                    // Two triangles per quad between pair i and pair i + 1; the last pair only
                    // closes the strip.
                    tri.AddRange(new[] { k, k + 1, k + 2, k + 1, k + 3, k + 2 });
                }
            }
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            // Overrides the computed bounds with a fixed box of half-extent 1.1, which covers both
            // rings' outer radii (1 and 1.06) and gives the flat mesh some height.
            m.bounds = new Bounds(Vector3.zero, Vector3.one * 2.2f);
            return m;
        }

        public static void Prepare() {
            tag = new Material(KitVfx.paper) { mainTexture = StormFx.Tex("Tandem/tag.png", TextureWrapMode.Clamp), color = Color.white };
            // The emission properties are only set when the paper shader has them.
            if (tag.HasProperty("_EmColor")) {
                tag.SetColor("_EmColor", new Color(0.42f, 0.38f, 0.3f));
                tag.SetFloat("_EmPower", 1f);
                tag.SetTexture("_EmTex", tag.mainTexture);
            }
            dome = StormFx.Mat(StormFx.Tex("Tandem/firedome.png", TextureWrapMode.Repeat), true, new Color(1f, 0.6f, 0.3f, 0.8f), 1.05f, 3004);
            glow = StormFx.Mat(StormFx.Tex("Tandem/fireglow.png", TextureWrapMode.Clamp), true, new Color(1f, 0.7f, 0.4f, 0.8f), 1.1f, 3005);
            flame = StormFx.Mat(StormFx.Tex("Tandem/fire03.png", TextureWrapMode.Clamp), true, new Color(1f, 0.58f, 0.2f, 0.9f), 1.05f, 3004);
            ember = StormFx.Mat(StormFx.soft, true, new Color(1f, 0.7f, 0.3f, 1f), 3f, 3006);
            fuse = StormFx.Mat(StormFx.soft, true, new Color(1f, 0.75f, 0.35f, 1f), 4f, 3006);
            smoke = StormFx.Mat(FxArt.Masked(StormFx.Tex("Tandem/smoke.png", TextureWrapMode.Clamp)), false,
                new Color(0.12f, 0.11f, 0.1f, 0.9f), 1f, 3006);
            debris = StormFx.Mat(StormFx.Tex("Tandem/debris.png", TextureWrapMode.Clamp), false, new Color(0.25f, 0.18f, 0.12f, 1f), 1f, 3002);
            shock = StormFx.Mat(StormFx.Tex("Tandem/shock.png", TextureWrapMode.Repeat), true, new Color(1f, 0.75f, 0.45f, 1f), 1.6f, 3005);
            scorch = StormFx.Mat(StormFx.scorch, false, new Color(0.09f, 0.07f, 0.06f, 1f), 1f, 2999);
            // Vertical falloff: rises to full at 70% and fades out to the top.
            var ramp = new Texture2D(4, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "Tobirama shock gradient" };
            for (int y = 0; y < 32; y++) {
                float t = y / 31f;
                // Alpha is 0 at row 0, rises to 1 near row 22 (t = 0.7) and returns to 0 at row
                // 31.
                float a = t < 0.7f ? Mathf.SmoothStep(0f, 1f, t / 0.7f) : 1f - Mathf.SmoothStep(0f, 1f, (t - 0.7f) / 0.3f);
                for (int x = 0; x < 4; x++) ramp.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
            ramp.Apply();
            shockThin = StormFx.Mat(ramp, true, new Color(1f, 0.82f, 0.55f, 1f), 1.6f, 3005);
            dust = StormFx.Mat(ramp, false, new Color(0.42f, 0.36f, 0.3f, 0.4f), 1f, 3003);
            thinRing = RingMesh(0.94f, 1f);
            dustRing = RingMesh(0.86f, 1.06f);
        }
    }

    // Pooled fireball rig: dome, inner core and shock ring under one root. The scorch is
    // detached into the world so it is not parented to the ball.
    public class FireballPool {
        public class Ball {
            public GameObject root;
            public MeshRenderer dome, inner, ring;
            public Transform scorchT;
            public MeshRenderer scorch;
            public float born, size, scorchBorn, ringMax, scorchSize;
            public bool active, scorchActive, air, child;
            public Vector3 ground, normal;
        }
        static readonly List<Ball> all = new List<Ball>();
        public static int Live, Peak;

        public static Ball Rent() {
            foreach (var b in all)
                if (!b.active && !b.scorchActive && b.root != null) return b;
            var root = new GameObject("Tobirama pooled fireball");
            Object.DontDestroyOnLoad(root);
            var ball = new Ball { root = root };
            ball.dome = StormFx.Part(root, "Dome", StormFx.sphere, TandemLook.dome);
            ball.inner = StormFx.Part(root, "Core", StormFx.sphere, TandemLook.glow);
            ball.ring = StormFx.Part(root, "Ring", StormFx.ring, TandemLook.shock);
            ball.scorch = StormFx.Part(root, "Scorch", StormFx.quad, TandemLook.scorch);
            ball.scorchT = ball.scorch.transform;
            // Keeps its world pose. Once detached it no longer follows the root's load
            // persistence, so it needs its own DontDestroyOnLoad.
            ball.scorchT.SetParent(null, true);
            Object.DontDestroyOnLoad(ball.scorchT.gameObject);
            all.Add(ball);
            return ball;
        }

        // Grows the pool to n balls up front and parks them inactive.
        public static void Prewarm(int n) {
            var claimed = new List<Ball>();
            // Each rented ball is marked active so the next Rent cannot return it again. Idle balls
            // are rented first, so the loop runs until the pool holds n; n at or below the count
            // does nothing.
            while (all.Count < n) { var b = Rent(); b.active = true; claimed.Add(b); }
            foreach (var b in claimed) {
                b.active = false;
                if (b.root) b.root.SetActive(false);
                if (b.scorchT) b.scorchT.gameObject.SetActive(false);
            }
        }

        // Scene exit: parked rigs must not hand a leaked scorch to the next stage.
        public static void Clear() {
            foreach (var b in all) {
                if (b.root) b.root.SetActive(false);
                if (b.scorchT) b.scorchT.gameObject.SetActive(false);
                b.active = b.scorchActive = false;
            }
        }
    }
}
