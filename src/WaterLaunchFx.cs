/*
 * Plays a one-shot water jet on a spawned effect object. Build attaches the component with its
 * renderers and particle systems. On its first Update the component reads a size and a release
 * time from the EffectComponent's data. Until release it pulls water streams in toward a point
 * above the origin, and at release it fires one burst of drops, foam and mist. Every frame Animate
 * poses and tints all six renderers from the elapsed time alone, so scale and release are the only
 * state it reads. The object destroys itself 2.2 seconds after release.
 */
using RoR2;
using UnityEngine;

namespace TobiramaSenju
{
    // The Water Launch jet: water streams drawn in to a swelling mass, and at its release a burst of
    // drops, a foam ring and mist, an expanding splash ring, a rising water column and a wet decal.
    public class WaterLaunchFx : MonoBehaviour
    {
        public Renderer mass, massRim, ringIn, ringOut, column, decal;
        public ParticleSystem streams, drops, mist, foam;
        private float born, release, scale;
        private bool init, surged;

        /// <summary>
        /// All renderer and particle fields must be set here before the first Update, because
        /// Animate and the emit loops use them without null checks.
        /// </summary>
        public static void Build(GameObject g)
        {
            WaterLaunchFx f = g.AddComponent<WaterLaunchFx>();
            f.mass = StormFx.Part(g, "Mass", StormFx.sphere, SplashLook.mass);
            f.massRim = StormFx.Part(g, "MassRim", StormFx.sphere, SplashLook.massRim);
            f.ringIn = StormFx.Part(g, "Gather", StormFx.ring, SplashLook.ring);
            f.ringOut = StormFx.Part(g, "Splash", StormFx.ring, SplashLook.ring);
            f.column = StormFx.Part(g, "Surge", SplashLook.geyser, SplashLook.column);
            f.decal = StormFx.Part(g, "Wet", StormFx.quad, SplashLook.decal);
            f.streams = StormFx.System(g, "Streams", SplashLook.droplet, 200, -0.1f, true, 0f);
            StormFx.Fade(f.streams, new Color(0.8f, 0.92f, 1f), new Color(0.7f, 0.9f, 1f), 0.6f, 0.5f, 0.55f);
            SplashLook.Cap(f.streams, 0.016f);
            WaterBurstFx.Streak(f.streams, 1.1f, 0.04f);
            f.drops = StormFx.System(g, "Drops", SplashLook.droplet, 120, 1.6f, true, 0f);
            StormFx.Fade(f.drops, new Color(0.8f, 0.92f, 1f), new Color(0.7f, 0.9f, 1f), 0.6f, 0.45f, 0.7f);
            SplashLook.Cap(f.drops, 0.016f);
            WaterBurstFx.Streak(f.drops, 1.1f, 0.04f);
            f.mist = StormFx.System(g, "Mist", SplashLook.mist, 30, -0.04f, false, 0.8f);
            StormFx.Fade(f.mist, Color.white, Color.white, 0.45f, 0.3f, 2f);
            SplashLook.Cap(f.mist, 0.16f);
            f.foam = StormFx.System(g, "Foam", SplashLook.foam, 40, 0.4f, false, 0.6f);
            StormFx.Fade(f.foam, Color.white, Color.white, 0.85f, 0.6f, 1.5f);
            SplashLook.Cap(f.foam, 0.12f);
        }

        /// <summary>
        /// Each enable restarts the timeline and clears init, so the next Update reads the effect
        /// data again and the burst can fire again.
        /// </summary>
        private void OnEnable() { born = Time.time; init = false; surged = false; }

        private void Update()
        {
            if (!init)
            {
                init = true;
                EffectComponent fx = GetComponent<EffectComponent>();
                // The size is floored at 0.3, so a data scale of 0.1 gives 0.3. Without an
                // EffectComponent or its data the size is 1.
                scale = fx && fx.effectData != null ? Mathf.Max(0.3f, fx.effectData.scale) : 1f;
                // When release is missing or not positive it is 0, so the burst fires on the first
                // frame and the streams run only while t < 0.05.
                release = fx && fx.effectData != null && fx.effectData.genericFloat > 0f ? fx.effectData.genericFloat : 0f;
                foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>()) p.Play();
                Animate(0f);
            }
            float t = Time.time - born;
            Vector3 up = Vector3.up;
            Vector3 fwd = transform.forward;
            // The apex sits 1.1 × scale above the origin and is where the inflowing streams aim.
            Vector3 apex = transform.position + up * 1.1f * scale;

