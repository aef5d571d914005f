/*
 * Builds a second, separately skinned body from a JSON description under a model root, then keeps
 * it posed from the purchased skeleton and swaps which body is visible. Attach runs once per
 * model. It creates the bones, meshes and materials, adds an outline shell for one face mesh
 * through FaceInk, and fills the arrays that Drive walks. Each frame Update finds the current skin
 * index from the body, a relay owner or a mannequin loadout, and passes it to Show, which toggles
 * the two part sets. LateUpdate then calls Drive, which copies rotations, places the pelvis and
 * applies twist. The parsed data and the ink material are static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UE = UnityEngine;
using UnityEngine.Rendering;

namespace TobiramaSenju
{
    // Alternate skin: its own bones and skinned meshes are built under the model root and
    // their rotations are copied from the purchased skeleton every frame.
    public class StormFollow : MonoBehaviour
    {
        /// <summary>
        /// Parsed from StormSkin.json on the first Attach and reused by every later Attach, so
        /// edits to the file are not seen until the process restarts.
        /// </summary>
        private static StormData data;
        public const int FirstStormSkin = 1; // any skin >= 1 means storm
        /// <summary>
        /// Read only when FaceInk builds a shell, so changing it affects only shells built
        /// afterwards.
        /// </summary>
        public static float InkWidth = 0.003f; // outward push of the face outline shell
        public static UE.Color FaceTint = new UE.Color(1f, 0.86f, 0.77f);

        // driven[i] follows driver[i]; k = rest(driver)^-1 * rest(driven)
        public Transform[] driven, drivers;
        /// <summary>
        /// driven, drivers and k are built from the same ordered list, so index i refers to the
        /// same pairing in all three.
        /// </summary>
        public Quaternion[] k;

        // swing-twist roll: the share twistF of the child's roll about the parent-child axis
        // is given to the twist bone.
        public Transform[] twistBone, twistParent, twistChild;
        /// <summary>
        /// twistRest is each twist bone's rotation relative to its parent at build time, and
        /// twistAxis is the parent-to-child direction in the parent's local space.
        /// </summary>
        public Quaternion[] twistRest;
        public Vector3[] twistAxis;
        /// <summary>
        /// Share of the roll to pass on: for example, 0.5 turns a 60 degree roll into 30 degrees.
        /// </summary>
        public float[] twistF;

        /// <summary>
        /// pelvis is a built bone and hip is the purchased "spine" bone; pelvisOffset is expressed
        /// in this root's local space.
        /// </summary>
        public Transform pelvis, hip;
        public Vector3 pelvisOffset;
        public GameObject[] purchasedParts, stormParts;
        /// <summary>
        /// 1 while the built parts are shown and 0 otherwise; LateUpdate drives the bones only when
        /// it is 1.
        /// </summary>
        public int shown;

        /// <summary>
        /// Created by the first FaceInk call and shared by all face shells.
        /// </summary>
        private static Material inkMat;

        private CharacterBody body;
        private ModelSkinController msc;
        private RelayClone relay;
        private RoR2.SurvivorMannequins.SurvivorMannequinSlotController slot;
        /// <summary>
        /// Resolved once through reflection and may be null; Update checks it before any use.
        /// </summary>
        private static FieldInfo loadoutField =
            typeof(RoR2.SurvivorMannequins.SurvivorMannequinSlotController).GetField("currentLoadout",
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        /// <summary>
        /// Makes the parent component lookups run only on the first Update.
        /// </summary>
        private bool looked;

        /// <summary>
        /// Skin 0 keeps the purchased look, and 1, 2 and higher switch to the built body.
        /// </summary>
        public static bool IsStorm(int skin) { return skin >= FirstStormSkin; }

        private static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        /// <summary>
        /// Reads the array as x, y, z, w.
        /// </summary>
        private static Quaternion Q(float[] a) { return new Quaternion(a[0], a[1], a[2], a[3]); }

        public static void Attach(Visual v, Transform root, List<CharacterModel.RendererInfo> infos, List<GameObject> purchased)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // On the first call a missing file makes ReadAllText throw, which aborts the whole
            // Attach.
            if (data == null) data = JsonUtility.FromJson<StormData>(
                File.ReadAllText(Path.Combine(Visual.Assets, "StormSkin.json")));

            var ctl = root.gameObject.AddComponent<StormFollow>();
            var bones = new Transform[data.bones.Length];
            var byName = new Dictionary<string, Transform>();
            // All bones are created before any parenting, so a parent index can point forward in
            // the list; a repeated name leaves byName holding the last bone.
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = new GameObject(data.bones[i].name).transform;
                byName[data.bones[i].name] = bones[i];
            }
            for (int i = 0; i < bones.Length; i++)
            {
                var b = data.bones[i];
                var t = bones[i];
                // A negative parent index attaches the bone straight to root; worldPositionStays
                // false makes the rest values local.
                t.SetParent(b.parent < 0 ? root : bones[b.parent], false);
                t.localPosition = V(b.rest.p); t.localRotation = Q(b.rest.q); t.localScale = V(b.rest.s);
            }
            var meshRoots = new List<GameObject>();
            var mats = new Dictionary<string, Material>();
            foreach (var m in data.meshes)
            {
                var go = new GameObject("Storm " + m.name);
                go.transform.SetParent(root, false);
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                // UInt32 indices allow meshes with more than 65535 vertices.
                var mesh = new Mesh { name = "TobiramaStorm_" + m.name, indexFormat = IndexFormat.UInt32 };
                // The vertex arrays are flat: v and n hold 3 floats per vertex, uv 2, bi and bw 4.
                // For example, a v of length 300 gives 100 vertices and needs 400 bi entries.
                int nv = m.v.Length / 3;
                var vx = new Vector3[nv]; var n = new Vector3[nv];
                var uv = new Vector2[nv]; var bw = new BoneWeight[nv];
                for (int i = 0; i < nv; i++)
                {
                    vx[i] = new Vector3(m.v[i * 3], m.v[i * 3 + 1], m.v[i * 3 + 2]);
                    n[i] = new Vector3(m.n[i * 3], m.n[i * 3 + 1], m.n[i * 3 + 2]);
                    uv[i] = new Vector2(m.uv[i * 2], m.uv[i * 2 + 1]);
                    bw[i] = new BoneWeight { boneIndex0 = m.bi[i * 4], boneIndex1 = m.bi[i * 4 + 1],
                        boneIndex2 = m.bi[i * 4 + 2], boneIndex3 = m.bi[i * 4 + 3],
                        weight0 = m.bw[i * 4], weight1 = m.bw[i * 4 + 1],
                        weight2 = m.bw[i * 4 + 2], weight3 = m.bw[i * 4 + 3] };
                }
                mesh.vertices = vx; mesh.normals = n; mesh.uv = uv; mesh.triangles = m.tri;
                mesh.boneWeights = bw;
                // Bindposes come from the bones' rest placement relative to root, so vertex
                // positions are read as root-space; this must run after the bone loop has placed
                // them.
                mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * root.localToWorldMatrix).ToArray();
                mesh.RecalculateBounds();
                smr.sharedMesh = mesh;
                smr.bones = bones;
                smr.rootBone = bones[0];
                // Fixed local bounds centred 1.3 above the root and 5 units on each side.
                smr.localBounds = new Bounds(new Vector3(0f, 1.3f, 0f), new Vector3(5f, 5f, 5f));
                smr.updateWhenOffscreen = true;

                // Texture paths are relative to Visual.Assets; null becomes empty, meaning no
                // texture.
                var tex = m.texture ?? "";
                // The eye meshes switch to a replacement image only when that file exists.
                if (m.name.StartsWith("1sec00t0 eye_l") && File.Exists(Path.Combine(Visual.Assets, "Storm/1seceye_l14.png")))
                    tex = "Storm/1seceye_l14.png";
                else if (m.name.StartsWith("1sec00t0 eye_r") && File.Exists(Path.Combine(Visual.Assets, "Storm/1seceye_r14.png")))
                    tex = "Storm/1seceye_r14.png";
                // Materials are cached by key. Face meshes append "#face", so "a.png" used by a
                // face mesh and by a non-face mesh yields two materials, one of them tinted.
                bool isFace = m.name.StartsWith("1sec00t0 kao#");
                if (isFace) tex += "#face"; // key includes tint
                if (!mats.TryGetValue(tex, out var mat))
                {
                    mat = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
                    // Removes the 5-character "#face" suffix to get the file path back, so
                    // "a.png#face" becomes "a.png".
                    var name = isFace ? tex.Substring(0, tex.Length - 5) : tex;
                    mat.name = "TobiramaStorm_" + Path.GetFileNameWithoutExtension(name) + (isFace ? "_Face" : "");
                    mat.color = isFace ? FaceTint : Color.white;
                    if (mat.HasProperty("_SpecularStrength")) mat.SetFloat("_SpecularStrength", 0.06f);
                    // Face and body meshes share this setting, so back sides of thin geometry
                    // still render.
                    if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", (int)CullMode.Off); // faces both sides
                    if (name != "")
                    {
                        // The 2x2 size is only a start; LoadImage replaces it with the image's
                        // real size.
                        var t2d = new Texture2D(2, 2);
                        ImageConversion.LoadImage(t2d, File.ReadAllBytes(Path.Combine(Visual.Assets, name)));
                        t2d.filterMode = FilterMode.Bilinear; t2d.wrapMode = TextureWrapMode.Clamp;
                        mat.mainTexture = t2d;
                    }
                    mats[tex] = mat;
                }
                smr.sharedMaterial = mat;
                // Registering in infos makes the character model treat the renderer as one of its
                // own.
                infos.Add(new CharacterModel.RendererInfo { renderer = smr, defaultMaterial = mat,
                    defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false });
                // Every part starts hidden until Show turns it on.
                go.SetActive(false);
                meshRoots.Add(go);
                // outline shell for the face: same bones, pushed along the outward normal
                if (m.name == "1sec00t0 kao#1secbody1")
                    meshRoots.Add(FaceInk(m, root, bones, mesh.bindposes, bw, infos));
            }

            // ordered by bone index so parents are driven before children
            var driveSet = data.drive.Where(x => byName.ContainsKey(x.bone)).OrderBy(x => Array.IndexOf(bones, byName[x.bone])).ToArray();
            // Drive entries whose built bone is missing are dropped. The driver lookup uses
            // FindBone, which throws when a purchased bone is missing.
            ctl.driven = driveSet.Select(x => byName[x.bone]).ToArray();
            ctl.drivers = driveSet.Select(x => FindBone(x.driver)).ToArray();
            ctl.k = driveSet.Select(x => Q(x.k)).ToArray();
            // A twist entry survives only when its bone, parent and child all exist.
            var twistSet = data.twist.Where(x => byName.ContainsKey(x.bone) && byName.ContainsKey(x.parent) && byName.ContainsKey(x.child)).ToArray();
            ctl.twistBone = twistSet.Select(x => byName[x.bone]).ToArray();
            ctl.twistParent = twistSet.Select(x => byName[x.parent]).ToArray();
            ctl.twistChild = twistSet.Select(x => byName[x.child]).ToArray();
            ctl.twistF = twistSet.Select(x => x.f).ToArray();
            // The bones were just placed at rest, so these parent-relative values are rest values
            // and do not depend on the root's world placement.
            ctl.twistRest = twistSet.Select(x => Quaternion.Inverse(byName[x.parent].rotation) * byName[x.bone].rotation).ToArray();
            ctl.twistAxis = twistSet.Select(x => byName[x.parent].InverseTransformDirection(byName[x.child].position - byName[x.parent].position).normalized).ToArray();
            // First() throws if no built bone name ends with "00t0 pelvis".
            ctl.pelvis = byName.Keys.Where(n => n.EndsWith("00t0 pelvis")).Select(n => byName[n]).First();
            ctl.hip = FindBone("spine");
            ctl.pelvisOffset = V(data.pelvisOffset);
            ctl.purchasedParts = purchased.ToArray();
            ctl.stormParts = meshRoots.ToArray();
            // Matches the hidden state of the new parts, so the first Show that asks for storm
            // does the switch.
            ctl.shown = 0;
            sw.Stop();

            Plugin.instance.Log.LogInfo("TOBIRAMA_STORM_BUILD_MS=" + sw.ElapsedMilliseconds + " bones=" + bones.Length +
                " driven=" + ctl.driven.Length + " twist=" + ctl.twistBone.Length + " meshes=" + meshRoots.Count +
                " triangles=" + data.meshes.Sum(m => m.tri.Length / 3));

            // Searches the purchased bones by exact name and fails loudly instead of leaving a
            // null driver.
            Transform FindBone(string n)
            {
                var t = v.bones.FirstOrDefault(x => x.name == n);
                if (!t) throw new InvalidOperationException("Storm skin: purchased bone missing " + n);
                return t;
            }
        }

        /// <summary>
        /// Builds an outline shell for one face mesh. It copies the face's triangles, bone weights
        /// and bindposes so the shell deforms with the face. Each vertex is pushed outward by
        /// InkWidth along a normal averaged over all vertices at the same position, and its normal
        /// is flipped inward. The shell renders dark, casts no shadows and is skipped by overlays.
        /// </summary>
        private static GameObject FaceInk(MeshData d, Transform root, Transform[] bones, Matrix4x4[] bindposes, BoneWeight[] weights, List<CharacterModel.RendererInfo> infos)
        {
            // Rounds to steps of 1/20000, so vertices at the same spot share one key: 0.10001 and
            // 0.100012 both give 2000.
            Vector3Int Key(Vector3 p)
            {
                return new Vector3Int(Mathf.RoundToInt(p.x * 20000f), Mathf.RoundToInt(p.y * 20000f), Mathf.RoundToInt(p.z * 20000f));
            }

            int nv = d.v.Length / 3;
            var v = new Vector3[nv];
            var n = new Vector3[nv];
            var basis = new Vector3[nv];
            for (int i = 0; i < nv; i++)
                basis[i] = new Vector3(d.v[i * 3], d.v[i * 3 + 1], d.v[i * 3 + 2]);

            var normalByPosition = new Dictionary<Vector3Int, Vector3>();
            for (int t = 0; t + 2 < d.tri.Length; t += 3)
            {
                var pa = basis[d.tri[t]];
                var pb = basis[d.tri[t + 1]];
                var pc = basis[d.tri[t + 2]];
                // The negated cross product serves as this triangle's outward direction; its
                // length grows with triangle area, so larger triangles weigh more in the sum.
                var triangleNormal = -Vector3.Cross(pb - pa, pc - pa);
                foreach (var index in new[] { d.tri[t], d.tri[t + 1], d.tri[t + 2] })
                {
                    var key = Key(basis[index]);
                    // A new key reads as a zero vector, so the first triangle simply sets the sum.
                    normalByPosition.TryGetValue(key, out var sum);
                    normalByPosition[key] = sum + triangleNormal;
                }
            }

            for (int i = 0; i < nv; i++)
            {
                normalByPosition.TryGetValue(Key(basis[i]), out var blended);
                // When the summed normals cancel out or are zero, the mesh's own normal is used.
                var outward = blended.sqrMagnitude > 1e-20f
                    ? blended.normalized
                    : new Vector3(d.n[i * 3], d.n[i * 3 + 1], d.n[i * 3 + 2]).normalized;
                // The normals face inward while the positions move 0.003 units outward.
                n[i] = -outward;
                v[i] = basis[i] + outward * InkWidth;
            }
            var tri = (int[])d.tri.Clone();
            var mesh = new Mesh { name = "TobiramaStorm_FaceInk", indexFormat = IndexFormat.UInt32 };
            // Reusing the face's weights and bindposes needs the same vertex count, which holds
            // because both come from d.v.
            mesh.vertices = v; mesh.normals = n; mesh.triangles = tri; mesh.boneWeights = weights;
            mesh.bindposes = bindposes; mesh.RecalculateBounds();
            var go = new GameObject("Storm FaceInk");
            go.transform.SetParent(root, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh; smr.bones = bones; smr.rootBone = bones[0];
            smr.localBounds = new Bounds(new Vector3(0f, 1.3f, 0f), new Vector3(5f, 5f, 5f));
            smr.updateWhenOffscreen = true;
            smr.shadowCastingMode = ShadowCastingMode.Off;
            smr.receiveShadows = false;
            if (!inkMat)
            {
                inkMat = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
                inkMat.name = "TobiramaStorm_FaceInk";
                inkMat.color = new Color(0.035f, 0.025f, 0.03f);
                if (inkMat.HasProperty("_SpecularStrength")) inkMat.SetFloat("_SpecularStrength", 0f);
                // 2 is CullMode.Back.
                if (inkMat.HasProperty("_Cull")) inkMat.SetInt("_Cull", 2);
            }
            smr.sharedMaterial = inkMat;
            infos.Add(new CharacterModel.RendererInfo { renderer = smr, defaultMaterial = inkMat,
                defaultShadowCastingMode = ShadowCastingMode.Off, ignoreOverlays = true });
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// Swaps visibility between the purchased parts and the built parts for the given skin
        /// index.
        /// </summary>
        public void Show(int skin)
        {
            int want = IsStorm(skin) ? 1 : 0;
            // Returns early only when the state already matches and the first built part's active
            // flag agrees. If something else toggled the parts, the next call sets them again;
            // with no built parts it never returns early.
            if (want == shown && stormParts != null && stormParts.Length != 0 && stormParts[0].activeSelf == (want == 1)) return;
            shown = want;
            foreach (var g in purchasedParts) if (g && g.activeSelf != (want == 0)) g.SetActive(want == 0);
            foreach (var g in stormParts) if (g && g.activeSelf != (want == 1)) g.SetActive(want == 1);
            // Posing right away keeps the newly shown body from appearing in rest pose for one
            // frame.
            if (want == 1) Drive();
            Kit.Log("STORM_SKIN show skin=" + skin + " storm=" + (want == 1) + " on=" + name + " body=" + ((bool)body));
        }

        private void Update()
        {
            if (!looked)
            {
                looked = true;
                var cm = GetComponentInParent<CharacterModel>();
                body = cm ? cm.body : null;
                msc = GetComponentInParent<ModelSkinController>();
                relay = GetComponentInParent<RelayClone>();
                slot = GetComponentInParent<RoR2.SurvivorMannequins.SurvivorMannequinSlotController>();
            }

            // the model's body may be missing at first; look it up again
            if (!body)
            {
                var model = GetComponentInParent<CharacterModel>();
                if (model) body = model.body;
            }

            if (body)
            {
                // The skin controller's index is preferred when it is not negative; otherwise the
                // body's skin index is used.
                var idx = (msc && msc.currentSkinIndex >= 0) ? (uint)msc.currentSkinIndex : body.skinIndex;
                Show((int)idx);
            }
            else if (relay)
            {
                if (relay.owner) Show((int)relay.owner.skinIndex); // passenger mirrors the host
            }
            else if (slot && loadoutField != null)
            {
                // mannequin: follow the skin chosen in the slot's loadout
                try
                {
                    // Reads the skin chosen for "GarvedexTobiramaBody" from the slot's loadout;
                    // any reflection or lookup exception just skips this frame.
                    if (loadoutField.GetValue(slot) is Loadout lo)
                        Show((int)lo.bodyLoadoutManager.GetSkinIndex(RoR2.BodyCatalog.FindBodyIndex("GarvedexTobiramaBody")));
                }
                catch (Exception) { /* reflection is best effort */ }
            }
        }

        /// <summary>
        /// Runs after animation, so the drivers hold this frame's pose.
        /// </summary>
        private void LateUpdate() { if (shown == 1) Drive(); }

        public void Drive()
        {
            // Still null until Attach fills the arrays.
            if (driven == null) return;
            for (int i = 0; i < driven.Length; i++)
            {
                var d = drivers[i];
                if (!d || !driven[i]) continue;
                // With k = rest(driver)^-1 * rest(driven), the driver at rest gives the driven
                // bone its rest rotation, and any turn of the driver is carried over. Parents are
                // set before children, so a child's world rotation is not disturbed afterwards.
                driven[i].rotation = d.rotation * k[i];
            }
            if (pelvis && hip)
            {
                var ph = transform;
                // The hip position goes into this root's local space, gets the offset added, and
                // comes back to world space, so the offset follows the root's rotation and scale.
                pelvis.position = ph.TransformPoint(ph.InverseTransformPoint(hip.position) + pelvisOffset);
            }

            for (int i = 0; i < twistBone.Length; i++)
            {
                var pa = twistParent[i].rotation;
                // The child's rotation relative to its parent, split below into twist about
                // twistAxis and a remaining swing.
                var rel = Quaternion.Inverse(pa) * twistChild[i].rotation;
                var ax = twistAxis[i];
                var v = new Vector3(rel.x, rel.y, rel.z);
                // Keeping w and only the part of the vector along the axis isolates the roll about
                // that axis.
                var proj = ax * Vector3.Dot(v, ax);
                var twist = new Quaternion(proj.x, proj.y, proj.z, rel.w);
                const float eps = 1e-5f;
                var mag = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
                // When the projection and w are both near zero, as for a pure 180 degree swing,
                // the roll is undefined and identity is used.
                twist = mag < eps ? Quaternion.identity : new Quaternion(twist.x / mag, twist.y / mag, twist.z / mag, twist.w / mag);
                // A partial roll is applied in the parent's frame, then the rest offset is added
                // back on top.
                twistBone[i].rotation = pa * Quaternion.Slerp(Quaternion.identity, twist, twistF[i]) * twistRest[i];
            }
        }

        /// <summary>
        /// Uses the same 1/20000 rounding as the key inside FaceInk.
        /// </summary>
        internal static Vector3Int PositionKey(Vector3 p) { return new Vector3Int(Mathf.RoundToInt(p.x * 20000f), Mathf.RoundToInt(p.y * 20000f), Mathf.RoundToInt(p.z * 20000f)); }
    }
}
