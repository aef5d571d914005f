/*
 * Builds a skinned character model at runtime from ModelData loaded through TobiramaPack,
 * replacing any renderers the model already has, and drives its legacy Animation every frame.
 * Build creates the bone hierarchy, meshes, materials and one AnimationClip per clip in the data,
 * then hands the renderers to StormFollow and CharacterModel. Each frame, Update picks a clip from
 * the motion state TobiramaRemoteMotion reports, and LateUpdate aligns the model to a wall when
 * WallRun is active. HitStop freezes the playing clip while hitStopUntil lies ahead. TobiramaDeath
 * routes the game's death state into BeginDeath, which hands off to TobiRagdoll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Rewired;
using RoR2;
using EntityStates;
using BepInEx.Logging;
using System.Runtime.CompilerServices;
using R2API.Networking.Interfaces;
using R2API.Networking;
using Rewired.Utils;
using RoR2.Projectile;
using RoR2.Networking;
using RoR2.Orbs;
using static RoR2.CharacterModel;

namespace TobiramaSenju;

public class Visual : MonoBehaviour
{
    /// <summary>
    /// Shared by every instance. It is loaded on the first Build call and reused after that.
    /// </summary>
    private static ModelData data;
    public Animation player;
    public string current;
    private CharacterBody body;
    public Transform[] bones;
    /// <summary>
    /// Until Time.time passes this value, Update keeps the current clip. The one exception is
    /// sprinting on the ground, which cancels a Move_Start or Move_Stop hold.
    /// </summary>
    public float lockUntil;
    public bool reviewOverride;
    public bool skillOverride;
    public float combatUntil;
    private bool fastFall, dead, deathLanded, groundedBefore = true;
    private int oldJumps, lastStep = -1;
    /// <summary>
    /// airMin holds the lowest vertical speed reached while airborne. On landing, a value below -12
    /// selects Land_Heavy instead of Land_Soft.
    /// </summary>
    private float lastVy, airMin;
    private string lastGait;
    private RoR2.FootstepHandler footsteps;
    private Animator inheritedAnimator;
    private Vector3 normalModelPosition;
    /// <summary>
    /// While Time.time is below this, HitStop holds the current clip at speed zero.
    /// </summary>
    public float hitStopUntil;
    private bool frozen;
    private float frozenSpeed;
    private string frozenClip;
    public static string Assets => Path.Combine(Path.GetDirectoryName(Plugin.instance.Info.Location), "Assets");
    private static Vector3 V(float[] a) => new Vector3(a[0], a[1], a[2]);
    private static Quaternion Q(float[] a) => new Quaternion(a[0], a[1], a[2], a[3]);
    /// <summary>
    /// The model gets a child root holding generated bones and meshes. All clips are baked onto a
    /// legacy Animation on that root, so the returned Visual animates without an Animator.
    /// </summary>
    public static Visual Build(GameObject model, float scale)
    {
        var sw = Stopwatch.StartNew();
        if (data == null) data = TobiramaPack.Model("Tobirama.json");
        // Inactive children are included, so none of the original renderers stay visible.
        foreach (var r in model.GetComponentsInChildren<Renderer>(true)) DestroyImmediate(r);
        var root = new GameObject("TobiramaPurchasedModel");
        root.transform.SetParent(model.transform, false);
        root.transform.localScale = Vector3.one * scale;
        // With scale 1, the root is lifted .934 × .245 ≈ 0.229 units. The lift grows linearly with
        // scale.
        root.transform.localPosition = new Vector3(0, .934f * .245f * scale, 0);
        var v = root.AddComponent<Visual>();
        v.player = root.AddComponent<Animation>();
        v.player.cullingType = AnimationCullingType.AlwaysAnimate;
        // All bones are created before any parenting, so a parent index can point to a bone later
        // in the array.
        v.bones = new Transform[data.bones.Length];
        for (var i = 0; i < v.bones.Length; i++) v.bones[i] = new GameObject(data.bones[i].name).transform;
        for (var i = 0; i < v.bones.Length; i++)
        {
            var b = data.bones[i]; var t = v.bones[i];
            t.SetParent(b.parent < 0 ? root.transform : v.bones[b.parent], false);
            t.localPosition = V(b.rest.p); t.localRotation = Q(b.rest.q); t.localScale = V(b.rest.s);
        }
        var infos = new List<RendererInfo>();
        foreach (var m in data.meshes)
        {
            var go = new GameObject(m.name); go.transform.SetParent(root.transform, false);
            var r = go.AddComponent<SkinnedMeshRenderer>();
            // UInt32 indices let a mesh hold more than 65535 vertices.
            var mesh = new Mesh { name = "Tobirama_" + m.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            // The data arrays are flat. Positions and normals use 3 floats per vertex, UVs use 2,
            // and bone indices and weights use 4. A v array of 300 floats gives 100 vertices.
            var n = m.v.Length / 3; var vs = new Vector3[n]; var ns = new Vector3[n]; var uv = new Vector2[n]; var bw = new BoneWeight[n];
            for (var i = 0; i < n; i++)
            {
                vs[i] = new Vector3(m.v[i * 3], m.v[i * 3 + 1], m.v[i * 3 + 2]);
                ns[i] = new Vector3(m.n[i * 3], m.n[i * 3 + 1], m.n[i * 3 + 2]); uv[i] = new Vector2(m.uv[i * 2], m.uv[i * 2 + 1]);
                bw[i] = new BoneWeight { boneIndex0 = m.bi[i * 4], boneIndex1 = m.bi[i * 4 + 1], boneIndex2 = m.bi[i * 4 + 2], boneIndex3 = m.bi[i * 4 + 3], weight0 = m.bw[i * 4], weight1 = m.bw[i * 4 + 1], weight2 = m.bw[i * 4 + 2], weight3 = m.bw[i * 4 + 3], };
            }
            mesh.vertices = vs; mesh.normals = ns; mesh.uv = uv; mesh.triangles = m.tri; mesh.boneWeights = bw;
            // Bind poses come from the rest pose set above, taken relative to the root. Because of
            // this, the mesh appears undeformed until a clip moves the bones.
            mesh.bindposes = v.bones.Select(b => b.worldToLocalMatrix * root.transform.localToWorldMatrix).ToArray();
            mesh.RecalculateBounds();
            r.sharedMesh = mesh; r.bones = v.bones; r.rootBone = v.bones[0];
            // Fixed generous bounds, together with updateWhenOffscreen, keep animated limbs from
            // being culled when they move past the rest-pose bounds.
            r.localBounds = new Bounds(new Vector3(0,1.3f,0), new Vector3(5,5,5));
            r.updateWhenOffscreen = true;
            var mat = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard")) { name = "Tobirama_" + m.name, color = new Color(m.color[0], m.color[1], m.color[2]).gamma };
            if (mat.HasProperty("_SpecularStrength")) mat.SetFloat("_SpecularStrength", 0.1f);
            if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            if (!string.IsNullOrEmpty(m.texture))
            {
                // The 2x2 size is only a starting point. LoadImage resizes the texture to the
                // file's dimensions.
                var texture = new Texture2D(2, 2); texture.LoadImage(File.ReadAllBytes(Path.Combine(Assets, m.texture))); mat.mainTexture = texture;
                // Textured parts use alpha-test cutout at 0.45 and sit in render queue 2450, the
                // AlphaTest queue.
                mat.EnableKeyword("CUTOUT"); mat.EnableKeyword("_ALPHATEST_ON"); if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0.45f); mat.renderQueue = 2450;
            }
            r.sharedMaterial = mat;
            infos.Add(new RendererInfo { renderer = r, defaultMaterial = mat, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, ignoreOverlays = false });
        }
        StormFollow.Attach(v, root.transform, infos, infos.Select(x => x.renderer.gameObject).ToList());
        // Registering the new renderers as base renderer infos lets CharacterModel apply its
        // material handling to them instead of the destroyed ones.
        var cm = model.GetComponent<CharacterModel>(); if (cm) cm.baseRendererInfos = infos.ToArray();
        foreach (var c in data.clips)
        {
            var clip = new AnimationClip { legacy = true, frameRate = 30f, wrapMode = c.loop ? WrapMode.Loop : WrapMode.Once };
            for (var b = 0; b < v.bones.Length; b++)
            {
                string path = v.bones[b].name; int p = data.bones[b].parent;
                // The curve path is built by walking parent indices up to the root, since the
                // Animation lives on the root. A bone with parent chain a→b gets the path
                // "a/b/name".
                while (p >= 0) { path = data.bones[p].name + "/" + path; p = data.bones[p].parent; }
                // Each bone gets ten curves. Indices 0–2 are position x y z, 3–6 are rotation x y
                // z w, and 7–9 are scale x y z. For example, curve 5 maps to localRotation.z.
                for (var curve = 0; curve < 10; curve++)
                {
                    string property = curve < 3 ? "localPosition." + "xyz"[curve] : curve < 7 ? "localRotation." + "xyzw"[curve - 3] : "localScale." + "xyz"[curve - 7];
                    var keys = new Keyframe[c.frames.Length];
                    for (var k = 0; k < keys.Length; k++)
                    {
                        var pose = c.frames[k].bones[b];
                        // Key k sits at k/30 seconds, matching the 30 fps frame rate set on the
                        // clip.
                        keys[k] = new Keyframe(k / 30f, curve < 3 ? pose.p[curve] : curve < 7 ? pose.q[curve - 3] : pose.s[curve - 7]);
                    }
                    // For the listed clips and every Primary_ clip, tangents become finite
                    // differences scaled by 30 per second, so motion between frames is linear. The
                    // first in-tangent and last out-tangent are zero. Other clips keep the zero
                    // tangents from the Keyframe constructor, which eases into every key.
                    if (c.name.StartsWith("Primary_") || new[] { "Ninja_Sprint", "Raijin_Three_Throws", "Raijin_Swipe", "Raijin_Slash", "Tandem_Throw", "Primary_03_Heavy", "Combat_Idle", "Walk", "Run", "Backward", "Strafe_Left", "Strafe_Right", "Jump_Takeoff", "Air_Rise", "Air_Apex", "Fast_Fall", "Additional_Jump", "Move_Start", "Move_Stop", "Land_Soft", "Land_Heavy", "Relaxed_Idle", "Selection_Idle", "Water_Dragon", "Water_Dragon_Air", "Flying_Thunder_God_Out" }.Contains(c.name))
                        for (var k = 0; k < keys.Length; k++) { var t = keys[k]; t.inTangent = k > 0 ? (keys[k].value - keys[k - 1].value) * 30f : 0f; t.outTangent = k + 1 < keys.Length ? (keys[k + 1].value - keys[k].value) * 30f : 0f; keys[k] = t; }
                    clip.SetCurve(path, typeof(Transform), property, new AnimationCurve(keys));
                }
            }
            // This flips quaternion signs between neighbouring keys so rotations interpolate the
            // short way around.
            clip.EnsureQuaternionContinuity();
            v.player.AddClip(clip, c.name);
        }
        v.Play("Combat_Idle", 1, 0, false, .1f);
        sw.Stop(); Plugin.instance.Log.LogInfo("TOBIRAMA_BUILD_MS=" + sw.ElapsedMilliseconds + " triangles=" + data.meshes.Sum(m => m.tri.Length / 3) + " renderers=" + infos.Count);
        return v;
    }
    /// <summary>
    /// Start sets current to null so that the following Play always crossfades. It then disables
    /// any parent Animator, which would otherwise fight the legacy Animation.
    /// </summary>
    void Start()
    {
        normalModelPosition = transform.localPosition;
        player = GetComponent<Animation>(); var model = GetComponentInParent<CharacterModel>(); body = model ? model.body : null; current = null;
        Play(body ? "Relaxed_Idle" : "Selection_Idle");
        inheritedAnimator = GetComponentInParent<Animator>(); if (inheritedAnimator) inheritedAnimator.enabled = false;
        footsteps = GetComponentInParent<FootstepHandler>();
        var childLocator = GetComponentInParent<ChildLocator>();
        if (childLocator)
        {
            var pairs = childLocator.transformPairs.ToList();
            // The foot bones are registered in the ChildLocator as TobiramaFootL and
            // TobiramaFootR. Update passes these names to FootstepHandler.
            foreach (var side in new[] { "L", "R" })
            {
                var foot = GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "foot." + side);
                if (foot) pairs.Add(new ChildLocator.NameTransformPair { name = "TobiramaFoot" + side, transform = foot });
            }
            childLocator.transformPairs = pairs.ToArray();
        }
    }
    /// <summary>
    /// Speed is applied on every call, even when the clip is already playing. A clip only restarts
    /// when the name changes or restart is set. Once-mode clips rewind whenever they are switched
    /// to. A hold above zero extends lockUntil from now.
    /// </summary>
    public void Play(string name, float speed = 1, float hold = 0, bool restart = false, float blend = .1f)
    {
        if (!player || !player[name]) return;
        player[name].speed = speed;
        if (current != name || restart)
        {
            if (restart || player[name].wrapMode == WrapMode.Once) player[name].time = 0;
            if (blend <= 0) player.Play(name); else player.CrossFade(name, blend);
            current = name;
        }
        if (hold > 0) lockUntil = Time.time + hold;
    }
    public void ClearOverride() { lockUntil = 0; reviewOverride = skillOverride = fastFall = false; transform.localRotation = Quaternion.identity; }
    /// <summary>
    /// Repeated calls are ignored once dead is set. A ragdoll failure is logged as a warning rather
    /// than thrown.
    /// </summary>
    public void BeginDeath()
    {
        if (dead) return;
        if (!body) { var model = GetComponentInParent<CharacterModel>(); body = model ? model.body : null; }
        if (body) body.GetComponent<WallRun>()?.DetachForTeleport();
        ClearOverride(); dead = true; deathLanded = false;
        try { if (body) TobiRagdoll.Spawn(body, this); }
        catch (Exception ex) { Plugin.instance.Log.LogWarning("Tobirama ragdoll failed: " + ex.Message); }
    }
    private void LateUpdate()
    {
        if (body)
        {
            var wr = body.GetComponent<WallRun>();
            var target = wr && wr.ViewRunning ? Quaternion.LookRotation(wr.ViewTravel, wr.ViewNormal) : transform.parent.rotation;
            // Exponential smoothing moves the rotation a frame-rate-independent fraction toward
            // the target. At 60 fps, 1 − e^(−18 × 0.0167) ≈ 0.26 of the remaining angle is covered
            // each frame.
            transform.rotation = Quaternion.Slerp(transform.rotation, target, 1 - Mathf.Exp(-Time.deltaTime * 18f));
            transform.localPosition = normalModelPosition;
            if (wr && wr.ViewRunning)
            {
                var l = bones.FirstOrDefault(t => t.name == "foot.L");
                var r = bones.FirstOrDefault(t => t.name == "foot.R");
                if (l && r)
                {
                    // The model is shifted along the wall normal so the midpoint of the feet sits
                    // 0.1 off the contact point. If the midpoint is 0.5 out from the contact, feet
                    // = 0.1 − 0.5 = −0.4, and the model moves 0.4 toward the wall. The shift is
                    // clamped to ±1.2.
                    float feet = Vector3.Dot(wr.ViewContact + wr.ViewNormal * .1f - (l.position + r.position) * .5f, wr.ViewNormal);
                    transform.position += wr.ViewNormal * Mathf.Clamp(feet, -1.2f, 1.2f);
                }
            }
        }
        // Disabling again every frame keeps the inherited Animator off even if something
        // re-enables it.
        if (inheritedAnimator) inheritedAnimator.enabled = false;
    }
    private void HitStop()
    {
        if (Time.time < hitStopUntil && current != null && player[current])
        {
            // The clip's original speed is saved only when a clip is first frozen. If current
            // changes during the stop, the new clip is frozen as well.
            if (!frozen || frozenClip != current) { frozen = true; frozenClip = current; frozenSpeed = player[current].speed; player[current].speed = 0; }
            return;
        }
        if (frozen)
        {
            frozen = false;
            if (frozenClip != null && player[frozenClip]) player[frozenClip].speed = frozenSpeed;
        }
    }
    private void Update()
    {
        HitStop();
        if (!body) { var model = GetComponentInParent<CharacterModel>(); if (model) body = model.body; }
        if (!body || !body.characterMotor || reviewOverride) return;
        var cm = body.characterMotor; var remote = TobiramaRemoteMotion.For(body);
        var velocity = remote.Velocity;
        bool grounded = cm.isGrounded; float vy = velocity.y;
        // These are edge flags for the first grounded frame and the first airborne frame.
        bool landed = grounded && !groundedBefore, airborne = !grounded && groundedBefore; groundedBefore = grounded;
        if (dead || !body.healthComponent.alive)
        {
            if (!dead) BeginDeath();
            // Death_Ground restarts once, on the first grounded frame after death. Until then,
            // Death_Air plays.
            if (grounded && !deathLanded) { deathLanded = true; Play("Death_Ground", 1, 0, true); return; }
            if (!deathLanded) Play("Death_Air");
            return;
        }
        // Syncing oldJumps while a skill controls the pose stops a jump made during the skill from
        // playing Additional_Jump afterwards.
        if (skillOverride) { oldJumps = remote.Jumps; return; }
        var wallRun = body.GetComponent<WallRun>();
        if (wallRun && wallRun.ViewRunning)
        {
            oldJumps = remote.Jumps; lockUntil = 0; lastGait = null;
            // Sprint speed follows velocity along the wall divided by 10.15, clamped to .25–3. At
            // 5 units per second, the clip plays at about 0.49.
            Play(wallRun.ViewStanding ? "Selection_Idle" : "Ninja_Sprint", wallRun.ViewStanding ? 1 : Mathf.Clamp(Vector3.ProjectOnPlane(velocity, wallRun.ViewNormal).magnitude / 10.15f, .25f, 3));
            return;
        }
        // Only a rising count above 1 counts as an extra jump. The first jump from the ground is
        // left to Jump_Takeoff.
        bool jumped = remote.Jumps > oldJumps && remote.Jumps > 1; oldJumps = remote.Jumps;
        // A hold equal to the clip length locks out every other choice until the jump clip
        // finishes.
        if (jumped) { Play("Additional_Jump", 1, player["Additional_Jump"].length, true, 0); lastVy = vy; return; }
        // There is no blend out of Additional_Jump. Landing also resets airMin for the next
        // airborne stretch.
        if (landed) { fastFall = false; lockUntil = 0; Play(airMin < -12 ? "Land_Heavy" : "Land_Soft", 1, .12f, true, current == "Additional_Jump" ? 0 : .06f); lastVy = airMin = 0; return; }
        lastVy = vy; if (!grounded) airMin = Mathf.Min(airMin, vy);
        if (Time.time < lockUntil) { if (body.isSprinting && grounded && (current == "Move_Start" || current == "Move_Stop")) lockUntil = 0; else return; }
        if (airborne && vy > .5f) { Play("Jump_Takeoff", 1, .23f, true, .06f); return; }
        if (!grounded)
        {
            // FallEnter and FallExit form a hysteresis band, so speeds near one threshold don't
            // flicker between fall clips.
            if (fastFall) { if (vy > Plugin.FallExit.Value) fastFall = false; }
            else if (vy < Plugin.FallEnter.Value) fastFall = true;
            Play(fastFall ? "Fast_Fall" : vy > .7f ? "Air_Rise" : "Air_Apex");
            return;
        }
        float h = new Vector2(velocity.x, velocity.z).magnitude;
        if (h < .15f)
        {
            if (lastGait != null) { lastGait = null; lockUntil = 0; }
            Play(Time.time < combatUntil ? "Combat_Idle" : "Relaxed_Idle");
            lastStep = -1;
            return;
        }
        // ground is the speed at which the clip plays at normal rate. Walking at 2.4 gives 2.4/1.6
        // = 1.5. Running at 5 gives 5/10.15 ≈ 0.49, which stays inside the .35–3 clamp.
        string gait = body.isSprinting ? "Ninja_Sprint" : h < 3.2f ? "Walk" : "Run"; float ground = gait == "Walk" ? 1.6f : 10.15f;
        var local = Quaternion.Inverse(Quaternion.LookRotation(body.characterDirection.forward)) * velocity;
        // Velocity here is in facing space. The move counts as a strafe when sideways speed beats
        // 1.4 times forward speed: x=3, z=2 gives 3 > 2.8, so Strafe_Right.
        if (!body.isSprinting && Mathf.Abs(local.x) > Mathf.Abs(local.z) * 1.4f)
        {
            gait = local.x > 0 ? "Strafe_Right" : "Strafe_Left";
            ground = 5.69f;
        }
            else if (!body.isSprinting && local.z < -.4f) { gait = "Backward"; ground = 5.69f; }
        lastGait = gait; Play(gait, Mathf.Clamp(h / ground, .35f, 3));
        // Each half clip length counts as one step, with even steps on the left foot. No sound
        // plays for the first step after idling, because lastStep starts at −1.
        int step = Mathf.FloorToInt(player[gait].time / (player[gait].length * .5f));
        if (step != lastStep) { if (lastStep >= 0 && footsteps) footsteps.Footstep(step % 2 == 0 ? "TobiramaFootL" : "TobiramaFootR", null); lastStep = step; }
    }
}

/// <summary>
/// Stands in for the default death animation. It starts the Visual's own death sequence and clears
/// TobiBody, and the object auto-destroys once it has been dead for more than 10 seconds.
/// </summary>
public class TobiramaDeath : GenericCharacterDeath
{
    public override bool shouldAutoDestroy => fixedAge > 10f;
    public override void PlayDeathAnimation(float duration)
    {
        var visual = characterBody.modelLocator.modelTransform.GetComponentInChildren<Visual>();
        if (visual) visual.BeginDeath();
        var body = characterBody.GetComponent<TobiBody>();
        if (body) body.Clear();
    }
}
