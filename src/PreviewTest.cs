/*
 * Drives an automated animation-capture session that only starts when a marker file exists in the
 * asset folder. Init hooks the player controller's update loops so an AnimationProbe on the local
 * body can override input, and schedules Run after the game loads. Run signs in a non-saving
 * profile, hosts a one-player lobby, picks the body and starts a run. It then moves the body onto
 * an isolated raised platform and plays scripted movement, combo and melee-damage scenarios, or
 * hands off to another playtest routine chosen by marker files. Each scenario goes through Record,
 * which sets Phase and calls Capture every frame to render the body alone on layer 31 and write
 * PNGs plus a timing CSV.
 */
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using BepInEx;
using On.RoR2;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine.Networking;

namespace TobiramaSenju{
    public static class PreviewTest
    {
        /// <summary>
        /// Set once in Init; when false, no hooks are installed and nothing in this class runs.
        /// </summary>
        public static bool Active = false; // animator probe
        public static void Init()
        {
            // Only the marker file's presence matters; its contents are never read.
            Active = File.Exists(Path.Combine(Visual.Assets, "RUN_ANIMATION_TEST"));
            if (!Active) return;
            // Each hook calls orig first, so the probe's Apply runs after the game has written
            // this frame's input and can overwrite it; the flag tells Apply which loop it is in.
            On.RoR2.PlayerCharacterMasterController.Update += (orig, self) => { orig(self); Drive(self, false); };
            On.RoR2.PlayerCharacterMasterController.FixedUpdate += (orig, self) => { orig(self); Drive(self, true); };
            // A static class cannot host coroutines, so the plugin instance runs Run.
            RoR2.RoR2Application.onLoad += () => Plugin.instance.StartCoroutine(Run());
        }

