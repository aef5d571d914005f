/*
 * Animates a water dragon that rises from the ground behind a moving projectile, hovers over it
 * with a sway, lunges and jaw snaps, then dives into an impact point and drains away. Feed
 * supplies the projectile's position; the first LateUpdate after a Feed calls Begin, and from then
 * on each frame moves the head, appends it to a trail of points with running arc lengths, and
 * places the rig's bone chain and a 32-ring tube mesh by sampling that trail backwards from the
 * head. Crash switches the head to a fixed dive and pushes the trail's sample window past its end
 * via advance. The object destroys itself once advance passes 25 m.
 */
using RoR2; using UnityEngine; using System; using System.Collections.Generic;
namespace TobiramaSenju {
  public class DragonBody : MonoBehaviour {
    /// <summary>
    /// LookRotation(down, forward) sends local forward to world down and local up to world forward,
    /// so composing a look rotation with this makes the rig's local up axis point along the look or
    /// tangent direction.
    /// </summary>
    static readonly Quaternion RigToForward = Quaternion.LookRotation(Vector3.down, Vector3.forward);
    /// <summary>
    /// One block shared by every instance; FadeRenderer fills it from each renderer in turn before
    /// writing it back, so no per-call allocation is needed.
    /// </summary>
    static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    WaterSkin headSkin, beardSkin;
    DragonRig.Built rig;
    /// <summary>
    /// Trail of head positions, kept in step with arc: arc[i] is the distance along the trail from
    /// path[0] to path[i], so arc never decreases and Sample can binary-search it.
    /// </summary>
    readonly List<Vector3> path = new List<Vector3>();
    readonly List<float> arc = new List<float>();
    Transform tubeT;
    Mesh bodyMesh, rimMesh;
    MeshRenderer bodyR, rimR;
    ParticleSystem spray;
    /// <summary>
    /// Each ring has Sides + 1 vertices; the last duplicates the first so the seam gets its own UV,
    /// with u running 0 to 2 around.
    /// </summary>
    const int Rings = 32, Sides = 14;
    /// <summary>
    /// Both meshes share the vertex and normal arrays; bc holds body colours and rc rim colours.
    /// BuildTube allocates all four on its first call.
    /// </summary>
    Vector3[] bv, bn; Color[] bc, rc;
    /// <summary>
    /// Size multiplier that grows with camera distance; it scales the rig, the tube radius, the
    /// thrash offset and spray placement.
    /// </summary>
    float grow = 1f;
    Vector3 origin, forward, right;
    Vector3 source, sourceTop, shoulder;
    Vector3 lastHead, headDir;
    /// <summary>
    /// Clamped to 20-60 m/s while flying; after Crash it stays fixed and sets how fast advance
    /// grows.
    /// </summary>
    float lastSpeed = 34f;
    float emerge = 1f;
    Vector3 proj, projFwd;
    /// <summary>
    /// Time base for t; Awake sets it and Begin resets it, so t counts from the start of the dash.
    /// </summary>
    float born = -1f; float sprayAcc;
    bool begun, fed, crashed, done;
    string clipName;
    Vector3 crashFrom, crashPoint, comb;
    /// <summary>
    /// advance is how far the body is pushed past the trail's end after Crash; the rest of the
    /// fields on this line hold the crash timing and the spray carry.
    /// </summary>
    float crashAt, advance, pourAcc;
    float diveTime = 0.12f;

    /// <summary>
    /// Rise is the emerge phase in seconds: HeadAt curves in during it and UpdateDash and TryCommit
    /// wait for it to end. MinCamDist is the closest the head may come to the camera; NoseDown only
    /// tilts the root pitch.
    /// </summary>
    public const float SwayA = 1.5f, SwayW = 8.5f, SwayV = 0.5f, SwayFade = 0.5f, Rise = 0.4f, MinCamDist = 6.5f, NoseDown = 0f;
    public const float HuntA1 = 0.9f, HuntW1 = 2.1f, HuntA2 = 0.35f, HuntW2 = 3.7f, HuntV = 0.35f, HuntWV = 1.7f;
    /// <summary>
    /// MaxPitch limits the look pitch in degrees; ThrashA scales the lash offset in Thrash.
    /// </summary>
    public const float MaxPitch = 50f, ThrashA = 2.4f;
    float ph1, ph2, ph3, ph4, seed, nextLash;
    /// <summary>
    /// Up to four lashes run at once; a slot is free while its lashAmp is zero.
    /// </summary>
    const int MaxLash = 4;
    readonly float[] lashT0 = new float[MaxLash];
    readonly float[] lashAmp = new float[MaxLash];
    readonly Vector2[] lashDir = new Vector2[MaxLash];
    /// <summary>
    /// Per-ring position, tangent and arc coordinate from the last BuildTube; null until it first
    /// runs, which the spray methods check for.
    /// </summary>
    Vector3[] ringP, ringT; float[] ringS;
    /// <summary>
    /// prevYaw is NaN until the first frame, so the first yaw-rate calculation is skipped.
    /// </summary>
    float prevYaw = float.NaN, yawRate, prevYawRate, logRoll, logPitch; int yawFlips;
    int clamps; float minCam, latMax;

    /// <summary>
    /// Jaw openings in degrees: resting, the peak of a snap, and the crash gape.
    /// </summary>
    public const float JawRest = 8f, JawBite = 25f, JawImpact = 30f;
    /// <summary>
    /// Body radius profile for Radius: NeckR at the head end, PeakR at fraction PeakU along the
    /// body.
    /// </summary>
    public const float NeckR = 0.6f, PeakR = 0.72f, PeakU = 0.06f;
    int jaw = -1; Quaternion jawRest = Quaternion.identity; Vector3 jawAxis = Vector3.right;
    /// <summary>
    /// jawRestOpen is how far the bind pose already gapes; jawTipI is the head-mesh vertex taken as
    /// the jaw tip, or -1.
    /// </summary>
    float jawClipMax, logJaw, jawRestOpen, logJawMeasured = -1f; int jawTipI = -1, jawChecks; bool jawFlipped;
    int lashCount; float logNeckR, logMaxR, logMaxU, logThrashTail;
    Vector3 logPrev; bool logHas;

