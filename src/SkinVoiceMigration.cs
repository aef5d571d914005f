/*
 * Converts an older saved Tobirama loadout, where the skin index also encoded the voice language,
 * into a base skin plus a choice on the Voices skill slot. Install hooks local user sign-in, and
 * each sign-in calls Migrate. Migrate reads the raw profile XML through RawProfile because it
 * needs the stored skin index exactly as written. It skips profiles with no Tobirama block or with
 * a Voices entry already present; otherwise it rewrites the profile loadout and appends a line to
 * a text file in the config folder. Exceptions are logged rather than passed back to the sign-in
 * event.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using RoR2;

namespace TobiramaSenju
{
    // Migration of pre-0.25.0 saves: the "Japanese" choice used to be a skin,
    // so those players stored it in the skin index. Move it onto the Voices
    // loadout slot and keep the matching base skin.
    public static class SkinVoiceMigration
    {
        const string BodyName = "GarvedexTobiramaBody";

        static string ListFile { get { return Path.Combine(Paths.ConfigPath, "Tellanix.Tobirama.SkinVoiceMigrated.txt"); } }

        public static void Install()
        {
            // Exceptions from Migrate are caught here, so a failed conversion only logs an error
            // and does not escape into the sign-in event.
            LocalUserManager.onUserSignIn += delegate (LocalUser u)
            {
                try { Migrate(u != null ? u.userProfile : null); }
                catch (Exception e) { Plugin.instance.Log.LogError("TOBIRAMA_SKINVOICE_MIGRATION " + e); }
            };
        }

        // Reads the saved profile XML straight from the game's cloud storage
        // through reflection, so the raw stored skin index can be inspected.
        static string RawProfile(UserProfile profile)
        {
            try
            {
                // The member is looked up first as a field and then as a property, public or not,
                // so either form of cloudStorage works; the next line reads it as a static value
                // with a null target.
                var reflected = (MemberInfo)typeof(RoR2Application).GetField("cloudStorage", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
                              ?? typeof(RoR2Application).GetProperty("cloudStorage", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                var storage = reflected is FieldInfo f ? f.GetValue(null) : reflected is PropertyInfo p ? p.GetValue(null, null) : null;
                if (storage == null) return null;
                // UPath is found by name, first in the storage object's own assembly and then by
                // assembly-qualified name, so no compile-time reference to Zio is needed.
                var upathType = storage.GetType().Assembly.GetType("Zio.UPath") ?? Type.GetType("Zio.UPath, Zio");
                if (upathType == null) return null;
                var path = Activator.CreateInstance(upathType, "/UserProfiles/" + profile.fileName + ".xml");
                // The four-argument OpenFile overload is chosen explicitly; FileShare.ReadWrite
                // lets the file be read while another handle may have it open for writing.
                var open = storage.GetType().GetMethod("OpenFile", new[] { upathType, typeof(FileMode), typeof(FileAccess), typeof(FileShare) });
                if (open == null) return null;
                using (var stream = (Stream)open.Invoke(storage, new object[] { path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite }))
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
            catch (Exception e)
            {
                // Any reflection or I/O failure ends here and returns null, which Migrate treats
                // as a reason to try again on the next sign-in.
                Plugin.instance.Log.LogWarning("TOBIRAMA_SKINVOICE_MIGRATION raw profile read failed: " + e.Message);
                return null;
            }
        }

        public static void Migrate(UserProfile profile)
        {
            if (profile == null || string.IsNullOrEmpty(profile.fileName)) return;
            var index = BodyCatalog.FindBodyIndex(BodyName);
            int slot = VoiceLoadout.SlotIndex(index);
            // Both the body and its Voices slot must exist; a negative slot is treated as no
            // Voices slot, and the migration is skipped.
            if (index == BodyIndex.None || slot < 0) return; // no voice slot
            string xml = RawProfile(profile);
            if (xml == null)
            {
                Plugin.instance.Log.LogWarning("TOBIRAMA_SKINVOICE_MIGRATION profile=" + profile.fileName
                    + " save not readable; retry next sign-in");
                return;
            }
            // Singleline lets the lazy group span line breaks, and the lazy match stops at the
            // first closing BodyLoadout tag, so the group holds only this body's block.
            var body = Regex.Match(xml, "<BodyLoadout bodyName=\"" + BodyName + "\">(.*?)</BodyLoadout>", RegexOptions.Singleline);
            string status;
            if (!body.Success)
            {
                status = "no saved Tobirama loadout (defaults)";
            }
            else if (body.Groups[1].Value.Contains("skillFamily=\"GarvedexTobiramaBodyVoiceLoadoutFamily\""))
            {
                status = "already has a Voices choice (0.25.0+ save)";
            }
            else
            {
                var old = Regex.Match(body.Groups[1].Value, "<Skin>(\\d+)</Skin>");
                // A block without a Skin element counts as skin 0.
                int skin = old.Success ? int.Parse(old.Groups[1].Value) : 0;
                // 0/1 = default skin, 2+ = other skin; odd indices were the Japanese variants
                uint newSkin = (uint)(skin >= 2 ? 1 : 0);
                bool japanese = skin % 2 == 1;
                uint variant = (uint)(japanese ? VoiceLoadout.Lang.Japanese : VoiceLoadout.Lang.English);

                var loadout = new Loadout();
                // The change is made on a copy of the current loadout and written back in one
                // SetLoadout call; before keeps the skin index the game loaded, only for the log
                // line.
                profile.CopyLoadout(loadout);
                uint before = loadout.bodyLoadoutManager.GetSkinIndex(index);
                loadout.bodyLoadoutManager.SetSkinIndex(index, newSkin);
                loadout.bodyLoadoutManager.SetSkillVariant(index, slot, variant);
                profile.SetLoadout(loadout);
                status = "oldSkin=" + skin + " (loaded as " + before + ") -> skin " + newSkin
                       + " + Voices " + (japanese ? "Japanese" : "English");
                // The record file is append-only and write errors are ignored, so a failed write
                // never undoes the loadout change already set above.
                try { File.AppendAllText(ListFile, profile.fileName + " " + DateTime.Now.ToString("s") + " " + status + Environment.NewLine); }
                catch { }
            }
            Plugin.instance.Log.LogInfo("TOBIRAMA_SKINVOICE_MIGRATION profile=" + profile.fileName + " " + status);
        }
    }
}
