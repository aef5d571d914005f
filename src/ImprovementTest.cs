/*
 * Runs scripted in-game checks for a modded character, logging each as a PASS or FAIL line and
 * saving JPEG frame sequences with timing CSVs as evidence. Marker files in the Visual.Assets
 * folder choose what runs: Recheck and WALL_RECHECK skip parts of Run, and Enabled only reports
 * whether its marker exists. Menu drives character selection through both skins and checks the
 * voice counters. Run first checks damage against a passive egg and an armored boss, then wall
 * traversal on temporary primitives. Between waits it sets movement, aim, sprint and jump fields
 * on the probe d, and it ends by quitting the application.
 */
using BepInEx;
using RoR2;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    public static class ImprovementTest
    {
        /// <summary>
        /// Read fresh on every access, so the marker file can be added or removed while the game
        /// runs; inside Run it skips the egg kunai, water, tag and anchor checks and the walking
        /// clips.
        /// </summary>
        public static bool Recheck => File.Exists(Path.Combine(Visual.Assets, "IMPROVEMENT_RECHECK"));

        public static bool Enabled => File.Exists(Path.Combine(Visual.Assets, "IMPROVEMENT_ONLY"));
        /// <summary>
        /// Evidence folder; Clip and Menu create it before writing, and files with the same names
        /// are overwritten.
        /// </summary>
        static string Dir => Path.Combine(Visual.Assets, "ImprovementEvidence");

        /// <summary>
        /// Only logs, never throws, so one failed check does not stop the checks after it.
        /// </summary>
        static void Check(string n, bool ok, string detail = "")
        {
            Plugin.instance.Log.LogInfo($"IMPROVEMENT {n} {(ok ? "PASS" : "FAIL")} {detail}");
        }

        /// <summary>
        /// Coroutine with two modes: without gameplay it renders the disabled camera, placed at
        /// focus() + offset and looking at focus(); with gameplay it copies the screen instead, so
        /// the camera pose has no effect on the output. Frames stay in memory as JPEG bytes until
        /// capture ends, so disk writes do not stretch the recorded timing.
        /// </summary>
        public static IEnumerator Clip(string name, float duration, System.Func<Vector3> focus, Vector3 offset, bool gameplay = false)
        {
            Directory.CreateDirectory(Dir);
            var camera = new GameObject("Tobirama focused capture").AddComponent<Camera>();
            // Disabled so the camera draws into rt only when Render is called below, not on every
            // frame.
            camera.enabled = false;
            camera.fieldOfView = 48f;
            camera.depthTextureMode = DepthTextureMode.Depth;
            var rt = new RenderTexture(960, 540, 24);
            camera.targetTexture = rt;
            var tex = new Texture2D(960, 540, TextureFormat.RGB24, false);
            // Screen-sized buffer, created only in gameplay mode; the Blit scale (1,-1) with
            // offset (0,1) flips the screen copy vertically while shrinking it to 960x540.
            var native = gameplay ? new RenderTexture(Screen.width, Screen.height, 0) : null;
            var frames = new List<byte[]>();
            var csv = new System.Text.StringBuilder();
            float start = Time.time;
            float real = Time.realtimeSinceStartup;
            int index = 0;
            // Scaled game time limits the loop, so the frame count follows the frame rate: 2 s at
            // the 60 fps that Run sets gives about 120 frames.
            while (Time.time - start < duration)
            {
                // Waits for end of frame so the screen copy or render holds the finished frame.
                yield return new WaitForEndOfFrame();
                camera.transform.position = focus() + offset;
                camera.transform.LookAt(focus());
                if (gameplay)
                {
                    ScreenCapture.CaptureScreenshotIntoRenderTexture(native);
                    Graphics.Blit(native, rt, new Vector2(1, -1), new Vector2(0, 1));
                }
                else camera.Render();
                // ReadPixels reads from RenderTexture.active, so rt is made active for the read
                // and the previous target is restored afterwards.
                var old = RenderTexture.active;
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, 960, 540), 0, 0);
                tex.Apply();
                frames.Add(ImageConversion.EncodeToJPG(tex, 88));
                RenderTexture.active = old;
                // Each CSV row holds the frame index, scaled seconds and real seconds since
                // capture began, with six decimals and invariant culture so the decimal separator
                // is a period in every locale.
                csv.AppendLine(index++ + "," + (Time.time - start).ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + "," + (Time.realtimeSinceStartup - real).ToString("F6", System.Globalization.CultureInfo.InvariantCulture));
            }
            // Four-digit padding, e.g. Selection0_0007.jpg, keeps the files sorting in capture
            // order.
            for (int i = 0; i < frames.Count; i++) File.WriteAllBytes(Path.Combine(Dir, name + "_" + i.ToString("D4") + ".jpg"), frames[i]);
            File.WriteAllText(Path.Combine(Dir, name + ".csv"), csv.ToString());
            // The camera is detached from rt before rt is destroyed.
            camera.targetTexture = null;
            Object.Destroy(rt);
            Object.Destroy(tex);
            if (native) Object.Destroy(native);
            Object.Destroy(camera.gameObject);
        }

        /// <summary>
        /// Throws if no local player exists, because First has no fallback.
        /// </summary>
        public static IEnumerator Menu()
        {
            Directory.CreateDirectory(Dir);
            var user = NetworkUser.readOnlyInstancesList.First(x => x.isLocalPlayer);
            var id = BodyCatalog.FindBodyIndex("HenryTobiramaBody");
            // For each skin the preference first switches to CommandoBody, so selecting the modded
            // body again counts as a fresh selection that should play the voice once.
            for (uint skin = 0; skin < 2; skin++)
            {
                user.SetBodyPreference(BodyCatalog.FindBodyIndex("CommandoBody"));
                yield return new WaitForSeconds(0.3f);
                var load = new Loadout();
                user.networkLoadout.CopyLoadout(load);
                load.bodyLoadoutManager.SetSkinIndex(id, skin);
                user.networkLoadout.SetLoadout(load);
                // Counter snapshot taken just before selection; the voice check expects exactly
                // one more play, a language equal to the skin index and a nonzero event id.
                int before = SelectionVoice.Plays;
                user.SetBodyPreference(id);
                yield return new WaitForSeconds(0.4f);
                Check("SelectionVoice" + skin, SelectionVoice.Plays == before + 1 && SelectionVoice.LastLanguage == skin && SelectionVoice.LastPlayingID != 0, "language=" + SelectionVoice.LastLanguage + " event=" + SelectionVoice.LastPlayingID);
                // Wwise output capture wraps the 2 s gameplay clip. Focus and offset are zero
                // because gameplay mode ignores the camera pose.
                AkSoundEngine.StartOutputCapture(Path.Combine(Dir, "Selection" + skin + ".wav"));
                yield return Clip("Selection" + skin, 2f, () => Vector3.zero, Vector3.zero, true);
                AkSoundEngine.StopOutputCapture();
                Check("SelectionIdle" + skin, Object.FindObjectsOfType<Visual>().Any(v => v.current == "Selection_Idle"), "clips=" + string.Join(",", Object.FindObjectsOfType<Visual>().Select(v => v.current)));
                // Flips to the other skin (0 becomes 1, 1 becomes 0) while the body stays
                // selected; the play count must still equal before + 1.
                load.bodyLoadoutManager.SetSkinIndex(id, 1 - skin);
                user.networkLoadout.SetLoadout(load);
                yield return new WaitForSeconds(0.3f);
                Check("NoVoiceOnSkinRefresh" + skin, SelectionVoice.Plays == before + 1, "");
            }
            // Leaves the player on skin 0 whatever the loop last set.
            var restore = new Loadout();
            user.networkLoadout.CopyLoadout(restore);
            restore.bodyLoadoutManager.SetSkinIndex(id, 0);
            user.networkLoadout.SetLoadout(restore);
        }

        /// <summary>
        /// Clears velocity and lastVelocity after moving the feet so earlier motion does not carry
        /// into the next step.
        /// </summary>
        static void Place(CharacterBody b, Vector3 foot)
        {
            PreviewTest.SetFoot(b, foot);
            b.characterMotor.velocity = Vector3.zero;
            b.characterMotor.lastVelocity = Vector3.zero;
        }

        /// <summary>
        /// Puts the primitive on the world layer so collision queries on that layer treat it as
        /// terrain; the caller destroys it.
        /// </summary>
        static GameObject Wall(Vector3 p, Vector3 scale, PrimitiveType kind = PrimitiveType.Cube)
        {
            var w = GameObject.CreatePrimitive(kind);
            w.name = "Temporary Tobirama traversal fixture";
            w.layer = LayerIndex.world.intVal;
            w.transform.position = p;
            w.transform.localScale = scale;
            return w;
        }

        /// <summary>
        /// Hurtbox collider centre, used both to aim shots and to move the egg so that this centre
        /// lands on a chosen point.
        /// </summary>
        static Vector3 Center(CharacterBody e) => e.mainHurtBox.GetComponent<Collider>().bounds.center;

        public static IEnumerator Run(CharacterBody b, Visual v, AnimationProbe d, Vector3 origin)
        {
            // A fixed frame rate keeps clip lengths steady, and zero crit keeps damage
            // deterministic, since random crits would make measured losses miss the exact expected
            // values.
            Application.targetFrameRate = 60;
            b.baseCrit = 0f;
            b.RecalculateStats();
            Plugin.instance.Log.LogInfo($"IMPROVEMENT_BASELINE level={b.level} levelDamage={b.levelDamage} damage={b.damage} move={b.moveSpeed} kunai={KitTuning.KunaiDamage.Value} cooldown={KitTuning.RaijinCooldown.Value} stocks={b.skillLocator.utility.maxStock} water={KitTuning.WaterDamage.Value} tags={KitTuning.TagDamage.Value} pulses={KitTuning.TagPulses.Value} items={b.inventory.itemAcquisitionOrder.Count}");
            if (!File.Exists(Path.Combine(Visual.Assets, "WALL_RECHECK")))
            {
                var egg = Object.Instantiate(BodyCatalog.FindBodyPrefab("VultureEggBody"), origin + Vector3.forward * 2f, Quaternion.identity);
                NetworkServer.Spawn(egg);
                yield return new WaitForSeconds(0.3f);
                var eb = egg.GetComponent<CharacterBody>();
                // Huge health keeps every hit survivable, and zero regen and armor make health
                // loss equal raw damage.
                eb.baseMaxHealth = 100000f;
                eb.baseRegen = 0f;
                eb.baseArmor = 0f;
                eb.RecalculateStats();
                eb.healthComponent.health = 100000f;
                Check("ActualEggIdentity", Kit.Egg(eb.mainHurtBox) && Kit.AttackTarget(b, eb.mainHurtBox) && !Kit.Enemy(b, eb.mainHurtBox), "team=" + eb.teamComponent.teamIndex + " hurtboxes=" + eb.hurtBoxGroup.hurtBoxes.Length + " components=" + string.Join(",", eb.GetComponents<Component>().Select(x => x.GetType().Name)));
                // Adds (desired point - current centre) to the position, so the hurtbox centre
                // ends 1.1 m ahead of and 1.2 m above origin; SyncTransforms makes physics queries
                // see the move at once.
                eb.transform.position += origin + Vector3.forward * 1.1f + Vector3.up * 1.2f - Center(eb);
                Physics.SyncTransforms();
                // Resolve runs twice with the same hit set for each combo step; the check wants
                // one entry and the loss of a single hit, e.g. damage 12 with coefficient 2 must
                // lose 24 within 0.1.
                for (int i = 0; i < 3; i++)
                {
                    float h = eb.healthComponent.health;
                    var hit = new HashSet<HealthComponent>();
                    MeleeContact.Resolve(b, Vector3.forward, i, hit, false);
                    MeleeContact.Resolve(b, Vector3.forward, i, hit, false);
                    float loss = h - eb.healthComponent.health;
                    Check("EggPrimary" + i, hit.Count == 1 && Mathf.Abs(loss - b.damage * MeleeTuning.Damage[i].Value) < 0.1f, "loss=" + loss + " expected=" + b.damage * MeleeTuning.Damage[i].Value);
                }
                if (!Recheck)
                {
                    // Moves the egg 12 m ahead and 3 m up; every projectile starts 6 m short of
                    // its centre and flies forward.
                    eb.transform.position += origin + Vector3.forward * 12f + Vector3.up * 3f - Center(eb);
                    Physics.SyncTransforms();
                    float h = eb.healthComponent.health;
                    var target = Center(eb);
                    Kit.Fire(b, Kit.kunai, target - Vector3.forward * 6f, Vector3.forward, KitTuning.KunaiDamage.Value);
                    yield return new WaitForSeconds(0.3f);
                    Check("EggKunai", Mathf.Abs(h - eb.healthComponent.health - b.damage * KitTuning.KunaiDamage.Value) < 0.1f, "loss=" + (h - eb.healthComponent.health));
                    h = eb.healthComponent.health;
                    // Snapshot of the detonation counter; the water shot must raise it by exactly
                    // one.
                    int detonations = ReliableWaterFlight.Detonated;
                    Kit.Fire(b, Kit.water, target - Vector3.forward * 6f, Vector3.forward, KitTuning.WaterDamage.Value);
                    yield return new WaitForSeconds(0.5f);
                    Check("EggWater", Mathf.Abs(h - eb.healthComponent.health - b.damage * KitTuning.WaterDamage.Value) < 0.1f && ReliableWaterFlight.Detonated == detonations + 1, "loss=" + (h - eb.healthComponent.health) + " detonations=" + (ReliableWaterFlight.Detonated - detonations));
                    h = eb.healthComponent.health;
                    var tags = b.gameObject.AddComponent<TagSequence>();
                    tags.Init(b, target - Vector3.up * 2);
                    // Waits 7.2 s for the tag pulses; expected loss is damage times tag
                    // coefficient times pulse count, within 0.5.
                    yield return new WaitForSeconds(7.2f);
                    Check("EggTandem", Mathf.Abs(h - eb.healthComponent.health - b.damage * KitTuning.TagDamage.Value * KitTuning.TagPulses.Value) < 0.5f, "loss=" + (h - eb.healthComponent.health));
                    // Cancels only if the TagSequence component still exists.
                    if (tags) tags.Cancel();
                    var before = b.footPosition;
                    // Zero-damage anchor shot at the egg: the feet must stay within 0.2 m and no
                    // anchor may be recorded.
                    Kit.Fire(b, Kit.anchor, target - Vector3.forward * 6f, Vector3.forward, 0f);
                    yield return new WaitForSeconds(0.3f);
                    Check("EggNotTeleportTarget", Vector3.Distance(before, b.footPosition) < 0.2f && !(bool)Kit.Runtime(b).anchor, "");
                }
                NetworkServer.Destroy(egg);

                // Player levels 1 and 20; the monster team is set to level 1 for the first pass
                // and 25 for the second.
                var enemies = new uint[] { 1, 20 };
                for (int tier = 0; tier < enemies.Length; tier++)
                {
                    uint playerLevel = enemies[tier];
                    TeamManager.instance.SetTeamLevel(TeamIndex.Player, playerLevel);
                    TeamManager.instance.SetTeamLevel(TeamIndex.Monster, playerLevel == 1 ? 1u : 25u);
                    b.RecalculateStats();
                    var summon = new MasterSummon
                    {
                        masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/SuperRoboBallBossMaster"),
                        position = origin + Vector3.forward * 20 + Vector3.up * 7,
                        rotation = Quaternion.identity,
                        teamIndexOverride = TeamIndex.Monster,
                        ignoreTeamMemberLimit = true
                    };
                    var master = summon.Perform();
                    var target = master.GetBody();
                    var mechanical = target.gameObject;
                    // AI is disabled and the body pinned, then after 2 s every state machine
                    // returns to its main state and health is refilled, so only the kunai change
                    // health.
                    foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
                    target.gameObject.AddComponent<EnemyPin>();
                    yield return new WaitForSeconds(2f);
                    foreach (var machine in target.GetComponents<EntityStateMachine>()) machine.SetNextStateToMain();
                    target.RecalculateStats();
                    target.healthComponent.health = target.maxHealth;
                    float armor = target.armor;
                    // A fixed coefficient of 4 and the configured kunai coefficient, each fired
                    // twice 0.06 s apart.
                    float[] coefficients = new float[] { 4f, KitTuning.KunaiDamage.Value };
                    for (int i = 0; i < coefficients.Length; i++)
                    {
                        float coefficient = coefficients[i];
                        float before = target.healthComponent.health;
                        var destination = Center(target);
                        Kit.Fire(b, Kit.kunai, destination - Vector3.forward * 8f, Vector3.forward, coefficient);
                        yield return new WaitForSeconds(0.06f);
                        Kit.Fire(b, Kit.kunai, destination - Vector3.forward * 8f, Vector3.forward, coefficient);
                        yield return new WaitForSeconds(0.4f);
                        // Expected loss for two shots after armor: with damage 10, coefficient 4
                        // and armor 20 it is 2*10*4*(100/120) = 66.67; armor -20 gives a factor of
                        // 2 - 100/120 = 1.167 instead.
                        float expected = 2f * b.damage * coefficient * (armor >= 0 ? 100f / (100f + armor) : 2f - 100f / (100f - armor));
                        Check("AlloyLevel" + playerLevel + "Coefficient" + coefficient, Mathf.Abs(before - target.healthComponent.health - expected) < 0.5f, "playerLevel=" + b.level + " enemyLevel=" + target.level + " difficulty=" + RoR2.Run.instance.selectedDifficulty + " items=" + b.inventory.itemAcquisitionOrder.Count + " damage=" + b.damage + " armor=" + armor + " maxHP=" + target.maxHealth + " measured=" + (before - target.healthComponent.health) + " expected=" + expected + " proc=" + KitTuning.KunaiProc.Value);
                    }
                    // Both the body and its master are destroyed so the next tier spawns a fresh
                    // boss.
                    NetworkServer.Destroy(mechanical);
                    NetworkServer.Destroy(master.gameObject);
                }
                // Team levels go back to 1 so the movement checks run with base stats.
                TeamManager.instance.SetTeamLevel(TeamIndex.Player, 1);
                TeamManager.instance.SetTeamLevel(TeamIndex.Monster, 1);
                b.RecalculateStats();
                if (!Recheck)
                {
                    Place(b, origin);
                    d.move = Vector3.forward;
                    yield return Clip("RunBasedWalk", 2f, () => b.corePosition, new Vector3(6f, 1f, 0f));
                    // The Run clip must play at a speed within 0.08 of 0.6896552.
                    Check("WalkRate", v.current == "Run" && Mathf.Abs(v.player[v.current].speed - 0.6896552f) < 0.08f, "clip=" + v.current + " rate=" + v.player[v.current].speed + " speed=" + b.characterMotor.velocity.magnitude);
                    d.sprint = true;
                    yield return Clip("WalkSprintGameplay", 1.4f, () => b.corePosition, Vector3.zero, true);
                    Check("SprintUnchanged", v.current == "Ninja_Sprint");
                    d.sprint = false;
                    d.move = Vector3.zero;
                    yield return new WaitForSeconds(0.25f);
                }
            }

            // Feet start 6.8 m ahead; the 1 m thick wall centred at z 8 has its near face at 7.5,
            // about 0.7 m away, and its 45x32 size covers the climb.
            Place(b, origin + Vector3.forward * 6.8f);
            var wall = Wall(origin + new Vector3(0, 16, 8), new Vector3(45, 32, 1));
            Physics.SyncTransforms();
            d.aim = Vector3.forward;
            d.move = Vector3.forward;
            d.jump = true;
            yield return Clip("WallAscent", 1.1f, () => b.corePosition, new Vector3(7, 2, -4));
            var wr = b.GetComponent<WallRun>();
            Check("WallAscent", wr.Running, "normal=" + wr.Normal + " position=" + b.footPosition);
            d.move = Vector3.zero;
            yield return new WaitForSeconds(0.15f);
            // Position after a short settle; the hold check allows under 0.25 m of drift from it.
            var origin2 = b.footPosition;
            yield return Clip("WallStanding", 1.3f, () => b.corePosition, new Vector3(7, 1, -4));
            Check("WallStationaryHold", wr.Running && wr.Standing && Vector3.Distance(origin2, b.footPosition) < 0.25f, "drift=" + Vector3.Distance(origin2, b.footPosition) + " delta=" + (b.footPosition - origin2) + " velocity=" + b.characterMotor.velocity + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount + " clip=" + v.current);
            // Mostly sideways input with a little forward, which must make the run resume with
            // Standing cleared.
            d.move = new Vector3(0.98f, 0, 0.2f);
            yield return Clip("WallSteer", 0.8f, () => b.corePosition, new Vector3(7, 2, -5));
            Check("WallResume", wr.Running && !wr.Standing);
            d.jump = false;
            d.move = Vector3.zero;
            yield return new WaitForSeconds(0.2f);
            // With jump and move released, the wall run must end and the anti-gravity count return
            // to 0.
            Check("WallRelease", !wr.Running && b.characterMotor.gravityParameters.channeledAntiGravityGranterCount == 0);

            Place(b, origin + Vector3.forward * 6.8f);
            yield return new WaitForSeconds(0.35f);
            d.move = Vector3.forward;
            d.jump = true;
            yield return new WaitForSeconds(0.4f);
            bool attached = wr.Running;
            // Teleports 4 m left in mid wall run; the run must detach and clear anti-gravity.
            bool teleported = Kit.Runtime(b).Teleport(b.footPosition + Vector3.left * 4, Vector3.left, null);
            yield return new WaitForSeconds(0.1f);
            Check("WallTeleportDetach", attached && teleported && !wr.Running && b.characterMotor.gravityParameters.channeledAntiGravityGranterCount == 0, "attached=" + attached + " teleported=" + teleported);
            d.jump = false;
            d.move = Vector3.zero;
            Object.Destroy(wall);
            yield return new WaitForSeconds(0.35f);

            // A cylinder of radius 8 centred at x 42; the feet start at z -8.65, 0.65 m outside
            // its surface.
            var curve = Wall(origin + new Vector3(42, 15, 0), new Vector3(16, 30, 16), PrimitiveType.Cylinder);
            Place(b, origin + new Vector3(42, 6, -8.65f));
            Physics.SyncTransforms();
            d.move = Vector3.forward;
            d.jump = true;
            yield return new WaitForSeconds(0.35f);
            var curveNormal = wr.Normal;
            d.move = new Vector3(0.98f, 0, 0.2f);
            yield return Clip("CurvedWall", 1.25f, () => b.corePosition, new Vector3(8, 2, -7));
            // Steering around the cylinder must turn the wall normal by more than 10 degrees while
            // staying attached.
            Check("CurvedWall", wr.Running && Vector3.Angle(curveNormal, wr.Normal) > 10, "angle=" + Vector3.Angle(curveNormal, wr.Normal) + " attached=" + wr.Running);
            d.move = Vector3.zero;
            yield return new WaitForSeconds(0.2f);
            Check("CurvedHold", wr.Running && wr.Standing);
            d.jump = false;

            yield return new WaitForSeconds(0.2f);
            Object.Destroy(curve);
            Place(b, origin);
            d.move = Vector3.zero;

            yield return new WaitForSeconds(0.4f);
            // Back on flat ground, pressing jump must raise jumpCount with no wall run active.
            int jumps = b.characterMotor.jumpCount;
            d.jump = true;
            yield return new WaitForSeconds(0.12f);
            Check("NormalJumpAfterWall", b.characterMotor.jumpCount > jumps && !wr.Running, "jumps=" + b.characterMotor.jumpCount);
            d.jump = false;

            Plugin.instance.Log.LogInfo("IMPROVEMENT_DONE");
            // Quitting ends the session once the final result is logged.
            Application.Quit();
        }
    }
}
