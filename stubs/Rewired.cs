/*
 * Stand-in for the Rewired input library; it holds only what the mod calls. A KeyboardMap really
 * holds its action-to-key binds (ActionElementMaps). Key codes carry UnityEngine.KeyCode's
 * numbers, and each key's element id is that number, so the same key always gives the same element.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public enum Pole { Positive, Negative }
    public enum ControllerElementType { Axis, Button }
    public enum ModifierKey { None, Control, Alt, Shift, Command }
    [Flags] public enum ModifierKeyFlags { None = 0, Control = 1, Alt = 2, Shift = 4, Command = 8 }

    /// <summary>Keyboard keys by UnityEngine.KeyCode's numbers, so the two cast into each other.</summary>
    public enum KeyboardKeyCode
    {
        None = 0,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    /// <summary>One bind of an action to a keyboard key with up to three modifier keys.</summary>
    public class ActionElementMap
    {
        public int id { get; }
        public int actionId { get; }
        public Pole axisContribution { get; }
        public KeyboardKeyCode keyboardKeyCode { get; }
        public ModifierKey modifierKey1 { get; }
        public ModifierKey modifierKey2 { get; }
        public ModifierKey modifierKey3 { get; }
        public ControllerElementType elementType => ControllerElementType.Button;
        public int elementIdentifierId => (int)keyboardKeyCode;
        public string elementIdentifierName => ((KeyCode)keyboardKeyCode).ToString();

        /// <summary>The modifier flags fill the three modifier slots in Control, Alt, Shift, Command order.</summary>
        internal ActionElementMap(int id, int actionId, Pole pole, KeyboardKeyCode key, ModifierKeyFlags mods)
        {
            this.id = id; this.actionId = actionId; axisContribution = pole; keyboardKeyCode = key;
            var keys = new List<ModifierKey>();
            for (int k = 1; k <= 4; k++) if (((int)mods & (1 << (k - 1))) != 0) keys.Add((ModifierKey)k);
            modifierKey1 = keys.Count > 0 ? keys[0] : ModifierKey.None;
            modifierKey2 = keys.Count > 1 ? keys[1] : ModifierKey.None;
            modifierKey3 = keys.Count > 2 ? keys[2] : ModifierKey.None;
        }
    }

    /// <summary>A player's keyboard binds. Element maps never change once made, so a copy may share them.</summary>
    public class KeyboardMap
    {
        readonly List<ActionElementMap> maps = new List<ActionElementMap>();
        int nextId;

        public KeyboardMap() { }
        public KeyboardMap(KeyboardMap source) { maps.AddRange(source.maps); nextId = source.nextId; }

        public IEnumerable<ActionElementMap> AllMaps => maps;

        public bool CreateElementMap(int actionId, Pole axisContribution, KeyCode keyCode, ModifierKeyFlags modifierKeyFlags)
        {
            maps.Add(new ActionElementMap(nextId++, actionId, axisContribution, (KeyboardKeyCode)keyCode, modifierKeyFlags));
            return true;
        }

        public bool DeleteElementMap(int elementMapId) { return maps.RemoveAll(m => m.id == elementMapId) > 0; }
        public bool DeleteElementMapsWithAction(int actionId) { return maps.RemoveAll(m => m.actionId == actionId) > 0; }
    }
}
