// Stand-in for RoR2.ContentManagement (content packs and their providers): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public partial class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        public void Add(T[] newItems) { if (newItems != null) foreach (var x in newItems) if (x != null && !items.Contains(x)) items.Add(x); }
        public void CopyFrom(NamedAssetCollection<T> src) { items.Clear(); items.AddRange(src.items); }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public partial class ContentPack
    {
        public string identifier { get; internal set; }
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public NamedAssetCollection<EquipmentDef> equipmentDefs = new NamedAssetCollection<EquipmentDef>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs); dest.projectilePrefabs.CopyFrom(src.projectilePrefabs); dest.networkedObjectPrefabs.CopyFrom(src.networkedObjectPrefabs);
            dest.skillDefs.CopyFrom(src.skillDefs); dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.itemDefs.CopyFrom(src.itemDefs); dest.equipmentDefs.CopyFrom(src.equipmentDefs); dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes); dest.effectDefs.CopyFrom(src.effectDefs);
        }
    }

    public partial class LoadStaticContentAsyncArgs { public void ReportProgress(float f) { } }
    public partial class GetContentPackAsyncArgs { public ContentPack output = new ContentPack(); public void ReportProgress(float f) { } }
    public partial class FinalizeAsyncArgs { public void ReportProgress(float f) { } }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public static partial class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;
        static readonly List<ContentPack> packs = new List<ContentPack>();
        public static bool loaded { get; private set; }

        // Runs an enumerator to its end, entering nested enumerators (and AsyncOperation-like yields are just skipped).
        internal static void RunToEnd(IEnumerator e)
        {
            // The game spreads these coroutines over many frames; this stub drives them to the end
            // inside one call, so LoadContent returns with every pack already built and
            // catalogued.
            var stack = new Stack<IEnumerator>(); stack.Push(e);
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) stack.Push(nested);
            }
        }

        // The game's content load: the vanilla pack first, then each provider's pack; then the catalogs.
        internal static void LoadContent()
        {
            if (loaded) return;
            loaded = true;
            var providers = new List<IContentPackProvider> { new VanillaContent() };
            collectContentPackProviders?.Invoke(p => { if (p != null) providers.Add(p); });
            foreach (var p in providers) RunToEnd(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (var p in providers)
            {
                var args = new GetContentPackAsyncArgs();
                RunToEnd(p.GenerateContentPackAsync(args));
                if (string.IsNullOrEmpty(args.output.identifier)) args.output.identifier = p.identifier;
                packs.Add(args.output);
            }
            foreach (var p in providers) RunToEnd(p.FinalizeAsync(new FinalizeAsyncArgs()));
            foreach (var pack in packs) { Catalogs.Add(pack); StandIn.Log.Write($"[Info   :       RoR2] Content pack {pack.identifier} loaded: {pack.bodyPrefabs.Count()} bodies, {pack.survivorDefs.Count()} survivors, {pack.skillDefs.Count()} skills, {pack.projectilePrefabs.Count()} projectiles, {pack.effectDefs.Count()} effects, {pack.entityStateTypes.Count()} entity states"); }
            Catalogs.Finish();
        }

        // The base game's content: the vanilla prefabs built in code.
        sealed class VanillaContent : IContentPackProvider
        {
            public string identifier => "RoR2.BaseContent";
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { args.ReportProgress(1); yield break; }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                var o = args.output; o.identifier = identifier;
                o.bodyPrefabs.Add(new[] { VanillaPrefabs.Get("Prefabs/CharacterBodies/CommandoBody"), VanillaPrefabs.Get("Prefabs/CharacterBodies/LemurianBody"), VanillaPrefabs.Get("Prefabs/CharacterBodies/GolemBody") });
                o.projectilePrefabs.Add(new[] { VanillaPrefabs.Get("Prefabs/Projectiles/CommandoGrenadeProjectile") });
                o.networkedObjectPrefabs.Add(new[] { VanillaPrefabs.Get("Prefabs/NetworkedObjects/SurvivorPod") });
                o.survivorDefs.Add(new[] { VanillaPrefabs.CommandoSurvivor });
                foreach (var b in o.bodyPrefabs)
                    foreach (var s in b.GetComponents<GenericSkill>()) if (s.skillFamily) { o.skillFamilies.Add(new[] { s.skillFamily }); o.skillDefs.Add(s.skillFamily.variants.Select(v => v.skillDef).ToArray()); }
                o.itemDefs.Add(RoR2Content.Items.all); o.equipmentDefs.Add(RoR2Content.Equipment.all);
                o.entityStateTypes.Add(new[] { typeof(EntityStates.GenericCharacterMain), typeof(EntityStates.GenericCharacterDeath), typeof(EntityStates.Idle) });
                args.ReportProgress(1); yield break;
            }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1); yield break; }
        }
    }
}
