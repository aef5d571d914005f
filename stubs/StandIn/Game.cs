// Stand-in for the game's own flow (content load, sign-in, lobby, run, stage, spawns, host input): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RoR2;
using RoR2.ContentManagement;
using RoR2.SurvivorMannequins;
using UnityEngine;
using UnityEngine.Networking;

namespace StandIn
{
    // What the host example and the tests drive: a thin layer over the RoR2 stand-in. Time passes only through World.Step.
    public static partial class Game
    {
        // One-step presses last one fixed step (the players' masters have read them by then).
        static Game() { World.FixedTick += () => { foreach (var u in LocalUserManager.readOnlyLocalUsersList) u.inputPlayer?.EndFixedStep(); }; }
        public static LocalUser User => LocalUserManager.GetFirstLocalUser();
        public static CharacterBody Player => User?.cachedBody;
        public static IEnumerable<CharacterBody> Bodies => CharacterBody.readOnlyInstancesList.Where(b => b).ToArray();
        public static GameObject Stage { get; private set; }
        static Rewired.Player Input => User?.inputPlayer ?? throw new InvalidOperationException("no profile is signed in");

        // The game's content load: ContentManager collects the providers and fills the catalogs.
        public static void LoadContent()
        {
            if (ContentManager.loaded) return;
            if (!RoR2Application.instance) { var app = new GameObject("RoR2Application"); app.AddComponent<RoR2Application>(); UnityEngine.Object.DontDestroyOnLoad(app); }
            ContentManager.LoadContent();
        }

        // Loads the profile from cloud storage (or makes it), signs it in (the sign-in hooks run) and opens the lobby.
        public static LocalUser SignIn(string profileName)
        {
            LoadContent();
            var user = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(u => u.userProfile.fileName == profileName)
                ?? LocalUserManager.SignIn(UserProfile.LoadOrCreate(profileName));
            if (!Run.instance) OpenLobby();
            return user;
        }

        // Signs a profile out: its lobby slot and network user go at once; with no one left signed in the lobby closes (back to the title screen).
        public static void SignOut(string profileName)
        {
            var user = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(u => u.userProfile.fileName == profileName);
            if (user == null) return;
            var nu = user.currentNetworkUser;
            if (PreGameController.instance) foreach (var slot in PreGameController.instance.GetComponentsInChildren<SurvivorMannequinSlotController>(true)) if (slot.networkUser == nu) UnityEngine.Object.DestroyImmediate(slot.gameObject);
            if (nu) UnityEngine.Object.DestroyImmediate(nu.gameObject);
            LocalUserManager.SignOut(user);
            if (!LocalUserManager.isAnyUserSignedIn && PreGameController.instance) UnityEngine.Object.DestroyImmediate(PreGameController.instance.gameObject);
        }

        public static void OpenLobby()
        {
            if (PreGameController.instance) return;
            var lobby = new GameObject("PreGameController"); lobby.AddComponent<NetworkIdentity>(); lobby.AddComponent<PreGameController>();
            NetworkServer.Spawn(lobby);
            foreach (var nu in NetworkUser.readOnlyInstancesList.Where(n => n.localUser != null))
            {
                if (nu.bodyIndexPreference == BodyIndex.None) nu.SetBodyPreference(BodyCatalog.FindBodyIndex("CommandoBody"));
                var slot = new GameObject("MannequinSlot " + nu.userName); slot.transform.SetParent(lobby.transform, false);
                slot.AddComponent<SurvivorMannequinSlotController>().networkUser = nu;
            }
        }

        static BodyIndex FindBody(string name)
        {
            var i = BodyCatalog.FindBodyIndexCaseInsensitive(name);
            if (i == BodyIndex.None) { var s = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(d => string.Equals(d.cachedName, name, StringComparison.OrdinalIgnoreCase) || string.Equals(d.name, name, StringComparison.OrdinalIgnoreCase)); if (s) i = BodyCatalog.FindBodyIndex(s.bodyPrefab); }
            if (i == BodyIndex.None) throw new ArgumentException("no body or survivor named " + name);
            return i;
        }

