/*
 * The voice choice: a loadout row on the body with a Japanese and an English variant, as the
 * character select shows it. Register builds the row's two definitions and its family, hangs them
 * on a GenericSkill of the body (no input ever executes it) and hands them to the content lists.
 * Get reads the chosen language back from a spawned body, or from a profile's loadout in the lobby.
 */
using System;
using System.Reflection;
using R2API;
using RoR2;
using RoR2.Skills;
using EntityStates;
using UnityEngine;

namespace MadaraMod
{
    public static class VoiceLoadout
    {
        public enum Lang { Japanese, English }

        static SkillFamily family;
        static SkillDef english;

        /// <summary>
        /// Adds the voice row to the body prefab. The variants are ordered as Lang, so the loadout's
        /// variant index is the language.
        /// </summary>
        public static void Register(GameObject body, string tokenPrefix, Sprite jpIcon, Sprite enIcon,
            Action<SkillFamily> addFamily, Action<SkillDef> addSkill)
        {
            var jp = Variant(tokenPrefix, "jp", "Voice: Japanese", "Madara speaks Japanese.", jpIcon);
            english = Variant(tokenPrefix, "en", "Voice: English", "Madara speaks English.", enIcon);
            family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "MadaraFamilyVoice";
            family.variants = new[]
            {
                new SkillFamily.Variant { skillDef = jp, viewableNode = new ViewablesCatalog.Node(jp.skillName, false, null) },
                new SkillFamily.Variant { skillDef = english, viewableNode = new ViewablesCatalog.Node(english.skillName, false, null) },
            };
            var slot = body.AddComponent<GenericSkill>();
            slot.skillName = "MadaraVoice";
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(slot, family);
            addFamily(family);
            addSkill(jp);
            addSkill(english);
        }

        /// <summary>The language of a spawned body: its voice slot's definition, Japanese by default.</summary>
        public static Lang Get(CharacterBody body)
        {
            if (body && family)
                foreach (var s in body.GetComponents<GenericSkill>())
                    if (s.skillFamily == family) return s.skillDef == english ? Lang.English : Lang.Japanese;
            return Lang.Japanese;
        }

        /// <summary>The language a profile's loadout holds for the body, read through the voice slot's index.</summary>
        public static Lang Get(Loadout loadout, BodyIndex body)
        {
            var prefab = BodyCatalog.GetBodyPrefab(body);
            if (loadout == null || !prefab || !family) return Lang.Japanese;
            var slots = prefab.GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
                if (slots[i].skillFamily == family)
                    return loadout.bodyLoadoutManager.GetSkillVariant(body, i) == 1 ? Lang.English : Lang.Japanese;
            return Lang.Japanese;
        }

        /// <summary>For prefix "MADARA" and key "en": name "Madara_voice_en", token "MADARA_VOICE_EN".</summary>
        static SkillDef Variant(string tokenPrefix, string key, string title, string description, Sprite icon)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = "Madara_voice_" + key;
            def.skillNameToken = tokenPrefix + "_VOICE_" + key.ToUpperInvariant();
            def.skillDescriptionToken = def.skillNameToken + "_DESC";
            def.icon = icon;
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            def.activationStateMachineName = "Weapon";
            LanguageAPI.Add(def.skillNameToken, title);
            LanguageAPI.Add(def.skillDescriptionToken, description);
            return def;
        }
    }
}
