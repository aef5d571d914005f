using System.Linq;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace TobiramaSenju.Tests
{
    public class WaterDragonTests
    {
        const float Frame = 1f / 60f;
        static CharacterBody Spawn(string kind, float x, float z) => Game.SpawnMonster(kind, new Vector3(x, 0f, z));
        static float Loss(CharacterBody b) => b.healthComponent.fullHealth - b.healthComponent.combinedHealth;
        static void CastUntilBurst(Vector3 aim)
        {
            int bursts = ReliableWaterFlight.Detonated; Game.Aim(aim); Game.Press("secondary");
            for (int i = 0; i < 300 && ReliableWaterFlight.Detonated == bursts; i++) World.Step(Frame);
            Assert.Equal(bursts + 1, ReliableWaterFlight.Detonated);
        }
        // The flight's own record of its last burst (why it burst, and when).
        static ReliableWaterFlight.SlamRecord LastBurst => ReliableWaterFlight.Slams.Where(r => r.reason != null).OrderBy(r => r.time).Last();

        [Fact]
        public void DragonPlowsALineOfSmallMonstersCarriesThemAndBurstsOnTheWall()
        {
            var player = Loaded.Run();
            var near = Spawn("small", 0f, 4f); var far = Spawn("small", 1f, 6f);
            var skill = player.skillLocator.secondary; var weapon = EntityStateMachine.FindByCustomName(player.gameObject, "Weapon");
            Game.Aim(Vector3.forward); Game.Press("secondary");
            int bursts = ReliableWaterFlight.Detonated;
            float nearHealth = 0f, nearMaxZ = 0f, farHealth = 0f;
            for (int i = 0; i < 120 && ReliableWaterFlight.Detonated == bursts; i++)
            {
                nearHealth = near.healthComponent.health; farHealth = far.healthComponent.health;
                World.Step(Frame); nearMaxZ = Mathf.Max(nearMaxZ, near.footPosition.z);
            }
            Assert.Equal(bursts + 1, ReliableWaterFlight.Detonated); Assert.Equal("wall", LastBurst.reason);
            float path = player.damage * KitTuning.WaterPathDamage.Value; // path hits: PathDamage (5 in the test config) of the caster's damage, with stun
            float full = near.healthComponent.fullHealth;
            Assert.InRange(nearHealth, full - path, full - path + .2f); Assert.InRange(farHealth, full - path, full - path + .2f); // (+ a little regeneration)
            Assert.True(nearMaxZ > 6f, "the first monster was carried along: " + nearMaxZ);
            Assert.False(near.healthComponent.alive); Assert.False(far.healthComponent.alive); // then both were in the burst
            Assert.True(Loaded.Logged("SOUND Play_treeBot_m2_launch") && Loaded.Logged("SOUND Play_treeBot_m2_impact"));
            Assert.Empty(Object.FindObjectsOfType<ReliableWaterFlight>());
            // The cooldown waits for the cast state to end.
            Assert.Equal(0, skill.stock); Assert.IsType<WaterDragonCast>(weapon.state); Assert.Equal(0f, skill.rechargeStopwatch);
            while (weapon.state is WaterDragonCast) World.Step(Frame);
            World.Step(1f);
            Assert.InRange(skill.rechargeStopwatch, 0.95f, 1.05f);
            Assert.False(Loaded.Logged("EXCEPTION"));
        }

        // What ends the flight (a large body, the end of its range; the wall in the test above) sets where the geyser rises:
        // a monster inside its radius beside that spot is hit, one outside is not.
        [Theory]
        [InlineData("large:hull_Golem", 0f, 1f, 0f, 7f, true)]
        [InlineData("range", -1f, 0f, -156f, 0f, false)]
        public void TheBurstRisesWhereTheFlightEnds(string reason, float aimX, float aimZ, float x, float z, bool large)
        {
            var player = Loaded.Run();
            var golem = large ? Spawn("large", x, z) : null;
            var side = new Vector3(aimZ, 0f, -aimX);
            var inside = Spawn("small", x + side.x * 6f, z + side.z * 6f); var outside = Spawn("small", x - side.x * 11.5f, z - side.z * 11.5f);
            CastUntilBurst(new Vector3(aimX, 0f, aimZ));
            Assert.Equal(reason, LastBurst.reason);
            Assert.False(inside.healthComponent.alive);
            Assert.Equal(0f, Loss(outside));
            if (large) Assert.Equal(player.damage * (KitTuning.WaterPathDamage.Value + KitTuning.WaterDamage.Value) * 100f / 120f, Loss(golem), .5f); // path + burst through 20 armour
        }

        // The burst's crown splash rises after 0.12 s; the splash texture is opaque at its foot and clear above its rim;
        // the dragon's indexed whisker mesh is smoothed over its own triangles (all one face).
        [Fact]
        public void TheBurstRaisesItsCrownSplashAndTheWaterLookIsBuiltFromItsOwnShapes()
        {
            Loaded.Run();
            CastUntilBurst(Vector3.forward);
            World.Step(0.2f);
            Assert.Contains(World.Live<WaterBurstFx>(), fx => fx.splashB.particleCount > 0);
            var crown = (Texture2D)SplashLook.splash.mainTexture;
            for (int x = 0; x < crown.width; x++) { Assert.Equal(0f, crown.GetPixel(x, crown.height - 1).a); Assert.True(crown.GetPixel(x, 0).a >= .55f); }
            Assert.All(DragonRig.beardSmooth, n => Assert.Equal(1f, n.z, 3));
        }

        // A shot that hits before the water body's first frame (the ghost is disabled at once): the dive starts from the rise, not the world origin.
        [Fact]
        public void ADragonStoppedBeforeItsFirstFrameDivesFromWhereItRose()
        {
            Loaded.Run();
            var before = World.Live<DragonBody>().ToList();
            var at = new Vector3(30f, 1f, -30f);
            var ghost = Object.Instantiate(Kit.water.GetComponent<RoR2.Projectile.ProjectileController>().ghostPrefab, at, Quaternion.identity);
            ghost.SetActive(false);
            World.Step(Frame);
            var rig = World.Live<DragonBody>().Except(before).Single().transform.Find("StormWaterDragonRig");
            Assert.InRange(Vector3.Distance(rig.position, at), 0f, 8f);
        }

        [Fact]
        public void ABrandedMonsterInTheBurstTakesTheBrandBonusOnceAndLosesTheBrand()
        {
            Loaded.Run();
            var branded = Spawn("large", 5f, 8f); var plain = Spawn("large", -5f, 8f);
            Marks.Apply(branded.healthComponent);
            Assert.True(Marks.Has(branded.gameObject));
            CastUntilBurst(Vector3.forward);
            Assert.Equal("wall", LastBurst.reason);
            Assert.True(Loss(plain) > 0f);
            Assert.Equal(Loss(plain) * (1f + KitTuning.MarkBonus.Value), Loss(branded), .5f);
            Assert.False(Marks.Has(branded.gameObject));
        }
    }
}
