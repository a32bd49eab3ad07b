/*
 * Stand-in for the R2API library's assemblies (prefab, language, sound and the network
 * compatibility attribute); it holds only what the mod calls. RecalculateStatsAPI lives in
 * R2API.RecalculateStats.cs. Clones made here are inert prefabs: they sit under one inactive holder,
 * so no message reaches them until they are instantiated.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        static GameObject holder;

        /// <summary>
        /// Copies a prefab under the inactive holder, so the copy is a new prefab that runs no Awake
        /// or Update; instantiating it later gives a live object. The stand-in's networking is one
        /// host process, so registerNetwork needs no work.
        /// </summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder) { holder = new GameObject("PrefabAPI clones"); holder.SetActive(false); }
            var clone = UnityEngine.Object.Instantiate(g, holder.transform);
            clone.name = nameToSet;
            return clone;
        }
    }

    public static class LanguageAPI
    {
        /// <summary>Token to text, as the game's language tables would hold them.</summary>
        internal static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        public static void Add(string key, string value) { Tokens[key] = value; }
    }

    public static class SoundAPI
    {
        public static class SoundBanks
        {
            /// <summary>The banks handed over, kept as the sound engine would load them.</summary>
            internal static readonly List<byte[]> Banks = new List<byte[]>();
            public static void Add(byte[] bank) { Banks.Add(bank); }
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { EveryoneNeedSameModVersion }

    /// <summary>Tells multiplayer peers what they need; a single host process only keeps it.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness)
        {
            CompatibilityLevel = compatibility; VersionStrictness = versionStrictness;
        }
    }
}
