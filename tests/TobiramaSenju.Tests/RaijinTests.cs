using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace TobiramaSenju.Tests
{
    /// <summary>J5 Flying Raijin on the utility button and J19 the owner-move message, played as the host plays them.</summary>
    public class RaijinTests
    {
        /// <summary>
        /// Steps 0.1 s after spawning so the monster is in the world before the test aims or throws
        /// at it.
        /// </summary>
        static CharacterBody Golem(Vector3 at) { var g = Game.SpawnMonster("large", at); World.Step(0.1f); return g; }
        static void Press(string button, float wait) { Game.Press(button); World.Step(wait); }
        /// <summary>
        /// First throws if no state machine is custom-named "Weapon"; the value returned is the
        /// live state object, whose type the tests check.
        /// </summary>
        static object Weapon(CharacterBody p) => p.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon").state;
        /// <summary>
        /// Expected damage after armor with the 100/(100+armor) factor. For example, damage 12,
        /// coefficient 3 and armor 20 give 36 × 100/120 = 30.
        /// </summary>
        static float Armored(CharacterBody p, CharacterBody victim, float coefficient) => p.damage * coefficient * 100f / (100f + victim.armor);

        [Fact]
        public void KunaiDamageAndBrandAMonsterAndTheSurvivorArrivesAtTheAnchorImpact()
        {
            var p = Loaded.Run();
            var golem = Golem(new Vector3(8, 0, 0));
            Game.Aim(Vector3.right);
            Press("utility", 0.6f);
            float kunai = Armored(p, golem, KitTuning.KunaiDamage.Value);
            // The loss must lie between two kunai (less 2 for rounding) and four kunai, so the
            // test holds however many of the thrown kunai connect within that span.
            Assert.InRange(golem.healthComponent.fullHealth - golem.healthComponent.health, 2 * kunai - 2, 4 * kunai);
            Assert.True(Marks.Has(golem.healthComponent.gameObject));
            // The anchor stopped on the golem: the survivor stands just short of it, on the line of the throw.
            Assert.InRange(p.footPosition.x, 4f, 8f - golem.radius);
            Assert.InRange(p.footPosition.z, -0.5f, 0.5f);
            // The anchor is gone once the survivor arrives, and one of the two charges is still
            // left.
            Assert.Null(p.GetComponent<TobiBody>().anchor);
            Assert.Equal(1, p.skillLocator.utility.stock);
        }

        // Thrown at point blank, the kunai start inside the monster, where the sweep reports no hit point: the survivor still arrives beside it.
        [Fact]
        public void AnAnchorThrownAtPointBlankLandsTheSurvivorBesideTheMonster()
        {
            var p = Loaded.Run();
            // With the golem only 1.2 m along x from the survivor, the kunai start inside the
            // monster.
            Game.Place(p, new Vector3(20, 0, -20));
            var golem = Golem(new Vector3(21.2f, 0, -20));
            Game.Aim(Vector3.right);
            Press("utility", 0.6f);
            // Arrival is set even without a hit point from the sweep, and 4 m between feet is all
            // that "beside" requires.
            Assert.True(p.GetComponent<TobiBody>().arrival);
            Assert.InRange(Vector3.Distance(p.footPosition, golem.footPosition), 0f, 4f);
        }

        // 0.1 s: the press is buffered inside the burst and resolved after the third throw (RaijinBurst);
        // 0.5 s: the burst is over and the body's own recast check sends it (TobiBody). Both start on a wall run.
        [Theory]
        [InlineData(0.1f)]
        [InlineData(0.5f)]
        public void APressWhileTheAnchorFliesTeleportsToItEarlyDetachingAWallRunWithoutACharge(float after)
        {
            var p = Loaded.Run();
            try
            {
                // This start, sideways movement and held jump set up a wall run, which ViewRunning
                // confirms after 0.3 s.
                Game.Place(p, new Vector3(0, 0, 9.2f));
                Game.Aim(Vector3.right); Game.Move(new Vector3(-1, 0, 0)); Game.Hold("jump");
                World.Step(0.3f);
                var wall = p.GetComponent<WallRun>();
                Assert.True(wall.ViewRunning);
                Press("utility", after);
                // The second press is the recast that sends the survivor to the anchor still in
                // flight.
                Press("utility", 0.25f);
                var t = p.GetComponent<TobiBody>();
                Assert.True(t.arrival);
                Assert.Null(t.anchor);
                // After the recast, no kind-2 flight remains, the wall run is detached and no
                // anti-gravity granter is still counted, so nothing keeps holding the body up.
                Assert.DoesNotContain(Object.FindObjectsOfType<TobiFlight>(), f => f.kind == 2);
                Assert.False(wall.ViewRunning);
                Assert.Equal(0, p.characterMotor.gravityParameters.channeledAntiGravityGranterCount);
                // Early: short of where the anchor would have flown by the time of the press.
                Assert.InRange(p.footPosition.x, 0.05f, 48f * after);
                // Only the first throw spent a charge; the recast left the second.
                Assert.Equal(1, p.skillLocator.utility.stock);
            }
            finally { Game.Release("jump"); Game.Move(Vector3.zero); }
        }

        // With a charge: the press goes to the slash at once; with the anchor out: the recast goes to it.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void APressAimedAtABrandedMonsterSlashesItFromBehind(bool anchorOut)
        {
            var p = Loaded.Run();
            var golem = Golem(new Vector3(8, 0, 0));
            Game.Aim(Vector3.right);
            // The first press throws at the golem and brands it; the survivor is then put back at
            // the origin to aim the next press.
            Press("utility", 0.6f);
            Game.Place(p, Vector3.zero);
            if (anchorOut)
            {
                // A second throw aimed backward leaves an anchor in flight, so the next press is a
                // recast; the aim is turned back to the golem so that recast targets the brand.
                Game.Aim(Vector3.back); Press("utility", 0.4f);
                Assert.NotNull(p.GetComponent<TobiBody>().anchor);
                Game.Aim(Vector3.right);
            }
            float before = golem.healthComponent.health;
            Press("utility", 0.1f);
            Assert.IsType<RaijinSlash>(Weapon(p));
            World.Step(0.1f);
            // Lower bound only: the slash coefficient raised by the mark bonus, after armor, less
            // 2 for rounding. Any other hit in the same step can only add to the loss.
            Assert.InRange(before - golem.healthComponent.health, Armored(p, golem, KitTuning.SlashDamage.Value * (1 + KitTuning.MarkBonus.Value)) - 2, float.MaxValue);
            // Ending past the golem's far side along x is what "from behind" means here.
            Assert.True(p.footPosition.x > golem.footPosition.x + golem.radius);
            Assert.True(Marks.Has(golem.healthComponent.gameObject));
            Assert.Null(p.GetComponent<TobiBody>().anchor);
            // Both charges are spent in either variant.
            Assert.Equal(0, p.skillLocator.utility.stock);
        }

        [Fact]
        public void AnExpiredBrandIsNoLongerSlashedAndThePressThrowsInstead()
        {
            var p = Loaded.Run();
            // The mark duration is saved for the finally block; 1 s lets the brand lapse within
            // the test.
            float keep = KitTuning.MarkDuration.Value;
            try
            {
                KitTuning.MarkDuration.Value = 1f;
                var golem = Golem(new Vector3(8, 0, 0));
                Game.Aim(Vector3.right);
                Press("utility", 0.6f);
                Assert.True(Marks.Has(golem.healthComponent.gameObject));
                Game.Place(p, Vector3.zero);
                // One more second after the throw's 0.6 s wait is enough for the 1 s brand to
                // expire.
                World.Step(1f);
                Assert.False(Marks.Has(golem.healthComponent.gameObject));
                Press("utility", 0.1f);
                // With no live brand under the aim, the press falls back to a new burst.
                Assert.IsType<RaijinBurst>(Weapon(p));
            }
            finally { KitTuning.MarkDuration.Value = keep; }
        }

        [Fact]
        public void AimingAtTheCloneSwapsPlaces()
        {
            var p = Loaded.Run();
            Game.Aim(new Vector3(-1, -0.3f, 0));
            // The clone is placed down and behind the survivor; 1.5 s gives it time to settle
            // before the swap.
            Press("extra1", 1.5f);
            var clone = p.GetComponent<RelayOwner>()?.clone;
            // Assert.True relies on the Unity object's bool conversion, so it fails on both a null
            // and a destroyed clone.
            Assert.True(clone, "the Water Clone Relay placed no clone");
            Vector3 cloneAt = clone.transform.position, playerAt = p.footPosition;
            Press("utility", 0.3f);
            // Both positions must have been exchanged within 0.15 m, and a swap launches no
            // flight.
            Assert.True(Vector3.Distance(p.footPosition, cloneAt) < 0.15f, "player at " + p.footPosition + ", clone was at " + cloneAt);
            Assert.True(Vector3.Distance(clone.transform.position, playerAt) < 0.15f);
            Assert.Empty(Object.FindObjectsOfType<TobiFlight>());
        }

        [Fact]
        public void HoldingSpendsOneChargeAndAPressWithBothSpentDoesNothing()
        {
            var p = Loaded.Run();
            Game.Aim(Vector3.forward);
            // A one-second hold, then a release, spends only one of the two charges.
            Game.Hold("utility"); World.Step(1f); Game.Release("utility"); World.Step(0.1f);
            Assert.Equal(1, p.skillLocator.utility.stock);
            Game.Place(p, Vector3.zero);
            Press("utility", 1f);
            Assert.Equal(0, p.skillLocator.utility.stock);
            Game.Place(p, Vector3.zero);
            Press("utility", 0.3f);
            // With no stock left, the third press starts no burst, launches no flight and leaves
            // the survivor within 0.05 m of the origin.
            Assert.IsNotType<RaijinBurst>(Weapon(p));
            Assert.Empty(Object.FindObjectsOfType<TobiFlight>());
            Assert.True(p.footPosition.magnitude < 0.05f);
        }

        // J19: the message written, read back into a fresh instance and received through the stand-in's networking.
        [Fact]
        public void TheOwnerMoveMessageMovesItsBodyWhereItHasAuthorityAndIgnoresUnknownIds()
        {
            var p = Loaded.Run();
            // The message carries a transform position, so the pivot offset is added to land the
            // feet exactly at (3, 2, -4).
            var pivot = p.transform.position - p.footPosition;
            p.characterMotor.velocity = new Vector3(0, 5, 0);
            new OwnerMove10 { body = p.netId, position = new Vector3(3, 2, -4) + pivot, pose = true }.Send(NetworkDestination.Clients);
            Assert.True(Vector3.Distance(p.footPosition, new Vector3(3, 2, -4)) < 0.01f);
            // The move clears velocity and records the arrival point, like a teleport.
            Assert.Equal(Vector3.zero, p.characterMotor.velocity);
            var t = p.GetComponent<TobiBody>();
            Assert.True(t.arrival);
            Assert.True(Vector3.Distance(t.arrivalPoint, new Vector3(3, 2, -4)) < 0.01f);
            // An id that matches no body is ignored, so the survivor stays where the first message
            // put it.
            new OwnerMove10 { body = new UnityEngine.Networking.NetworkInstanceId(999999), position = Vector3.zero }.Send(NetworkDestination.Clients);
            Assert.True(Vector3.Distance(p.footPosition, new Vector3(3, 2, -4)) < 0.01f);
        }
    }
}
