/*
 * Drives a loaded run through skill presses, direct audio sends, survivor picks and profile
 * sign-ins, then checks the sound events the mod posted. Those events are read back from the
 * shared Loaded.Lines log, keeping the lines that start with SOUND. Each step advances time with
 * World.Step, because cues only post once the world has stepped. Clear empties the log between
 * phases, so each assertion sees only what came after it. Tests that set the Voices slot to
 * variant 0 put it back to 1 in finally, so later tests start with English.
 */
using System.IO;
using System.Linq;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;
using Zio;

namespace TobiramaSenju.Tests
{
    /// <summary>J13 audio cues and voice lines, J14 the Voices slot, J15 the selection voice, J16 the old-save migration.</summary>
    public class AudioVoiceTests
    {
        const string Tobi = "GarvedexTobiramaBody";
        static BodyIndex Body => BodyCatalog.FindBodyIndex(Tobi);
        /// <summary>
        /// Index of the Voices skill slot on this body. Variant 0 is Japanese and variant 1
        /// English, as the tests below set and check.
        /// </summary>
        static int VoiceSlot => VoiceLoadout.SlotIndex(Body);
        /// <summary>
        /// Locks because the log list is shared. It strips the six-character "SOUND " prefix, so
        /// the results are bare event names.
        /// </summary>
        static string[] Sounds() { lock (Loaded.Lines) return Loaded.Lines.Where(l => l.StartsWith("SOUND ")).Select(l => l.Substring(6)).ToArray(); }
        static void Clear() { lock (Loaded.Lines) Loaded.Lines.Clear(); }
        /// <summary>
        /// Each press is followed by wait seconds of world time, so the skill's delayed cues have
        /// time to post before anything is read.
        /// </summary>
        static void Press(string button, float wait) { Game.Press(button); World.Step(wait); }

        [Fact]
        public void EachSkillPostsItsCuesAndEnglishVoiceLinesForTheLocalPlayer()
        {
            var p = Loaded.Run();
            // A small monster 1.5 m ahead gives the primary something to strike, so cues that only
            // post on a hit can appear.
            Game.SpawnMonster("small", new Vector3(0, 0, 1.5f));
            Press("primary", 1f);
            Press("secondary", 1f);
            Press("utility", 1f);
            Press("special", 2f);
            Game.Aim(new Vector3(0, -0.5f, -1));
            Press("extra1", 0.5f);
            Assert.Equal(VoiceLoadout.Lang.English, VoiceLoadout.Get(p));
            Assert.Contains(Sounds(), s => s.StartsWith("Play_TBH10_"));
            // Except keeps only the expected cues that never posted. An empty result means every
            // listed cue appeared at least once; order and repeats are not checked.
            Assert.Empty(new[] { "Play_TBM04_swing1", "Play_TBF01_prep_local", "Play_TBF01_en_water_local", "Play_treeBot_m2_launch", "Play_treeBot_m2_impact", "Play_TBF01_whoosh_local",
                "Play_huntress_shift_start", "Play_TBF01_en_raijin_local", "Play_TBF01_en_tags_local", "Play_lemurianBruiser_m1_explode", "Play_TBS0161_clone_smoke" }.Except(Sounds()));
        }

        [Fact]
        public void TheJapaneseVariantChosenInTheLoadoutVoicesTheSkills()
        {
            // This first run only gives SetVariant a loadout to change. The run started after the
            // change is the one expected to speak Japanese.
            Loaded.Run();
            Game.SetVariant(VoiceSlot, 0);
            try
            {
                var p = Loaded.Run();
                Assert.Equal(VoiceLoadout.Lang.Japanese, VoiceLoadout.Get(p));
                Press("secondary", 1f);
                Press("utility", 1f);
                Assert.Contains("Play_TBF01_jp_water_local", Sounds());
                Assert.Contains("Play_TBF01_jp_raijin_local", Sounds());
                // Any event containing _en_ would mean an English line was spoken despite the
                // Japanese choice.
                Assert.DoesNotContain(Sounds(), s => s.Contains("_en_"));
            }
            finally { Game.SetVariant(VoiceSlot, 1); }
        }

        [Fact]
        public void RaijinSpeaksOncePerLineACancelDropsPendingSpeechAndOnlyTheLocalPlayerGetsLocalEvents()
        {
            var p = Loaded.Run();
            // Two sends of cue 3 in the same frame. The shared shift sound plays twice, but the
            // voice line is posted only once.
            TobiAudio.Send(p, 3); TobiAudio.Send(p, 3);
            World.Step(0.2f);
            Assert.Equal(2, Sounds().Count(s => s == "Play_huntress_shift_start"));
            Assert.Single(Sounds(), "Play_TBF01_en_raijin_local");
            // After 3 s the line may be spoken again, so one more send raises its count to two.
            World.Step(3f);
            TobiAudio.Send(p, 3);
            World.Step(0.2f);
            Assert.Equal(2, Sounds().Count(s => s == "Play_TBF01_en_raijin_local"));
            Clear();
            // Cue 0 followed at once by cue 7: within 0.5 s only the prep sound from cue 0 is
            // posted and no speech follows it.
            TobiAudio.Send(p, 0); TobiAudio.Send(p, 7);
            World.Step(0.5f);
            Assert.Equal(new[] { "Play_TBF01_prep_local" }, Sounds());
            var lemurian = Game.SpawnMonster("small", new Vector3(0, 0, 5));
            Clear();
            // A cue sent for a monster posts the plain event without the _local suffix.
            TobiAudio.Send(lemurian, 2);
            World.Step(0.2f);
            Assert.Equal(new[] { "Play_TBF01_whoosh" }, Sounds());
        }