        // Lobby: the local user's survivor choice (its mannequin shows the survivor's display prefab).
        public static void SelectBody(string bodyName)
        {
            if (User == null) throw new InvalidOperationException("no profile is signed in");
            OpenLobby();
            User.currentNetworkUser.SetBodyPreference(FindBody(bodyName));
        }

        static BodyIndex Chosen => User.currentNetworkUser.bodyIndexPreference;

        // Lobby loadout choices go into the profile's loadout (which the network user's loadout follows).
        public static void SetSkin(int skin) { var l = new Loadout(); User.userProfile.CopyLoadout(l); l.bodyLoadoutManager.SetSkinIndex(Chosen, (uint)skin); User.userProfile.SetLoadout(l); }
        public static void SetVariant(int slot, int variant) { var l = new Loadout(); User.userProfile.CopyLoadout(l); l.bodyLoadoutManager.SetSkillVariant(Chosen, slot, (uint)variant); User.userProfile.SetLoadout(l); }
        public static void SetVariant(string slot, int variant) => SetVariant(SlotIndex(Chosen, slot), variant);

        // A loadout slot by number, by role (primary, secondary, utility, special, extra1) or by (part of) its skill family's name.
        public static int SlotIndex(BodyIndex body, string slot)
        {
            if (int.TryParse(slot, out int n)) return n;
            var prefab = BodyCatalog.GetBodyPrefab(body); var slots = BodyCatalog.GetBodyPrefabSkillSlots(body);
            var loc = prefab ? prefab.GetComponent<SkillLocator>() : null; var extra = prefab ? prefab.GetComponent<ExtraSkillSlots.ExtraSkillLocator>() : null;
            GenericSkill s = slot.ToLowerInvariant() switch
            {
                "primary" => loc ? loc.primary : null, "secondary" => loc ? loc.secondary : null, "utility" => loc ? loc.utility : null, "special" => loc ? loc.special : null,
                "extra1" => extra ? extra.extraFirst : null, _ => slots.FirstOrDefault(x => x.skillFamily && x.skillFamily.name.IndexOf(slot, StringComparison.OrdinalIgnoreCase) >= 0)
            };
            int i = Array.IndexOf(slots, s);
            if (i < 0) throw new ArgumentException("no loadout slot " + slot + " on " + BodyCatalog.GetBodyName(body));
            return i;
        }

        // Leaves the lobby and starts a run on the flat stage; each local user's master spawns its body at the origin with its loadout.
        public static void StartRun()
        {
            if (Run.instance) throw new InvalidOperationException("a run is already going");
            LoadContent();
            if (PreGameController.instance) UnityEngine.Object.Destroy(PreGameController.instance.gameObject);
            var run = new GameObject("Run"); run.AddComponent<NetworkIdentity>(); run.AddComponent<Run>();
            NetworkServer.Spawn(run);
            BuildStage();
            foreach (var nu in NetworkUser.readOnlyInstancesList.Where(n => n.localUser != null).ToArray())
            {
                var prefab = BodyCatalog.GetBodyPrefab(nu.bodyIndexPreference) ?? BodyCatalog.FindBodyPrefab("CommandoBody");
                var master = NewMaster("PlayerMaster", prefab, TeamIndex.Player, true);
                master.playerCharacterMasterController.networkUser = nu; nu.master = master;
                var l = new Loadout(); nu.networkLoadout.CopyLoadout(l); master.SetLoadoutServer(l);
                var body = master.SpawnBody(Vector3.zero, Quaternion.identity);
                Input.aimDirection = Vector3.forward; Input.moveInput = Vector3.zero;
                var rig = new GameObject("CameraRig"); var cam = new GameObject("SceneCamera"); cam.transform.SetParent(rig.transform, false);
                var crc = rig.AddComponent<CameraRigController>(); crc.sceneCam = cam.AddComponent<Camera>(); crc.target = body.gameObject; crc.localUserViewer = nu.localUser;
            }
        }

        // Ends the run at once (run, stage, masters, bodies, camera rigs go) and reopens the lobby.
        public static void EndRun()
        {
            foreach (var b in Bodies) UnityEngine.Object.DestroyImmediate(b.gameObject);
            foreach (var m in CharacterMaster.readOnlyInstancesList.ToArray()) UnityEngine.Object.DestroyImmediate(m.gameObject);
            foreach (var r in CameraRigController.readOnlyInstancesList.ToArray()) UnityEngine.Object.DestroyImmediate(r.gameObject);
            if (Stage) UnityEngine.Object.DestroyImmediate(Stage);
            if (Run.instance) UnityEngine.Object.DestroyImmediate(Run.instance.gameObject);
            OpenLobby();
        }

