/*
 * Creates the character's skins in code and installs them on the model and on its survivor
 * display. Build makes one SkinDef per entry of four parallel arrays. Each skin gets a localized
 * name token, an icon loaded from a PNG under Visual.Assets, the model as root and the model's own
 * renderer infos. Build then puts the skins on the model's ModelSkinController. BuildDisplay
 * mirrors those skins onto the display, copying only name, token, icon and unlockable. Both
 * methods fill skinDefParams through reflection, and only when RoR2.SkinDefParams can be found.
 */
using System;
using System.IO;
using System.Reflection;
using R2API;
using RoR2;
using UnityEngine;

namespace TobiramaSenju
{
    public static class DefaultAppearance
    {
        public static void Build(GameObject model)
        {
            // The four arrays are parallel: index i of each one describes skin i. The loop runs
            // over keys.Length, so the other three must be at least as long or indexing throws.
            string[] keys = { "HENRY_TOBIRAMA_ENGLISH", "HENRY_TOBIRAMA_STORM" };
            string[] names = { "skin i paid a guy for", "Storm 4" };
            string[] files = { "Skin-Purchased.png", "Skin-Storm.png" };
            string[] ids = { "HenryTobiramaVoiceSkin0", "HenryTobiramaStormSkin" };
            SkinDef[] skins = new SkinDef[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = ids[i];
                skin.nameToken = keys[i];
                LanguageAPI.Add(skin.nameToken, names[i]);
                // The 2x2 size is only a starting size, because LoadImage resizes the texture to
                // the PNG's own dimensions. The sprite below therefore spans the whole image with
                // a centred pivot.
                Texture2D icon = new Texture2D(2, 2);
                ImageConversion.LoadImage(icon, File.ReadAllBytes(Path.Combine(Visual.Assets, "Icons",
                    files[i])));
                skin.icon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height),
                    new Vector2(0.5f, 0.5f));
                skin.rootObject = model;
                skin.baseSkins = Array.Empty<SkinDef>();
                // Shares the model's base renderer info array by reference, so this skin renders
                // with the materials the model already has. The model must carry a CharacterModel.
                skin.rendererInfos = model.GetComponent<CharacterModel>().baseRendererInfos;
                skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                skin.meshReplacements = Array.Empty<SkinDef.MeshReplacement>();
                skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                // The type and method are looked up by name at run time; when either is missing,
                // from is null and the skin is kept without skinDefParams. The step comes after
                // every array is assigned, so the skin passed in is fully filled.
                MethodInfo from = typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams")?.GetMethod(
                    "FromSkinDef", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (from != null)
                {
                    typeof(SkinDef).GetField("skinDefParams").SetValue(skin, from.Invoke(null, new object[] { skin }));
                }
                skins[i] = skin;
            }

            // Reuses an existing controller or adds one, and replaces its whole skin list.
            ModelSkinController controller = model.GetComponent<ModelSkinController>()
                ?? model.AddComponent<ModelSkinController>();
            controller.skins = skins;
        }

        /// <summary>
        /// Build must already have run on the body's model, or source is null and this throws.
        /// Display skins keep the body's order, so skin indices match between body and display.
        /// </summary>
        public static void BuildDisplay(GameObject display, GameObject body)
        {
            CharacterModel model = display.GetComponentInChildren<CharacterModel>(true);
            if (!model)
            {
                throw new InvalidOperationException("Survivor display is missing its CharacterModel.");
            }

            ModelSkinController source = body.GetComponentInChildren<ModelSkinController>(true);
            ModelSkinController target = model.gameObject.GetComponent<ModelSkinController>()
                ?? model.gameObject.AddComponent<ModelSkinController>();
            SkinDef[] skins = new SkinDef[source.skins.Length];
            for (int i = 0; i < skins.Length; i++)
            {
                SkinDef origin = source.skins[i];
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = origin.name;
                skin.nameToken = origin.nameToken;
                skin.icon = origin.icon;
                skin.unlockableDef = origin.unlockableDef;
                skin.rootObject = model.gameObject;
                skin.baseSkins = Array.Empty<SkinDef>();
                // With empty renderer infos, a display skin changes none of the display's
                // materials; it only carries the identity data copied above.
                skin.rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
                skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                skin.meshReplacements = Array.Empty<SkinDef.MeshReplacement>();
                skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                MethodInfo from = typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams")?.GetMethod(
                    "FromSkinDef", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (from != null)
                {
                    typeof(SkinDef).GetField("skinDefParams").SetValue(skin, from.Invoke(null, new object[] { skin }));
                }
                skins[i] = skin;
            }
            target.skins = skins;
        }
    }
}
