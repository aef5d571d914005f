/*
 * Tests the first extra skill slot, which places a relay clone. It covers deployment, the clone's
 * melee hits and mirrored dragon, refused placements, expiry and recharge, the clone's own
 * serialisation, its end on the owner's death, and how each profile's key for the slot is bound at
 * sign-in. Each test starts a run, aims with Game and steps world time. Results come from world
 * queries, the slot's stock and the log lines Loaded captures from the plugin. Shared state that a
 * test touches is restored: the damage hook is removed in finally, and the verbose flag and
 * signed-in profile are put back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExtraSkillSlots;
using RoR2;
using RoR2.Projectile;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace TobiramaSenju.Tests
{
    public class RelayTests
    {
        /// <summary>
        /// The relay uses the first extra slot that ExtraSkillLocator adds; its stock is the
        /// relay's charge.
        /// </summary>
        static GenericSkill Slot(CharacterBody p) => p.GetComponent<ExtraSkillLocator>().extraFirst;

        [Fact]
        public void Extra1DeploysACloneThatFightsMirrorsTheDragonExpiresAndRecharges()
        {
            var p = Loaded.Run();
            Game.AimAt(new Vector3(0, 0, 5));
            Game.Press("extra1"); World.Step(0.1f);
            var clone = Assert.Single(World.Live<RelayClone>());
            // The clone stands at the aimed floor point, at (0, 0.08, 5), within 0.1 m.
            Assert.True(Vector3.Distance(clone.transform.position, new Vector3(0, 0.08f, 5)) < 0.1f);
            Assert.Equal(0, Slot(p).stock);
            Assert.True(Loaded.Logged("SOUND Play_TBS0161_clone_smoke"));
            var monster = Game.SpawnMonster("small", new Vector3(1, 0, 6.5f));
            World.Step(1.5f);
            Assert.True(monster.healthComponent.health < monster.healthComponent.fullHealth);
            // Mirrored is a static counter, so the test compares against a snapshot; earlier tests
            // may already have raised it.
            int mirrored = RelayClone.Mirrored;
            Game.Press("secondary"); World.Step(1f);
            Assert.Equal(mirrored + 1, RelayClone.Mirrored);
            // At 15.1 s after the press (0.1 + 1.5 + 1 + 12.5) the clone has expired and the slot
            // is still empty. By 18.6 s, after 3.5 s more, the charge is back.
            World.Step(12.5f);
            Assert.Empty(World.Live<RelayClone>());
            Assert.Equal(0, Slot(p).stock);
            World.Step(3.5f);
            Assert.Equal(1, Slot(p).stock);
        }

        [Fact]
        public void CloneStrikesAtTheRelayFractionsAndItsDragonCarriesTheDamageFraction()
        {
            var p = Loaded.Run();
            var hits = new List<(float damage, float proc, DamageSource source, GameObject attacker)>();
            // Records only hits whose inflictor carries a RelayClone, then calls orig so the
            // damage still lands.
            On.RoR2.HealthComponent.hook_TakeDamage hook = (orig, self, info) => { if (info.inflictor && info.inflictor.GetComponent<RelayClone>()) hits.Add((info.damage, info.procCoefficient, info.damageType.damageSource, info.attacker)); orig(self, info); };
            On.RoR2.HealthComponent.TakeDamage += hook;
            try { Game.AimAt(new Vector3(0, 0, 5)); Game.Press("extra1"); World.Step(0.1f); Game.SpawnMonster("large", new Vector3(0, 0, 7)); World.Step(1f); }
            finally { On.RoR2.HealthComponent.TakeDamage -= hook; }
            Assert.NotEmpty(hits);
            // Expected melee damage is the owner's damage × the first melee step coefficient × the
            // relay melee fraction; proc is scaled the same way. Both are compared to 3 decimal
            // places.
            Assert.Equal(p.damage * MeleeTuning.Damage[0].Value * WaterRelay.MeleeDamage.Value, hits[0].damage, 3);
            Assert.Equal(MeleeTuning.Proc.Value * WaterRelay.MeleeProc.Value, hits[0].proc, 3);
            Assert.Equal(DamageSource.Special, hits[0].source);
            // The owner, not the clone, is credited as attacker.
            Assert.Same(p.gameObject, hits[0].attacker);
            int mirrored = RelayClone.Mirrored;
            Game.Press("secondary");
            // Steps at 60 Hz for at most 90 frames (1.5 s), stopping as soon as the mirror counter
            // rises.
            for (int i = 0; i < 90 && RelayClone.Mirrored == mirrored; i++) World.Step(1 / 60f);
            var shots = World.Live<ProjectileController>().Where(c => c.owner == p.gameObject).ToArray();
            // Single fails unless the owner has exactly one relay dragon and exactly one
            // projectile of its own.
            var relay = shots.Single(c => c.name.StartsWith("TobiramaRelayDragon")); var own = shots.Single(c => c != relay);
            Assert.Equal(own.GetComponent<ProjectileDamage>().damage * WaterRelay.Damage.Value, relay.GetComponent<ProjectileDamage>().damage, 3);
            Assert.Equal(own.procCoefficient * WaterRelay.Proc.Value, relay.procCoefficient, 3);
        }

        /// <summary>
        /// Each case aims at a point chosen to trigger one refusal; for "occupied", a large monster
        /// is spawned there first.
        /// </summary>
        [Theory]
        [InlineData(0f, 30f, 0f, "no surface")]
        [InlineData(0f, 3f, 10f, "steep surface")]
        [InlineData(21.6f, 0f, 0f, "out of range")]
        [InlineData(0f, 0f, 9.8f, "clearance")]
        [InlineData(0f, 0f, 5f, "occupied")]
        public void RefusedPlacementKeepsTheStockAndPlaysTheErrorSoundOnce(float x, float y, float z, string reason)
        {
            var p = Loaded.Run();
            bool verbose = KitTuning.Verbose.Value; KitTuning.Verbose.Value = true;
            try
            {
                if (reason == "occupied") Game.SpawnMonster("large", new Vector3(x, y, z));
                World.Step(0.7f); // the error sound is held back for 0.7 s after the last one (an earlier test may have played it)
                Game.AimAt(new Vector3(x, y, z));
                // Two refused presses 0.1 s apart: both leave the stock at 1 and place no clone,
                // and the hold-back lets only one error sound into the log.
                Game.Key("X"); World.Step(0.1f); Game.Key("X"); World.Step(0.1f);
                Assert.True(Loaded.Logged("RELAY_REJECT " + reason));
                Assert.Equal(1, Slot(p).stock);
                Assert.Empty(World.Live<RelayClone>());
                // Lines is read under its lock, as elsewhere in these tests.
                lock (Loaded.Lines) Assert.Single(Loaded.Lines, l => l.Contains("SOUND Play_UI_error"));
            }
            finally { KitTuning.Verbose.Value = verbose; }
        }

        [Fact]
        public void CloneStateSurvivesItsOwnSerialisation()
        {
            Loaded.Run();
            Game.AimAt(new Vector3(0, 0, 5)); Game.Press("extra1"); World.Step(0.1f);
            Game.SpawnMonster("small", new Vector3(1, 0, 6.5f)); World.Step(0.3f);
            var clone = Assert.Single(World.Live<RelayClone>());
            // A monster and 0.3 s move the clone to phase 3 before it is written.
            Assert.Equal(3, clone.phase);
            var w = new NetworkWriter(); Assert.True(clone.OnSerialize(w, true));
            // The copy sits on an inactive object and is destroyed at the end, so only its
            // deserialised fields matter.
            var holder = new GameObject("wire"); holder.SetActive(false); var copy = holder.AddComponent<RelayClone>();
            copy.OnDeserialize(new NetworkReader(w.ToArray()), true);
            // Tuple equality checks every restored field at once and prints both tuples on
            // failure.
            Assert.Equal((clone.ownerId, clone.generation, clone.expires, clone.transform.position, clone.target, clone.cast, clone.started, clone.speed, clone.phase, clone.MeleeStep, clone.Swing),
                (copy.ownerId, copy.generation, copy.expires, copy.transform.position, copy.target, copy.cast, copy.started, copy.speed, copy.phase, copy.MeleeStep, copy.Swing));
            Object.DestroyImmediate(holder);
        }

        [Fact]
        public void TheOwnersDeathEndsTheCloneWithoutSmoke()
        {
            var p = Loaded.Run();
            Game.AimAt(new Vector3(0, 0, 5)); Game.Press("extra1"); World.Step(1.5f);
            Assert.Single(World.Live<RelayClone>());
            // Clearing the log means the smoke check sees only lines written after the death.
            lock (Loaded.Lines) Loaded.Lines.Clear();
            Game.Hit(p, 10000); World.Step(0.1f);
            Assert.Empty(World.Live<RelayClone>());
            Assert.False(Loaded.Logged("Play_TBS0161_clone_smoke"));
        }

        [Fact]
        public void FirstSignInBindsXRecordsItAndTheKeyDeploys()
        {
            var p = Loaded.Run();
            // The first sign-in writes X for the Player profile into the managed config section.
            Assert.Contains("Profile Player = X", File.ReadAllText(Loaded.ConfigFile));
            Game.AimAt(new Vector3(0, 0, 5));
            // Game.Key returns the actions the key triggered, which must include the first extra
            // skill.
            Assert.Contains(RewiredAction.FirstExtraSkill.ActionId, Game.Key("X"));
            World.Step(0.1f);
            Assert.Single(World.Live<RelayClone>());
            Assert.Equal(0, Slot(p).stock);
        }

        // A profile signs in with a key in the config ("stored") and, maybe, a saved binding of its own (with a stale element id).
        [Theory]
        [InlineData("RelayRestored", "C", null, KeyCode.C, "C")]
        [InlineData("RelayKept", "V", "C", KeyCode.C, "C")]
        [InlineData("RelayTaken", "Space", null, KeyCode.None, "")]
        public void SignInRestoresTheRememberedKeyKeepsAChosenOneAndRefusesATakenOne(string profile, string stored, string saved, KeyCode bound, string recorded)
        {
            Loaded.Run();
            const string section = "[Extra skill keys (managed automatically)]";
            if (saved != null)
            {
                Directory.CreateDirectory(Path.Combine(Loaded.Root, "UserProfiles"));
                // The saved profile holds a Space binding and the relay's saved key under a
                // different element id.
                File.WriteAllText(Path.Combine(Loaded.Root, "UserProfiles", profile + ".xml"), $"<UserProfile><name>{profile}</name><KeyboardMap><ActionElementMap actionId=\"4\" elementIdentifierId=\"5\" key=\"Space\" pole=\"Positive\" modifiers=\"0\" />"
                    + $"<ActionElementMap actionId=\"100\" elementIdentifierId=\"3\" key=\"{saved}\" pole=\"Positive\" modifiers=\"0\" /></KeyboardMap></UserProfile>");
            }
            // A Profile line is inserted right under the managed section header; Reload makes the
            // plugin read it before sign-in.
            File.WriteAllText(Loaded.ConfigFile, File.ReadAllText(Loaded.ConfigFile).Replace(section, section + "\n\nProfile " + profile + " = " + stored));
            Plugin.instance.Config.Reload();
            try
            {
                var user = Game.SignIn(profile);
                var relay = user.userProfile.keyboardMap.AllMaps.Where(m => m.actionId == RewiredAction.FirstExtraSkill.ActionId).ToArray();
                // Expected keys: none when bound is None, otherwise exactly the one bound key.
                Assert.Equal(bound == KeyCode.None ? new KeyCode[0] : new[] { bound }, relay.Select(m => m.keyCode));
                if (bound != KeyCode.None) Assert.Contains(RewiredAction.FirstExtraSkill.ActionId, user.inputPlayer.ActionsOfKey(bound));
                // Space must still trigger Jump alone, so the relay never took it.
                Assert.Equal(new[] { RoR2.RewiredConsts.Action.Jump }, user.inputPlayer.ActionsOfKey(KeyCode.Space));
                // Line endings are normalised and a newline appended so the last line matches too;
                // an empty recorded key must appear as "Profile RelayTaken = " with nothing after
                // it.
                Assert.Contains("Profile " + profile + " = " + recorded + "\n", File.ReadAllText(Loaded.ConfigFile).Replace("\r", "") + "\n");
            }
            finally { Game.SignOut(profile); }
        }
    }
}
