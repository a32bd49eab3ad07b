/*
 * Stand-in for the game assembly (RoR2): content loading and the catalogs it fills. Holds only what
 * the mod and the example host call. ContentManager.LoadContentPacks collects the providers, runs
 * each one's three steps to the end, builds the catalogs from the packs they produced, then fires
 * RoR2Application.onLoad.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    /// <summary>One kind of asset in a content pack, in the order it was added.</summary>
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        public int Count => items.Count;
        public T this[int i] => items[i];
        public void Add(T[] assets) { items.AddRange(assets); }
        internal void CopyFrom(NamedAssetCollection<T> src) { items.Clear(); items.AddRange(src.items); }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>Everything one provider adds to the game.</summary>
    public class ContentPack
    {
        public string identifier { get; internal set; }
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        /// <summary>Makes dest hold exactly what src holds.</summary>
        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.networkedObjectPrefabs.CopyFrom(src.networkedObjectPrefabs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.effectDefs.CopyFrom(src.effectDefs);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
        }
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    /// <summary>Common part of the three step arguments: the step's reported progress, 0 to 1.</summary>
    public class ContentLoadStepArgs
    {
        internal float progress;
        public void ReportProgress(float progress) { this.progress = progress; }
    }
    public class LoadStaticContentAsyncArgs : ContentLoadStepArgs { }
    public class GetContentPackAsyncArgs : ContentLoadStepArgs
    {
        /// <summary>The pack the provider fills; the game keeps it as the provider's content.</summary>
        public ContentPack output = new ContentPack();
    }
    public class FinalizeAsyncArgs : ContentLoadStepArgs { }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        static readonly List<ContentPack> loaded = new List<ContentPack>();
        /// <summary>The packs made by the last load, the game's own first.</summary>
        public static IReadOnlyList<ContentPack> allLoadedContentPacks => loaded;

        /// <summary>
        /// The game's content loading, run once by the host at startup: the game's own provider
        /// and every collected one go through LoadStaticContentAsync, GenerateContentPackAsync and
        /// FinalizeAsync in turn, each run to its end; then the catalogs are built and
        /// RoR2Application.onLoad fires.
        /// </summary>
        public static void LoadContentPacks()
        {
            var providers = new List<IContentPackProvider> { new StockContent() };
            collectContentPackProviders?.Invoke(p => { if (p != null && !providers.Any(q => q.identifier == p.identifier)) providers.Add(p); });
            foreach (var p in providers) Drain(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            loaded.Clear();
            foreach (var p in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Drain(p.GenerateContentPackAsync(args));
                if (args.output.identifier == null) args.output.identifier = p.identifier;
                loaded.Add(args.output);
            }
            foreach (var p in providers) Drain(p.FinalizeAsync(new FinalizeAsyncArgs()));
            BodyCatalog.Init(loaded.SelectMany(c => c.bodyPrefabs));
            SurvivorCatalog.Init(loaded.SelectMany(c => c.survivorDefs));
            SkillCatalog.Init(loaded.SelectMany(c => c.skillDefs), loaded.SelectMany(c => c.skillFamilies));
            BuffCatalog.Init(loaded.SelectMany(c => c.buffDefs));
            EffectCatalog.Init(loaded.SelectMany(c => c.effectDefs));
            EntityStateCatalog.Init(loaded.SelectMany(c => c.entityStateTypes));
            RoR2Application.onLoad?.Invoke();
        }

        /// <summary>Runs a step to its end, stepping into any enumerator it yields.</summary>
        static void Drain(IEnumerator step)
        {
            while (step != null && step.MoveNext())
                if (step.Current is IEnumerator inner) Drain(inner);
        }
    }
}

namespace RoR2
{
    public static class RoR2Application
    {
        /// <summary>Fired once content loading has filled the catalogs.</summary>
        public static Action onLoad;
    }

    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        static GameObject[] prefabs = new GameObject[0];
        public static IReadOnlyList<GameObject> allBodyPrefabs => prefabs;
        internal static void Init(IEnumerable<GameObject> bodies) { prefabs = bodies.Where(b => b).ToArray(); }

        /// <summary>The prefab itself, or a copy of it, whose name is the prefab's plus "(Clone)".</summary>
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            if (!bodyObject) return BodyIndex.None;
            int i = Array.IndexOf(prefabs, bodyObject);
            return i >= 0 ? (BodyIndex)i : FindBodyIndex(bodyObject.name.Replace("(Clone)", ""));
        }
        public static BodyIndex FindBodyIndex(string bodyName) =>
            (BodyIndex)Array.FindIndex(prefabs, b => b.name == bodyName);
        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) =>
            bodyIndex >= 0 && (int)bodyIndex < prefabs.Length ? prefabs[(int)bodyIndex] : null;
    }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] defs = new SurvivorDef[0];
        public static IReadOnlyList<SurvivorDef> allSurvivorDefs => defs;
        internal static void Init(IEnumerable<SurvivorDef> survivors) { defs = survivors.Where(s => s).ToArray(); }
        public static SurvivorDef FindSurvivorDefFromBody(GameObject bodyPrefab) =>
            bodyPrefab ? defs.FirstOrDefault(s => s.bodyPrefab == bodyPrefab) : null;
    }

    public static class SkillCatalog
    {
        static SkillDef[] skills = new SkillDef[0];
        static SkillFamily[] families = new SkillFamily[0];
        public static IReadOnlyList<SkillDef> allSkillDefs => skills;
        public static IReadOnlyList<SkillFamily> allSkillFamilies => families;
        internal static void Init(IEnumerable<SkillDef> s, IEnumerable<SkillFamily> f) { skills = s.Where(x => x).ToArray(); families = f.Where(x => x).ToArray(); }
    }

    /// <summary>Gives each registered buff its index, which the buff counts on bodies are kept by.</summary>
    public static class BuffCatalog
    {
        static BuffDef[] buffs = new BuffDef[0];
        public static int buffCount => buffs.Length;
        internal static void Init(IEnumerable<BuffDef> b)
        {
            buffs = b.Where(x => x).ToArray();
            for (int i = 0; i < buffs.Length; i++) buffs[i].buffIndex = (BuffIndex)i;
        }
        public static BuffDef GetBuffDef(BuffIndex buffIndex) =>
            buffIndex >= 0 && (int)buffIndex < buffs.Length ? buffs[(int)buffIndex] : null;
    }

    public static class EffectCatalog
    {
        static EffectDef[] effects = new EffectDef[0];
        public static IReadOnlyList<EffectDef> allEffectDefs => effects;
        internal static void Init(IEnumerable<EffectDef> e) { effects = e.Where(x => x != null).ToArray(); }
    }

    /// <summary>The entity state types the packs declare, so a state type can be told by index.</summary>
    public static class EntityStateCatalog
    {
        static Type[] types = new Type[0];
        public static IReadOnlyList<Type> stateTypes => types;
        internal static void Init(IEnumerable<Type> t) { types = t.Where(x => x != null).Distinct().ToArray(); }
    }
}
