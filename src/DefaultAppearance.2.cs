/*
 * Gives the model two skins, one for each voice language, that differ only in name, display token
 * and icon. They are installed on its ModelSkinController, which is added if absent. Both skins
 * reuse the model's base renderer infos and carry empty replacement and activation lists.
 */
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.EntityLogic;
using RoR2.Navigation;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    public static class DefaultAppearance
    {
        public static void Build(GameObject model)
        {
            var skins = new SkinDef[2];
            for (int i = 0; i < 2; i++)
            {
                var skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = "HenryTobiramaVoiceSkin" + i;
                skin.nameToken = i == 0 ? "HENRY_TOBIRAMA_ENGLISH" : "HENRY_TOBIRAMA_JAPANESE";
                LanguageAPI.Add(skin.nameToken, i == 0 ? "2nd Hokage - English Voice" : "2nd Hokage - Japanese Voice");
                // LoadImage resizes the 2x2 texture to the PNG's size, and the sprite covers the
                // whole loaded image with a centered pivot.
                var texture = new Texture2D(2, 2);
                ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(Visual.Assets, "Icons", i == 0 ? "Voice-EN.png" : "Voice-JP.png")));
                skin.icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
                skin.rootObject = model;
                skin.baseSkins = Array.Empty<SkinDef>();
                skin.rendererInfos = model.GetComponent<CharacterModel>().baseRendererInfos;
                skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                skin.meshReplacements = Array.Empty<SkinDef.MeshReplacement>();
                skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                // SkinDefParams is found by reflection. If that type or its FromSkinDef method is
                // missing, this step is skipped; otherwise the skin's skinDefParams field is
                // filled from the skin itself.
                var paramsType = typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams");
                var fromSkinDef = paramsType?.GetMethod("FromSkinDef",
                    BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (fromSkinDef != null) typeof(SkinDef).GetField("skinDefParams").SetValue(skin, fromSkinDef.Invoke(null, new object[] { skin }));
                skins[i] = skin;
            }
            var controller = model.GetComponent<ModelSkinController>() ?? model.AddComponent<ModelSkinController>();
            controller.skins = skins;
        }
    }
}