            // The streams keep coming 0.05 s past release, so the inflow overlaps the burst.
            if (t < release + 0.05f)
            {
                // This emits about 110 particles per second per unit of scale. At 60 fps, 0.0167 ×
                // 110 ≈ 1.83 rounds up to 2 per frame.
                int count = Mathf.CeilToInt(Time.deltaTime * 110f * scale);
                for (int i = 0; i < count; i++)
                {
                    Vector3 dir = Quaternion.AngleAxis(Random.Range(0f, 360f), up) * fwd;
                    Vector3 origin = transform.position + dir * Random.Range(1.4f, 3.4f) * scale + up * Random.Range(0f, 1.2f) * scale;
                    float life = Random.Range(0.25f, 0.4f);
                    Vector3 target = apex + up * Random.Range(-0.3f, 1.2f) * scale;
                    // From velocity alone, (target − origin) / life would carry a particle onto
                    // its target as its life ends. The Cross(up, dir) term is sideways to dir and
                    // adds a swirl.
                    StormFx.Emit(streams, origin, (target - origin) / life + Vector3.Cross(up, dir) * 2.5f,
                        Random.Range(0.07f, 0.13f) * scale, life, Color.white);
                }
            }

            // The surged flag makes the release burst fire only once per enable.
            if (!surged && t >= release)
            {
                surged = true;
                for (int i = 0; i < 50; i++)
                {
                    Vector3 dir = Quaternion.AngleAxis(Random.Range(0f, 360f), up) * fwd;
                    StormFx.Emit(drops, transform.position + dir * Random.Range(0.3f, 1.4f) * scale + up * Random.Range(0.5f, 2.5f) * scale,
                        (dir * Random.Range(1.5f, 4f) + up * Random.Range(5f, 11f)) * scale,
                        Random.Range(0.1f, 0.2f) * scale, Random.Range(0.6f, 1f), Color.white);
                }
                for (int i = 0; i < 16; i++)
                {
                    // Sixteen steps of 22.5° cover the full 360° evenly, giving the foam ring its
                    // even spacing.
                    Vector3 dir = Quaternion.AngleAxis(i * 22.5f, up) * fwd;
                    StormFx.Emit(foam, transform.position + dir * 1.2f * scale + up * 0.3f, dir * Random.Range(3f, 6f) * scale + up * 1.5f,
                        Random.Range(0.9f, 1.5f) * scale, Random.Range(0.5f, 0.8f), Color.white);
                }
                for (int s = 0; s < 3; s++)
                    StormFx.Emit(mist, transform.position + Random.insideUnitSphere * 1.5f * scale + up * 1.2f * scale,
                        Random.insideUnitSphere * 2f + up * 1.5f, Random.Range(1.6f, 2.4f) * scale, Random.Range(0.5f, 0.8f), new Color(1f, 1f, 1f, 0.45f));
            }

            Animate(t);
            // Destruction comes 0.2 s after the decal has fully faded at release + 2 s.
            if (t > release + 2.2f) Destroy(gameObject);
        }

