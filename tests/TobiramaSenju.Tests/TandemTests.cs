/*
 * Tests the special skill, which tags victims in waves and then sets off a final blast around a
 * release point. Every test runs inside With, which lowers the tag coefficients, sets the range
 * and turns on verbose logging, then restores the config afterwards. Hits parses the plugin's "KIT
 * HIT TAG_" lines for one victim into label and damage pairs. This lets the assertions check exact
 * wave order and per-hit damage. Timing is driven by World.Step after the press, with the cast
 * state, recharge stopwatch, sound log and TAGS_RELEASE line checked along the way.
 */
using System;
using System.Linq;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace TobiramaSenju.Tests
{
    public class TandemTests
    {
        // Plays with coefficients low enough that a lemurian (80 hp) lives through every wave and the final blast; restores the config.
        static void With(Action<CharacterBody> play, float range = 30f)
        {
            // Boot comes before the current tuning values are read and saved.
            Loaded.Boot();
            var saved = new[] { KitTuning.TagDamage.Value, KitTuning.TagBonusDamage.Value, KitTuning.TagFinalDamage.Value, KitTuning.TagRange.Value };
            bool verbose = KitTuning.Verbose.Value;
            KitTuning.TagDamage.Value = 0.5f; KitTuning.TagBonusDamage.Value = 0.25f; KitTuning.TagFinalDamage.Value = 2f; KitTuning.TagRange.Value = range; KitTuning.Verbose.Value = true;
            try { play(Loaded.Run()); }
            finally { KitTuning.TagDamage.Value = saved[0]; KitTuning.TagBonusDamage.Value = saved[1]; KitTuning.TagFinalDamage.Value = saved[2]; KitTuning.TagRange.Value = saved[3]; KitTuning.Verbose.Value = verbose; }
        }

        // The tag hits the plugin logged on one victim: label and damage, in order.
        static (string label, float damage)[] Hits(CharacterBody v)
        {
            // The victim key joins the name with the health component's instance id, so two
            // monsters of the same kind are told apart.
            string who = " victim=" + v.name + "#" + v.healthComponent.GetInstanceID() + " ";
            lock (Loaded.Lines) return Loaded.Lines.Where(l => l.Contains("KIT HIT TAG_") && l.Contains(who)).Select(l =>
            {
                string label = l.Substring(l.IndexOf("HIT ") + 4).Split(' ')[0];
                // The label is the token after "HIT " and the damage the token after " damage=".
                // The damage is parsed in the invariant culture and rounded to one decimal place,
                // so comparisons ignore float noise.
                string d = l.Substring(l.IndexOf(" damage=") + 8).Split(' ')[0];
                return (label, (float)Math.Round(float.Parse(d, System.Globalization.CultureInfo.InvariantCulture), 1));
            }).ToArray();
        }

        [Fact]
        public void SpecialDetonatesWaveByWaveThenTheFinalBlastAroundTheAimedPoint()
        {
            With(p =>
            {
                var near = Game.SpawnMonster("small", new Vector3(0, 0, -10));
                var far = Game.SpawnMonster("small", new Vector3(0, 0, -50));
                float full = near.healthComponent.health;
                var special = p.skillLocator.special;
                Game.Aim(new Vector3(0, -0.15f, -1));
                Game.Press("special");
                // At 0.9 s the cast is still running: no damage yet, stock spent and the recharge
                // stopwatch held at 0.
                World.Step(0.9f);
                Assert.IsType<TandemCast>(EntityStateMachine.FindByCustomName(p.gameObject, "Weapon").state);
                Assert.Equal(full, near.healthComponent.health);
                Assert.Equal(0, special.stock);
                Assert.Equal(0f, special.rechargeStopwatch);
                Assert.True(Loaded.Logged("SOUND Play_TBF01_prep_local"));
                World.Step(0.3f);
                float first = near.healthComponent.health;
                Assert.True(first < full);
                World.Step(3f);
                Assert.True(near.healthComponent.health < first - p.damage);
                var hits = Hits(near);
                Assert.Equal(new[] { "TAG_WAVE_0_RING_STUCK", "TAG_WAVE_1_STUCK", "TAG_WAVE_2_STUCK", "TAG_WAVE_3_STUCK", "TAG_WAVE_4_STUCK", "TAG_WAVE_5_STUCK", "TAG_FINAL" }, hits.Select(h => h.label));
                // Multiples of the survivor's damage: 0.75 on the ring hit, 0.25 for each later
                // wave and 2 for the final blast, under With's coefficients of 0.5, 0.25 and 2.
                Assert.Equal(new[] { 0.75f, 0.25f, 0.25f, 0.25f, 0.25f, 0.25f, 2f }.Select(m => (float)Math.Round(p.damage * m, 1)), hits.Select(h => h.damage));
                Assert.Equal(far.healthComponent.fullHealth, far.healthComponent.health);
                Assert.Empty(Kit.Runtime(p).tags);
                // 0.9 + 0.3 + 3 = 4.2 s have passed; recharge counts only after the cast, so the
                // stopwatch should read 4.2 minus the cast duration, within 0.1 s.
                Assert.InRange(special.rechargeStopwatch, 4.2f - TandemCast.Duration - 0.1f, 4.2f - TandemCast.Duration + 0.1f);
            });
        }

        [Fact]
        public void AFartherVictimIsTaggedByItsOwnWaveABrandedOneTakesTheFinalBonusAndAWallShields()
        {
            With(p =>
            {
                var branded = Game.SpawnMonster("small", new Vector3(0, 0, 3));
                var outer = Game.SpawnMonster("small", new Vector3(3, 0, -8));
                var shielded = Game.SpawnMonster("small", new Vector3(0, 0, 14));
                Marks.Apply(branded.healthComponent);
                Game.AimAt(new Vector3(0, 0, 5));
                Game.Press("special");
                World.Step(4.5f);
                // The release point is the aimed floor point at a height of 0.1, not an airburst.
                Assert.True(Loaded.Logged("TAGS_RELEASE (0.00, 0.10, 5.00) airburst=False"));
                var h = Hits(outer);
                // The outer victim is about 13.3 m from the release point (√(3² + 13²)), so it is
                // first tagged by the wave 2 ring and then by every later wave.
                Assert.Equal(new[] { "TAG_WAVE_2_RING_STUCK", "TAG_WAVE_3_STUCK", "TAG_WAVE_4_STUCK", "TAG_WAVE_5_STUCK", "TAG_FINAL" }, h.Select(x => x.label));
                Assert.Equal((float)Math.Round(p.damage * 0.75f, 1), h[0].damage);
                var b = Hits(branded).Last();
                // The branded victim's final hit is labelled as marked, is worth 2 × (1 +
                // MarkBonus) × damage, and uses up the brand.
                Assert.Equal(("TAG_FINAL_MARKED", (float)Math.Round(p.damage * 2f * (1f + KitTuning.MarkBonus.Value), 1)), b);
                Assert.False(Marks.Has(branded.gameObject));
                Assert.Empty(Hits(shielded));
                Assert.Equal(shielded.healthComponent.fullHealth, shielded.healthComponent.health);
            });
        }

        [Fact]
        public void DeathOfTheThrowerCancelsTheRemainingWavesAndTheFinalBlast()
        {
            With(p =>
            {
                var victim = Game.SpawnMonster("small", new Vector3(0, 0, -10));
                Game.Aim(new Vector3(0, -0.15f, -1));
                Game.Press("special");
                // By 1.3 s the first wave has hit; the death that follows must stop everything
                // after it.
                World.Step(1.3f);
                Game.Hit(p, 100000f);
                World.Step(3f);
                Assert.False(p.healthComponent.alive);
                Assert.Equal(new[] { "TAG_WAVE_0_RING_STUCK" }, Hits(victim).Select(x => x.label));
                Assert.True(Loaded.Logged("KIT TAG_CANCEL"));
                Assert.False(Loaded.Logged("KIT TAG_FINAL"));
                Assert.Empty(Kit.Runtime(p).tags);
            });
        }

        // On the floor where the aim meets it (along 0); past range, the ground below the point 25 m out; nothing in range, an airburst at range.
        [Theory]
        [InlineData(30f, -0.15f, 0f, false)]
        [InlineData(30f, -0.02f, 25f, false)]
        [InlineData(10f, 0f, 10f, true)]
        public void ACastFindsItsPointOrFallsBackAndStillGoesOff(float range, float aimY, float along, bool air)
        {
            With(p =>
            {
                var dir = new Vector3(0, aimY, -1).normalized; var o = p.inputBank.aimOrigin;
                // With along > 0 the point is that far along the aim; otherwise it is where the
                // ray meets the floor, at t = o.y / -dir.y. Its height is then 0.1 on the ground,
                // or the aim origin's height for an airburst.
                var at = o + dir * (along > 0 ? along : o.y / -dir.y); at.y = air ? o.y : 0.1f;
                Game.Aim(dir);
                Game.Press("special");
                World.Step(1.2f);
                string line; lock (Loaded.Lines) line = Loaded.Lines.Last(l => l.Contains("TAGS_RELEASE "));
                // Parses the three numbers inside the parentheses of the last TAGS_RELEASE line.
                var v = line.Substring(line.IndexOf('(') + 1, line.IndexOf(')') - line.IndexOf('(') - 1).Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                Assert.True(Vector3.Distance(at, new Vector3(v[0], v[1], v[2])) < 0.05f, line + " expected " + at);
                Assert.EndsWith("airburst=" + air, line);
                Assert.True(Loaded.Logged("TAG_GENERATION 0 "));
            }, range);
        }
    }
}
