/*
 * Hooks two points in the game. Before a local user's profile bindings reach Rewired, Check
 * repairs the keyboard binds of the two extra skill actions and, once per profile per session,
 * restores the remembered keys or assigns X and C. After any bindings change, Remember repairs
 * them again and writes the current keys to one config entry per profile. Remember only acts on
 * profiles Check has already handled. Both paths share a static cache from key code to the element
 * id Rewired creates, which Repair, Unchosen and Assign compare against. The stored value has the
 * form key[:mods],key[:mods], where mods is the integer of the modifier flags.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Rewired;
using RoR2;
using UnityEngine;

namespace MadaraMod
{
    // Gives the two extra skill slots their X and C default binds, repairs binds whose
    // element is not the one Rewired makes for the key shown, and remembers each
    // profile's choice in the config so it can be restored if the profile loses it.
    // Other actions' binds are never changed.
    public static class Inputs
    {
        /// <summary>
        /// Profile file names seen by Check this session; only the first Check of a profile
        /// restores or defaults keys, and Remember ignores names that are not in this set.
        /// </summary>
        private static readonly HashSet<string> checkedProfiles = new HashSet<string>();
        /// <summary>
        /// Maps a key code, as an int, to the element id Rewired creates for it; -1 is cached when
        /// no element was found.
        /// </summary>
        private static readonly Dictionary<int, int> expectedId = new Dictionary<int, int>();
        private const string Section = "Extra skill keys (managed automatically)";

        private static void Log(string text)
        {
            Plugin.Log.LogInfo("MADARA_KEYS " + text);
        }

        public static void Install()
        {
            // Before the profile's bindings are applied to the Rewired player.
            On.RoR2.LocalUser.ApplyUserProfileBindingsToRewiredPlayer += (orig, self) =>
            {
                try { Check(self.userProfile); }
                catch (Exception e) { Plugin.Log.LogWarning("MADARA_KEYS check skipped: " + e); }
                orig(self);
            };
            // After bindings change.
            InputBindingDisplayController.onBindingsChanged += () =>
            {
                try
                {
                    foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) Remember(user.userProfile);
                }
                catch (Exception e) { Plugin.Log.LogWarning("MADARA_KEYS remember skipped: " + e); }
            };
        }

        private static int[] Slots
        {
            get
            {
                // Index 0 is the first extra skill and index 1 the second; Check and Remember rely
                // on this order for slots[i] and for the comma order of the stored value.
                return new[] { ExtraSkillSlots.RewiredAction.FirstExtraSkill.ActionId,
                               ExtraSkillSlots.RewiredAction.SecondExtraSkill.ActionId };
            }
        }

        private static List<ActionElementMap> Bindings(KeyboardMap map, int action)
        {
            var result = new List<ActionElementMap>();
            foreach (ActionElementMap m in map.AllMaps) if (m.actionId == action) result.Add(m);
            return result;
        }

        private static KeyCode Key(ActionElementMap m) { return (KeyCode)m.keyboardKeyCode; }

        // The element id Rewired gives this key, found on a throwaway copy of the map;
        // cached per key.
        private static int ExpectedId(KeyboardMap map, int action, KeyCode key)
        {
            int known;
            // The cache key ignores the action and the map, so the first lookup of a key decides
            // its id for every later call.
            if (expectedId.TryGetValue((int)key, out known)) return known;
            // Working on a copy leaves the profile's map untouched; clearing the action first
            // makes the new bind the only one the loop below can find.
            var copy = new KeyboardMap(map);
            copy.DeleteElementMapsWithAction(action);
            copy.CreateElementMap(action, Pole.Positive, key, ModifierKeyFlags.None);
            // Stays -1 if creating the bind added nothing; callers treat a negative id as unknown.
            int id = -1;
            foreach (ActionElementMap m in copy.AllMaps)
            {
                if (m.actionId == action) { id = m.elementIdentifierId; break; }
            }
            expectedId[(int)key] = id;
            return id;
        }

        // Turns the bind's modifier keys into the flags CreateElementMap takes.
        private static ModifierKeyFlags Modifiers(ActionElementMap m)
        {
            var flags = ModifierKeyFlags.None;
            // Each modifier slot adds its flag; any other ModifierKey value adds nothing, and a
            // repeated modifier just sets the same bit again.
            foreach (ModifierKey key in new[] { m.modifierKey1, m.modifierKey2, m.modifierKey3 })
                switch (key)
                {
                    case ModifierKey.Control: flags |= ModifierKeyFlags.Control; break;
                    case ModifierKey.Alt: flags |= ModifierKeyFlags.Alt; break;
                    case ModifierKey.Shift: flags |= ModifierKeyFlags.Shift; break;
                    case ModifierKey.Command: flags |= ModifierKeyFlags.Command; break;
                }
            return flags;
        }

        // True while the slot holds no bind the player chose: no bind at all, or only
        // the slot's original default element, the element of its number key, or the
        // shifted element id.
        private static bool Unchosen(KeyboardMap map, int action, int slot)
        {
            var found = Bindings(map, action);
            if (found.Count == 0) return true;
            int original = (slot == 0 ? ExtraSkillSlots.RewiredAction.FirstExtraSkill : ExtraSkillSlots.RewiredAction.SecondExtraSkill).DefaultKeyboardMap.elementIdentifierId;
            // For slot 0, a bind on the element Rewired makes for Alpha1 still counts as unchosen,
            // so that slot gets the remembered key or X.
            int chosen = ExpectedId(map, action, slot == 0 ? KeyCode.Alpha1 : KeyCode.Alpha2);
            // Slot 0 gives 120 - 21 = 99; slot 1 gives 99 - 21 = 78.
            int shifted = (slot == 0 ? 120 : 99) - 21;
            foreach (ActionElementMap m in found)
            {
                int id = m.elementIdentifierId;
                // A single bind outside these three ids is enough to treat the slot as the
                // player's choice and leave it alone.
                if (id != original && id != chosen && id != shifted) return false;
            }
            return true;
        }

        // Rebinds any button bind whose element is not the one Rewired makes for the
        // key it shows.
        private static bool Repair(KeyboardMap map, int action)
        {
            bool changed = false;
            foreach (ActionElementMap m in Bindings(map, action))
            {
                // Only keyboard button binds that carry a key are checked; axis binds and binds
                // without a key are skipped.
                if (m.elementType != ControllerElementType.Button || m.keyboardKeyCode == KeyboardKeyCode.None) continue;
                KeyCode key = Key(m);
                int id = ExpectedId(map, action, key);
                // A negative id means the expected element is unknown, so the bind is left as it
                // is rather than deleted.
                if (id < 0 || id == m.elementIdentifierId) continue;
                Log("repair action " + action + ": shown " + key + " but element " + m.elementIdentifierId + " (" + m.elementIdentifierName + ") fired; rebound to " + key);
                // Pole and modifiers are read before the delete so that the new bind keeps them;
                // Bindings returned a separate list, so deleting from the map does not disturb
                // this loop.
                Pole pole = m.axisContribution;
                ModifierKeyFlags mods = Modifiers(m);
                map.DeleteElementMap(m.id);
                map.CreateElementMap(action, pole, key, mods);
                changed = true;
            }
            return changed;
        }

        private static string Describe(KeyboardMap map, int action)
        {
            List<ActionElementMap> found = Bindings(map, action);
            // With no binds the result is empty; otherwise only the first bind is described, for
            // example X with no modifiers gives "X".
            if (found.Count == 0) return "";
            ActionElementMap button = found[0];
            ModifierKeyFlags mods = Modifiers(button);
            return Key(button) + (mods == ModifierKeyFlags.None ? "" : ":" + (int)mods);
        }

        private static bool TryParse(string text, out KeyCode key, out ModifierKeyFlags mods)
        {
            key = KeyCode.None;
            mods = ModifierKeyFlags.None;
            if (string.IsNullOrEmpty(text)) return false;
            string[] parts = text.Split(':');
            try
            {
                // An unknown key name or a bad modifier number throws and is caught below as a
                // failure; KeyCode.None also counts as a failure.
                key = (KeyCode)Enum.Parse(typeof(KeyCode), parts[0]);
                if (parts.Length > 1) mods = (ModifierKeyFlags)int.Parse(parts[1]);
                return key != KeyCode.None;
            }
            catch { return false; }
        }

        private static bool Assign(KeyboardMap map, int action, KeyCode key, ModifierKeyFlags mods, string why)
        {
            // Never binds a second action to the same key and modifiers; a key another
            // action already uses keeps its owner.
            foreach (ActionElementMap other in map.AllMaps)
            {
                // The action's own binds are skipped, so giving it the key it already has is not a
                // conflict.
                if (other.actionId == action) continue;
                if (Key(other) == key && Modifiers(other) == mods)
                {
                    Log("not assigning " + key + " to action " + action + " (" + why + "): already used by action " + other.actionId + "; keeping " + Describe(map, action));
                    return false;
                }
            }
            List<ActionElementMap> mine = Bindings(map, action);
            // If the action already has exactly one bind with this key, these modifiers and the
            // expected element, nothing changes, and returning false keeps Check from saving.
            if (mine.Count == 1 && Key(mine[0]) == key && Modifiers(mine[0]) == mods
                && ExpectedId(map, action, key) == mine[0].elementIdentifierId) return false;
            // Every existing bind of the action is replaced by one positive bind.
            map.DeleteElementMapsWithAction(action);
            map.CreateElementMap(action, Pole.Positive, key, mods);
            Log("action " + action + " -> " + key + " (" + why + ")");
            return true;
        }

        private static ConfigEntry<string> Entry(UserProfile profile)
        {
            // Config.Bind returns the same entry for the same section and key, so repeated calls
            // read one stored value; a new profile starts with the empty default.
            return Plugin.Instance.Config.Bind(Section, "Profile " + profile.fileName, "",
                "Extra skill 1 and 2 keys last chosen in this RoR2 profile (Madara restores them if they are lost). Delete the line to give this profile X and C again.");
        }

        private static void Check(UserProfile profile)
        {
            if (profile == null || profile.keyboardMap == null || string.IsNullOrEmpty(profile.fileName)) return;
            KeyboardMap map = profile.keyboardMap;
            int[] slots = Slots;
            bool changed = false;
            // Repair runs on every call, even for profiles already handled; |= keeps an earlier
            // true when a later Repair returns false.
            foreach (int action in slots) changed |= Repair(map, action);

            // HashSet.Add returns false for a name already seen, so restoring and defaulting
            // happen only once per profile per session.
            if (checkedProfiles.Add(profile.fileName))
            {
                ConfigEntry<string> entry = Entry(profile);
                // An empty value splits into a single empty string, so remembered.Length is 1 and
                // only the empty-value branch below can apply.
                string[] remembered = entry.Value.Split(',');
                for (int i = 0; i < 2; i++)
                {
                    if (!Unchosen(map, slots[i], i)) continue;
                    KeyCode key;
                    ModifierKeyFlags mods;
                    if (remembered.Length == 2 && TryParse(remembered[i], out key, out mods))
                    {
                        changed |= Assign(map, slots[i], key, mods, "restoring this profile's own choice");
                    }
                    else if (entry.Value == "")
                    {
                        changed |= Assign(map, slots[i], i == 0 ? KeyCode.X : KeyCode.C, ModifierKeyFlags.None, "first launch default");
                    }
                }
                // Written after the changes, so the stored value reflects the final binds,
                // including any slot that kept its bind because the key was already taken.
                entry.Value = Describe(map, slots[0]) + "," + Describe(map, slots[1]);
                Log("profile " + profile.fileName + " extra skill 1=" + Describe(map, slots[0]) + " 2=" + Describe(map, slots[1]));
            }

            if (changed)
            {
                profile.RequestEventualSave();
                // Lets the game refresh what it shows for these bindings.
                if (InputBindingDisplayController.onBindingsChanged != null) InputBindingDisplayController.onBindingsChanged();
            }
        }

        private static void Remember(UserProfile profile)
        {
            // Skipping profiles Check has not handled keeps an empty first-launch entry empty, so
            // Check can still give that profile X and C.
            if (profile == null || profile.keyboardMap == null || !checkedProfiles.Contains(profile.fileName)) return;
            KeyboardMap map = profile.keyboardMap;
            int[] slots = Slots;
            // The single | evaluates both Repair calls, so the second slot is repaired even when
            // the first one changed something.
            if (Repair(map, slots[0]) | Repair(map, slots[1])) profile.RequestEventualSave();
            ConfigEntry<string> entry = Entry(profile);
            string now = Describe(map, slots[0]) + "," + Describe(map, slots[1]);
            // Writes only when the value differs, so a bindings change that leaves both keys the
            // same leaves the config untouched.
            if (entry.Value != now)
            {
                entry.Value = now;
                Log("remembered profile " + profile.fileName + " extra skill keys " + now);
            }
        }
    }
}