        [Fact]
        public void PickingTheSurvivorPlaysTheSelectionLineOnceInTheChosenLanguageAndAQuickSwitchAwayStaysSilent()
        {
            Loaded.Run();
            // The run is ended so the picks below happen outside a run, on character select.
            Game.EndRun();
            try
            {
                Game.SelectBody("CommandoBody"); World.Step(0.5f); Clear();
                // Picking and leaving 0.1 s later stays silent, and so does a full pick held 0.5
                // s. With the later checks, this shows the selection line comes between 0.1 and
                // 0.5 s after the pick.
                Game.SelectBody(Tobi); World.Step(0.1f);
                Game.SelectBody("CommandoBody"); World.Step(0.5f);
                Assert.Empty(Sounds());
                // Held for 2 s, the pick plays the line exactly once.
                Game.SelectBody(Tobi); World.Step(2f);
                Assert.Equal(new[] { "Play_TBI01_en_selection_local" }, Sounds());
                // With the Voices slot at 0, the next pick plays the Japanese line instead.
                Game.SetVariant(VoiceSlot, 0); Clear();
                Game.SelectBody("CommandoBody"); World.Step(0.1f);
                Game.SelectBody(Tobi); World.Step(0.5f);
                Assert.Equal(new[] { "Play_TBI01_jp_selection_local" }, Sounds());
            }
            finally { Game.SelectBody(Tobi); Game.SetVariant(VoiceSlot, 1); }
        }

        // An old save kept the Japanese choice in odd skin indices (0/1 default, 2/3 the other skin).
        [Theory]
        [InlineData("<BodyLoadout bodyName=\"GarvedexTobiramaBody\"><Skin>3</Skin></BodyLoadout>", "oldSkin=3 (loaded as 0) -> skin 1 + Voices Japanese", 1, 0, true)]
        [InlineData("<BodyLoadout bodyName=\"GarvedexTobiramaBody\"><Skin>2</Skin></BodyLoadout>", "oldSkin=2 (loaded as 0) -> skin 1 + Voices English", 1, 1, true)]
        [InlineData("<BodyLoadout bodyName=\"GarvedexTobiramaBody\"><Skin>1</Skin></BodyLoadout>", "oldSkin=1 (loaded as 1) -> skin 0 + Voices Japanese", 0, 0, true)]
        [InlineData("<BodyLoadout bodyName=\"GarvedexTobiramaBody\"><Skin>1</Skin><SkillPreference skillFamily=\"GarvedexTobiramaBodyVoiceLoadoutFamily\" variantName=\"GarvedexTobiramaBodyVoiceEnglish\" /></BodyLoadout>",
            "already has a Voices choice", 1, 1, false)]
        [InlineData("<BodyLoadout bodyName=\"CommandoBody\"><Skin>0</Skin></BodyLoadout>", "no saved Tobirama loadout", 0, 1, false)]
        public void SignInMigratesAnOldSaveOnceAndLeavesOthersAlone(string bodyLoadout, string status, int skin, int voice, bool recorded)
        {
            Loaded.Run();
            // A random eight-character profile name keeps this case's profile file and record
            // lines apart from other cases. The record file sits in the config folder and outlives
            // sign-outs.
            string name = "Old" + System.Guid.NewGuid().ToString("N").Substring(0, 8), record = Path.Combine(BepInEx.Paths.ConfigPath, "Tellanix.Tobirama.SkinVoiceMigrated.txt");
            // Counts only the record lines for this profile, which start with its name and a
            // space.
            int Records() => File.Exists(record) ? File.ReadAllLines(record).Count(l => l.StartsWith(name + " ")) : 0;
            var fs = RoR2Application.cloudStorage;
            fs.CreateDirectory(new UPath("/UserProfiles"));
            // Writes a minimal profile into cloud storage that holds only the given body loadout,
            // so that sign-in loads it like an old save.
            fs.WriteAllText(new UPath("/UserProfiles/" + name + ".xml"), "<UserProfile><name>" + name + "</name><Loadout><BodyLoadouts>" + bodyLoadout + "</BodyLoadouts></Loadout></UserProfile>");
            try
            {
                // Two sign-ins: the first may migrate, and the second must find the Voices choice
                // in place and change nothing.
                for (int signIn = 0; signIn < 2; signIn++)
                {
                    Clear();
                    var user = Game.SignIn(name);
                    World.Step(0.1f);
                    // A case that migrated reports "already has a Voices choice" on its second
                    // sign-in. Cases that never migrate log the same status both times.
                    Assert.True(Loaded.Logged("TOBIRAMA_SKINVOICE_MIGRATION profile=" + name + " " + (signIn == 1 && recorded ? "already has a Voices choice" : status)));
                    var l = new Loadout(); user.userProfile.CopyLoadout(l);
                    Assert.Equal((uint)skin, l.bodyLoadoutManager.GetSkinIndex(Body));
                    Assert.Equal((uint)voice, l.bodyLoadoutManager.GetSkillVariant(Body, VoiceSlot));
                    // The record is written once, on the first migration, so the count is still 1
                    // on the second pass.
                    Assert.Equal(recorded ? 1 : 0, Records());
                    Game.SignOut(name);
                }
            }
            finally { Game.SignOut(name); }
        }
    }
}
