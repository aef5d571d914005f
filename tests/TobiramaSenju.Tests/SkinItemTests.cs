/*
 * Checks the survivor's two skins on both the lobby mannequin and the in-run body, and that items
 * give their stats without showing any display on the survivor. AssertShows finds the StormFollow
 * and ModelSkinController under a root, including inactive children, and ties part visibility and
 * the skin index to the chosen skin. The item test first puts back the original rule set to show
 * the survivor clears it again. It then compares the survivor with a monster given the same items
 * and equipment.
 */
using System.Linq;
using RoR2;
using RoR2.SurvivorMannequins;
using StandIn;
using UnityEngine;
using Xunit;

namespace TobiramaSenju.Tests
{
    /// <summary>J17 the default and Storm skins (body and lobby display) and J18 item displays kept off the survivor's model.</summary>
    public class SkinItemTests
    {
        static void AssertShows(Transform root, int skin)
        {
            var storm = root.GetComponentInChildren<StormFollow>(true);
            Assert.Equal(skin, storm.shown);
            // Storm parts must be active only for skin 1, and purchased parts only for skin 0.
            Assert.All(storm.stormParts, g => Assert.Equal(skin == 1, g.activeInHierarchy));
            Assert.All(storm.purchasedParts, g => Assert.Equal(skin == 0, g.activeInHierarchy));
            var skins = root.GetComponentInChildren<ModelSkinController>(true);
            Assert.Equal(skin, skins.currentSkinIndex);
            // The controller must hold exactly two skins, each with an icon.
            Assert.Equal(2, skins.skins.Length);
            Assert.All(skins.skins, s => Assert.NotNull(s.icon));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void TheChosenSkinShowsItsModelOnTheLobbyDisplayAndOnTheBody(int skin)
        {
            Loaded.Run();
            // The run is ended so a body and skin can be picked in the lobby.
            Game.EndRun();
            Game.SelectBody("GarvedexTobiramaBody");
            Game.SetSkin(skin);
            World.Step(0.3f);
            // Only the mannequin slot of the local network user is checked.
            var slot = Object.FindObjectsOfType<SurvivorMannequinSlotController>().Single(s => s.networkUser == Game.User.currentNetworkUser);
            AssertShows(slot.mannequinInstanceTransform, skin);
            Game.StartRun();
            World.Step(0.3f);
            AssertShows(Game.Player.modelLocator.modelTransform, skin);
        }

        [Fact]
        public void ItemsCountButShowNoDisplayOnTheSurvivorWhileAMonsterShowsThem()
        {
            var p = Loaded.Run();
            var model = p.modelLocator.modelTransform.GetComponent<CharacterModel>();
            var hidden = model.GetComponent<TobiItemDisplays>();
            // A rule set put back on the model (as anything reassigning it would) is cleared again and its display swept.
            model.itemDisplayRuleSet = hidden.originalRules;
            Game.Give(p, "Hoof");
            World.Step(0.2f);
            // Within 0.2 s of the new item, the rule set is null again and no display is left on
            // the model.
            Assert.Null(model.itemDisplayRuleSet);
            Assert.Empty(model.GetComponentsInChildren<ItemDisplay>());

            var lemurian = Game.SpawnMonster("small", new Vector3(0, 0, 5));
            float speed = p.attackSpeed;
            foreach (var b in new[] { p, lemurian }) { Game.Give(b, "Syringe", 2); b.inventory.SetEquipmentIndex(RoR2Content.Equipment.Fruit.equipmentIndex); }
            World.Step(0.5f);
            Assert.Equal(2, p.inventory.GetItemCount(RoR2Content.Items.Syringe));
            // The syringes still take effect: attack speed rises even though nothing is shown.
            Assert.True(p.attackSpeed > speed);
            // Including inactive children ensures no display exists on the survivor, not merely
            // that none is hidden.
            Assert.Empty(p.modelLocator.modelTransform.GetComponentsInChildren<ItemDisplay>(true));
            var shown = lemurian.modelLocator.modelTransform.GetComponentsInChildren<ItemDisplay>();
            Assert.Contains(shown, d => d.itemIndex == RoR2Content.Items.Syringe.itemIndex);
            Assert.Contains(shown, d => d.equipmentIndex == RoR2Content.Equipment.Fruit.equipmentIndex);
        }
    }
}