        // The flat stage: a floor whose top is y = 0 and one wall 10 m ahead along +z (20 m wide, 12 m high), both on the world layer.
        static void BuildStage()
        {
            if (Stage) UnityEngine.Object.Destroy(Stage);
            Stage = new GameObject("Stage");
            Box("Floor", new Vector3(0, -0.5f, 0), new Vector3(400, 1, 400));
            Box("Wall", new Vector3(0, 6, 10.5f), new Vector3(20, 12, 1));
        }
        static void Box(string name, Vector3 center, Vector3 size)
        {
            var g = new GameObject(name); g.layer = LayerIndex.world.intVal; g.transform.SetParent(Stage.transform, false); g.transform.position = center;
            g.AddComponent<BoxCollider>().size = size;
        }

        static CharacterMaster NewMaster(string name, GameObject bodyPrefab, TeamIndex team, bool player)
        {
            var g = new GameObject(name); g.AddComponent<NetworkIdentity>();
            var m = g.AddComponent<CharacterMaster>(); m.bodyPrefab = bodyPrefab; m.teamIndex = team;
            g.AddComponent<Inventory>();
            if (player) g.AddComponent<PlayerCharacterMasterController>();
            NetworkServer.Spawn(g);
            return m;
        }

        // A monster ("small" = LemurianBody, "large" = GolemBody, or a body name) standing at pos (its feet), facing the player.
        public static CharacterBody SpawnMonster(string kind, Vector3 pos)
        {
            if (!Run.instance) StartRun();
            string name = kind == "small" ? "LemurianBody" : kind == "large" ? "GolemBody" : kind;
            var prefab = BodyCatalog.GetBodyPrefab(FindBody(name));
            var p = Player; var look = p ? Vector3.ProjectOnPlane(p.transform.position - pos, Vector3.up) : Vector3.back;
            var m = NewMaster(prefab.name.Replace("Body", "") + "Master", prefab, TeamIndex.Monster, false);
            return m.SpawnBody(pos, look.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(look) : Quaternion.identity);
        }

        // Puts a body's feet at pos and stops it.
        public static void Place(CharacterBody body, Vector3 pos)
        {
            var to = pos + (body.transform.position - body.footPosition);
            var motor = body.characterMotor;
            if (motor && motor.Motor) motor.Motor.SetPosition(to, true); else body.transform.position = to;
            if (motor) motor.velocity = Vector3.zero;
        }

        // A hit as a monster would deal it (type "fall" is fall damage, which has no attacker; other DamageType names are accepted).
        public static void Hit(CharacterBody body, float damage, string type = null)
        {
            var dt = DamageType.Generic; bool fall = string.Equals(type, "fall", StringComparison.OrdinalIgnoreCase);
            if (fall) dt = DamageType.FallDamage; else if (!string.IsNullOrEmpty(type) && !Enum.TryParse(type, true, out dt)) throw new ArgumentException("unknown damage type " + type);
            var attacker = fall ? null : Bodies.FirstOrDefault(b => b != body && b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Monster && b.healthComponent && b.healthComponent.alive);
            var info = new DamageInfo { attacker = attacker ? attacker.gameObject : null, inflictor = attacker ? attacker.gameObject : null, damage = damage, procCoefficient = fall ? 0 : 1,
                position = body.corePosition, crit = false, damageType = dt, force = Vector3.zero };
            body.healthComponent.TakeDamage(info);
        }

        public static void Give(CharacterBody body, string item, int count = 1)
        {
            var i = ItemCatalog.FindItemIndex(item);
            if (i == ItemIndex.None) throw new ArgumentException("unknown item " + item);
            var inv = body.inventory ?? (body.master ? body.master.inventory : null);
            if (!inv) { inv = body.gameObject.AddComponent<Inventory>(); body.inventory = inv; }
            if (count >= 0) inv.GiveItem(i, count); else inv.RemoveItem(i, -count);
        }

