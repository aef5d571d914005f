/*
 * Drives a one-shot water splash: Build attaches this component, creates its child renderers and
 * particle systems, and hides them until the first Update. That first Update reads the effect
 * scale, flattens the facing into a ground-plane forward axis, derives a camera-distance factor
 * and allocates a dynamic disc mesh; it then starts all particle systems and fires one burst.
 * Every later frame Animate rebuilds the wave mesh and drives the rings, ripples and wet decal,
 * while timed windows emit crown sheets, lip spray and mist. Front, Height and Lean are shared by
 * the mesh and the lip spray, so the spray sits on the rendered crest; the object destroys itself
 * after 4.2 seconds.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace TobiramaSenju {
	public class WaterBurstFx : MonoBehaviour {
		public Renderer ringA, ringB, decal, rip1, rip2, rip3, waveR;
		public ParticleSystem drops, splashA, splashB, foamPs, mist, lipSpray;
		/// <summary>
		/// born is the enable time that every phase is timed from; lipAcc carries fractional lip
		/// particles between frames.
		/// </summary>
		float born, scale, lipAcc;
		/// <summary>
		/// Size multiplier for distant cameras, from 1 up to 3; at 36 units it is min(2, 1.6) + 1.4
		/// * 7/90 ≈ 1.71.
		/// </summary>
		float far = 1f;
		bool init, crownDone;
		Vector3 fwd, rightV;
		/// <summary>
		/// The mesh grid has RAD+1 rings of ANG+1 vertices (19 * 73 = 1387); the last column
		/// repeats angle 0 to close the seam.
		/// </summary>
		const int ANG = 72, RAD = 18;
		Mesh waveMesh;
		Vector3[] wv, wn;
		Color[] wc;
		Vector2[] wuv;

		/// <summary>
		/// Front radius tends to WaveR0 + WaveRMax * (1 + WaveDir * cos a); at t = WaveTau straight
		/// ahead it is 1 + 7.5 * 1.6 * 0.632 ≈ 8.58 before wobble.
		/// </summary>
		public const float WaveR0 = 1.0f;
		public const float WaveRMax = 7.5f;
		public const float WaveDir = 0.60f;
		public const float WaveTau = 0.35f;
		public const float CrestH = 1.4f;
		public const float CrestDir = 0.5f;
		public const float CrestU = 0.82f;
		public const float CrestW = 0.16f;
		public const float MoundH = 1.6f;
		public const float MoundT = 0.30f;

		public static void Build(GameObject g) {
			var fx = g.AddComponent<WaterBurstFx>();
			fx.waveR = StormFx.Part(g, "Wave", null, SplashLook.wave);
			fx.ringA = StormFx.Part(g, "Shock", StormFx.ring, SplashLook.ring);
			fx.ringB = StormFx.Part(g, "Foam", StormFx.ring, SplashLook.ring);
			fx.decal = StormFx.Part(g, "Wet", StormFx.quad, SplashLook.decal);
			fx.rip1 = StormFx.Part(g, "Ripple1", SplashLook.ringThin, SplashLook.ring);
			fx.rip2 = StormFx.Part(g, "Ripple2", SplashLook.ringThin, SplashLook.ring);
			fx.rip3 = StormFx.Part(g, "Ripple3", SplashLook.ringThin, SplashLook.ring);
			// The rings, ripples and wave stay inactive until Update needs them; Ring and Ripple
			// toggle their own objects each frame.
			fx.waveR.gameObject.SetActive(false); fx.ringA.gameObject.SetActive(false);
			fx.ringB.gameObject.SetActive(false); fx.rip1.gameObject.SetActive(false);
			fx.rip2.gameObject.SetActive(false); fx.rip3.gameObject.SetActive(false);
			fx.decal.enabled = false;

			fx.drops = StormFx.System(g, "Drops", SplashLook.droplet, 460, 1.8f, true, 0f);
			StormFx.Fade(fx.drops, new Color(0.93f, 0.98f, 1f), new Color(0.70f, 0.90f, 1f), 0.85f, 0.55f, 0.6f);
			SplashLook.Cap(fx.drops, 0.016f); Streak(fx.drops, 1.1f, 0.04f); Streak(fx.drops, 1.1f, 0.03f);
			fx.lipSpray = StormFx.System(g, "LipSpray", SplashLook.droplet, 260, 1.2f, true, 0f);
			StormFx.Fade(fx.lipSpray, Color.white, new Color(0.85f, 0.95f, 1f), 0.95f, 0.6f, 0.8f);
			SplashLook.Cap(fx.lipSpray, 0.040f); Streak(fx.lipSpray, 1.0f, 0.025f);
			fx.splashA = StormFx.System(g, "SplashUp", SplashLook.splashUp, 40, 0.8f, false, 0f);
			StormFx.Fade(fx.splashA, Color.white, new Color(0.85f, 0.95f, 1f), 1f, 0.9f, 1.25f);
			SplashLook.Strip(fx.splashA, 8); SplashLook.Cap(fx.splashA, 0.3f);
			fx.splashB = StormFx.System(g, "SplashCrown", SplashLook.splashCrownSprite, 30, 0.5f, false, 0f);
			StormFx.Fade(fx.splashB, Color.white, new Color(0.85f, 0.95f, 1f), 1f, 0.9f, 1.2f);
			SplashLook.Strip(fx.splashB, 8); SplashLook.Cap(fx.splashB, 0.25f);
			fx.foamPs = StormFx.System(g, "FoamSkim", SplashLook.foam, 90, 0.3f, false, 1.2f);
			StormFx.Fade(fx.foamPs, Color.white, Color.white, 0.32f, 0.22f, 2.2f);
			SplashLook.Cap(fx.foamPs, 0.12f);
			fx.mist = StormFx.System(g, "Mist", SplashLook.mist, 40, -0.05f, false, 0.9f);
			StormFx.Fade(fx.mist, Color.white, Color.white, 0.3f, 0.20f, 2.4f);
			SplashLook.Cap(fx.mist, 0.18f);
		}
		/// <summary>
		/// Sets the renderer's stretch factors and expects a ParticleSystemRenderer on the same
		/// object.
		/// </summary>
		public static void Streak(ParticleSystem ps, float len, float vel) {
			var r = ps.GetComponent<ParticleSystemRenderer>(); r.lengthScale = len; r.velocityScale = vel;
		}
		/// <summary>
		/// Resetting these flags restarts the whole timeline, and the mesh setup runs again on the
		/// next Update.
		/// </summary>
		void OnEnable() { born = Time.time; init = false; crownDone = false; }
		/// <summary>
		/// A Mesh created in code is not freed along with the GameObject, so it is destroyed here.
		/// </summary>
		void OnDestroy() { if (waveMesh) Destroy(waveMesh); }

		void Update() {
			if (!init) {
				init = true;
				var ec = GetComponent<EffectComponent>();
				// Falls back to 9 without effect data; every size divides by 9, so that default
				// gives a factor of 1.
				scale = ec && ec.effectData != null ? Mathf.Max(1f, ec.effectData.scale) : 9f;
				fwd = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
				// A facing close to vertical projects to a near-zero vector, so world forward is
				// used instead.
				if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
				fwd.Normalize(); rightV = Vector3.Cross(Vector3.up, fwd);
				var cam = SplashLook.Cam();
				far = cam ? Mathf.Clamp(Vector3.Distance(cam.transform.position, transform.position) / 18f, 1f, 1.6f) +
					1.4f * Mathf.Clamp01((Vector3.Distance(cam.transform.position, transform.position) - 29f) / 90f) : 1f;
				waveMesh = new Mesh { name = "Tobirama crash wave" };
				waveMesh.MarkDynamic();
				int n = (RAD + 1) * (ANG + 1);
				wv = new Vector3[n]; wn = new Vector3[n]; wc = new Color[n]; wuv = new Vector2[n];
				var idx = new List<int>();
				for (int r = 0; r < RAD; r++)
					for (int a = 0; a < ANG; a++) {
						// Each cell joins ring r to ring r+1 with two triangles; a+1 can reach the
						// seam column ANG, so no wrap is needed.
						int i = r * (ANG + 1) + a;
						int j = i + ANG + 1;
						idx.AddRange(new[] { i, i + 1, j + 1, i, j + 1, j });
					}
				waveMesh.vertices = wv; waveMesh.uv = wuv; waveMesh.colors = wc; waveMesh.triangles = idx.ToArray();
				// Large fixed bounds cover the mesh before its first fill; Wave recalculates them
				// every frame.
				waveMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 60f);
				waveR.GetComponent<MeshFilter>().sharedMesh = waveMesh;
				waveR.gameObject.SetActive(true); decal.enabled = true;
				foreach (var p in GetComponentsInChildren<ParticleSystem>()) p.Play();
				Erupt();
			}
			float t = Time.time - born;
			Animate(t);
			// The crown fires once, on the first frame past 0.12 s.
			if (!crownDone && t > 0.12f) { crownDone = true; Crown(); }
			if (t < 0.75f) Lip(t);
			// Mist emits 7 puffs on every frame inside this 0.30–0.34 s window, so the total
			// depends on frame rate.
			if (t > MoundT && t < 0.34f) Mist();
			if (t > 4.2f) Destroy(gameObject);
		}

		/// <summary>
		/// Smoothstep on x clamped to [0,1]: 0 at or below 0, 1 at or above 1.
		/// </summary>
		static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
		/// <summary>
		/// Angle 0 is local +Z, where cos a = 1 gives the widest reach; the three sines add up to
		/// ±16% wobble.
		/// </summary>
		static float Front(float a, float t) {
			float e = Mathf.Cos(a);
			float r = WaveR0 + WaveRMax * (1f + WaveDir * e) * (1f - Mathf.Exp(-t / WaveTau));
			float wobble = 1f + 0.07f * Mathf.Sin(5f * a + 2f * t)
				+ 0.05f * Mathf.Sin(9f * a - 3f * t + 1f) + 0.04f * Mathf.Sin(14f * a + 5f * t);
			return r * wobble;
		}
		/// <summary>
		/// Sums a Gaussian crest at u = 0.82, a central mound gone by t = 0.3, and a foam hump
		/// peaking at 0.2 when u = 0.5; the crest ramps up over 0.15 s and falls from 0.25 s to 1.0
		/// s.
		/// </summary>
		static float Height(float a, float u, float t) {
			float e = Mathf.Cos(a);
			float envelope = 1f + 0.20f * Mathf.Sin(3f * a + 2f * t) + 0.10f * Mathf.Sin(5f * a - t + 2f);
			float ramp = CrestH * (1f + CrestDir * e) * envelope * Smooth(t / 0.15f) * (1f - Smooth((t - 0.25f) / 0.75f));
			float crest = ramp * Mathf.Exp(-Sq((u - CrestU) / CrestW));
			float mound = MoundH * (1f - Smooth(t / MoundT)) * (1f - u) * (1f - u);
			float foam = 0.2f * (1f - Smooth((t - 0.2f) / 0.4f)) * (1f - u) * u * 4f;
			return crest + mound + foam;
		}
		/// <summary>
		/// Outward shift per unit of height: zero for u below 0.55, 0.9 above 0.95, and growing to
		/// 1.44 times that by t = 0.7.
		/// </summary>
		static float Lean(float u, float t) { return 0.9f * Smooth((u - 0.55f) / 0.4f) * (1f + 0.6f * Smooth((t - 0.2f) / 0.5f)); }
		/// <summary>
		/// sweep fades the whole wave between 0.4 and 0.75 s; edges fades inner rings first; inner
		/// thins the outer rim past u = 0.8.
		/// </summary>
		static float Alpha(float a, float u, float t) {
			float sweep = 1f - Smooth((t - 0.4f) / 0.35f);
			float edges = 1f - Smooth((t - 0.15f) / 0.45f) * (1f - u);
			float inner = 1f - Smooth((u - 0.8f) / 0.2f);
			float cell = 0.85f + 0.15f * Mathf.Sin(4f * a + 2f * t);
			return (0.45f + 0.25f * Smooth((u - 0.30f) / 0.4f)) * inner * cell * sweep * edges;
		}
		static float Sq(float x) { return x * x; }

		void Wave(float t, float camFade) {
			float s = scale / 9f;
			bool on = t < 1.15f;
			// After 1.15 s the wave renderer is hidden and the mesh is no longer updated.
			waveR.enabled = on; if (!on) return;
			var anchor = Vector3.up * 0.05f;
			var camera = SplashLook.Cam();
			// Vertices are in local space, so the camera is brought into local space for facing
			// and distance.
			Vector3 eye = camera ? transform.InverseTransformPoint(camera.transform.position) : Vector3.up * 10f;
			// Distant views widen the wave by 0.4 * (far - 1) but raise its height by the full far
			// factor.
			float amp = s * (1f + 0.4f * (far - 1f)), along = s * far;
			for (int v = 0; v <= RAD; v++) {
				float u = v / (float)RAD;
				for (int a = 0; a <= ANG; a++) {
					float ang = a / (float)ANG * Mathf.PI * 2f;
					int i = v * (ANG + 1) + a;
					var rad = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
					float y = Height(ang, u, t) * along;
					wv[i] = anchor + rad * (Front(ang, t) * u * amp + y * Lean(u, t)) + Vector3.up * y;
					wuv[i] = new Vector2(a / (float)ANG * 4f + t * 0.10f, u * 2.5f - t * 0.9f);
				}
			}
			for (int v = 0; v <= RAD; v++)
				for (int a = 0; a <= ANG; a++) {
					int i = v * (ANG + 1) + a;
					var tu = wv[Mathf.Min(v + 1, RAD) * (ANG + 1) + a] - wv[Mathf.Max(v - 1, 0) * (ANG + 1) + a];
					// Angular neighbours skip the duplicate seam column, so a+1 past ANG wraps to
					// 1 and a-1 below 0 wraps to ANG-1, giving matching normals on both sides of
					// the seam.
					var ta = wv[v * (ANG + 1) + (a + 1 > ANG ? 1 : a + 1)] - wv[v * (ANG + 1) + (a - 1 < 0 ? ANG - 1 : a - 1)];
					var n = Vector3.Cross(ta, tu);
					// The centre ring collapses to one point and yields a zero cross product, so
					// it falls back to up; normals are flipped to point upward.
					if (n.sqrMagnitude < 1e-8f) n = Vector3.up; n.Normalize(); if (n.y < 0f) n = -n; wn[i] = n;
					float u = v / (float)RAD, ang = a / (float)ANG * Mathf.PI * 2f;
					var to = eye - wv[i]; float dist = to.magnitude; to /= Mathf.Max(0.01f, dist);
					// facing is 1 when the surface is seen edge-on; such grazing views are
					// lightened through effFacing.
					float facing = 1f - Mathf.Abs(Vector3.Dot(n, to));
					// Vertices closer than 2.5 units to the camera turn transparent, reaching full
					// alpha by 6.5 units.
					float alpha = Alpha(ang, u, t) * camFade * Mathf.SmoothStep(0f, 1f, (dist - 2.5f) / 4f);
					float effFacing = Mathf.SmoothStep(0f, 1f, (facing - 0.5f) / 0.32f);
					float band = Mathf.PerlinNoise(ang * 5f + t * 1.5f, u * 5f - t * 3.0f);
					// Foam comes from a band around u = 0.7 plus grazing angles, gated by a Perlin
					// noise threshold into patches.
					float foam = Mathf.Clamp01(Mathf.Exp(-Sq((u - 0.7f) / 0.13f)) * 4f * Smooth(t / 0.1f)
						+ Mathf.SmoothStep(0f, 1f, (facing - 0.6f) / 0.26f) * 0.8f)
						* Mathf.SmoothStep(0f, 1f, (band - 0.3f) / 0.12f);
					var view = (to + Vector3.up).normalized;
					float spec = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(n, view)), 24f)
						* Mathf.SmoothStep(0f, 1f, (Mathf.PerlinNoise(ang * 9f - t * 2f, u * 7f + t * 2.5f) - 0.45f) / 0.2f);
					var water = Color.Lerp(new Color(Mathf.Lerp(0.03f, 0.6f, effFacing), Mathf.Lerp(0.17f, 0.9f, effFacing), Mathf.Lerp(0.55f, 1f, effFacing)), Color.white, Mathf.Clamp01(foam + spec));
					// The foam term uses Alpha with u capped at 0.78, so the rim fade does not
					// erase it.
					wc[i] = new Color(water.r, water.g, water.b, Mathf.Clamp01((0.62f + 0.3f * effFacing + 0.3f * spec) * alpha + 0.9f * foam * Alpha(ang, Mathf.Min(u, 0.78f), t) * camFade));
				}
			waveMesh.vertices = wv; waveMesh.normals = wn; waveMesh.colors = wc; waveMesh.uv = wuv;
			waveMesh.RecalculateBounds();
		}
		/// <summary>
		/// Cosine between a heading and fwd: 1 ahead, -1 behind.
		/// </summary>
		float Dir(Vector3 d) { return Vector3.Dot(d, fwd); }
		void Erupt() {
			var up = Vector3.up;
			float s = scale / 9f, gs = Mathf.Sqrt(s);
			for (int i = 0; i < 360; i++) {
				var dir = Quaternion.AngleAxis(Random.Range(0f, 360f), up) * fwd;
				float e = Dir(dir);
				// Speed is 1.5x ahead and 0.5x behind; gs = sqrt(s), so speed grows more slowly
				// than size.
				float v = Random.Range(7f, 20f) * (1f + 0.5f * e) * gs;
				float el = Random.Range(10f, 45f) * Mathf.Deg2Rad;
				StormFx.Emit(drops, transform.position + dir * Random.Range(0.3f, 1.5f) * s + up * Random.Range(0.3f, 1.2f) * s,
					dir * (v * Mathf.Cos(el)) + up * (v * Mathf.Sin(el)),
					Random.Range(0.08f, 0.2f) * s * far, Random.Range(0.8f, 1.4f), Color.white);
			}
			// Thirty foam patches at 12-degree steps with ±5 degrees of jitter cover the full
			// circle.
			for (int i = 0; i < 30; i++) {
				var dir = Quaternion.AngleAxis(i * 12f + Random.Range(-5f, 5f), up) * fwd;
				float e = Dir(dir);
				StormFx.Emit(foamPs, transform.position + dir * Random.Range(1.2f, 2.5f) * s + up * 0.15f,
					dir * Random.Range(9f, 15f) * (1f + 0.45f * e) * s,
					Random.Range(1.2f, 2f) * s, Random.Range(0.6f, 1f), Color.white);
			}
		}
		void Lip(float t) {
			float s = scale / 9f;
			// Emits 220 per second until MoundT, fading out over 0.45 s; at 60 fps that is about
			// 3.67 per frame, giving 3 particles with 0.67 carried over.
			lipAcc += Time.deltaTime * 220f * (1f - Smooth((t - MoundT) / 0.45f));
			var up = Vector3.up;
			while (lipAcc >= 1f) {
				lipAcc -= 1f;
				float a = Random.Range(0f, Mathf.PI * 2f);
				var r = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
				var dir = transform.TransformDirection(r); float e = Mathf.Cos(a);
				// Same radius and height scaling as the wave vertices at u = CrestU, so spawns
				// land on the rendered crest.
				float radius = Front(a, t) * CrestU * s * (1f + 0.4f * (far - 1f));
				float yy = Height(a, CrestU, t) * s * far;
				StormFx.Emit(lipSpray,
					transform.position + dir * (radius + yy * Lean(CrestU, t)) + up * yy,
					dir * Random.Range(4f, 9f) * (1f + 0.4f * e) + up * Random.Range(2.5f, 6f),
					Random.Range(0.05f, 0.12f) * s * far, Random.Range(0.45f, 0.8f), Color.white);
			}
		}
		void Crown() {
			var up = Vector3.up;
			float s = scale / 9f;
			for (int i = 0; i < 8; i++) {
				var dir = Quaternion.AngleAxis(i * 45f + Random.Range(-14f, 14f), up) * fwd;
				float a = Dir(dir);
				// The unwobbled front at the 0.12 s trigger time, times CrestU; straight ahead
				// with s = 1: (1 + 7.5 * 1.6 * 0.29) * 0.82 ≈ 3.67.
				float rr = (WaveR0 + WaveRMax * (1f + WaveDir * a) * (1f - Mathf.Exp(-0.12f / WaveTau))) * CrestU * s;
				float hh = Random.Range(1.8f, 2.8f) * (1f + 0.25f * a) * s;
				SplashLook.EmitUpright(splashB, transform.position + dir * rr + up * (0.2f + hh * 0.3f),
					dir * (9f * (1f + 0.45f * a)) * Mathf.Sqrt(s) + up * 2.5f, hh, Random.Range(0.4f, 0.5f),
					new Color(0.72f, 0.88f, 1f, 0.45f));
			}
		}
		void Mist() {
			var up = Vector3.up;
			float s = scale / 9f;
			for (int i = 0; i < 7; i++) {
				// The seven headings are 36 degrees apart from fwd, each jittered by ±16 degrees.
				var dir = Quaternion.AngleAxis(i * 36f + Random.Range(-16f, 16f), up) * fwd;
				float a = Dir(dir);
				StormFx.Emit(mist, transform.position + dir * Random.Range(2f, 7f) * (1f + 0.3f * a) * s + up * Random.Range(0.2f, 2.4f) * s,
					dir * Random.Range(1f, 3.5f) + up * Random.Range(0.3f, 1.4f),
					Random.Range(1.6f, 4.6f) * s, Random.Range(0.7f, 2.1f), new Color(1f, 1f, 1f, Random.Range(0.5f, 1f)));
			}
		}
		void Animate(float t) {
			float s = scale / 9f;
			// The same fade factor scales the alpha of the wave, rings and ripples.
			float camFade = SplashLook.CameraFade(transform.position + Vector3.up * 2f, 12f, 0.3f);
			Wave(t, camFade);
			// Ring radius uses the front growth without directional bias or wobble.
			float r = (WaveR0 + WaveRMax * (1f - Mathf.Exp(-t / WaveTau))) * s;
			Ring(ringA, t, 0f, life: 0.8f, alpha: .5f, camFade: camFade, radius: r * 1.02f);
			Ring(ringB, t, 0.08f, life: .9f, alpha: .35f, camFade: camFade, radius: r * .92f);
			Ripple(rip1, t, .45f, 1.1f, camFade);
			Ripple(rip2, t, .7f, 1.2f, camFade);
			Ripple(rip3, t, .95f, 1.3f, camFade);
			// The decal stays fully wet until 2.4 s and is dry by 4.0 s, before the 4.2 s destroy;
			// its alpha also ramps in over the first 0.25 s.
			float wet = 1f - Mathf.Clamp01((t - 2.4f) / 1.6f);
			decal.transform.localPosition = Vector3.up * 0.05f;
			decal.transform.localRotation = Quaternion.Euler(90, 0, 0); decal.transform.localScale = Vector3.one * scale * 2f;
			StormFx.Tint(decal, new Color(0.05f, 0.15f, 0.22f, .55f * wet * Mathf.Clamp01(t / 0.25f)));
		}
		/// <summary>
		/// x is normalized life after the delay; the ring is shown only while x is strictly between
		/// 0 and 1, fading linearly and spinning 30 degrees per second.
		/// </summary>
		void Ring(Renderer r, float t, float delay, float life, float alpha, float camFade, float radius) {
			float x = (t - delay) / life;
			r.gameObject.SetActive(x > 0 && x < 1); if (x <= 0 || x >= 1) return;
			r.transform.localPosition = Vector3.up * .1f;
			r.transform.localRotation = Quaternion.Euler(0, t * 30, 0);
			r.transform.localScale = Vector3.one * Mathf.Max(0.5f, radius);
			StormFx.Tint(r, new Color(.78f, .94f, 1f, alpha * (1f - x) * camFade));
			StormFx.Scroll(r, new Vector2(t * 0.3f, 0), new Vector2(4, 1));
		}
		void Ripple(Renderer r, float t, float start, float life, float camFade) {
			float x = (t - start) / life;
			r.gameObject.SetActive(x > 0 && x < 1); if (x <= 0 || x >= 1) return;
			r.transform.localPosition = Vector3.up * .06f; r.transform.localRotation = Quaternion.identity;
			// Grows from 1.5 to scale * 1.5 (13.5 at scale 9) along StormFx.Ease, while alpha
			// falls off quadratically.
			r.transform.localScale = Vector3.one * Mathf.Lerp(1.5f, scale * 1.5f, StormFx.Ease(x));
			StormFx.Tint(r, new Color(.75f, .92f, 1f, .28f * (1f - x) * (1f - x) * camFade));
			StormFx.Scroll(r, new Vector2(0, 0), new Vector2(6, 1));
		}
	}
}