        // Run the game's real character creation and then enter every sustained state by hand.
        private static IEnumerator Run()
        {
            // A fixed delay, not a readiness check; the later steps assume the title flow has
            // finished by now.
            yield return new WaitForSeconds(12f);   // title run and scene startup settle
            // With no signed-in user, a profile is built by reflection: load the default profile,
            // read it, and pass it to a non-public UserProfile constructor, then sign that profile
            // in as the main user.
            if (!RoR2.LocalUserManager.isAnyUserSignedIn)
            {
                typeof(RoR2.UserProfile).GetMethod("LoadDefaultProfile", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                RoR2.UserProfile defaultProfile = (RoR2.UserProfile)typeof(RoR2.UserProfile).GetField("defaultProfile", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                RoR2.UserProfile profile = (RoR2.UserProfile)Activator.CreateInstance(typeof(RoR2.UserProfile), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { defaultProfile }, null);
                profile.canSave = false; profile.name = "Tobirama preview"; RoR2.LocalUserManager.AddMainUser(profile);
            }
            // Every local user, including one that was already signed in, is marked unsavable so
            // the session writes nothing back to the profile.
            foreach (RoR2.LocalUser user in RoR2.LocalUserManager.readOnlyLocalUsersList) user.userProfile.canSave = false;
            // Console command that hosts a lobby with a single player slot.
            RoR2.Console.instance.SubmitCmd(null, "host 1", false);
            // Polls once a second for up to 60 tries; if no pre-game controller appears, the
            // coroutine ends without logging anything.
            for (int attempt = 0; attempt < 60 && !RoR2.PreGameController.instance; attempt++) yield return new WaitForSeconds(1f);
            if (!RoR2.PreGameController.instance) yield break;
            // Logs the catalog indices of two body names, showing whether both are registered side
            // by side.
            Plugin.instance.Log.LogInfo("TOBIRAMA_COEXIST sasuke=" + RoR2.BodyCatalog.FindBodyIndex("YoungSasukeBody") + " tob=" + RoR2.BodyCatalog.FindBodyIndex("HenryTobiramaBody"));
            // Only the local player's network user gets the body preference.
            foreach (RoR2.NetworkUser u in UnityEngine.Object.FindObjectsOfType<RoR2.NetworkUser>())
                if (u.isLocalPlayer) u.SetBodyPreference(RoR2.BodyCatalog.FindBodyIndex("HenryTobiramaBody"));
            // The half-second pause lets the preference apply before the run starts.
            yield return new WaitForSeconds(.5f); RoR2.PreGameController.instance.StartRun();
            // Unlike the lobby wait, a timeout here does not stop the coroutine; the body check
            // below is what halts a failed start.
            for (int attempt = 0; attempt < 60 && (!RoR2.Run.instance || !RoR2.SceneInfo.instance); attempt++) yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(6f);
            RoR2.NetworkUser netUser = UnityEngine.Object.FindObjectsOfType<RoR2.NetworkUser>().FirstOrDefault(x => x.isLocalPlayer);
            RoR2.CharacterBody b = netUser && netUser.master ? netUser.master.GetBody() : null;
            // With no master or no body, an error is logged and the session stops.
            if (!b) { Plugin.instance.Log.LogError("TOBIRAMA_NO_BODY"); yield break; }
            // If the body starts seated in a vehicle, it is ejected first so SetFoot can move it
            // freely.
            var startSeat = UnityEngine.Object.FindObjectsOfType<RoR2.VehicleSeat>().FirstOrDefault(x => x.currentPassengerBody == b);
            if (startSeat){ startSeat.EjectPassenger(); yield return new WaitForSeconds(3f); }
            SetFoot(b, b.footPosition + Vector3.forward * 5 + Vector3.up * 2); yield return new WaitForSeconds(3f);
            // Health is raised to 100000 after RecalculateStats, so the recalculated maximum is in
            // place before current health is filled.
            b.baseMaxHealth = 100000f; b.RecalculateStats(); b.healthComponent.health = 100000f;
            yield return new WaitForSeconds(3f); ScreenCapture.CaptureScreenshot(Path.Combine(Visual.Assets, "Stage.png"));
            Visual v = b.modelLocator.modelTransform.GetComponentInChildren<Visual>();
            // Logs the skinned renderer count and the first renderer's bounds as a check that the
            // model has loaded.
            Plugin.instance.Log.LogInfo("TOBIRAMA_STAGE body=" + b.name + " renderers=" + v.GetComponentsInChildren<SkinnedMeshRenderer>().Length + " bounds=" + v.GetComponentsInChildren<SkinnedMeshRenderer>()[0].bounds);
            // Temporary fixture isolation: turn off the directors and map zones, destroy every non-player body.
            foreach (RoR2.CombatDirector combatDirector in UnityEngine.Object.FindObjectsOfType<RoR2.CombatDirector>()) combatDirector.enabled = false;
            // Only the zone colliders are disabled; the MapZone components themselves stay
            // enabled.
            foreach (RoR2.MapZone mapZone in UnityEngine.Object.FindObjectsOfType<RoR2.MapZone>())
            {
                foreach (Collider collider in mapZone.GetComponents<Collider>()) collider.enabled = false;
            }
            // Bodies without a team component are left alone, as is any player-team body.
            foreach (RoR2.CharacterBody body in UnityEngine.Object.FindObjectsOfType<RoR2.CharacterBody>())
                if (body != b && body.teamComponent && body.teamComponent.teamIndex != RoR2.TeamIndex.Player) UnityEngine.Networking.NetworkServer.Destroy(body.gameObject);
            // Temporary fixture only: a raised platform with a separate visual on the review layer.
            GameObject platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The world layer makes the cube act as walkable ground for the motor.
            platform.name = "Temporary animation test platform"; platform.layer = RoR2.LayerIndex.world.intVal;
            // The cube is centred 400 units above the body and is 1 unit thick, so its top face
            // sits at +400.5.
            platform.transform.position = b.footPosition + Vector3.up * 400; platform.transform.localScale = new Vector3(120, 1, 240);
            platform.GetComponent<Renderer>().material = new Material(Shader.Find("Hopoo Games/Deferred/Standard"));
            platform.GetComponent<Renderer>().material.color = new Color(.3f,.35f,.4f);
            // The copy carries the same mesh and material; it loses its collider, moves to layer
            // 31 and stays visible, while the original keeps the collider with its renderer
            // hidden, so physics and the review camera each see one cube.
            GameObject platformVisual = UnityEngine.Object.Instantiate(platform);
            platformVisual.name = "Test platform visual";
            UnityEngine.Object.Destroy(platformVisual.GetComponent<Collider>());
            platformVisual.layer = 31;
            platform.GetComponent<Renderer>().enabled = false;
            // Puts the feet 0.1 above the top face (400.5 + 0.1 = 400.6), so the body settles onto
            // the platform during the one-second wait.
            SetFoot(b, platform.transform.position + Vector3.up * .6f); yield return new WaitForSeconds(1f);
            // The settled foot position becomes the origin that every later placement is offset
            // from.
            Vector3 ground = b.footPosition;
            // Drive finds this probe on the body each frame, so adding it is what starts input
            // override.
            AnimationProbe p = b.gameObject.AddComponent<AnimationProbe>(); p.body = b;
            b.gameObject.AddComponent<ReachDebug>(); // held sword and finished animation bounds
            // Marker files are checked in this order; the first one found runs its routine and
            // ends the session.
            if (System.IO.File.Exists(System.IO.Path.Combine(Visual.Assets, "POLISH_ONLY")))
            {
                yield return PolishPlaytest.Run(b, v, p, ground);
                yield break;
            }
            if (System.IO.File.Exists(System.IO.Path.Combine(Visual.Assets, "STORM_ONLY")))
            {
                yield return StormPlaytest.Run(b, v, p, ground);
                yield break;
            }
            if(System.IO.File.Exists(System.IO.Path.Combine(Visual.Assets, "RC_CLOSE_ONLY")))
            {
                yield return FocusPlaytest.Run(b, v, p, ground);
                UnityEngine.Object.Destroy(p);
                Kit.Log("TOBIRAMA_ANIMATION_TEST_DONE");
                yield break;
            }
            if(System.IO.File.Exists(System.IO.Path.Combine(Visual.Assets, "FINAL_ONLY")))
            {
                yield return FinalPlaytest.Run(b, v, p, ground);
                Plugin.instance.Log.LogInfo("TOBIRAMA_ANIMATION_TEST_DONE");
                yield break;
            }
            // KIT_ONLY skips both the movement and combo captures and the melee damage cases, but
            // the target setup and the later routines still run.
            bool kitOnly=System.IO.File.Exists(System.IO.Path.Combine(Visual.Assets,"KIT_ONLY"));
            if(!kitOnly){
            // A slow forward input of 0.16 gives a walk rather than a run.
            p.move = Vector3.forward * .16f;
            yield return Record("Walk-Side", 2.4f, b, v, true);
            p.move = Vector3.zero; yield return new WaitForSeconds(.3f);
            // Sequence start times are stamped with Time.time and set back to -1 afterwards, and
            // -1 is the value used here to switch a sequence off.
            p.move = Vector3.forward; p.sprintSequenceStart=Time.time; yield return Record("Normal-Sprint-Normal", 4.8f, b, v, true);
            p.sprintSequenceStart=-1; p.sprint=false; p.move=Vector3.zero; yield return new WaitForSeconds(.5f);
            // Ground is read again because the sprint moved the body away from the first spot.
            ground=b.footPosition; p.jumpSequenceStart=Time.time;
            yield return Record("Complete-Jump", 2f, b, v, true);
            p.jumpSequenceStart=-1; p.jump=false; yield return new WaitForSeconds(.3f);
            // A 10-unit drop with velocity cleared, so the fall starts from rest.
            SetFoot(b,ground+Vector3.up*10f); b.characterMotor.velocity=Vector3.zero;
            yield return Record("Long-Fall-Landing", 2.5f, b, v, true);
            // Two jumps: the extra jump once during the ascent and once during the descent.
            b.baseJumpCount=2;b.RecalculateStats();p.extraJump=true;p.extraAt=.25f;p.jumpSequenceStart=Time.time;
            yield return Record("Extra-Jump-Ascent", 2.5f, b, v, true);
            p.jumpSequenceStart=-1;p.jump=false;yield return new WaitForSeconds(.3f);
            p.extraAt=.65f;p.jumpSequenceStart=Time.time;
            yield return Record("Extra-Jump-Descent", 2.5f, b, v, true);
            // Restores a single jump for every later case.
            p.jumpSequenceStart=-1;p.extraJump=false;p.jump=false;b.baseJumpCount=1;b.RecalculateStats();
            // Braced sword slash: complete start-to-settle combo at several speeds.
            float[] speeds={1f,1.5f,2f};
            // Recording time shrinks with speed: 2/1+0.3 = 2.3 s, 2/1.5+0.3 ≈ 1.63 s, 2/2+0.3 =
            // 1.3 s.
            foreach(float speed in speeds){
                b.baseAttackSpeed=speed;b.RecalculateStats();p.attack=true;p.stopAfter=3;
                yield return Record("Combo"+speed, 2f/speed+.3f, b, v, false);
                p.attack=false;yield return new WaitForSeconds(.4f);
            }
            b.baseAttackSpeed=1;b.RecalculateStats();p.attack=true;p.stopAfter=3;
            yield return Record("Final-Reach-Debug", 2.2f, b, v, true);
            p.attack=false;yield return new WaitForSeconds(.4f);
            // stopAfter 1 and 2 record the combo being left after its first and second step.
            foreach(int exitStop in new int[]{1,2}){
                p.attack=true;p.stopAfter=exitStop;
                yield return Record("ExitAfter"+exitStop,1.6f,b,v,false);
                p.attack=false;yield return new WaitForSeconds(.3f);
            }
            // The air combo starts 4 units above ground, and the body is put back on the ground
            // afterwards.
            SetFoot(b,ground+Vector3.up*4);
            p.attack=true;p.stopAfter=3;
            yield return Record("AirCombo",2.2f,b,v,false);
            p.attack=false;SetFoot(b,ground);yield return new WaitForSeconds(.5f);
            }
            // Four targets: one 2 units straight ahead, two at 2.1 ahead and 0.8 to each side, and
            // one 2 units behind.
            List<RoR2.CharacterBody> enemies=new List<RoR2.CharacterBody>();
            foreach(Vector3 offset in new[]{new Vector3(0,0,2),new Vector3(-.8f,0,2.1f),new Vector3(.8f,0,2.1f),new Vector3(0,0,-2)}){
                // Monster team with the member limit ignored; the 0.2 s wait gives the master time
                // to spawn its body before GetBody.
                RoR2.CharacterMaster master=new RoR2.MasterSummon{masterPrefab=RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/BeetleMaster"),position=ground+offset+Vector3.up*.2f,rotation=Quaternion.identity,teamIndexOverride=RoR2.TeamIndex.Monster,ignoreTeamMemberLimit=true}.Perform();yield return new WaitForSeconds(.2f);RoR2.CharacterBody enemy=master.GetBody();
                // The targets stand still: their AI is switched off after spawn.
                foreach(RoR2.CharacterAI.BaseAI ai in master.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled=false;
                // With 10000 health and zero regeneration, the drop in health between two readings
                // equals the damage dealt.
                enemy.baseMaxHealth=10000;enemy.baseRegen=0;enemy.RecalculateStats();enemy.healthComponent.health=10000;enemies.Add(enemy);
                // Put the targets on the review layer so the capture camera sees them.
                foreach(Renderer renderer in enemy.modelLocator.modelTransform.GetComponentsInChildren<Renderer>()) renderer.gameObject.layer=31;
            }
            yield return new WaitForSeconds(4f); // allow their cold component initialization
            // EnemyPin is added only after the settle wait, and SetFoot later updates its
            // position; each target's Body state machine is also sent back to its main state.
            foreach(RoR2.CharacterBody enemy in enemies){ enemy.gameObject.AddComponent<EnemyPin>();
                foreach(RoR2.EntityStateMachine machine in enemy.GetComponents<RoR2.EntityStateMachine>()) if(machine.customName=="Body") machine.SetNextStateToMain(); }
            yield return new WaitForSeconds(.4f);
            // Logs, per target, the total hurtbox count and how many of them have an enabled
            // collider.
            foreach(RoR2.CharacterBody enemy in enemies) Kit.Log("FIXTURE_TARGET alive="+enemy.healthComponent.alive+" hp="+enemy.healthComponent.health+" position="+enemy.transform.position+" hurtboxes="+enemy.modelLocator.modelTransform.GetComponentsInChildren<RoR2.HurtBox>(true).Length+" enabled="+enemy.modelLocator.modelTransform.GetComponentsInChildren<RoR2.HurtBox>(true).Count(h=>h.GetComponent<Collider>()&&h.GetComponent<Collider>().enabled));
            // The object stays inactive while it is built and is only activated after the collider
            // and hurtbox are set up.
            GameObject twinCollider=new GameObject("Test duplicate hurtbox");twinCollider.SetActive(false);twinCollider.layer=RoR2.LayerIndex.entityPrecise.intVal;twinCollider.transform.SetParent(enemies[0].transform,false);twinCollider.transform.localPosition=Vector3.up*.7f;
            var duplicateCollider=twinCollider.AddComponent<SphereCollider>();duplicateCollider.radius=.45f;duplicateCollider.isTrigger=true;
            // This gives the first target a second trigger hurtbox that feeds the same health
            // component, 0.7 units above its root.
            var duplicateHurtbox=twinCollider.AddComponent<RoR2.HurtBox>();duplicateHurtbox.healthComponent=enemies[0].healthComponent;duplicateHurtbox.teamIndex=RoR2.TeamIndex.Monster;twinCollider.SetActive(true);
            // No crits, so the damage figures are comparable.
            b.baseCrit=0;b.RecalculateStats();
            // First throws if the body has no state machine named Weapon.
            var weapon=b.GetComponents<RoR2.EntityStateMachine>().First(x=>x.customName=="Weapon");
            if(!kitOnly){
            float[] meleeSpeeds={1f,1.5f,2f};
            foreach(float speed in meleeSpeeds){
                // stopAfter 99 keeps the combo going for the whole clip; durations are 4.9 s,
                // about 3.27 s and 2.45 s, and only the speed-1 case uses the side view.
                b.baseAttackSpeed=speed;b.RecalculateStats();SetFoot(b,ground);p.stopAfter=99;
                p.attack=true;yield return Record("Repeated-Enemies-"+speed, 4.9f/speed, b, v, speed==1);
                p.attack=false;yield return new WaitForSeconds(1.2f);
            }
            b.baseAttackSpeed=1;b.RecalculateStats();
            // Case 0 uses isolated targets, case 1 a cluster, and case 2 the cluster behind a
            // wall.
            for(int melee=0;melee<3;melee++){
                for(int target=0;target<enemies.Count;target++){
                    RoR2.CharacterBody enemy=enemies[target];
                    // Front targets are spread along x by (target-1)*0.6, giving -0.6, 0 and 0.6
                    // at 1.4 ahead; target 3 stays 2 behind.
                    Vector3 offset=target==3?new Vector3(0,0,-2):new Vector3((target-1)*.6f,0,1.4f);
                    // In case 0, target 0 is centred while targets 1 and 2 move to x = 9 and x =
                    // 10, well away from the swing.
                    if(melee==0&&target==0)offset=new Vector3(0,0,1.4f); // isolated control
                    if(melee==0&&target>0&&target<3)offset=new Vector3(8f+target,0,1); // isolated left/right control
                    SetFoot(enemy,ground+offset+Vector3.up*.1f);enemy.characterMotor.velocity=Vector3.zero;
                }
                GameObject wall=null;
                // The wall sits at z = 1, between the body and the targets at z = 1.4; its
                // collider is on the world layer and its renderer is hidden.
                if(melee==2){wall=GameObject.CreatePrimitive(PrimitiveType.Cube);wall.layer=RoR2.LayerIndex.world.intVal;wall.transform.position=ground+new Vector3(0,1,1);wall.transform.localScale=new Vector3(4,3,.25f);wall.GetComponent<Renderer>().enabled=false;
                    // The visible copy on layer 31 removes itself after 1.6 s, just past the 1.1 s
                    // recording.
                    var visual=UnityEngine.Object.Instantiate(wall);UnityEngine.Object.Destroy(visual.GetComponent<Collider>());visual.layer=31;visual.GetComponent<Renderer>().enabled=true;visual.GetComponent<Renderer>().material=new Material(Shader.Find("Hopoo Games/Deferred/Standard"));visual.GetComponent<Renderer>().material.color=Color.gray;UnityEngine.Object.Destroy(visual,1.6f);}
                // SyncTransforms pushes the moved transforms into physics so the swing's queries
                // see the new positions.
                SetFoot(b,ground);b.characterMotor.velocity=Vector3.zero;Physics.SyncTransforms();
                // Health is snapshotted after the 0.3 s settle, so the logged damage covers only
                // this swing.
                yield return new WaitForSeconds(.3f);float[] before=enemies.Select(t=>t.healthComponent.health).ToArray();
                // Enters the third Taijutsu step directly on the Weapon machine instead of going
                // through the probe's attack input.
                weapon.SetNextState(new Taijutsu{step=2});
                yield return Record(melee==0?"Final-Single":melee==1?"Final-Cluster":"Final-Wall",1.1f,b,v,false);
                // Damage is the snapshot minus current health, and position is logged relative to
                // ground.
                for(int target=0;target<enemies.Count;target++)Plugin.instance.Log.LogInfo("MELEE_TEST case="+melee+" target="+target+" damage="+(before[target]-enemies[target].healthComponent.health)+" position="+(enemies[target].footPosition-ground));
                if(wall)UnityEngine.Object.Destroy(wall);
            }
            }
            // The melee targets are moved 45 units to the side rather than destroyed before the RC
            // routine runs.
            if(System.IO.File.Exists(System.IO.Path.Combine(Visual.Assets,"RC_ONLY"))){
                foreach(RoR2.CharacterBody enemy in enemies) SetFoot(enemy,ground+Vector3.right*45f); // remove melee fixture from RC audit
                yield return RCPlaytest.Run(b,v,p,ground);
            }
            // This routine runs for every path that did not return early, including after the RC
            // routine.
            yield return ReliabilityPlaytest.Run(b,v,p,enemies,ground);
            // Removing the probe ends Drive's input override.
            UnityEngine.Object.Destroy(p);
            Plugin.instance.Log.LogInfo("TOBIRAMA_ANIMATION_TEST_DONE");
        }
        // Move by the authored local foot offset so visible root motion survives mid-animation re-pins.
        public static void SetFoot(RoR2.CharacterBody b, Vector3 point)
        {
            // The offset between the body's root and its feet is kept; for example, a root at y
            // 1.0 with feet at 0.1 gives 0.9, so feet wanted at 400.6 put the root at 401.5.
            Vector3 feetDelta=b.transform.position-b.footPosition;
            Vector3 p=point+feetDelta;
            // The motor path sets the position with the bypass flag, which skips interpolation;
            // bodies without a motor get the transform and any Rigidbody set directly.
            if(b.characterMotor)b.characterMotor.Motor.SetPosition(p,true);
            else{b.transform.position=p;Rigidbody body=b.GetComponent<Rigidbody>();if(body)body.position=p;}
            // The pin position is updated too, so an EnemyPin holds the body at its new spot
            // instead of its old one.
            EnemyPin pin=b.GetComponent<EnemyPin>();if(pin)pin.position=p;
        }
        // Runs after the input stack.
        private static void Drive(RoR2.PlayerCharacterMasterController pc, bool fixedInput)
        {
            // With no body, for example before spawn or after death, nothing is driven.
            RoR2.CharacterBody b = pc.GetComponent<RoR2.CharacterMaster>().GetBody();
            if(!b) return;
            AnimationProbe p = b.GetComponent<AnimationProbe>();
            if(p) p.Apply(fixedInput);
        }
        /// <summary>
        /// Holds the current recording name from the moment Record starts and keeps it until the
        /// next Record call.
        /// </summary>
        public static string Phase = "setup";
        public static IEnumerator Record(string name, float duration, RoR2.CharacterBody b, Visual v, bool side)
        {
            Phase=name;
            // Each recording writes into its own folder under Captures, named after the recording.
            string dir=Path.Combine(Visual.Assets,"Captures",name); Directory.CreateDirectory(dir);
            float start=Time.time;int f=0;
            var csv=new System.Text.StringBuilder("frame,time,clip,vx,vy,vz,grounded,jumps,sprinting,utilityStock,utilityMax,recharge,footRight,footForward,footHeight,frameMs\n");
            while(Time.time-start<duration){yield return new WaitForEndOfFrame();Capture(b,side,Path.Combine(dir,(f++).ToString("D4")+".png"));Vector3 vel=b.characterMotor.velocity;Vector3 foot=v.bones.First(x=>x.name=="foot.L").position-b.footPosition;Vector3 dirForward=b.characterDirection.forward;Vector3 dirRight=Vector3.Cross(Vector3.up,dirForward);
                // Invariant culture keeps decimals as dots so they never clash with the CSV
                // commas; frameMs comes from unscaled delta time.
                var inv=System.Globalization.CultureInfo.InvariantCulture;csv.AppendLine((f-1)+","+(Time.time-start).ToString("F4",inv)+","+v.current+","+vel.x.ToString(inv)+","+vel.y.ToString(inv)+","+vel.z.ToString(inv)+","+b.characterMotor.isGrounded+","+b.characterMotor.jumpCount+","+b.isSprinting+","+b.skillLocator.utility.stock+","+b.skillLocator.utility.maxStock+","+b.skillLocator.utility.rechargeStopwatch.ToString(inv)+","+Vector3.Dot(foot,dirRight).ToString(inv)+","+Vector3.Dot(foot,dirForward).ToString(inv)+","+foot.y.ToString(inv)+","+(Time.unscaledDeltaTime*1000).ToString(inv));
                // Always include one review frame of the HUD with the sword proof pose.
                if(name.StartsWith("Raijin-")&&f==4){foreach(Renderer rr in b.modelLocator.modelTransform.GetComponentsInChildren<Renderer>())rr.gameObject.layer=0;
                    ScreenCapture.CaptureScreenshot(Path.Combine(Visual.Assets,name+"-HUD.png"));}
                // This wait sits on top of the end-of-frame wait, so frames are spaced at least
                // 0.033 s apart.
                yield return new WaitForSeconds(.033f);
            }
            // The CSV is written only once, when the loop completes.
            File.WriteAllText(Path.Combine(dir,"timing.csv"),csv.ToString());
            Plugin.instance.Log.LogInfo("ANIMATION_CAPTURE "+name+" frames="+f+" clip="+v.current);
        }
        // A disposable orthographic side camera keeps the character's bounds locked in the center of review frames.
        private static void Capture(RoR2.CharacterBody b, bool side, string path)
        {
            RoR2.CharacterModel model=b.modelLocator.modelTransform.GetComponent<RoR2.CharacterModel>();
            // The null-conditional skips the call if the field is not found.
            if(model)typeof(RoR2.CharacterModel).GetField("disableFade",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)?.SetValue(model,true);
            // RoR2 hides a body from its own owner's camera to prevent first-person clipping. This isolated review camera
            // needs the normal player body and excludes the replacement first-person model instead.
            GameObject observerObject=new GameObject("Storm capture observer");observerObject.SetActive(false);RoR2.CameraRigController observer=observerObject.AddComponent<RoR2.CameraRigController>();
            BindingFlags cameraFlags=BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public;
            // Sets the compiler-generated backing field of the rig's target team property.
            typeof(RoR2.CameraRigController).GetField("<targetTeamIndex>k__BackingField",cameraFlags).SetValue(observer,RoR2.TeamIndex.Player);
            foreach(RoR2.CharacterModel characterModel in UnityEngine.Object.FindObjectsOfType<RoR2.CharacterModel>()){
                typeof(RoR2.CharacterModel).GetField("disableFade",cameraFlags).SetValue(characterModel,true);
                // Each model re-evaluates its visibility against this observer rig, which is
                // destroyed right after.
                typeof(RoR2.CharacterModel).GetMethod("UpdateForCamera",cameraFlags).Invoke(characterModel,new object[]{observer});
            }UnityEngine.Object.Destroy(observerObject);
            // A new camera is built and destroyed for every captured frame.
            GameObject co = new GameObject("Animation review camera"); Camera c = co.AddComponent<Camera>();
            Vector3 forward=b.characterDirection.forward,right=Vector3.Cross(Vector3.up,forward);
            // Far side/rear captures need enough orthographic field to prove the blade remains in frame.
            bool wideCapture=path.Contains("Repeated")||path.Contains("Final-");
            bool kitOnlyCapture=path.Contains("Kit-");
            // Focus is 1.05 units above the feet; wide captures shift it 0.8 units ahead of the
            // body.
            Vector3 focus=b.footPosition+Vector3.up*1.05f+(wideCapture?forward*.8f:Vector3.zero);
            // Side captures use a camera out to the right, at 6 units for wide shots and 3.5
            // otherwise; other captures sit behind and to the right.
            c.transform.position = focus+(side?right*(wideCapture?6f:3.5f):-forward*(wideCapture?5.8f:4.2f)+right*(wideCapture?3.4f:1.7f))+Vector3.up*(wideCapture?1.1f:.35f);
            // Kit captures use a high, distant view centred 6 units ahead of the body.
            if(kitOnlyCapture){focus=b.footPosition+Vector3.up*1+forward*6;
                c.transform.position=focus+right*15-forward*8+Vector3.up*9;
                // Isolate the audited effects: character/water was checked by the separate run above.
                foreach(TobiEffect effect in UnityEngine.Object.FindObjectsOfType<TobiEffect>())foreach(Renderer r in effect.GetComponentsInChildren<Renderer>(true))r.gameObject.layer=31;
                foreach(WaterFlow water in UnityEngine.Object.FindObjectsOfType<WaterFlow>())foreach(Renderer r in water.GetComponentsInChildren<Renderer>(true))r.gameObject.layer=31;}
            // On the file ending 0020, it logs how many effects and water objects exist and where
            // each effect sits.
            if(kitOnlyCapture&&path.EndsWith("0020.png")){Kit.Log("CAPTURE fx="+UnityEngine.Object.FindObjectsOfType<TobiEffect>().Length+" ghosts="+UnityEngine.Object.FindObjectsOfType<WaterFlow>().Length);foreach(TobiEffect effect in UnityEngine.Object.FindObjectsOfType<TobiEffect>())Kit.Log("FX_POS "+effect.kind+" "+effect.transform.position+" scale="+effect.transform.localScale);}
            // These path checks run in order and each overrides the camera set before it, so for a
            // path matching several, the last matching check decides.
            if(path.Contains("Sprint-")&&path.Contains("Front"))c.transform.position=focus+forward*4.8f+Vector3.up*.3f;
            if(path.Contains("Sprint-")&&path.Contains("Rear"))c.transform.position=focus-forward*4.8f+Vector3.up*.3f;
            if(path.Contains("Fall-")){
                // Side view from slightly above for the fall.
                c.transform.position=focus+right*7+Vector3.up*1.5f;}
            if(path.Contains("Water-LongRange")||path.Contains("Water-RangeExpiry")){focus=b.footPosition+forward*(path.Contains("Expiry")?140:80)+Vector3.up*(path.Contains("Expiry")?45:1);c.transform.position=focus+right*18-forward*12+Vector3.up*9;}
            if(path.Contains("-Tandem")||path.Contains("Tandem-Vertical")||path.Contains("Balance-BeetleQueen")){focus=b.footPosition+forward*8+Vector3.up*6;
                c.transform.position=focus+right*28-forward*14+Vector3.up*8;}
            if(path.Contains("Hands-")){focus=b.footPosition+Vector3.up*1.1f;c.transform.position=focus+right*2.5f-forward*1.5f;} // compact hand view
            if(path.Contains("Gameplay")||path.Contains("Wrist-Rear"))c.transform.position=focus-forward*4.5f+right*.6f+Vector3.up*1.4f;
            // LookAt runs after every override, so the final position and focus are always paired;
            // the camera stays perspective at 40 degrees.
            c.transform.LookAt(focus); c.fieldOfView=40; c.renderingPath=RenderingPath.DeferredShading;
            // The directional fill light points the same way as the camera and is destroyed with
            // it.
            Light fill=new GameObject("Review fill").AddComponent<Light>();fill.type=LightType.Directional;fill.transform.rotation=c.transform.rotation;fill.intensity=1.1f;
            foreach(Renderer r in b.modelLocator.modelTransform.GetComponentsInChildren<Renderer>())r.gameObject.layer=31;
            // Only layer 31 is drawn, which holds the body, the platform copy, the targets, the
            // wall copy and any moved effects, over a flat background.
            c.cullingMask = 1<<31; c.clearFlags=CameraClearFlags.SolidColor;c.backgroundColor=new Color(.16f,.2f,.24f);
            // Kit captures are 1280 wide, all others 640, at a height of 720.
            int reviewWidth=kitOnlyCapture?1280:640;RenderTexture rt = new RenderTexture(reviewWidth,720,24);
            // The camera renders immediately, and the target texture is made active so ReadPixels
            // reads from it; the previous active texture is restored afterwards.
            c.targetTexture=rt;c.Render();RenderTexture old=RenderTexture.active;RenderTexture.active=rt;
            Texture2D tex=new Texture2D(reviewWidth,720,TextureFormat.RGB24,false);tex.ReadPixels(new Rect(0,0,reviewWidth,720),0,0);tex.Apply();
            File.WriteAllBytes(path,tex.EncodeToPNG());RenderTexture.active=old;
            // Every per-frame object is destroyed so nothing builds up across hundreds of
            // captures.
            UnityEngine.Object.Destroy(tex);UnityEngine.Object.Destroy(rt);UnityEngine.Object.Destroy(co);UnityEngine.Object.Destroy(fill.gameObject);
            // Restore the same player-only normal-camera layer as the run instead of exposing first person in normal combat.
            foreach(Renderer r in b.modelLocator.modelTransform.GetComponentsInChildren<Renderer>())r.gameObject.layer=0;
        }
    }
}
