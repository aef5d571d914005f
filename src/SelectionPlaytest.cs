/*
 * Walks the survivor selection screen as a coroutine. It opens the Loadout tab, then clicks each
 * voice variant (0 then 1), hovers its tooltip and saves a screenshot per variant. It then opens
 * the Skills tab, takes another screenshot and logs the passive and portrait state. Fixed waits
 * between steps give the UI time to update. The local player's loadout is copied before the
 * variant clicks change it and is written back at the end.
 */
using RoR2;
using RoR2.UI;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TobiramaSenju
{
    // Selection screen walk-through with screenshots of both voice variants.
    public static class SelectionPlaytest
    {
        public static IEnumerator Run()
        {
            // Buttons are matched by any child text exactly equal to "Loadout"; if none is found
            // the click is skipped and the run continues anyway.
            Button loadout = UnityEngine.Object.FindObjectsOfType<Button>()
                .FirstOrDefault(x => x.GetComponentsInChildren<TMP_Text>().Any(t => t.text == "Loadout"));
            if (loadout) loadout.onClick.Invoke();
            yield return new WaitForSeconds(.5f);

            // Keep a copy of the local loadout to restore afterwards.
            NetworkUser user = UnityEngine.Object.FindObjectsOfType<NetworkUser>().First(x => x.isLocalPlayer);
            Loadout preserved = new Loadout(); user.networkLoadout.CopyLoadout(preserved);
            // The variant value picks the title token and also names the screenshot, giving
            // Selection-Voice-0.png and Selection-Voice-1.png.
            const uint eng = 0u;
            foreach (uint sound in new[] { eng, 1u })
            {
                string token = sound == eng ? "HENRY_TOBIRAMA_ENGLISH" : "HENRY_TOBIRAMA_JAPANESE";
                // Find the variant button through its tooltip.
                TooltipProvider tip = UnityEngine.Object.FindObjectsOfType<TooltipProvider>()
                    .FirstOrDefault(t => t.titleToken == token || t.titleText == Language.GetString(token));
                Button selection = tip ? tip.GetComponent<Button>() : null;
                if (selection) selection.onClick.Invoke();
                yield return new WaitForSeconds(.8f);
                // Show the tooltip for the screenshot.
                if (tip) ((IPointerEnterHandler)tip).OnPointerEnter(new PointerEventData(EventSystem.current) { position = new Vector2(450f, 350f) });
                yield return new WaitForSeconds(.2f);
                ScreenCapture.CaptureScreenshot(Path.Combine(Visual.Assets, "Selection-Voice-" + sound + ".png"));
                Kit.Log("SELECTION_VARIANT " + sound + " clicked=" + (selection != null)
                    + " title=" + (tip ? tip.titleText : "missing"));
                yield return new WaitForSeconds(.3f);
                // The exit event closes this tooltip so only the next variant's tooltip shows in
                // the next capture.
                if (tip) ((IPointerExitHandler)tip).OnPointerExit(new PointerEventData(EventSystem.current));
            }

            Button skills = UnityEngine.Object.FindObjectsOfType<Button>()
                .FirstOrDefault(x => x.GetComponentsInChildren<TMP_Text>().Any(t => t.text == "Skills"));
            if (skills) skills.onClick.Invoke();
            yield return new WaitForSeconds(.5f);
            ScreenCapture.CaptureScreenshot(Path.Combine(Visual.Assets, "Selection-Skills-RC.png"));
            // Logs whether the passive skill slot is enabled, whether any on-screen text contains
            // "Shinobi Landing", and the portrait texture width.
            Kit.Log("RC_SELECTION passive=" + Plugin.body.GetComponent<SkillLocator>().passiveSkill.enabled
                + " visiblePassive=" + UnityEngine.Object.FindObjectsOfType<TMP_Text>()
                    .Any(t => t.text.Contains("Shinobi Landing")) + " portrait=" + Plugin.body.GetComponent<CharacterBody>().portraitIcon.width);
            // Restore the saved loadout with the default skin.
            preserved.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex("HenryTobiramaBody"), 0u);
            user.networkLoadout.SetLoadout(preserved);
            // Component type names are matched as strings across each Visual's whole root
            // hierarchy, inactive objects included.
            foreach (Visual v in UnityEngine.Object.FindObjectsOfType<Visual>())
                Kit.Log("SELECTION_AUDIO_COMPONENTS " + string.Join(",", v.GetComponentInParent<Transform>().root.GetComponentsInChildren<Component>(true)
                    .Where(c => c && (c.GetType().Name == "AkEvent" || c.GetType().Name == "PlaySoundOnEvent"))
                    .Select(c => c.GetType().Name)));
        }
    }
}
