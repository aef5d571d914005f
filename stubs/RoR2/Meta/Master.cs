// Stand-in for RoR2's masters and players (CharacterMaster, PlayerCharacterMasterController, NetworkUser, NetworkLoadout): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterMaster : NetworkBehaviour
    {
        static readonly List<CharacterMaster> instances = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instances.AsReadOnly();
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Player;
        [NonSerialized] GameObject bodyInstanceObject;
        [NonSerialized] readonly Loadout _loadout = new Loadout();
        public Loadout loadout => _loadout;
        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        /// <summary>
        /// Only the copy is done here; RoR2's SetLoadoutServer also requires an active server and
        /// marks the loadout for network sync, and this stub does neither.
        /// </summary>
        public void SetLoadoutServer(Loadout l) { l.Copy(_loadout); }

        // Instantiates the body at the spot, links it to this master, applies the loadout (skill variants, skin) and spawns it.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            var index = BodyCatalog.FindBodyIndex(bodyPrefab);
            var go = Instantiate(bodyPrefab, position, rotation);
            go.name = bodyPrefab.name + "(Clone)";
            var body = go.GetComponent<CharacterBody>();
            go.transform.position += position - body.footPosition; // the spot is where the feet go
            body.master = this; body.inventory = inventory; body.bodyIndex = index;
            var team = go.GetComponent<TeamComponent>(); if (team) team.teamIndex = teamIndex;
            foreach (var h in go.GetComponentsInChildren<HurtBox>(true)) h.teamIndex = teamIndex;
            ApplyLoadout(body, index);
            bodyInstanceObject = go;
            var id = go.GetComponent<NetworkIdentity>();
            if (id && playerCharacterMasterController) id.SetLocalPlayer(true);
            if (id) NetworkServer.Spawn(go);
            body.RecalculateStats();
            return body;
        }

        void ApplyLoadout(CharacterBody body, BodyIndex index)
        {
            var slots = body.GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
            {
                var fam = slots[i].skillFamily; if (!fam || fam.variants == null || fam.variants.Length == 0) continue;
                uint v = index == BodyIndex.None ? fam.defaultVariantIndex : _loadout.bodyLoadoutManager.GetSkillVariant(index, i);
                if (v >= fam.variants.Length) v = fam.defaultVariantIndex < fam.variants.Length ? fam.defaultVariantIndex : 0;
                slots[i].SetBaseSkill(fam.variants[v].skillDef);
            }
            uint skin = index == BodyIndex.None ? 0 : _loadout.bodyLoadoutManager.GetSkinIndex(index);
            body.skinIndex = skin;
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            var msc = model ? model.GetComponent<ModelSkinController>() : null;
            if (msc) msc.ApplySkin((int)skin);
        }
    }

    // The local player's master: copies the host's move, aim and held buttons into its body each frame.
    public partial class PlayerCharacterMasterController : NetworkBehaviour
    {
        [NonSerialized] public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;

        void Update() => SetBodyInputs(false);
        void FixedUpdate() => SetBodyInputs(true);

        /// <summary>
        /// Only move, aim, the four skills, jump and sprint reach the body. RoR2's controller also
        /// drives interact, equipment and ping, and takes its aim from the local user's camera rig,
        /// not straight from the input player as this stub does.
        /// </summary>
        void SetBodyInputs(bool buttons)
        {
            var b = body; var user = networkUser ? networkUser.localUser : null; var player = user?.inputPlayer;
            if (!b || player == null) return;
            var bank = b.inputBank; if (!bank) return;
            var aim = player.aimDirection.sqrMagnitude > 1e-6f ? player.aimDirection.normalized : b.transform.forward;
            var flat = Vector3.ProjectOnPlane(aim, Vector3.up); flat = flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward;
            var right = Vector3.Cross(Vector3.up, flat);
            var move = right * player.moveInput.x + flat * player.moveInput.z;
            bank.moveVector = move.sqrMagnitude > 1f ? move.normalized : move;
            bank.aimDirection = aim;
            if (!buttons) return;
            bank.skill1.PushState(player.GetButton(RewiredConsts.Action.PrimarySkill));
            bank.skill2.PushState(player.GetButton(RewiredConsts.Action.SecondarySkill));
            bank.skill3.PushState(player.GetButton(RewiredConsts.Action.UtilitySkill));
            bank.skill4.PushState(player.GetButton(RewiredConsts.Action.SpecialSkill));
            bank.jump.PushState(player.GetButton(RewiredConsts.Action.Jump));
            bank.sprint.PushState(player.GetButton(RewiredConsts.Action.Sprint));
            // The extra slot's button is pushed here directly. RoR2's own controller has no step
            // for ExtraSkillSlots.
            if (b.GetComponent<ExtraSkillSlots.ExtraSkillLocator>())
            {
                var extra = b.GetComponent<ExtraSkillSlots.ExtraInputBankTest>() ?? b.gameObject.AddComponent<ExtraSkillSlots.ExtraInputBankTest>();
                extra.extraSkill1.PushState(player.GetButton(ExtraSkillSlots.RewiredAction.FirstExtraSkill.ActionId));
            }
        }
    }

    public partial class NetworkLoadout : NetworkBehaviour
    {
        /// <summary>
        /// The loadout is kept locally with no network sync, unlike RoR2, where NetworkLoadout
        /// serializes the loadout and sends it between client and server.
        /// </summary>
        [NonSerialized] readonly Loadout loadout = new Loadout();
        public void CopyLoadout(Loadout dest) => loadout.Copy(dest);
        public void SetLoadout(Loadout src) => src.Copy(loadout);
    }

    // A player in the session: the local user's profile choices (body, loadout) and its master once the run starts.
    public partial class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();
        public NetworkLoadout networkLoadout;
        [NonSerialized] public LocalUser localUser;
        [NonSerialized] CharacterMaster _master;
        [NonSerialized] BodyIndex _body = BodyIndex.None;
        public BodyIndex bodyIndexPreference => _body;
        public CharacterMaster master { get => _master; internal set => _master = value; }
        /// <summary>
        /// The name comes from the local profile or the object's name. RoR2 resolves it from the
        /// player's platform identity instead.
        /// </summary>
        public string userName => localUser?.userProfile?.name ?? name;

        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
        void OnDestroy() { if (localUser?.userProfile != null) localUser.userProfile.onLoadoutChanged -= PullLoadout; }

        public void SetBodyPreference(BodyIndex i) { _body = i; }
        void PullLoadout() => networkLoadout.SetLoadout(localUser.userProfile.loadout);

        internal static NetworkUser CreateFor(LocalUser user)
        {
            var go = new GameObject("NetworkUser " + user.userProfile.name);
            go.AddComponent<NetworkIdentity>().SetLocalPlayer(true);
            var nu = go.AddComponent<NetworkUser>();
            nu.networkLoadout = go.AddComponent<NetworkLoadout>();
            nu.localUser = user; user.currentNetworkUser = nu;
            nu.networkLoadout.SetLoadout(user.userProfile.loadout);
            user.userProfile.onLoadoutChanged += nu.PullLoadout;
            UnityEngine.Object.DontDestroyOnLoad(go);
            NetworkServer.Spawn(go);
            return nu;
        }
    }
}