    void Awake() {
      // The rig must exist before the skins below, which take its head and beard renderers.
      rig = DragonRig.Build(transform);
      var water = new GameObject("WaterBody"); water.transform.SetParent(transform, false);
      tubeT = water.transform;
      bodyMesh = TubeMesh(); rimMesh = TubeMesh();
      // The tube vertices are rewritten every frame, so both meshes are marked dynamic.
      bodyMesh.MarkDynamic(); rimMesh.MarkDynamic();
      bodyR = StormFx.Part(water, "Body", bodyMesh, DragonRig.tubeBody);
      rimR = StormFx.Part(water, "Rim", rimMesh, DragonRig.tubeRim);
      headSkin = new WaterSkin(water.transform, "WaterHead", rig.headR, DragonRig.headMesh, DragonRig.headSmooth,
        DragonRig.headTip, 0.85f, DragonRig.headManeW, DragonRig.headManeBase, DragonRig.headManeTip);
      beardSkin = new WaterSkin(water.transform, "WaterWhiskers", rig.beardR, DragonRig.beardMesh, DragonRig.beardSmooth,
        DragonRig.beardTip, 0.7f, null, null, null);
      spray = StormFx.System(gameObject, "Spray", SplashLook.droplet, 220, 1.4f, true);
      StormFx.Fade(spray, new Color(0.8f, 0.92f, 1f), new Color(0.65f, 0.88f, 1f), 0.6f, 0.45f, 0.5f);
      var sr = spray.GetComponent<ParticleSystemRenderer>();
      sr.renderMode = ParticleSystemRenderMode.Stretch; sr.velocityScale = 0.05f; sr.lengthScale = 1.3f; sr.maxParticleSize = 0.018f;
      ph1 = UnityEngine.Random.Range(0f, 6.28f); ph2 = UnityEngine.Random.Range(0f, 6.28f);
      ph3 = UnityEngine.Random.Range(0f, 6.28f); ph4 = UnityEngine.Random.Range(0f, 6.28f);
      seed = UnityEngine.Random.Range(0f, 100f);
      // The first tail lash comes 0.35-0.6 s in; UpdateLashes still holds them off until t reaches
      // 0.5.
      nextLash = UnityEngine.Random.Range(0.35f, 0.6f);
      born = Time.time;
      // one of the dragon's two bite clips, picked at random
      clipName = UnityEngine.Random.value < 0.5f ? "blt01" : "blt02";
      // The jaw bone is the first bone whose name ends in "_joe00"; -1 when there are no bones or
      // no match, which turns off all jaw code.
      jaw = rig.bones == null ? -1 : Array.FindIndex(rig.bones, b => b && b.name.EndsWith("_joe00"));
      if (jaw >= 0) jawRest = rig.bones[jaw].localRotation;
      if (rig.anim && rig.anim[clipName]) {
        rig.anim[clipName].speed = 1.2f; rig.anim.Play(clipName);
        if (jaw >= 0) {
          // find how far the clip moves the jaw and about which axis, so DriveJaw can play it back
          var a = rig.anim[clipName]; float peakA = 0f;
          // Samples the clip at 16 evenly spaced times, measuring the jaw's rotation relative to
          // rest. Angles above 180 are wrapped negative, and the axis is flipped by the angle's
          // sign so positive turns about jawAxis always follow the clip. Example: a sample of -20
          // degrees about +x stores axis -x, peakA -20 and so jawClipMax 20. Axes shorter than the
          // 0.5 square length are skipped.
          for (int k = 0; k < 16; k++) {
            a.time = k / 16f * a.length; rig.anim.Sample();
            Quaternion off = Quaternion.Inverse(jawRest) * rig.bones[jaw].localRotation;
            off.ToAngleAxis(out float ang, out Vector3 axis); if (ang > 180f) ang -= 360f;
            if (Mathf.Abs(ang) > Mathf.Abs(peakA) && axis.sqrMagnitude > 0.5f) { peakA = ang; jawAxis = axis * Mathf.Sign(ang); }
          }
          // Rewinds the clip so sampling leaves it at its start.
          a.time = 0f; jawClipMax = Mathf.Abs(peakA);
        }
      }
      // Runs after the jaw search because it needs the jaw index; it also sets jawTipI for
      // MeasureJaw.
      jawRestOpen = JawRestOpening();
      if (KitTuning.Verbose != null && KitTuning.Verbose.Value)
        Kit.Log($"DRAGON_JAW bone={jaw} clipMax={jawClipMax:0} restOpen={jawRestOpen:0.0} axis={jawAxis:F2}");
      spray.Clear(); spray.Play();
    }
    /// <summary>
    /// Meshes made with new Mesh are not freed with the GameObject, so both are destroyed here.
    /// </summary>
    void OnDestroy() { headSkin?.Dispose(); beardSkin?.Dispose(); if (bodyMesh) Destroy(bodyMesh); if (rimMesh) Destroy(rimMesh); }

    // no spray right at the camera; it fades in between 4 and 8 m
    void Spray(Vector3 p, Vector3 v, float size, float life, Color ignored) {
      // With no camera the distance is taken as 99, which gives full alpha.
      var cam = Cam(); float d = cam ? Vector3.Distance(cam.transform.position, p) : 99f;
      if (d < 4f) return;
      // Example: a droplet 6 m from the camera gets fade 0.5, so alpha 0.25. The colour argument
      // is not used.
      float fade = Mathf.Clamp01((d - 4f) / 4f);
      StormFx.Emit(spray, p, v, size * 0.6f, life, new Color(0.78f, 0.9f, 1f, 0.5f * fade));
    }

    /// <summary>
    /// Builds only the fixed topology and UVs; the vertex and colour arrays start zeroed and
    /// BuildTube fills them each frame.
    /// </summary>
    Mesh TubeMesh() {
      var m = new Mesh();
      // 32 rings of 15 vertices gives 480 vertices.
      int n = Rings * (Sides + 1);
      m.vertices = new Vector3[n]; m.colors = new Color[n];
      var uv = new Vector2[n];
      for (int r = 0; r < Rings; r++) for (int s = 0; s <= Sides; s++) uv[r * (Sides + 1) + s] = new Vector2(s / (float)Sides * 2f, r / (float)(Rings - 1) * 4.5f);
      m.uv = uv;
      var tris = new List<int>();
      // Two triangles per quad between neighbouring rings: 31 x 14 x 2 = 868 triangles.
      for (int r = 0; r < Rings - 1; r++) for (int s = 0; s < Sides; s++) {
        int a = r * (Sides + 1) + s, b = a + Sides + 1;
        tris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
      }
      m.triangles = tris.ToArray();
      // Wide fixed bounds until BuildTube recalculates them.
      m.bounds = new Bounds(Vector3.zero, Vector3.one * 200f);
      return m;
    }

    // the projectile position arrives in steps; estimate its velocity from successive updates,
    // extrapolate to where it is now and ease towards that, snapping if the error grows past 3 m
    Vector3 feedRaw, feedVel; float feedAt = -1f;
    /// <summary>
    /// Also sets fed, which lets LateUpdate start the dash.
    /// </summary>
    public void Feed(Vector3 pos, Vector3 fwd) {
      projFwd = fwd; fed = true;
      // The first call seeds the raw sample and the smoothed position with no velocity yet.
      if (feedAt < 0) { feedRaw = pos; feedAt = Time.time; proj = pos; return; }
      // A new velocity is taken only when the position has moved more than 1 mm. The time step is
      // floored at half a fixed step so two quick updates can't give a huge speed, and speeds of
      // 120 m/s or more are dropped, keeping the old estimate.
      if ((pos - feedRaw).sqrMagnitude > 1e-6f) {
        float dt = Mathf.Max(Time.time - feedAt, Time.fixedDeltaTime * 0.5f);
        var v = (pos - feedRaw) / dt; if (v.magnitude < 120f) feedVel = v;
        feedRaw = pos; feedAt = Time.time;
      }
      // Extrapolates from the last real sample by at most 1.2 fixed steps, so a stalled feed
      // doesn't run the prediction away.
      var predicted = feedRaw + feedVel * Mathf.Min(Time.time - feedAt, Time.fixedDeltaTime * 1.2f);
      float dtd = Time.deltaTime;
      proj += feedVel * dtd;
      // Exponential ease at rate 18 per second; at 60 fps that moves 1 - e^-0.3, about 26%, of the
      // way each call.
      proj = Vector3.Lerp(proj, predicted, 1f - Mathf.Exp(-dtd * 18f));
      // 9 is the squared 3 m snap distance.
      if ((proj - predicted).sqrMagnitude > 9f) proj = predicted;
    }

