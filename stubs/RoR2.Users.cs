/*
 * Stand-in for the game assembly (RoR2): local users and their profiles and loadouts, network
 * users, the lobby, the player's master controller, the run and the network manager.
 * Holds only what the mod calls. There is one process and it is the host, so a local user's
 * network user is simply its own object. The host makes users with LocalUserManager.AddLocalUser.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Rewired;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>A player's saved settings: key bindings and loadout.</summary>
    public class UserProfile
    {
        public string fileName;
        public KeyboardMap keyboardMap = new KeyboardMap();
        public Loadout loadout = new Loadout();
        /// <summary>Set when a change asks for the profile to be written; the stand-in writes no profile file.</summary>
        public bool saveRequestPending;
        public void RequestEventualSave() { saveRequestPending = true; }
    }

    /// <summary>The choices a player made for each body.</summary>
    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        /// <summary>Makes target hold the same choices, as a master takes its player's loadout.</summary>
        public void Copy(Loadout target) { bodyLoadoutManager.CopyTo(target.bodyLoadoutManager); }

        /// <summary>The chosen variant of each skill slot and the chosen skin per body; an unset one is 0.</summary>
        public class BodyLoadoutManager
        {
            readonly Dictionary<(BodyIndex, int), uint> variants = new Dictionary<(BodyIndex, int), uint>();
            readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();
            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot) =>
                variants.TryGetValue((bodyIndex, skillSlot), out uint v) ? v : 0u;
            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant) { variants[(bodyIndex, skillSlot)] = skillVariant; }
            public uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out uint s) ? s : 0u;
            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) { skins[bodyIndex] = skinIndex; }
            internal void CopyTo(BodyLoadoutManager target)
            {
                target.variants.Clear();
                foreach (var pair in variants) target.variants.Add(pair.Key, pair.Value);
                target.skins.Clear();
                foreach (var pair in skins) target.skins.Add(pair.Key, pair.Value);
            }
        }
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;
        public PlayerCharacterMasterController cachedMasterController;

        /// <summary>
        /// Loads the profile's bindings into the user's input player, through the hook chain. The
        /// stand-in has no input player, so the innermost step has nothing to load.
        /// </summary>
        public void ApplyUserProfileBindingsToRewiredPlayer()
        {
            global::On.RoR2.LocalUser.Invoke_ApplyUserProfileBindingsToRewiredPlayer(this, self => { });
        }
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();
        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;

        /// <summary>Signs a local user in with the profile and gives it its network user.</summary>
        public static LocalUser AddLocalUser(UserProfile profile)
        {
            var user = new LocalUser { userProfile = profile };
            user.currentNetworkUser = new GameObject("NetworkUser").AddComponent<NetworkUser>();
            user.currentNetworkUser.localUser = user;
            users.Add(user);
            return user;
        }
    }

    public class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();

        public LocalUser localUser;
        /// <summary>The body picked in the lobby.</summary>
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        /// <summary>Every user here is in this process, so a user with a local user is the local player.</summary>
        public bool isLocalPlayer => localUser != null;

        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
    }

    /// <summary>Exists while the lobby (character select) is open.</summary>
    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }

    /// <summary>Marks a master as a player's, linked to that player's user.</summary>
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public CharacterMaster master => GetComponent<CharacterMaster>();

        /// <summary>
        /// Makes this the master of the user: the local user finds it as its cachedMasterController
        /// and the master takes the profile's loadout, which the body's skills read when it spawns.
        /// </summary>
        public void LinkToNetworkUser(NetworkUser user)
        {
            if (user.localUser == null) return;
            user.localUser.cachedMasterController = this;
            user.localUser.userProfile?.loadout.Copy(master.loadout);
        }
    }

    public class InputBindingDisplayController : MonoBehaviour
    {
        /// <summary>Called whenever a binding changes.</summary>
        public static Action onBindingsChanged;
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }

    /// <summary>The mod only imports this type's static members; none is used.</summary>
    public class TeleporterInteraction : MonoBehaviour { }
}

namespace RoR2.Networking
{
    public class NetworkManagerSystem : NetworkManager
    {
        /// <summary>The server's clock; this process is the server.</summary>
        public float serverFixedTime => Time.fixedTime;
    }
}