        // Input of the local player: move (x right, z forward, relative to the aim), aim (a direction), buttons and keys.
        public static void Move(Vector3 move) => Input.moveInput = move;
        public static void Aim(Vector3 direction) { if (direction.sqrMagnitude > 1e-8f) Input.aimDirection = direction.normalized; }
        public static void AimAt(Vector3 point) { var p = Player; if (p) Aim(point - (p.inputBank ? p.inputBank.aimOrigin : p.corePosition)); }
        public static void Hold(string button) => Input.heldActions.Add(ActionOf(button));
        public static void Release(string button) => Input.heldActions.Remove(ActionOf(button));
        public static void Press(string button) => Input.pulsedActions.Add(ActionOf(button));
        // A key goes through the Rewired player's keyboard map (the signed-in profile's bindings): key -> element -> actions, pressed for one step.
        public static int[] Key(string key)
        {
            if (!Enum.TryParse(key, true, out KeyCode code) || code == KeyCode.None) throw new ArgumentException("unknown key " + key);
            return Key(code);
        }
        public static int[] Key(KeyCode key) { var actions = Input.ActionsOfKey(key); foreach (var a in actions) Input.pulsedActions.Add(a); return actions; }

        public static int ActionOf(string button)
        {
            switch (button.ToLowerInvariant())
            {
                case "primary": case "skill1": return RewiredConsts.Action.PrimarySkill;
                case "secondary": case "skill2": return RewiredConsts.Action.SecondarySkill;
                case "utility": case "skill3": return RewiredConsts.Action.UtilitySkill;
                case "special": case "skill4": return RewiredConsts.Action.SpecialSkill;
                case "extra1": case "extra": return ExtraSkillSlots.RewiredAction.FirstExtraSkill.ActionId;
                case "jump": return RewiredConsts.Action.Jump;
                case "sprint": return RewiredConsts.Action.Sprint;
                default: throw new ArgumentException("unknown button " + button);
            }
        }

