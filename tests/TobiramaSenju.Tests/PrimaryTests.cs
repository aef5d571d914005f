/*
 * Exercises the three-strike primary combo through the Weapon state machine. It checks which
 * monsters a strike reaches, the damage each strike deals, the finisher's push and its cues, and
 * how taps, re-presses and holds choose between chaining and the exit state. Weapon turns the
 * current state into a label such as Taijutsu1 or ComboExit0 built from its step. Play records
 * those labels on every fixed tick while the world steps, keeping only changes. Tests that hold
 * primary, enable verbose logging or subscribe to events undo that in finally.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace TobiramaSenju.Tests
{
    public class PrimaryTests
    {
        static string Weapon(CharacterBody b)
        {
            var s = EntityStateMachine.FindByCustomName(b.gameObject, "Weapon").state;
            // Steps count from 0, so Taijutsu0 is the first strike and Taijutsu2 the finisher. Any
            // other state reports its type name, or null when there is none.
            return s is Taijutsu t ? "Taijutsu" + t.step : s is ComboExit e ? "ComboExit" + e.step : s?.GetType().Name;
        }

        // Runs the button input for some seconds and returns the Weapon machine's states in the order they came.
        static List<string> Play(CharacterBody player, float seconds)
        {
            var seen = new List<string>();
            // Adds a label only when it differs from the last one, so a state held for many ticks
            // appears once.
            void Tick() { var s = Weapon(player); if (seen.Count == 0 || seen[^1] != s) seen.Add(s); }
            World.FixedTick += Tick;
            // Unsubscribes in finally, so a failed step leaves no handler on the shared tick
            // event.
            try { World.Step(seconds); } finally { World.FixedTick -= Tick; }
            return seen;
        }

        [Fact]
        public void HoldingPrimaryStrikesMonstersInFrontThreeTimesAndTheFinisherPushes()
        {
            var player = Loaded.Run();
            // A golem slightly off-centre and a lemurian in front, plus a lemurian behind that
            // must stay untouched.
            var golem = Game.SpawnMonster("large", new Vector3(0.5f, 0, 2.2f));
            var lemurian = Game.SpawnMonster("small", new Vector3(0, 0, 2));
            var behind = Game.SpawnMonster("small", new Vector3(0, 0, -2));
            int onHit = 0; System.Action<DamageInfo, GameObject> count = (d, v) => { if (d.attacker == player.gameObject) onHit++; };
            GlobalEventManager.onHitEnemy += count;
            bool verbose = KitTuning.Verbose.Value; KitTuning.Verbose.Value = true;
            var health = new List<float>(); var z = new List<float>();
            try
            {
                Game.Hold("primary");
                World.Step(0.05f);
                foreach (string next in new[] { "Taijutsu1", "Taijutsu2", "Idle" })
                {
                    // Golem health and position are sampled as the state reaches Taijutsu1,
                    // Taijutsu2 and Idle, which is right after the first, second and third
                    // strikes. Each wait is capped at 120 fixed steps.
                    for (int i = 0; i < 120 && Weapon(player) != next; i++) World.Step(Time.fixedDeltaTime);
                    health.Add(golem.healthComponent.health); z.Add(golem.footPosition.z);
                }
            }
            finally { Game.Release("primary"); KitTuning.Verbose.Value = verbose; GlobalEventManager.onHitEnemy -= count; }
            // Each strike's expected loss is the player's damage times that strike's configured
            // coefficient times 100/120. The measured loss may fall up to 0.5 below that or 0.01
            // above it.
            float full = golem.healthComponent.fullHealth, armor = 100f / 120f;
            var losses = new[] { full - health[0], health[0] - health[1], health[1] - health[2] };
            for (int i = 0; i < 3; i++) Assert.InRange(losses[i], player.damage * MeleeTuning.Damage[i].Value * armor - 0.5f, player.damage * MeleeTuning.Damage[i].Value * armor + 0.01f);
            Assert.True(Loaded.Logged("HIT PRIMARY hit=3 victim=GolemBody"));
            Assert.False(lemurian.healthComponent.alive);
            Assert.False(Loaded.Logged("HIT PRIMARY hit=3 victim=LemurianBody"));
            Assert.Equal(behind.healthComponent.fullHealth, behind.healthComponent.health);
            // The finisher moves the golem more than 0.2 m, and more than three times as far as
            // the second strike did.
            Assert.True(z[2] - z[1] > 3f * (z[1] - z[0]) && z[2] - z[1] > 0.2f);
            // Five hits: three on the golem and two on the lemurian, which dies before the
            // finisher, as the missing hit=3 log line for it shows.
            Assert.Equal(5, onHit);
            foreach (var cue in new[] { "SOUND Play_TBM04_swing1", "SOUND Play_TBM04_swing2", "SOUND Play_TBM04_swing3", "SOUND Play_TBH10_fin", "MANGA_SHOW hit=3" }) Assert.True(Loaded.Logged(cue), cue);
            Assert.True(player.modelLocator.modelTransform.GetComponentInChildren<Visual>().hitStopUntil > 0f);
            // The primary's stock is back at 1 once the combo is over.
            Assert.Equal(1, player.skillLocator.primary.stock);
        }

        // Reach, cone (aim decides the front), line of sight through the stage's wall (10..11 m along +z).
        [Theory]
        [InlineData(0f, 0f, 2.4f, 0f, true)]
        [InlineData(0f, 0f, -2f, 0f, false)]
        [InlineData(0f, 1.6f, 0.8f, 0f, false)]
        [InlineData(1f, 1.6f, 0.8f, 0f, true)]
        [InlineData(0f, 0f, 3.6f, 0f, false)]
        [InlineData(0f, 0f, 11.7f, 9.3f, false)]
        public void FirstStrikeHitsOnlyInReachInTheAimedConeWithLineOfSight(float aimX, float x, float z, float playerZ, bool hit)
        {
            var player = Loaded.Run();
            // In the last case the player stands at z 9.3 and the monster at 11.7. The 2.4 m gap
            // is within the first case's reach, but the wall at 10..11 blocks the line of sight,
            // so it misses.
            Game.Place(player, new Vector3(0, 0, playerZ));
            var monster = Game.SpawnMonster("small", new Vector3(x, 0, z));
            // The monster at x 1.6, z 0.8 is outside the cone when aiming along +z, and inside it
            // when aiming along +x.
            Game.Aim(aimX > 0 ? Vector3.right : Vector3.forward);
            Game.Press("primary");
            World.Step(0.5f);
            Assert.Equal(hit, monster.healthComponent.health < monster.healthComponent.fullHealth);
        }

        // A tap ends in the exit animation; a fresh press in the swing chains; at double attack speed a swing ends before a hold
        // counts as queued, so the still-held button chains it.
        [Theory]
        [InlineData("tap", 1f, "Taijutsu0,ComboExit0,Idle")]
        [InlineData("repress", 1f, "Taijutsu0,Taijutsu1,ComboExit1,Idle")]
        [InlineData("hold", 2f, "Taijutsu0,Taijutsu1,Taijutsu2,Idle")]
        public void ReleasingEndsTheComboAndHoldingOrPressingAgainChains(string input, float attackSpeed, string states)
        {
            var player = Loaded.Run();
            // Attack speed scales swing times, so the input windows below are divided by it; for
            // example, 0.2 s becomes 0.1 s at double speed.
            player.baseAttackSpeed = attackSpeed; player.RecalculateStats();
            var seen = new List<string>();
            try
            {
                if (input == "hold") Game.Hold("primary"); else Game.Press("primary");
                seen.AddRange(Play(player, 0.2f / attackSpeed));
                if (input == "repress") Game.Press("primary");
                // For a hold, the button stays down through the second swing. At double speed it
                // is released 0.35 s later, yet the third strike still chains.
                if (input == "hold") { seen.AddRange(Play(player, 0.7f / attackSpeed)); Game.Release("primary"); }
                seen.AddRange(Play(player, 1f));
            }
            finally { Game.Release("primary"); }
            // Merges repeats where one Play call's list ends on the state the next one starts
            // with, then drops leading Idle entries before comparing.
            var order = seen.Where((s, i) => i == 0 || seen[i - 1] != s).ToList();
            Assert.Equal(states, string.Join(",", order.SkipWhile(s => s == "Idle")));
        }
    }
}
