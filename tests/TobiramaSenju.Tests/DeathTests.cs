/*
 * Kills bodies with overwhelming hits and checks how each death ends. The survivor's death hides
 * the model, tears down its skill objects and leaves a ragdoll that settles and then expires.
 * Monsters, and rigs with a missing bone, fall back to the plain death. Kill snapshots the
 * existing TobiRagdoll objects before the hit, so it can return only the one this death created.
 * Times follow World.Step: a ragdoll is kinematic by 6 s and destroyed 6 s later.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace TobiramaSenju.Tests
{
    public class DeathTests
    {
        /// <summary>
        /// Name of the state on the body's Body state machine, or null when it holds no state.
        /// </summary>
        static string State(CharacterBody b) => EntityStateMachine.FindByCustomName(b.gameObject, "Body").state?.GetType().Name;
        /// <summary>
        /// Includes inactive children, so the model is still found after the death has hidden it.
        /// </summary>
        static Visual VisualOf(CharacterBody b) => b.modelLocator.modelTransform.GetComponentInChildren<Visual>(true);

        // Kills the body with a hit and returns the ragdoll its death created (null if none).
        static TobiRagdoll Kill(CharacterBody b)
        {
            var before = new HashSet<TobiRagdoll>(Object.FindObjectsOfType<TobiRagdoll>());
            Game.Hit(b, 10000);
            World.Step(0.1f);
            // SingleOrDefault throws if one death produced more than one new ragdoll.
            return Object.FindObjectsOfType<TobiRagdoll>().SingleOrDefault(r => !before.Contains(r));
        }

        [Fact]
        public void DyingWithAnchorTagsAndCloneOutLeavesASettlingRagdollAndNothingElseButAMonsterDiesPlainly()
        {
            var p = Loaded.Run();
            var lemurian = Game.SpawnMonster("small", new Vector3(0, 0, 30));
            // Verbose logging enables the RAGDOLL log lines checked below; the old value is
            // restored in finally.
            bool verbose = KitTuning.Verbose.Value; KitTuning.Verbose.Value = true;
            try
            {
                // Casts extra1, utility and special in turn, so anchor, tags and clone all exist
                // when the killing hit lands.
                Game.Aim(new Vector3(0, -0.4f, 1)); Game.Press("extra1"); World.Step(0.5f);
                Game.Aim(Vector3.up); Game.Press("utility"); World.Step(0.6f);
                Game.Aim(Vector3.forward); Game.Press("special"); World.Step(0.8f);
                var run = Kit.Runtime(p); var relay = p.GetComponent<RelayOwner>();
                Assert.True(run.anchor && run.tags.Count == 1 && relay.clone, "anchor, tags and clone out before death");
                string said; lock (Loaded.Lines) said = Loaded.Lines.Last(l => l.Contains("AUDIO_PLAY en_tags id="));
                // Reads the id of the last English tags voice line from its log line. After death,
                // StopPlayingID fails on that id because the line is no longer playing.
                uint voice = uint.Parse(said.Substring(said.IndexOf("id=") + 3).Split(' ')[0]);

                var ragdoll = Kill(p);
                Assert.Equal("TobiramaDeath", State(p));
                Assert.NotNull(ragdoll);
                Assert.Equal(11, ragdoll.pieces.Length);
                Assert.False(VisualOf(p).gameObject.activeSelf);
                Assert.Null(run.anchor); Assert.Empty(run.tags); Assert.Null(relay.clone);
                Assert.Empty(Object.FindObjectsOfType<TobiFlight>()); Assert.Empty(Object.FindObjectsOfType<RelayClone>()); Assert.Empty(p.GetComponents<TagSequence>());
                Assert.Equal(AKRESULT.AK_Fail, AkSoundEngine.StopPlayingID(voice));
                Assert.True(Loaded.Logged("RAGDOLL created bodies=11"));
                // At 6 s every piece has turned kinematic.
                World.Step(6f);
                Assert.All(ragdoll.pieces, r => Assert.True(r.isKinematic));
                Assert.True(Loaded.Logged("RAGDOLL settled age=6.0"));
                World.Step(6f);
                // Unity's overloaded == treats a destroyed object as null, which shows the ragdoll
                // was removed 12 s after death.
                Assert.True(ragdoll == null);

                // A monster's death creates no ragdoll and goes through the stock
                // GenericCharacterDeath state.
                Assert.Null(Kill(lemurian));
                Assert.Equal(typeof(GenericCharacterDeath), EntityStateMachine.FindByCustomName(lemurian.gameObject, "Body").state.GetType());
            }
            finally { KitTuning.Verbose.Value = verbose; }
        }

        // A missing ragdoll bone skips the ragdoll: the model stays and plays the ground or air death clip.
        [Theory]
        [InlineData(0f, "Death_Ground")]
        [InlineData(40f, "Death_Air")]
        public void AMissingBoneSkipsTheRagdollAndTheDeathClipPlays(float height, string clip)
        {
            var p = Loaded.Run();
            // Height 0 stands on the ground and 40 leaves the body airborne; that choice decides
            // between the ground and air death clips.
            Game.Place(p, new Vector3(0, height, 0)); World.Step(0.2f);
            var visual = VisualOf(p);
            // Renaming one bone makes the ragdoll's lookup of bones by name fail.
            visual.bones.First(t => t.name == "shin.L").name = "shin.L.lost";
            Assert.Null(Kill(p));
            Assert.True(visual.gameObject.activeInHierarchy);
            Assert.Equal(clip, visual.current);
        }

        // Five deaths keep the newest four ragdolls; the carried velocity is capped at 9; a still ragdoll freezes before 6 s.
        [Fact]
        public void FiveRagdollsKeepTheNewestFourCarryACappedVelocityAndStillOnesFreezeEarly()
        {
            Loaded.Run();
            // Five survivor bodies 3 m apart. The fifth starts 60 m up, so it is falling fast when
            // it is killed.
            var bodies = Enumerable.Range(0, 5).Select(i => Game.SpawnMonster("GarvedexTobiramaBody", new Vector3(3 * i - 6, i == 4 ? 60 : 0, 5))).ToArray();
            World.Step(1f);
            var ragdolls = bodies.Select(Kill).ToArray();
            // Assert.NotNull checks the C# reference, so destroyed ragdolls still pass here. The
            // == checks below use Unity's destroyed test, which shows the fifth death removed the
            // first ragdoll.
            Assert.All(ragdolls, r => Assert.NotNull(r));
            Assert.True(ragdolls[0] == null);
            Assert.All(ragdolls.Skip(1), r => Assert.True(r != null));
            // The falling body moves faster than 9 m/s, so the speed its ragdoll carries is
            // clamped to 9 straight down.
            Assert.Equal(new Vector3(0, -9, 0), ragdolls[4].pieces.First(r => r.name == "thigh.L").velocity);
            World.Step(1.5f);
            // Zeroing every piece's motion makes ragdoll 4 still, and 0.5 s later it has frozen.
            // Ragdoll 3 was left moving and has not.
            foreach (var r in ragdolls[4].pieces) { r.velocity = Vector3.zero; r.angularVelocity = Vector3.zero; }
            World.Step(0.5f);
            Assert.All(ragdolls[4].pieces, r => Assert.True(r.isKinematic));
            Assert.All(ragdolls[3].pieces, r => Assert.False(r.isKinematic));
        }
    }
}