        private void Animate(float t)
        {
            // k is the common size factor for every part, 72% of the effect's scale.
            float k = scale * 0.72f;
            float fog = SplashLook.CameraFade(transform.position + Vector3.up * 1.5f, 10f, 0.05f);
            // The swell eases from 0 to 1 over the release time. The 0.15 floor avoids dividing by
            // zero when release is 0.
            float swell = StormFx.Ease(t / Mathf.Max(0.15f, release));
            float since = t - release;
            // The drain ramps from 0 to 1 between 0.25 s and 0.85 s after release. It shrinks the
            // mass to 20% of its size and fades it out.
            float drain = Mathf.Clamp01((since - 0.25f) / 0.6f);

            mass.transform.localPosition = Vector3.up * (0.35f + 0.4f * swell) * k;
            mass.transform.localRotation = Quaternion.Euler(0f, t * 260f, 0f);
            // The height bulges for 0.3 s after release. It goes from 0.9 to 1.6 at since = 0.15
            // and back to 0.9 at 0.3.
            mass.transform.localScale = new Vector3(2f, 0.9f + (since > 0f ? 0.7f * Mathf.Sin(Mathf.Clamp01(since / 0.3f) * Mathf.PI) : 0f), 2f)
                * Mathf.Lerp(0.15f, 1f, swell) * (1f - 0.8f * drain) * k;
            massRim.transform.localPosition = mass.transform.localPosition;
            massRim.transform.localRotation = Quaternion.Euler(0f, -t * 200f, 0f);
            // The rim stays 6% larger than the mass, follows its position, and spins the other
            // way.
            massRim.transform.localScale = mass.transform.localScale * 1.06f;
            // mute fades the mass and rim as they drain, and it also applies the camera fade.
            float mute = (1f - drain) * fog;
            StormFx.Tint(mass, new Color(0.22f, 0.5f, 0.95f, 0.8f * mute));
            StormFx.Tint(massRim, new Color(1f, 1f, 1f, 0.95f * mute));
            StormFx.Scroll(mass, new Vector2(t * 0.2f, -t * 1.2f), Vector2.one);
            StormFx.Scroll(massRim, new Vector2(-t * 0.3f, -t * 1.8f), Vector2.one);

            // The gather ring is hidden from 0.1 s after release.
            ringIn.gameObject.SetActive(t < release + 0.1f);
            ringIn.transform.localPosition = Vector3.up * 0.07f;
            ringIn.transform.localRotation = Quaternion.Euler(0f, t * 140f, 0f);
            ringIn.transform.localScale = Vector3.one * Mathf.Lerp(2.4f, 1f, swell) * k;
            StormFx.Tint(ringIn, new Color(0.95f, 0.98f, 1f, 0.65f * Mathf.Clamp01(t / 0.1f) * fog));
            StormFx.Scroll(ringIn, new Vector2(t * 0.6f, 0f), new Vector2(3f, 1f));

            // The splash ring appears 0.2 s after release. Over the next 0.8 s it grows from 1.2
            // to 3.8 times k while fading to clear.
            bool spread = since > 0.2f;
            ringOut.gameObject.SetActive(spread);
            if (spread)
            {
                float lifeT = (since - 0.2f) / 0.8f;
                ringOut.transform.localPosition = Vector3.up * 0.08f;
                ringOut.transform.localScale = Vector3.one * (1.2f + 2.6f * StormFx.Ease(lifeT)) * k;
                StormFx.Tint(ringOut, new Color(1f, 1f, 1f, 0.75f * Mathf.Clamp01(1f - lifeT) * fog));
            }

            // The column is shown from 0.03 s before release until 1 s after it.
            bool watered = since > -0.03f && since < 1f;
            column.gameObject.SetActive(watered);
            if (watered)
            {
                // The rise is full at since = 0.13, because (0.13 + 0.03) / 0.16 = 1.
                float rise = StormFx.Ease((since + 0.03f) / 0.16f);
                float settle = Mathf.Clamp01((since - 0.3f) / 0.6f);
                column.transform.localPosition = Vector3.up * 0.05f;
                // Between 0.3 s and 0.9 s after release the height drops by 85% and the width
                // halves. The +0.01 keeps the height above zero.
                column.transform.localScale = new Vector3(0.55f * (1f - 0.5f * settle), 3.6f * rise * (1f - 0.85f * settle) + 0.01f, 0.55f * (1f - 0.5f * settle)) * k;
                StormFx.Tint(column, new Color(0.65f, 0.88f, 1f, 0.75f * (1f - settle) * fog));
                StormFx.Scroll(column, new Vector2(t * 0.15f, -t * 2.8f), Vector2.one);
            }

            decal.transform.localPosition = Vector3.up * 0.05f;
            decal.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            decal.transform.localScale = Vector3.one * 3.6f * k;
            // The wet mark fades in over 0.3 s and fades out between 1 s and 2 s after release.
            // Unlike the other parts it ignores the camera fade.
            StormFx.Tint(decal, new Color(0.05f, 0.15f, 0.22f, 0.5f * Mathf.Clamp01(t / 0.3f) * (1f - Mathf.Clamp01((since - 1f) / 1f))));
        }
    }
}