    // the burst: the head dives to the impact point and the tube pours in after it
    public void Crash(Vector3 at) {
      // Only the first crash counts; later calls do nothing.
      if (crashed || done) return;
      // A crash before the first LateUpdate begins the dash here, so the dive starts from the
      // rise rather than the world origin; without any Feed there is nothing to draw.
      if (!begun) { if (!fed) { Destroy(gameObject); return; } Begin(); }
      // crashFrom is the head's last drawn spot, so the dive starts where the head was shown.
      crashed = true; crashAt = Time.time; crashFrom = lastHead; advance = 0f;
      var heading = headDir.sqrMagnitude > 0.01f ? headDir : forward;
      // Default landing is 1.2 m past the impact along the heading, used when the casts below find
      // nothing.
      Vector3 point = at + heading * 1.2f;
      // A near-vertical heading can't find walls, so the start direction is cast instead.
      var castDir = Vector3.ProjectOnPlane(heading, Vector3.up).sqrMagnitude > 0.01f ? heading : forward;
      // a wall just ahead takes the dive; otherwise it lands on the ground below the impact
      if (Physics.SphereCast(at, 0.4f, castDir, out var wallHit, 3f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && wallHit.normal.y <= 0.55f)
        point = wallHit.point + wallHit.normal * 0.4f;
      else if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out var ground, 41f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        point = ground.point + Vector3.up * 0.35f + Vector3.ProjectOnPlane(heading, Vector3.up).normalized * 0.8f;
      // a recent slam nearby that didn't hit a wall decides where the water pours in
      string reason = "local";
      // A slam that RecentSlam reports with 25 overrides both cast results unless its reason
      // starts with "wall"; "large" uses the slam point directly, others move it 1.2 m along the
      // slam direction.
      if (ReliableWaterFlight.RecentSlam(at, 25f, out var slam) && !slam.reason.StartsWith("wall")) {
        var dir = slam.dir.sqrMagnitude > 0.01f ? slam.dir.normalized : Vector3.ProjectOnPlane(heading, Vector3.up).normalized;
        point = slam.reason.StartsWith("large") ? slam.point + Vector3.up * 0.35f : slam.point + Vector3.up * 0.35f + dir * 1.2f;
        reason = slam.reason;
      }
      if (KitTuning.Verbose != null && KitTuning.Verbose.Value) {
        // Height of the head above ground for the log, or -1 when nothing is within 60 m.
        float headHeight = Physics.Raycast(lastHead, Vector3.down, out var below, 60f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? lastHead.y - below.point.y : -1f;
        Kit.Log($"DRAGON_SLAM id={GetInstanceID()} reason={reason} head={lastHead:F1} headHeight={headHeight:0.00} point={point:F1} headToPoint={Vector3.Distance(lastHead, point):0.0} pointToBurst={(reason == "local" ? -1f : Vector3.Distance(point, slam.center)):0.0} diveDown={lastHead.y - point.y:0.0}");
      }
      crashPoint = point;
      // a committed dive is already close, so it finishes fast; otherwise the dive takes 0.16-0.4 s
      diveTime = commit ? Mathf.Clamp(Vector3.Distance(crashFrom, crashPoint) / 70f, 0.04f, 0.12f) : Mathf.Clamp(Vector3.Distance(crashFrom, crashPoint) / 50f, 0.16f, 0.4f);
      Kit.Log($"DRAGON_CRASH id={GetInstanceID()} at={at:F1} point={point:F1} clamps={clamps} minCamDist={minCam:0.0} lateralMax={latMax:0.00} snaps={snapCount} snapMean={(snapCount > 0 ? snapSum / snapCount : 0f):0.0} snapMin={(snapCount > 0 ? snapMinDeg : 0f):0.0} snapMax={snapMaxDeg:0.0} lunges={lungeCount} cracks={lashCount}");
    }

    // ---- the dash: the water rises from the ground behind the projectile and then follows it ----

    void Begin() {
      begun = true;
      // origin stays fixed for the whole dash; it is the base for the lateral-offset logs.
      origin = proj;
      // start off in the projectile's own direction
      forward = projFwd;
      // Falls back to world forward when the fired direction is nearly vertical; right is then the
      // horizontal perpendicular.
      var flat = Vector3.ProjectOnPlane(forward, Vector3.up); if (flat.sqrMagnitude < 0.01f) flat = Vector3.forward; flat.Normalize();
      right = Vector3.Cross(Vector3.up, flat);
      // Without ground within 3.5 m below, the source sits 1.1 m under the projectile.
      Vector3 sp = origin - Vector3.up * 1.1f;
      if (Physics.Raycast(origin + Vector3.up * 0.5f, Vector3.down, out var rh, 4f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) sp = rh.point;
      source = WaterDragonCast.SourcePoint(origin, sp, flat);
      // control points that make it rise hard off the ground before bending forward
      sourceTop = source + Vector3.up * 2.4f + flat * 2.6f;
      shoulder = sp + Vector3.up * 3.6f + flat * 4f + right * 1.2f;
      // Seeds the trail with three points so Sample always has a first segment. The first two are
      // 1.4 m apart vertically, giving arcs 0, 1.4 and 1.4 plus the distance to sourceTop.
      path.Add(source - Vector3.up * 0.6f); path.Add(source + Vector3.up * 0.8f); path.Add(sourceTop);
      arc.Add(0f); arc.Add(1.4f); arc.Add(1.4f + Vector3.Distance(path[1], path[2]));
      // The head starts at sourceTop facing the shoulder control point, which matches the start of
      // HeadAt's rise curve.
      lastHead = sourceTop; headDir = (shoulder - sourceTop).normalized;
      clamps = 0; minCam = 999f; latMax = 0f;
      born = Time.time;
    }

    /// <summary>
    /// Quadratic Bezier: a at u=0, c at u=1, pulled towards b in between.
    /// </summary>
    static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, float u) { float v = 1 - u; return v * v * a + 2 * v * u * b + u * u * c; }

    // The projectile's direction: its measured velocity, else the fired direction, else the start direction.
    // ProjFlat squashes it flat; ProjSlope keeps the vertical, clamped so it can't point steeply up or down.
    Vector3 ProjDir() => feedVel.sqrMagnitude > 1f ? feedVel.normalized : (projFwd.sqrMagnitude > 0.01f ? projFwd.normalized : forward);
    Vector3 ProjFlat() { var f = Vector3.ProjectOnPlane(ProjDir(), Vector3.up); return f.sqrMagnitude > 0.01f ? f.normalized : forward; }
    Vector3 ProjSlope() { var f = ProjDir(); f.y = Mathf.Clamp(f.y, -0.6f, 0.6f); return f.normalized; }
    /// <summary>
    /// The speed is clamped so the lead window and lunge distances stay sensible when the estimate
    /// is zero or spikes.
    /// </summary>
    float ProjSpeed() => Mathf.Clamp(feedVel.magnitude, 20f, 80f);

    // where the head sits relative to the projectile. Once it's close to something worth hitting it
    // commits a dive at it (below).
    public const float HoverAboveProj = 1.6f;
    Vector2 dashFrom, dashTo, dashH;
    /// <summary>
    /// offL is the sideways offset in metres and fwdOff the lunge offset along ProjSlope; the snap
    /// counters only feed the crash log.
    /// </summary>
    float offL, offV, fwdOff, swayPh, prevOffL; int snapCount, lungeCount; float snapSum, snapMaxDeg, snapMinDeg = 999f;

    public const float SwayAmp = 0.6f, SwayPeriodMin = 0.75f, SwayPeriodMax = 0.9f, LungeMul = 1.4f, LungeDur = 0.15f;
    float swayW = 8f;   // current sway angular speed; picked anew each cycle
    /// <summary>
    /// -1 means not scheduled yet; lungeT0 starts at -9 so no lunge window is open at first.
    /// </summary>
    float nextBite = -1f, nextLunge = -1f, snapT0 = -1f, lungeT0 = -9f, lastLunge = -9f;

    // The head sways side to side above the projectile with a slightly random period. Now and then
    // it lunges forward (with a burst of spray), and in between it snaps its jaw.
    void UpdateDash(float t, float dt) {
      if (crashed) return;                        // Crash() has taken over the motion
      if (t < Rise) return;                       // emerge upward for the first beat
      // Clamped 20-80 m/s, so lunge distances below always have a usable speed.
      float fwdSpeed = ProjSpeed();
      float ease = Mathf.SmoothStep(0f, 1f, (t - Rise) / 0.3f);   // ease the sway in after the rise
      // The first call after the rise schedules the first lunge at 0.15-0.3 s, the first bite at
      // 0.4-0.6 s and a random sway phase.
      if (nextLunge < 0f) { nextLunge = t + UnityEngine.Random.Range(0.15f, 0.3f); nextBite = t + UnityEngine.Random.Range(0.4f, 0.6f); swayPh = UnityEngine.Random.Range(0f, 6.28f); }
      swayPh += swayW * dt;
      // Each full cycle picks a new period of 0.75-0.9 s, so swayW is about 7.0-8.4 rad/s.
      if (swayPh > 2f * Mathf.PI) { swayPh -= 2f * Mathf.PI; swayW = 2f * Mathf.PI / UnityEngine.Random.Range(SwayPeriodMin, SwayPeriodMax); }
      // The amplitude wanders between 0.3 and 0.6 m.
      float swayAmp = SwayAmp * (0.75f + 0.25f * Mathf.Sin(t * 1.3f + seed));
      prevOffL = offL;
      offL = swayAmp * Mathf.Sin(swayPh) * ease;   // sine = zero-velocity pass at each end of the run
      offV = 0f;
      // A lunge wins over a bite on the same frame; it also starts a jaw snap and pushes the next
      // bite back.
      if (t >= nextLunge) {
        lungeT0 = t; lastLunge = t; lungeCount++;
        nextLunge = t + UnityEngine.Random.Range(0.55f, 1.1f);
        snapT0 = t; nextBite = t + UnityEngine.Random.Range(0.3f, 0.45f);
        LungeSpray();
        if (KitTuning.Verbose != null && KitTuning.Verbose.Value)
          Kit.Log($"DRAGON_LUNGE id={GetInstanceID()} t={t:0.000} n={lungeCount}");
      } else if (t >= nextBite) {
        snapT0 = t; snapCount++;
        nextBite = t + UnityEngine.Random.Range(0.45f, 0.8f);
      }
      // For LungeDur the head gains 0.4 x speed; at 50 m/s that is 20 m/s for 0.15 s, 3 m. It then
      // returns at 0.14 x speed, 7 m/s, so about 0.43 s.
      if (t >= lungeT0 && t < lungeT0 + LungeDur)
        fwdOff += (LungeMul - 1f) * fwdSpeed * dt;
      else
        fwdOff = Mathf.MoveTowards(fwdOff, 0f, 0.14f * fwdSpeed * dt);
    }

    // a committed dive at a fixed point
    bool commit; float commitT0, commitDur; Vector3 commitFrom, commitPoint; string commitWhy;

    // Decide when to stop following the projectile and dive: at a large enemy just ahead, at a wall in
    // the way, or at the spot where the projectile's life runs out.
    void TryCommit(float t) {
      float sp = ProjSpeed();
      Vector3 fwd = ProjFlat();
      // Example: at 50 m/s the window is 11 m.
      float window = sp * 0.22f;                                  // ~0.22 s lead, never a fixed distance
      // a large enemy ahead: aim the dive at the ground under it
      foreach (var b in CharacterBody.readOnlyInstancesList) {
        // Dead or missing bodies and the player team are skipped, and only bodies IsLarge accepts.
        if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
        if (b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Player) continue;
        if (!ReliableWaterFlight.IsLarge(b, out _)) continue;
        var toIt = b.corePosition - proj;
        float along = Vector3.Dot(toIt, fwd);
        var across = toIt - fwd * along; across.y = 0f;
        // along is measured to the core; taking off the radius and 1.7 m makes the gap measure to
        // the surface plus a margin.
        float gap = along - b.radius - 1.7f;                      // distance to its surface, not its centre
        // Rejects bodies behind, beyond the window, or off the line horizontally by more than 1.7
        // m plus their radius.
        if (along < 0f || gap > window || across.magnitude > 1.7f + b.radius) continue;
        var ground = b.footPosition;
        Vector3 gp = Physics.Raycast(ground + Vector3.up * 1.5f, Vector3.down, out var gh, 4f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? gh.point : ground;
        // The first body in list order that passes wins, not the nearest. Duration example: gap 5
        // m at 50 m/s gives 0.13 s, clamped up to 0.15 s.
        Commit(t, gp + Vector3.up * 0.35f, Mathf.Clamp(gap / sp + 0.03f, 0.15f, 0.22f), "large");
        return;
      }
      // a wall or ceiling in the way — dive where it stops, so the water doesn't tunnel through geometry
      if (Physics.SphereCast(proj, 0.45f, fwd, out var hit, window, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
          && hit.normal.y <= 0.55f)                               // floors/ramps are fine, that's the landing
      { Commit(t, hit.point + hit.normal * 0.4f, Mathf.Clamp(hit.distance / sp, 0.12f, 0.22f), "wall"); return; }
      // the projectile's remaining life; dive at where it ends when 0.05-0.2 s are left
      float life = KitTuning.WaterLife.Value - t;
      // LateUpdate calls this only while no commit is active, so this fires once unless a commit
      // is cancelled.
      if (life > 0.05f && life <= 0.2f) {
        var tail = proj + fwd * sp * life;
        // When no ground is within 38 m under the end point, the dive aims 1.1 m below it.
        Vector3 tp = Physics.Raycast(tail + Vector3.up * 2f, Vector3.down, out var th, 40f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? th.point : tail - Vector3.up * 1.1f;
        Commit(t, tp + Vector3.up * 0.35f + fwd * 1.2f, Mathf.Max(0.15f, life), "range");
      }
    }

    void Commit(float t, Vector3 point, float dur, string why) {
      // The dive starts from the last drawn head position, not from HeadAt's target.
      commit = true; commitT0 = t; commitDur = dur; commitFrom = lastHead; commitPoint = point; commitWhy = why;
      if (KitTuning.Verbose != null && KitTuning.Verbose.Value)
        Kit.Log($"DRAGON_COMMIT id={GetInstanceID()} why={why} t={t:0.000} dur={dur:0.000} from={lastHead:F1} point={point:F1} dist={Vector3.Distance(lastHead, point):0.0}");
    }

    // a lunge throws spray off the head, away from the side it is swaying towards
    void LungeSpray() { SnapSpray(new Vector2(offL > 0 ? -20f : 20f, 0f)); }

    /// <summary>
    /// Only the sign and ratio of d matter, since the flick is normalised; y is halved and the
    /// flick is flipped against d.
    /// </summary>
    void SnapSpray(Vector2 d) {
      // ringP doubles as the marker that BuildTube has run at least once.
      if (ringP == null) return;
      Vector3 fwd = ProjDir();
      Vector3 flick = (right * -d.x + Vector3.up * -d.y * 0.5f).normalized;
      // Ten droplets around the head, placed out by 0.6-1.4 m times grow, thrown along the flick,
      // up, and mostly back along the projectile's path.
      for (int k = 0; k < 10; k++)
        Spray(lastHead + flick * UnityEngine.Random.Range(0.6f, 1.4f) * grow + UnityEngine.Random.insideUnitSphere * 0.5f,
          flick * UnityEngine.Random.Range(8f, 15f) + fwd * UnityEngine.Random.Range(-6f, 2f) + Vector3.up * UnityEngine.Random.Range(1f, 4f),
          UnityEngine.Random.Range(0.07f, 0.14f), UnityEngine.Random.Range(0.3f, 0.55f), Color.white);
    }

    // ---- geometry ------------------------------------------------------------

    // the head hovers above the projectile, offset by the sway and the lunge; during the rise it
    // curves up from the source to that spot
    Vector3 HeadAt(float t) {
      // ProjSlope keeps the lunge following the projectile's climb or drop, capped by its clamp.
      Vector3 off = right * offL + Vector3.up * HoverAboveProj + ProjSlope() * fwdOff;
      if (t >= Rise) return proj + off;
      // Ease-out: t = 0.2 s gives u = 0.5, then 1 - 0.25 = 0.75. The end point moves with the
      // projectile, so the curve bends as it flies.
      float u = t / Rise; u = 1f - (1f - u) * (1f - u);
      return Bezier(sourceTop, shoulder, proj + off, u);
    }

    void LateUpdate() {
      if (done) return;
      // No drawing happens until a Feed has arrived; Begin then runs once.
      if (!begun) { if (!fed) return; Begin(); }
      float t = Time.time - born, dt = Time.deltaTime;
      Vector3 head;
      float camDist = 99f;
      var cam = Cam();
      if (!crashed) {
        // UpdateDash must run before HeadAt, which reads offL and fwdOff.
        UpdateDash(t, dt);
        head = HeadAt(t);
        if (!commit && t >= Rise) TryCommit(t);
        if (commit) {
          // u^1.6 starts slow and speeds up: halfway through the time the head has covered about
          // 33% of the distance.
          float u = Mathf.Clamp01((t - commitT0) / commitDur);
          head = Vector3.Lerp(commitFrom, commitPoint, Mathf.Pow(u, 1.6f));
          // If no Crash comes within 0.35 s after the dive ends, the commit is dropped; the next
          // frame the head goes back to HeadAt's spot and TryCommit may fire again.
          if (t - commitT0 > commitDur + 0.35f) {
            commit = false;
            Kit.Log($"DRAGON_COMMIT_CANCEL id={GetInstanceID()}");
          }
        }
        // keep the head out of the camera
        if (cam) {
          var toHead = head - cam.transform.position;
          camDist = toHead.magnitude;
          minCam = Mathf.Min(minCam, camDist);
          // After the rise the head is pushed out along the camera ray; example: at 4 m it moves
          // to 6.5 m on the same line.
          if (camDist < MinCamDist && t >= Rise) {
            clamps++;
            head = cam.transform.position + toHead / Mathf.Max(0.01f, camDist) * MinCamDist;
            camDist = MinCamDist;
          }
        }
        latMax = Mathf.Max(latMax, Mathf.Abs(Vector3.Dot(head - origin, right)));
      } else {
        float tc = Time.time - crashAt;
        // The dive is smoothstepped over diveTime. advance then grows at the speed frozen at the
        // crash; at 40 m/s it passes 25 m in about 0.63 s.
        head = Vector3.Lerp(crashFrom, crashPoint, Mathf.SmoothStep(0f, 1f, tc / diveTime));
        advance += lastSpeed * dt;
        if (cam) camDist = Vector3.Distance(head, cam.transform.position);
      }

      var step = head - lastHead;
      float speed = step.magnitude / Mathf.Max(0.0001f, dt);
      // In flight the vertical part of the step is clamped to 0.35 before turning, so the heading
      // stays fairly flat. During the rise and after the crash the raw step is used with a faster
      // rate of 16.
      if (!crashed && t >= Rise + 0.05f) {
        // 0.0004 is a 2 cm step; smaller steps leave the heading and speed unchanged.
        if (step.sqrMagnitude > 0.0004f) {
          var d = step.normalized; d.y = Mathf.Clamp(d.y, -0.35f, 0.35f);
          headDir = Vector3.Slerp(headDir, d.normalized, 1f - Mathf.Exp(-dt * 14f));
          lastSpeed = Mathf.Clamp(speed, 20f, 60f);
        }
      } else if (step.sqrMagnitude > 0.0004f) {
        headDir = Vector3.Slerp(headDir, step.normalized, 1f - Mathf.Exp(-dt * 16f));
        if (!crashed) lastSpeed = Mathf.Clamp(speed, 20f, 60f);
      }
      lastHead = head;
      // Points are appended only once the head is 0.25 m past the last one, so trail segments are
      // at least that long.
      if (Vector3.Distance(path[path.Count - 1], head) > 0.25f) {
        arc.Add(arc[arc.Count - 1] + Vector3.Distance(path[path.Count - 1], head));
        path.Add(head);
      }
      // pathEnd adds the live gap from the last stored point to the head, so it is the head's arc
      // position.
      float pathEnd = arc[arc.Count - 1] + Vector3.Distance(path[path.Count - 1], head);
      // total is where the front of the body samples the trail; after a crash advance pushes it
      // past pathEnd, and Sample pins such samples to the head.
      float total = pathEnd + advance;

      var look = headDir.sqrMagnitude > 0.01f ? headDir : forward;
      // For a vertical look the yaw falls back to the previous frame's, or the start direction's
      // on the first frame.
      float yaw = new Vector2(look.x, look.z).sqrMagnitude > 0.0001f ? Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg
        : !float.IsNaN(prevYaw) ? prevYaw : Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
      // Pitch comes from the look's vertical part and is clamped to ±MaxPitch; Euler takes it
      // negated because positive x turns tip the nose down.
      float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg, -MaxPitch, MaxPitch);
      var lookRot = Quaternion.Euler(-pitch, yaw, 0f);
      var lookFwd = lookRot * Vector3.forward;
      var rootRot = Quaternion.Euler(-pitch + NoseDown, yaw, 0f);
      if (!float.IsNaN(prevYaw) && dt > 0.0001f) {
        float rate = Mathf.DeltaAngle(prevYaw, yaw) / dt;
        // Counts reversals of yaw rate above 3 degrees per second; this only feeds the log.
        if (!crashed && t > Rise + 0.05f && Mathf.Abs(rate) > 3f && Mathf.Abs(prevYawRate) > 3f && Mathf.Sign(rate) != Mathf.Sign(prevYawRate)) yawFlips++;
        prevYawRate = rate; yawRate = rate;
      }
      prevYaw = yaw;
      logPitch = pitch;

      // The trall and head bones are put back to rest every frame, overriding whatever the playing
      // clip set.
      if (rig.trall >= 0) { rig.bones[rig.trall].localRotation = rig.trallRest; rig.bones[rig.trall].localPosition = rig.trallRestPos; }
      if (rig.head >= 0) { rig.bones[rig.head].localRotation = Quaternion.identity; rig.bones[rig.head].localPosition = rig.headRestPos; }

      // 0 to 1 over the first 0.2 s.
      emerge = Mathf.SmoothStep(0f, 1f, t / 0.2f);
      // Example: at 28 m grow is 2 x the emerge factor; at 81 m it is 2.2 + 0.8 = 3.0. It never
      // falls below 1 x the emerge factor.
      grow = (Mathf.Clamp(camDist / 14f, 1f, 2.2f) + 0.8f * Mathf.Clamp01((camDist - 31f) / 50f)) * Mathf.Lerp(0.6f, 1f, emerge);
      UpdateLashes(t, dt);
      // After a crash the fade holds for 0.04 s, then drops to 0 over 0.16 s.
      float fade = crashed ? 1f - Mathf.Clamp01((Time.time - crashAt - 0.04f) / 0.16f) : 1f;
      float scale = 4.4f * grow * Mathf.Lerp(0.7f, 1f, fade);
      // The rig root sits 0.68 x scale behind the head along the look direction.
      rig.root.position = head - lookFwd * (0.68f * scale);
      rig.root.rotation = rootRot * RigToForward;
      rig.root.localScale = Vector3.one * scale;
      // Chain bones are spread evenly over the 21 m behind the head end; with 8 bones they are 3 m
      // apart.
      for (int i = 0; i < rig.chain.Length; i++) {
        var bone = rig.bones[rig.chain[i]];
        float back = i * 21f / (rig.chain.Length - 1);
        Sample(total - back, head, out var bp, out var btan);
        bp += Thrash(back, t, btan);
        bone.position = bp;
        // The bone's up axis follows the trail tangent; the stored rest rotation is applied last.
        bone.rotation = Quaternion.LookRotation(btan, Vector3.up) * RigToForward * rig.restRot[rig.chain[i]];
        if (i == 0) bone.localScale = Vector3.one * (0.94838095f / (4.4f * grow));
      }
      // BuildTube must run before LashSpray and the tail log below, which read ringP and ringT.
      DriveJaw(t);
      SweepWhiskers(lookRot, t);
      HeadLog(t, head, dt);
      BuildTube(total, pathEnd, head, t);
      LashSpray(t);
      logThrashTail = Thrash(21f, t, ringT[Rings - 1]).magnitude;

      var eye = cam ? cam.transform.position : head - headDir * 10f;
      headSkin.Update(eye, Time.time, 1f + 3f * (1f - emerge), fade, comb, default(Vector3), default(Vector3), 0f);
      beardSkin.Update(eye, Time.time, 1f + 3f * (1f - emerge), fade, null, default(Vector3), default(Vector3), 0f);
      MeasureJaw();
      foreach (var r in rig.renderers) FadeRenderer(r);
      StormFx.Scroll(bodyR, new Vector2(Time.time * 0.06f, -Time.time * 1.6f), new Vector2(1f, 1f));
      StormFx.Scroll(rimR, new Vector2(-Time.time * 0.1f, -Time.time * 2.3f), new Vector2(1f, 1f));

      // spray shed along the body that is still showing
      float left = crashed ? Mathf.Clamp(21f - advance, 0f, 21f) : 21f;
      if (left > 1f) {
        // 70 droplets per second; the fraction carries over, so at 60 fps most frames emit one.
        sprayAcc += dt * 70f;
        while (sprayAcc >= 1f) {
          sprayAcc--;
          // Spray spots are taken only from the part still showing, from advance to 21 m back.
          float s = UnityEngine.Random.Range(advance, 21f);
          Sample(total - s, head, out var sp, out var st);
          sp += Thrash(s, t, st);
          // Crossing the tangent with a random direction gives a random direction across the body.
          var outward = Vector3.Cross(st, UnityEngine.Random.onUnitSphere).normalized;
          Spray(sp + outward * Radius(s / 21f) * 0.9f, outward * UnityEngine.Random.Range(1.5f, 4f) - st * 6f + Vector3.up * 1.5f,
            UnityEngine.Random.Range(0.05f, 0.11f), UnityEngine.Random.Range(0.35f, 0.7f), Color.white);
        }
      }
      // splash fanning out where it pours in
      if (crashed && left > 0f) {
        // 90 droplets per second, fanned ±70 degrees around the flat look direction.
        pourAcc += dt * 90f;
        var flatFwd = Vector3.ProjectOnPlane(lookFwd, Vector3.up).normalized;
        while (pourAcc >= 1f) {
          pourAcc--;
          var dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-70f, 70f), Vector3.up) * flatFwd;
          Spray(crashPoint + UnityEngine.Random.insideUnitSphere * 0.8f, dir * UnityEngine.Random.Range(3f, 9f) + Vector3.up * UnityEngine.Random.Range(2f, 6f),
            UnityEngine.Random.Range(0.08f, 0.18f), UnityEngine.Random.Range(0.5f, 0.9f), Color.white);
        }
      }
      // Once advance passes 25 m the tube is hidden at once and the object goes 1.2 s later; done
      // makes LateUpdate return early meanwhile.
      if (crashed && advance > 25f) {
        done = true;
        Destroy(gameObject, 1.2f);
        bodyR.enabled = rimR.enabled = false;
      }
    }

    void HeadLog(float t, Vector3 head, float dt) {
      // Maps 0-360 Euler angles onto -180..180.
      float Wrap(float u) => u > 180f ? u - 360f : u;
      if (KitTuning.Verbose == null || !KitTuning.Verbose.Value) return;
      // The first call only stores the position, since there is no velocity yet.
      if (!logHas) { logHas = true; logPrev = head; return; }
      var vel = (head - logPrev) / Mathf.Max(0.0001f, dt);
      logPrev = head;
      if (vel.magnitude < 1f) return;
      float height = Physics.Raycast(head + Vector3.up * 0.2f, Vector3.down, out var below, 60f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? head.y - below.point.y : -1f;
      Kit.Log($"DRAGON_FLY id={GetInstanceID()} t={t:0.000}{(crashed ? " CRASH" : "")} h={height:0.00} yawV={Mathf.Atan2(vel.x, vel.z) * Mathf.Rad2Deg:0.00} pitchV={Mathf.Atan2(vel.y, new Vector2(vel.x, vel.z).magnitude) * Mathf.Rad2Deg:0.0} lat={offL:0.00} fwdOff={fwdOff:0.00} speed={vel.magnitude:0.0}");
      var boneUp = rig.head >= 0 ? rig.bones[rig.head].rotation * Vector3.up : rig.root.rotation * Vector3.up;
      var rootUp = rig.root.rotation * Vector3.up;
      // The single & runs both Point calls, so both out values are assigned before use.
      bool meshSnout = headSkin.Point(DragonRig.SnoutTipIndex, out var snout) & headSkin.Point(DragonRig.SkullBackIndex, out var skullBack);
      var snoutDir = meshSnout ? snout - skullBack : boneUp;
      var trall = rig.trall >= 0 ? rig.bones[rig.trall].localRotation.eulerAngles : Vector3.zero;
      var boneBack = rig.head >= 0 ? rig.bones[rig.head].rotation * Vector3.back : rig.root.rotation * Vector3.back;
      // Roll is the signed angle about the bone's up axis between world up and the bone's back
      // axis, both flattened onto the plane across that axis.
      float roll = Vector3.SignedAngle(Vector3.ProjectOnPlane(Vector3.up, boneUp), Vector3.ProjectOnPlane(boneBack, boneUp), boneUp);
      float headScale = rig.root.localScale.x;
      Kit.Log($"DRAGON_SHAPE id={GetInstanceID()} t={t:0.000} roll={roll:0.0} pitch={logPitch:0.0} yaw={prevYaw:0.0} yawRate={yawRate:0.0} yawFlips={yawFlips} headScale={headScale:0.00} skullWidth={0.55f * headScale:0.00} maneSpan={0.97f * headScale:0.00} neckRadius={logNeckR:0.00} bodyMaxRadius={logMaxR:0.00} bodyMaxAt={logMaxU:0.00} thrashTail={logThrashTail:0.00} lashes={lashCount} jaw={logJaw:0.0} jawMeasured={logJawMeasured:0.0} jawClipMax={jawClipMax:0} grow={grow:0.00}");
      var camNow = Cam();
      Kit.Log($"DRAGON_HEAD id={GetInstanceID()} t={t:0.000}{(crashed ? " CRASH" : "")} speed={vel.magnitude:0.0} snoutVel={Vector3.Angle(snoutDir, vel):0.0} boneVel={Vector3.Angle(boneUp, vel):0.0} rootVel={Vector3.Angle(rootUp, vel):0.0} meshSnout={(meshSnout ? 1 : 0)} trall=({Wrap(trall.x):0},{Wrap(trall.y):0},{Wrap(trall.z):0}) clip={(rig.anim && rig.anim.IsPlaying(clipName) ? rig.anim[clipName].time.ToString("0.00") : "off")} lat={Vector3.Dot(head - origin, right):0.00} camDist={Vector3.Distance(head, camNow ? camNow.transform.position : head):0.0} pos={head:F1}");
    }

    // position and tangent at arc length s along the travelled path, continuing to the live head
    void Sample(float s, Vector3 head, out Vector3 p, out Vector3 tan) {
      int n = path.Count;
      float end = arc[n - 1];
      // Past the stored trail, the sample lies on the line to the live head and is clamped at the
      // head, so every later arc value lands on the head.
      if (s >= end) {
        float gap = Vector3.Distance(path[n - 1], head);
        float u = gap > 0.001f ? Mathf.Clamp01((s - end) / gap) : 1f;
        p = Vector3.Lerp(path[n - 1], head, u);
        tan = head - path[n - 1];
        if (tan.sqrMagnitude < 0.0001f) tan = headDir;
        tan.Normalize();
        return;
      }
      // Before the start the trail is extended backwards at 0.15 of the distance; example: s = -2
      // lies 0.3 m below path[0].
      if (s <= 0f) {
        p = path[0] + (path[1] - path[0]).normalized * s * 0.15f;
        tan = (path[1] - path[0]).normalized;
        return;
      }
      // A miss returns the complement of the insertion index; one less is the segment's start.
      // Example: arcs {0, 1.4, 3.9} and s = 2 give insertion 2, so segment 1.
      int i = arc.BinarySearch(s);
      if (i < 0) i = ~i - 1;
      i = Mathf.Clamp(i, 0, n - 2);
      float seg = arc[i + 1] - arc[i];
      float f = seg > 0.0001f ? (s - arc[i]) / seg : 0f;
      p = Vector3.Lerp(path[i], path[i + 1], f);
      // Central difference over the neighbouring points smooths the tangent across corners.
      var d = path[Mathf.Min(i + 1, n - 1)] - path[Mathf.Max(i - 1, 0)];
      tan = d.sqrMagnitude > 0.0001f ? d.normalized : headDir;
    }

    // measure the actual mouth opening on the skinned head; if it is wide open at rest the hinge
    // axis is the wrong way round, so flip it
    void MeasureJaw() {
      // Needs both the jaw bone and the tip vertex found by JawRestOpening.
      if (jaw < 0 || jawTipI < 0) return;
      if (!headSkin.Point(jawTipI, out var jawTip) || !headSkin.Point(DragonRig.SnoutTipIndex, out var snout)) return;
      var hinge = rig.root.rotation * Vector3.right;
      var pivot = rig.bones[jaw].position;
      // Angle at the jaw pivot between tip and snout, both flattened onto the plane across the
      // rig's right axis.
      logJawMeasured = Vector3.Angle(Vector3.ProjectOnPlane(jawTip - pivot, hinge), Vector3.ProjectOnPlane(snout - pivot, hinge));
      // Checked on at most three frames and only while the commanded opening is at rest; the axis
      // flips at most once.
      if (!jawFlipped && jawChecks < 3 && logJaw <= 8.1f) {
        jawChecks++;
        if (logJawMeasured > 33f) {
          jawAxis = -jawAxis; jawFlipped = true;
          Kit.Log($"DRAGON_JAW flipped hinge (measured {logJawMeasured:0} deg at rest)");
        }
      }
    }

    // how far the mesh's jaw already stands open in its bind pose, in degrees
    float JawRestOpening() {
      var mesh = DragonRig.headMesh;
      if (!mesh || jaw < 0) return 0f;
      var verts = mesh.vertices; var weights = mesh.boneWeights; var binds = mesh.bindposes;
      if (jaw >= binds.Length) return 0f;
      // Column 3 of the inverse bind pose is the jaw bone's position in mesh space, used as the
      // pivot.
      Vector4 col = binds[jaw].inverse.GetColumn(3);
      var pivot = new Vector3(col.x, col.y, col.z);
      int tip = -1; float top = -1e9f;
      // The tip is the highest vertex bound mostly (weight over 0.85) to the jaw index.
      for (int i = 0; i < verts.Length; i++)
        if (weights[i].boneIndex0 == jaw && weights[i].weight0 > 0.85f && verts[i].y > top) { top = verts[i].y; tip = i; }
      jawTipI = tip;
      if (tip < 0 || DragonRig.SnoutTipIndex < 0) return 0f;
      var toTip = verts[tip] - pivot;
      var toSnout = verts[DragonRig.SnoutTipIndex] - pivot;
      float tipAngle = Mathf.Atan2(toTip.z, toTip.y) * Mathf.Rad2Deg;
      // Opening is the signed angle in the mesh's y-z plane from snout to tip, clamped to 0-80
      // degrees.
      return Mathf.Clamp(Mathf.DeltaAngle(Mathf.Atan2(toSnout.z, toSnout.y) * Mathf.Rad2Deg, tipAngle), 0f, 80f);
    }

    void DriveJaw(float t) {
      if (jaw < 0 || !rig.bones[jaw]) return;
      float open = JawRest;
      // On crash the jaw opens from 8 to 30 degrees over 0.06 s and stays.
      if (crashed) open = Mathf.Lerp(JawRest, JawImpact, Mathf.Clamp01((Time.time - crashAt) / 0.06f));
      else if (snapT0 >= 0f) {
        float k = t - snapT0;
        // A snap opens to 25 degrees in 0.06 s and closes in 0.04 s; example: 0.03 s in gives 16.5
        // degrees.
        if (k >= 0f && k < 0.06f) open = Mathf.Lerp(JawRest, JawBite, k / 0.06f);
        else if (k >= 0.06f && k < 0.1f) open = Mathf.Lerp(JawBite, JawRest, (k - 0.06f) / 0.04f);
      }
      // The bind pose's own gape is subtracted so open is a true opening; example: open 8 with
      // restOpen 3 turns the jaw 5 degrees from rest.
      rig.bones[jaw].localRotation = jawRest * Quaternion.AngleAxis(open - jawRestOpen, jawAxis);
      logJaw = open;
    }

    // whiskers stream back from the head with a small flutter
    void SweepWhiskers(Quaternion look, float t) {
      if (rig.whiskers == null) return;
      var fwd = look * Vector3.forward;
      var up = look * Vector3.up;
      // Whisker transforms come in root/tip pairs.
      for (int i = 0; i < rig.whiskers.Length; i += 2) {
        var root = rig.whiskers[i]; var tip = rig.whiskers[i + 1];
        if (!root || !tip) continue;
        var along = tip.position - root.position;
        if (along.sqrMagnitude < 1e-6f) continue;
        // 0.72 is the blend fraction toward pointing straight back. The flutter
        // swings ±8 degrees.
        var want = Vector3.Slerp(along.normalized, -fwd, 0.72f);
        // Each whisker is turned from where it points now to most of the way back, then wobbled
        // about the look's up axis, phase-shifted by its index.
        root.rotation = Quaternion.AngleAxis(8f * Mathf.Sin(t * 11f + i), up) * Quaternion.FromToRotation(along, want) * root.rotation;
      }
    }

    // body radius along the tube: swells from the neck to a peak just behind the head, then tapers to the tail
    static float Radius(float u) {
      // Example: u = 0 gives 0.6 and u = 0.06 gives 0.72.
      if (u < PeakU) return Mathf.Lerp(NeckR, PeakR, Mathf.SmoothStep(0f, 1f, u / PeakU));
      float k = (u - PeakU) / 0.94f;
      // Example: u = 0.5 gives k about 0.47 and radius about 0.46; the last factor takes it to 0
      // over the final tenth, so the tail closes at u = 1.
      return PeakR * (1f - 0.88f * Mathf.Pow(k, 1.15f)) * (1f - Mathf.SmoothStep(0f, 1f, (u - 0.9f) / 0.1f));
    }

    // sideways offset of the tail from the active lashes at arc distance s behind the head
    Vector3 Thrash(float s, float t, Vector3 tan) {
      float u = s / 21f;
      // The body's first 5% never moves.
      if (Mathf.SmoothStep(0f, 1f, (u - 0.05f) / 0.45f) * (0.45f + 0.55f * Mathf.Clamp01(u)) <= 0f) return Vector3.zero;
      // Lashes fade in between t = 0.15 and 0.45 s and die out over 0.35 s after a crash.
      float ramp = Mathf.SmoothStep(0f, 1f, (t - 0.15f) / 0.3f) * (crashed ? Mathf.Clamp01(1f - (Time.time - crashAt) / 0.35f) : 1f);
      if (ramp <= 0f) return Vector3.zero;
      var side = Vector3.Cross(Vector3.up, tan);
      if (side.sqrMagnitude < 0.01f) side = right;
      side.Normalize();
      var up = Vector3.Cross(tan, side).normalized;
      float x = 0f, y = 0f;
      // Only the back 55% of the body lashes, more strongly towards the tip.
      float tail = Mathf.Pow(Mathf.SmoothStep(0f, 1f, (u - 0.45f) / 0.55f), 1.4f);
      if (tail <= 0f) return Vector3.zero;
      for (int i = 0; i < MaxLash; i++) {
        if (lashAmp[i] <= 0f) continue;
        // The head end starts up to 0.04 s later, so each lash runs from tail tip forward.
        float k = t - lashT0[i] - (1f - u) * 0.04f;
        if (k < 0f || k > 0.34f) continue;
        // Linear rise over 0.035 s, then a cosine at 24 rad/s decaying with a 0.075 s time
        // constant.
        float w = (k < 0.035f ? k / 0.035f : Mathf.Exp(-(k - 0.035f) / 0.075f) * Mathf.Cos((k - 0.035f) * 24f)) * lashAmp[i];
        x += w * lashDir[i].x;
        y += w * lashDir[i].y;
      }
      // Scaled by the square root of grow (at least 1), so the thrash grows slower than the body.
      return (side * x + up * y) * (ThrashA * tail * ramp * Mathf.Sqrt(Mathf.Max(1f, grow)));
    }

    void UpdateLashes(float t, float dt) {
      for (int i = 0; i < MaxLash; i++)
        if (lashAmp[i] > 0f && t - lashT0[i] > 0.45f) lashAmp[i] = 0f;
      if (crashed || t < 0.5f || t < nextLash) return;
      // The lash takes the first free slot; if all are busy none starts, but the next try is still
      // rescheduled.
      for (int i = 0; i < MaxLash; i++) {
        if (lashAmp[i] > 0f) continue;
        lashT0[i] = t;
        lashAmp[i] = UnityEngine.Random.Range(1.9f, 2.6f);
        // The sideways part is at least 0.5 with a random sign, and the vertical part is within
        // ±0.85 before normalising.
        lashDir[i] = new Vector2((UnityEngine.Random.value < 0.5f ? -1 : 1) * UnityEngine.Random.Range(0.5f, 1f), UnityEngine.Random.Range(-0.85f, 0.85f)).normalized;
        lashCount++;
        if (KitTuning.Verbose != null && KitTuning.Verbose.Value)
          Kit.Log($"DRAGON_CRACK id={GetInstanceID()} t={t:0.000} amp={lashAmp[i]:0.00}");
        break;
      }
      nextLash = t + UnityEngine.Random.Range(0.22f, 0.85f);
    }

    // each lash throws a little spray off the tail
    void LashSpray(float t) {
      if (ringP == null || crashed) return;
      for (int i = 0; i < MaxLash; i++) {
        if (lashAmp[i] <= 0f) continue;
        float k = t - lashT0[i];
        if (k < 0.02f || k > 0.12f) continue;
        // Fixed spot 18.9 m back; mapped onto the tube's 23.5 m over 31 steps it rounds to ring
        // 25.
        float s = 18.9f;
        int ring = Mathf.Clamp(Mathf.RoundToInt(s / 23.5f * 31f), 1, 30);
        var tan = ringT[ring];
        var side = Vector3.Cross(Vector3.up, tan).normalized;
        var up = Vector3.Cross(tan, side);
        var dir = (side * lashDir[i].x + up * lashDir[i].y).normalized;
        for (int j = 0; j < 3; j++)
          Spray(ringP[ring] + dir * Radius(s / 21f) * grow + UnityEngine.Random.insideUnitSphere * 0.4f,
            dir * UnityEngine.Random.Range(7f, 13f) + Vector3.up * UnityEngine.Random.Range(1f, 3.5f) - tan * 4f,
            UnityEngine.Random.Range(0.06f, 0.13f), UnityEngine.Random.Range(0.35f, 0.6f), Color.white);
      }
    }

    static Camera Cam() {
      // The first camera rig with a scene camera wins; otherwise Camera.main.
      foreach (var r in CameraRigController.readOnlyInstancesList)
        if (r && r.sceneCam) return r.sceneCam;
      return Camera.main;
    }

    void BuildTube(float total, float pathEnd, Vector3 head, float t) {
      if (bv == null) {
        int n = Rings * (Sides + 1);
        bv = new Vector3[n]; bn = new Vector3[n]; bc = new Color[n]; rc = new Color[n];
        ringP = new Vector3[Rings]; ringT = new Vector3[Rings]; ringS = new float[Rings];
      }
      var cam = Cam();
      var eye = cam ? cam.transform.position : head - headDir * 10f;
      // The tube object is reset to world origin each frame, and ring points are still sent
      // through its world-to-local matrix.
      tubeT.position = Vector3.zero; tubeT.rotation = Quaternion.identity; tubeT.localScale = Vector3.one;
      var toLocal = tubeT.worldToLocalMatrix;
      var refUp = Vector3.up;
      var headUp = rig.root.rotation * Vector3.up;
      for (int i = 0; i < Rings; i++) {
        float u = i / (float)(Rings - 1);
        // The tube covers 23.5 m behind the head end, longer than the 21 m bone chain.
        float back = u * 23.5f;
        float s = total - back;
        Sample(s, head, out var p, out var tan);
        // The front rings are lifted along the head's up axis by grow, fading out by 12% along.
        p += headUp * (grow * (1f - Mathf.SmoothStep(0f, 1f, u / 0.12f)));
        ringP[i] = p + Thrash(back, t, tan);
        ringT[i] = tan;
        ringS[i] = s;
      }
      for (int i = 0; i < Rings; i++) {
        // The second pass takes tangents from the thrashed ring positions, pointing towards the
        // head.
        var d = ringP[Mathf.Max(0, i - 1)] - ringP[Mathf.Min(Rings - 1, i + 1)];
        if (d.sqrMagnitude > 0.0001f) ringT[i] = d.normalized;
      }
      logMaxR = 0f; logThrashTail = 0f;
      for (int i = 0; i < Rings; i++) {
        float u = i / (float)(Rings - 1);
        float s = ringS[i];
        var p = ringP[i];
        var tan = ringT[i];
        // Each ring's normal is the previous one flattened against the new tangent, so the rings
        // don't twist; a tangent along that normal falls back to world forward.
        var nrm0 = Vector3.ProjectOnPlane(refUp, tan);
        if (nrm0.sqrMagnitude < 0.001f) nrm0 = Vector3.ProjectOnPlane(Vector3.forward, tan);
        nrm0.Normalize();
        refUp = nrm0;
        var bin = Vector3.Cross(tan, nrm0);
        float r = Radius(u) * grow * (1f + 0.05f * Mathf.Sin(t * 13f - u * 18f));
        if (i == 1) logNeckR = r;
        if (r > logMaxR) { logMaxR = r; logMaxU = u; }
        // The tube narrows within 1.2 m of the trail start near the ground.
        r *= Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(s / 1.2f));
        // After a crash, rings whose arc lies past pathEnd (piled on the head) shrink up to 60%
        // and vanish over 2.5 m.
        float burst = crashed ? Mathf.Clamp01((s - pathEnd) / 2.5f) : 0f;
        r *= 1f - 0.6f * burst;
        float keep = 1f - burst;
        // Rings within 4 m of the camera are halved, full size from 8 m.
        r *= Mathf.Lerp(0.5f, 1f, Mathf.SmoothStep(0f, 1f, (Vector3.Distance(eye, p) - 4f) / 4f));
        for (int j = 0; j <= Sides; j++) {
          float ang = j / (float)Sides * Mathf.PI * 2f;
          var nrm = nrm0 * Mathf.Cos(ang) + bin * Mathf.Sin(ang);
          var v = p + nrm * r;
          int k = i * (Sides + 1) + j;
          bv[k] = toLocal.MultiplyPoint3x4(v);
          bn[k] = nrm;
          var view = eye - v;
          float vd = view.magnitude;
          view /= Mathf.Max(0.001f, vd);
          // rim is 1 at grazing view angles and 0 where the surface faces the camera.
          float rim = 1f - Mathf.Abs(Vector3.Dot(nrm, view));
          float camFade = Mathf.SmoothStep(0f, 1f, (vd - 4f) / 5f);
          // Alpha fades out over the last 20% of the tube and starts at 0.75 at the very front.
          float alpha = (1f - Mathf.SmoothStep(0f, 1f, (u - 0.8f) / 0.2f)) * (0.75f + 0.25f * Mathf.SmoothStep(0f, 1f, u / 0.05f)) * keep;
          float top = Mathf.Clamp01(Vector3.Dot(nrm, Vector3.up)) * 0.25f;
          DragonWaterLook.Shade(nrm, view, rim, 0.42f, camFade * alpha, top * 1.6f, j * 0.55f + s * 0.05f, s * 0.45f, t, out bc[k], out rc[k]);
        }
      }
      bodyMesh.vertices = bv; bodyMesh.normals = bn; bodyMesh.colors = bc;
      rimMesh.vertices = bv; rimMesh.normals = bn; rimMesh.colors = rc;
      // The rim mesh has the same vertices, so it copies the body's bounds.
      bodyMesh.RecalculateBounds();
      rimMesh.bounds = bodyMesh.bounds;
      if (crashed && KitTuning.Verbose != null && KitTuning.Verbose.Value) {
        int atHead = 0; float maxAlpha = 0f, farAlpha = 0f;
        for (int i = 0; i < Rings; i++) {
          int k = i * (Sides + 1);
          if (Vector3.Distance(toLocal.inverse.MultiplyPoint3x4(bv[k]), head) < 0.5f) atHead++;
          maxAlpha = Mathf.Max(maxAlpha, bc[k].a);
          if (i > 12) farAlpha = Mathf.Max(farAlpha, bc[k].a);
        }
        Kit.Log($"DRAGON_POUR t={t:0.000} tc={Time.time - crashAt:0.000} advance={advance:0.0} lastSpeed={lastSpeed:0.0} pathEnd={pathEnd:0.0} arcEnd={arc[arc.Count - 1]:0.0} pts={path.Count} ringsAtHead={atHead} maxAlpha={maxAlpha:0.00} farAlpha={farAlpha:0.00} bodyOn={bodyR.enabled} done={done}");
      }
    }

    // fade a renderer out as the camera gets close to it
    static void FadeRenderer(Renderer r) {
      var cam = Cam();
      if (!cam || !r) return;
      var eye = cam.transform.position;
      // Fully hidden within 1.5 m of the renderer's bounds, fully shown from 6.5 m.
      float f = Mathf.Clamp01((Vector3.Distance(eye, r.bounds.ClosestPoint(eye)) - 1.5f) / 5f);
      r.GetPropertyBlock(block);
      // Read from the shared material each time, so the alpha scaling doesn't compound across
      // frames.
      var c = r.sharedMaterial.GetColor("_TintColor");
      c.a *= f;
      block.SetColor("_TintColor", c);
      r.SetPropertyBlock(block);
    }
  }
}