        // Each body: name, team, health, feet position, state of each machine, its model (skin, shown renderers, item displays), its items,
        // and each skill slot's stock and cooldown; in the lobby, each mannequin's display model.
        public static string Status()
        {
            var c = CultureInfo.InvariantCulture; var sb = new StringBuilder();
            sb.AppendLine(string.Format(c, "time {0:0.00}s{1}", Time.time, Run.instance ? string.Format(c, " run {0:0.00}s", Run.instance.fixedTime) : PreGameController.instance ? " lobby" : ""));
            int n = 0;
            if (PreGameController.instance) foreach (var slot in PreGameController.instance.GetComponentsInChildren<SurvivorMannequinSlotController>()) if (slot.mannequinInstanceTransform) sb.AppendLine("lobby " + slot.networkUser?.userName + ": " + Model(slot.mannequinInstanceTransform));
            foreach (var b in Bodies)
            {
                var h = b.healthComponent; var p = b.footPosition; var team = b.teamComponent ? b.teamComponent.teamIndex.ToString() : "?";
                sb.AppendLine(string.Format(c, "#{0} {1} [{2}{3}] health {4:0.#}/{5:0.#}{6} at ({7:0.00}, {8:0.00}, {9:0.00}){10}", n++, b.name, team, b == Player ? ", player" : "",
                    h ? h.health : 0, h ? h.fullHealth : 0, h && !h.alive ? " dead" : "", p.x, p.y, p.z, b.characterMotor && b.characterMotor.isGrounded ? " grounded" : ""));
                var machines = b.GetComponents<EntityStateMachine>();
                if (machines.Length > 0) sb.AppendLine("   states: " + string.Join(", ", machines.Select(m => m.customName + "=" + (m.state != null ? m.state.GetType().Name : "-"))));
                if (b.modelLocator && b.modelLocator.modelTransform) sb.AppendLine("   " + Model(b.modelLocator.modelTransform));
                // Components added to the body since it spawned (those its prefab does not have), e.g. a mod's running parts.
                var had = BodyCatalog.GetBodyPrefab(b.bodyIndex)?.GetComponents<Component>().GroupBy(x => x.GetType()).ToDictionary(g => g.Key, g => g.Count()) ?? new Dictionary<Type, int>();
                var added = b.GetComponents<Component>().GroupBy(x => x.GetType()).Select(g => (g.Key.Name, n: g.Count() - (had.TryGetValue(g.Key, out int k) ? k : 0))).Where(a => a.n > 0).Select(a => a.n > 1 ? a.Name + " x" + a.n : a.Name).ToArray();
                if (added.Length > 0) sb.AppendLine("   added: " + string.Join(", ", added));
                if (b.inventory) { var items = ItemCatalog.allItemDefs.Where(d => b.inventory.GetItemCount(d) > 0).Select(d => d.name + " x" + b.inventory.GetItemCount(d)).ToArray(); if (items.Length > 0) sb.AppendLine("   items: " + string.Join(", ", items)); }
                // The motor's velocity and the clips the model's Animation plays (weight and speed), strongest first.
                var anim = b.modelLocator && b.modelLocator.modelTransform ? b.modelLocator.modelTransform.GetComponentInChildren<Animation>() : null;
                if (b.characterMotor || anim) sb.AppendLine("   motion:" + (b.characterMotor ? string.Format(c, " velocity ({0:0.00}, {1:0.00}, {2:0.00})", b.characterMotor.velocity.x, b.characterMotor.velocity.y, b.characterMotor.velocity.z) : "")
                    + (anim ? " animation " + string.Join(", ", anim.Cast<AnimationState>().Where(s => s.enabled).OrderByDescending(s => s.weight).Select(s => string.Format(c, "{0} {1:0.00} x{2:0.00}", s.name, s.weight, s.speed))) : ""));
                var loc = b.skillLocator; var extra = b.GetComponent<ExtraSkillSlots.ExtraSkillLocator>();
                foreach (var s in b.GetComponents<GenericSkill>())
                {
                    string role = loc && s == loc.primary ? "primary" : loc && s == loc.secondary ? "secondary" : loc && s == loc.utility ? "utility" : loc && s == loc.special ? "special" : extra && s == extra.extraFirst ? "extra1" : null;
                    var def = s.skillDef;
                    string label = def ? (string.IsNullOrEmpty(def.skillNameToken) ? def.skillName : Language.GetString(def.skillNameToken)) : "-";
                    if (role == null) { sb.AppendLine("   loadout " + (s.skillFamily ? s.skillFamily.name : "?") + ": " + label); continue; }
                    float cd = s.stock < s.maxStock && s.finalRechargeInterval > 0 ? Mathf.Max(0, s.finalRechargeInterval - s.rechargeStopwatch) : 0;
                    sb.AppendLine(string.Format(c, "   {0} {1}: stock {2}/{3} cooldown {4:0.0}s", role, label, s.stock, s.maxStock, cd));
                }
            }
            // Every other spawned networked object of the run (projectiles, objects a mod spawns): name and position.
            foreach (var id in NetworkServer.objects.Values.Where(i => i && i.gameObject.activeInHierarchy && !i.GetComponent<CharacterBody>() && !i.GetComponent<CharacterMaster>() && !i.GetComponent<Run>() && !i.GetComponent<NetworkUser>() && !i.GetComponent<PreGameController>()).ToArray())
                sb.AppendLine(string.Format(c, "object {0} at ({1:0.00}, {2:0.00}, {3:0.00})", id.name, id.transform.position.x, id.transform.position.y, id.transform.position.z));
            return sb.ToString().TrimEnd();
        }

        // A model (or lobby display): its name, skin, the renderers it shows (not those of item displays) and its item displays.
        static string Model(Transform model)
        {
            var msc = model.GetComponentInChildren<ModelSkinController>(true); var displays = model.GetComponentsInChildren<ItemDisplay>(true).Where(d => d.gameObject.activeInHierarchy).ToArray();
            var shown = model.GetComponentsInChildren<Renderer>(true).Where(r => r.isVisible && !r.GetComponentInParent<ItemDisplay>()).Select(r => r.name).ToArray();
            return "model " + model.name + " skin " + (msc ? msc.currentSkinIndex : -1) + ": shows " + shown.Length + " renderers (" + string.Join(", ", shown) + "); item displays: " + (displays.Length > 0 ? string.Join(", ", displays.Select(d => d.name)) : "none");
        }
    }
}
