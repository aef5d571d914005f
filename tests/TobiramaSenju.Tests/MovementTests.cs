/*
 * Moves the player on the flat test stage with held or pressed inputs and fixed-size world steps.
 * It checks halved fall damage, the WallRun component and the clips the model's Visual plays. Clip
 * reports a clip only while the Animation is really playing it. Granters counts the channeled
 * anti-gravity granters that the wall run holds. Until steps one 60 Hz frame at a time until its
 * condition holds or the limit passes. Tests that hold inputs or change Plugin.FallEnter release
 * or restore them in finally, so the next test starts at rest with default settings.
 */
using System.Linq;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace TobiramaSenju.Tests
{
    /// <summary>J9 Hokage Landing, J10 wall run, J11 the model's clips, played on the flat stage (wall at z 10..11, 12 m high).</summary>
    public class MovementTests
    {
        const float Frame = 1f / 60f;

        static Visual Model(CharacterBody b) => b.modelLocator.modelTransform.GetComponentInChildren<Visual>();
        // The clip Visual chose, if the model's Animation is playing it.
        static string Clip(CharacterBody b) { var v = Model(b); return v.player.IsPlaying(v.current) ? v.current : null; }
        static int Granters(CharacterBody b) => b.characterMotor.gravityParameters.channeledAntiGravityGranterCount;
        static float Lost(CharacterBody b, System.Action act) { float before = b.healthComponent.health; act(); return before - b.healthComponent.health; }
        /// <summary>
        /// Stops after max seconds even if done never holds, so a failed condition shows up in a
        /// later assert rather than hanging.
        /// </summary>
        static void Until(System.Func<bool> done, float max = 5f) { for (float t = 0; t < max && !done(); t += Frame) World.Step(Frame); }

        [Fact]
        public void AFallCostsTheSurvivorHalfWhatItCostsAMonster()
        {
            var p = Loaded.Run();
            var m = Game.SpawnMonster("small", new Vector3(5, 0, 0)); World.Step(.1f);
            // Both bodies drop from 40 m at the same moment, so they hit the ground together.
            Game.Place(p, new Vector3(0, 40, 0)); Game.Place(m, new Vector3(5, 40, 0)); World.Step(.5f);
            Until(() => p.characterMotor.isGrounded && m.characterMotor.isGrounded);
            // Losses are fractions of full health, so different health pools compare. For example,
            // the monster losing 30% means the survivor must lose 15%, to two decimals.
            float mine = 1 - p.healthComponent.health / p.healthComponent.fullHealth, theirs = 1 - m.healthComponent.health / m.healthComponent.fullHealth;
            Assert.True(theirs > .1f, "the monster took fall damage");
            Assert.Equal(theirs / 2, mine, 2);
        }

        [Fact]
        public void OnlyFallDamageToTheSurvivorIsHalved()
        {
            var p = Loaded.Run();
            var m = Game.SpawnMonster("small", new Vector3(5, 0, 0)); World.Step(.1f);
            // A 20-point fall hit costs the survivor 10, a plain 20-point hit costs the full 20,
            // and a monster's fall hit is not halved.
            Assert.Equal(10f, Lost(p, () => Game.Hit(p, 20, "fall")), 3);
            Assert.Equal(20f, Lost(p, () => Game.Hit(p, 20)), 3);
            Assert.Equal(20f, Lost(m, () => Game.Hit(m, 20, "fall")), 3);
        }

        [Fact]
        public void HoldingJumpIntoTheWallRunsUpAndAlongItStandsStillAndDropsOnRelease()
        {
            var p = Loaded.Run(); var wall = p.GetComponent<WallRun>();
            try
            {
                // Walks toward the wall at z 10 for 1.5 s, so the player is pressed against it
                // before jump is held.
                Game.Move(new Vector3(0, 0, 1)); World.Step(1.5f);
                // Holding jump against the wall starts the run: the climb spends no jump and holds
                // one anti-gravity granter.
                Game.Hold("jump"); World.Step(.5f);
                Assert.True(wall.ViewRunning);
                Assert.Equal(0, p.characterMotor.jumpCount);
                Assert.Equal(1, Granters(p));
                float y = p.footPosition.y; Assert.True(y > 2.5f, "climbed to " + y);
                Assert.Equal("Ninja_Sprint", Clip(p));
                // Model up points along -z, away from the wall face at z 10, which means the model
                // is upright on the wall.
                Assert.True(Vector3.Dot(Model(p).transform.up, Vector3.back) > .9f, "the model stands on the wall");
                // With no move input, the height is sampled and must not change over the next
                // second, which is the standing pose.
                Game.Move(Vector3.zero); World.Step(.1f); y = p.footPosition.y; World.Step(1f);
                Assert.Equal(y, p.footPosition.y, 2);
                Assert.True(wall.ViewStanding);
                Assert.Equal("Selection_Idle", Clip(p));
                // Moving along +x while jump is still held runs sideways more than 3 m in 0.5 s.
                float x = p.footPosition.x; Game.Move(new Vector3(1, 0, 0)); World.Step(.5f);
                Assert.True(p.footPosition.x - x > 3f && wall.ViewRunning, "ran along the wall");
                // Release ends the run and gives back the granter, so gravity pulls the body more
                // than 0.5 m down in 0.3 s.
                Game.Release("jump"); World.Step(.3f);
                Assert.False(wall.ViewRunning);
                Assert.Equal(0, Granters(p));
                Assert.True(p.footPosition.y < y - .5f, "fell off the wall");
                // The wall run spent no jump, so the first press after it counts as jump 1 and has
                // real upward speed.
                Game.Press("jump"); World.Step(.1f);
                Assert.Equal(1, p.characterMotor.jumpCount);
                Assert.True(p.characterMotor.velocity.y > 5f, "a normal jump after the wall still counts");
            }
            finally { Game.Release("jump"); Game.Move(Vector3.zero); }
        }

        [Fact]
        public void ATeleportDetachesAndTheHeldJumpNeedsAFreshPressToAttachAgain()
        {
            var p = Loaded.Run(); var wall = p.GetComponent<WallRun>();
            try
            {
                Game.Move(new Vector3(0, 0, 1)); World.Step(1.5f);
                Game.Hold("jump"); World.Step(.8f);
                Assert.True(wall.ViewRunning);
                Game.Move(Vector3.zero); Game.Aim(new Vector3(0, -.3f, -1));
                float z = p.footPosition.z;
                // Two utility presses move the player to the thrown kunai, more than 0.3 m back
                // along -z, which also detaches it from the wall.
                Game.Press("utility"); World.Step(.1f); Game.Press("utility"); World.Step(.3f);
                Assert.True(p.footPosition.z < z - .3f, "teleported to the kunai");
                Assert.False(wall.ViewRunning);
                Assert.Equal(0, Granters(p));
                // Walking back into the wall with jump still held must not reattach.
                Game.Aim(Vector3.forward); Game.Move(new Vector3(0, 0, 1)); World.Step(.3f);
                Assert.False(wall.ViewRunning);
                // The run only restarts after a release of at least two frames followed by a fresh
                // hold.
                Game.Release("jump"); World.Step(Frame * 2); Game.Hold("jump"); World.Step(.2f);
                Assert.True(wall.ViewRunning);
            }
            finally { Game.Release("jump"); Game.Move(Vector3.zero); Game.Aim(Vector3.forward); }
        }

        [Fact]
        public void TheModelPlaysWalkSprintJumpFastFallAndLandingClipsWithFootsteps()
        {
            var p = Loaded.Run();
            try
            {
                Assert.Equal(16, Model(p).bones.Length);
                Assert.Equal("Relaxed_Idle", Clip(p));
                // Move input 0.3 plays Walk and 1 plays Run. Holding sprint on top switches to
                // Ninja_Sprint and posts footstep sounds.
                Game.Move(new Vector3(0, 0, .3f)); World.Step(.5f);
                Assert.Equal("Walk", Clip(p));
                Game.Move(new Vector3(0, 0, 1)); World.Step(.5f);
                Assert.Equal("Run", Clip(p));
                Game.Hold("sprint"); World.Step(.3f);
                Assert.Equal("Ninja_Sprint", Clip(p));
                Assert.True(Loaded.Logged("SOUND Play_player_footstep"));
                Game.Release("sprint"); Game.Move(Vector3.zero); World.Step(1f);
                // Three frames after a jump press the takeoff clip plays; 0.2 s later it has moved
                // on to Air_Rise.
                Game.Press("jump"); World.Step(Frame * 3);
                Assert.Equal("Jump_Takeoff", Clip(p));
                World.Step(.2f);
                Assert.Equal("Air_Rise", Clip(p));
                Until(() => p.characterMotor.isGrounded); World.Step(.5f);
                // A drop from 1 m lands with Land_Soft. A drop from 20 m reaches Fast_Fall on the
                // way and lands with Land_Heavy.
                Game.Place(p, new Vector3(0, 1, 0)); World.Step(.1f); Until(() => p.characterMotor.isGrounded);
                Assert.Equal("Land_Soft", Clip(p));
                World.Step(.5f); Game.Place(p, new Vector3(0, 20, 0)); World.Step(.5f);
                Assert.Equal("Fast_Fall", Clip(p));
                Until(() => p.characterMotor.isGrounded);
                Assert.Equal("Land_Heavy", Clip(p));
            }
            finally { Game.Release("sprint"); Game.Move(Vector3.zero); }
        }

        [Fact]
        public void FastFallStartsBelowTheEnterSpeedAndEndsOnlyAboveTheExitSpeed()
        {
            var p = Loaded.Run(); float enter = Plugin.FallEnter.Value;
            Game.Place(p, new Vector3(0, 30, 0)); World.Step(Frame);
            // Gravity takes .5 m/s off each frame before the model looks: -6 is read as -6.5.
            string After(float vy) { p.characterMotor.velocity = new Vector3(0, vy, 0); World.Step(Frame); return Clip(p); }
            try
            {
                // Sequence with gravity applied: -6.5 stays Air_Apex and -9.5 enters Fast_Fall.
                // -6.5 then stays in Fast_Fall and only -4.5 leaves it, so the exit speed lies
                // between -6.5 and -4.5.
                Assert.Equal("Air_Apex", After(-6f));
                Assert.Equal("Fast_Fall", After(-9f));
                Assert.Equal("Fast_Fall", After(-6f));
                Assert.Equal("Air_Apex", After(-4f));
                // With the enter speed set to -12, a read of -9.5 no longer starts the fast fall
                // but -13.5 does.
                Plugin.FallEnter.Value = -12f;
                Assert.Equal("Air_Apex", After(-9f));
                Assert.Equal("Fast_Fall", After(-13f));
            }
            finally { Plugin.FallEnter.Value = enter; }
        }
    }
}
