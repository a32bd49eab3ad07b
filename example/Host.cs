/*
 * The host's part, played on the stand-in: the plugin loader adds Plugin to a GameObject, the
 * game loads its content, starts a run on flat ground with one wall, creates the local user, the
 * camera rig and the player master, spawns the survivor and the enemies, and then feeds the
 * player's buttons and the enemies' attacks frame by frame. The example's command line and the
 * tests both drive it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using EntityStates;
using ExtraSkillSlots;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MadaraMod.Example
{
    public sealed class Host : IDisposable
    {
        /// <summary>Seconds of one frame: the game's fixed step, so each frame is one fixed step.</summary>
        public static float Frame => Time.fixedDeltaTime;
        public static LocalUser User { get; private set; }
        static bool loaded;

        public CharacterBody Player { get; private set; }
        public readonly List<CharacterBody> Enemies = new List<CharacterBody>();
        readonly List<GameObject> spawned = new List<GameObject>();
        readonly Dictionary<string, float> held = new Dictionary<string, float>();
        Vector3 move;

        /// <summary>
        /// Loads the plugin and the game's content once per process, as the loader and the game
        /// do at start, and lays the run's ground and wall.
        /// </summary>
        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            StandIn.Engine.TraceOn = true;
            Console.WriteLine("config: " + Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"));
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            ContentManager.LoadContentPacks();
            foreach (var pack in ContentManager.allLoadedContentPacks.Where(p => p.identifier == Plugin.Id))
                Console.WriteLine("content " + pack.identifier + ": bodies=[" + Names(pack.bodyPrefabs) + "] survivors=[" + Names(pack.survivorDefs)
                    + "] masters=[" + Names(pack.masterPrefabs) + "] skills=[" + Names(pack.skillDefs) + "] families=[" + Names(pack.skillFamilies)
                    + "] buffs=[" + Names(pack.buffDefs) + "] effects=[" + string.Join(",", pack.effectDefs.Select(d => d.prefab.name))
                    + "] states=[" + string.Join(",", pack.entityStateTypes.Select(t => t.Name)) + "]");
            // The game runs its physics at a gravity of 30 m/s².
            Physics.gravity = new Vector3(0f, -30f, 0f);
            new GameObject("Run").AddComponent<Run>();
            Block("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
            // The wall stands 3 m to the right of the spawn point and runs forward.
            Block("Wall", new Vector3(3.5f, 5f, 20f), new Vector3(1f, 10f, 80f));
            var profile = new UserProfile { fileName = "example" };
            // The profile starts with the extra skills' default binds, as a new profile has them.
            foreach (var a in new[] { RewiredAction.FirstExtraSkill, RewiredAction.SecondExtraSkill })
                profile.keyboardMap.CreateElementMap(a.ActionId, Rewired.Pole.Positive, (KeyCode)a.DefaultKeyboardMap.keyboardKeyCode, Rewired.ModifierKeyFlags.None);
            User = LocalUserManager.AddLocalUser(profile);
        }

        static string Names<T>(IEnumerable<T> assets) where T : Object => string.Join(",", assets.Select(a => a.name));

        static void Block(string name, Vector3 center, Vector3 size)
        {
            var go = new GameObject(name) { layer = LayerIndex.world.intVal };
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>
        /// Starts a stage: the player master and survivor at the origin facing +z with the voice
        /// and skin chosen, the camera rig, and the enemies in a row 4 m apart from 5 m ahead.
        /// </summary>
        public Host(int enemies = 3, bool boss = false, VoiceLoadout.Lang voice = VoiceLoadout.Lang.Japanese, uint skin = 0)
        {
            Load();
            SetVoice(voice);
            User.userProfile.loadout.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex(Plugin.Body), skin);
            var master = Keep(new GameObject("PlayerMaster")).AddComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            master.bodyPrefab = Plugin.Body;
            Keep(master.gameObject).AddComponent<PlayerCharacterMasterController>().LinkToNetworkUser(User.currentNetworkUser);
            Player = master.SpawnBody(Vector3.zero, Quaternion.identity);
            Keep(Player.gameObject);
            var rig = Keep(new GameObject("CameraRig")).AddComponent<CameraRigController>();
            rig.target = Player.gameObject;
            rig.localUserViewer = User;
            for (int i = 0; i < enemies; i++)
            {
                var e = SpawnEnemy(new Vector3(0f, 0f, 5f + 4f * i));
                if (boss && i == enemies - 1) { e.isBoss = true; e.isChampion = true; }
            }
            Wait(0.1f);
        }

        /// <summary>A stock enemy with its AI master, facing the spawn point, as the run's director spawns one.</summary>
        public CharacterBody SpawnEnemy(Vector3 at)
        {
            var m = Keep(Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/LemurianMaster"))).GetComponent<CharacterMaster>();
            var e = m.SpawnBody(at, Quaternion.LookRotation(Vector3.back));
            Keep(e.gameObject);
            Enemies.Add(e);
            return e;
        }

        GameObject Keep(GameObject go) { spawned.Add(go); return go; }

        /// <summary>Ends the stage: every body and object it made is destroyed.</summary>
        public void Dispose()
        {
            foreach (var go in spawned) if (go) Object.Destroy(go);
            Step();
        }

        /// <summary>Sets the profile's voice row before a spawn or in the lobby.</summary>
        public static void SetVoice(VoiceLoadout.Lang lang)
        {
            var slots = Plugin.Body.GetComponents<GenericSkill>().ToList();
            int slot = slots.FindIndex(s => s.skillName == "MadaraVoice");
            User.userProfile.loadout.bodyLoadoutManager.SetSkillVariant(BodyCatalog.FindBodyIndex(Plugin.Body), slot, (uint)lang);
        }

        /// <summary>One frame, the player's held buttons pushed to his input banks first.</summary>
        public void Step()
        {
            if (Player)
            {
                var ib = Player.inputBank;
                var xb = Player.GetComponent<ExtraInputBankTest>();
                ib.skill1.PushState(Down("m1")); ib.skill2.PushState(Down("m2"));
                ib.skill3.PushState(Down("shift")); ib.skill4.PushState(Down("r"));
                ib.jump.PushState(Down("jump"));
                if (xb) { xb.extraSkill1.PushState(Down("x")); xb.extraSkill2.PushState(Down("c")); }
                ib.moveVector = move;
            }
            foreach (var k in held.Keys.ToList()) held[k] -= Frame;
            StandIn.Engine.Step(Frame);
        }

        bool Down(string button) => held.TryGetValue(button, out float left) && left > 0f;

        public void Wait(float seconds)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += Frame) Step();
        }

        /// <summary>Holds a button (m1 m2 shift r x c jump) for the given seconds, or one frame.</summary>
        public void Press(string button, float seconds = 0f)
        {
            held[button] = Mathf.Max(seconds, Frame);
            Wait(Mathf.Max(seconds, Frame));
        }

        public void Move(float x, float z) { move = new Vector3(x, 0f, z); }

        public void Aim(Vector3 dir) { Player.inputBank.aimDirection = dir; }

        public CharacterBody Nearest()
        {
            return Enemies.Where(e => e && e.healthComponent.alive)
                .OrderBy(e => (e.corePosition - Player.corePosition).sqrMagnitude).FirstOrDefault();
        }

        /// <summary>
        /// The nearest enemy attacks the player: melee (it steps up and swings), shot (a bullet),
        /// blast (on the player) or projectile (flying at the player).
        /// </summary>
        public void Hit(string kind)
        {
            var e = Nearest();
            if (!e) return;
            Vector3 to = Player.corePosition - e.corePosition;
            switch (kind)
            {
                case "melee":
                    Vector3 flat = new Vector3(to.x, 0f, to.z);
                    if (flat.magnitude > 2.5f) e.transform.position = Player.transform.position - flat.normalized * 2.5f;
                    Face(e, Player.corePosition - e.corePosition);
                    e.inputBank.skill1.PushState(true);
                    Step();
                    e.inputBank.skill1.PushState(false);
                    break;
                case "shot":
                    new BulletAttack { owner = e.gameObject, weapon = e.gameObject, origin = e.corePosition, aimVector = to.normalized, damage = e.damage, force = 100f }.Fire();
                    Step();
                    break;
                case "blast":
                    new BlastAttack { attacker = e.gameObject, inflictor = e.gameObject, teamIndex = e.teamComponent.teamIndex, position = Player.corePosition, radius = 3f, baseDamage = e.damage * 2f, baseForce = 300f }.Fire();
                    Step();
                    break;
                case "projectile":
                    Projectile(e, to);
                    break;
            }
        }

        static void Face(CharacterBody e, Vector3 dir)
        {
            dir.y = 0f;
            if (e.characterDirection) e.characterDirection.forward = dir.normalized;
            e.transform.rotation = Quaternion.LookRotation(dir.normalized);
            e.inputBank.aimDirection = dir.normalized;
        }

        static GameObject projectilePrefab;

        /// <summary>A fireball as the game's enemies throw it: controller, flight, damage, team, body and collider.</summary>
        void Projectile(CharacterBody e, Vector3 to)
        {
            if (!projectilePrefab)
            {
                projectilePrefab = new GameObject("Fireball");
                projectilePrefab.SetActive(false);
                projectilePrefab.AddComponent<ProjectileController>();
                projectilePrefab.AddComponent<TeamFilter>();
                projectilePrefab.AddComponent<ProjectileDamage>();
                projectilePrefab.AddComponent<ProjectileSimple>().desiredForwardSpeed = 30f;
                projectilePrefab.AddComponent<Rigidbody>().useGravity = false;
                projectilePrefab.AddComponent<SphereCollider>().radius = 0.3f;
            }
            var p = Object.Instantiate(projectilePrefab, e.corePosition + to.normalized, Quaternion.LookRotation(to));
            p.GetComponent<ProjectileController>().owner = e.gameObject;
            p.GetComponent<TeamFilter>().teamIndex = e.teamComponent.teamIndex;
            p.GetComponent<ProjectileDamage>().damage = e.damage;
            p.SetActive(true);
            Step();
        }

        /// <summary>The nearest enemy deals the player a lethal hit.</summary>
        public void Die()
        {
            var e = Nearest();
            Player.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = e ? e.gameObject : null, inflictor = e ? e.gameObject : null,
                damage = Player.healthComponent.fullHealth * 10f, position = Player.corePosition,
            });
            Step();
        }

        /// <summary>The character select with this survivor picked and that voice chosen; returns the shown display.</summary>
        public static GameObject Lobby(VoiceLoadout.Lang lang)
        {
            Load();
            SetVoice(lang);
            var lobby = new GameObject("Lobby");
            lobby.AddComponent<PreGameController>();
            var select = lobby.AddComponent<RoR2.UI.CharacterSelectController>();
            User.currentNetworkUser.bodyIndexPreference = BodyCatalog.FindBodyIndex(Plugin.Body);
            for (int i = 0; i < 10; i++) StandIn.Engine.Step(Frame);
            var shown = select.currentDisplay;
            Console.WriteLine("lobby display: " + (shown ? shown.name : "none"));
            Object.Destroy(lobby);
            StandIn.Engine.Step(Frame);
            return shown;
        }

        /// <summary>Applies the profile's binds as the game does and returns the keys of the two extra skill actions.</summary>
        public static string[] Keys()
        {
            Load();
            User.ApplyUserProfileBindingsToRewiredPlayer();
            var keys = new[] { RewiredAction.FirstExtraSkill, RewiredAction.SecondExtraSkill }
                .Select(a => string.Join("+", User.userProfile.keyboardMap.AllMaps.Where(m => m.actionId == a.ActionId).Select(m => ((KeyCode)m.keyboardKeyCode).ToString())))
                .ToArray();
            Console.WriteLine("keys: first extra skill=" + keys[0] + " second extra skill=" + keys[1]);
            return keys;
        }

        /// <summary>
        /// The settings screen: binds the action (first or second extra skill, or an action id) to
        /// the key in the profile, in place of its keyboard bind, and tells the game the binds changed.
        /// </summary>
        public static void Bind(string action, string key)
        {
            Load();
            int id = action == "first" ? RewiredAction.FirstExtraSkill.ActionId
                : action == "second" ? RewiredAction.SecondExtraSkill.ActionId : int.Parse(action);
            var map = User.userProfile.keyboardMap;
            map.DeleteElementMapsWithAction(id);
            map.CreateElementMap(id, Rewired.Pole.Positive, (KeyCode)Enum.Parse(typeof(KeyCode), key), Rewired.ModifierKeyFlags.None);
            InputBindingDisplayController.onBindingsChanged?.Invoke();
        }

        /// <summary>Spawns the mod's AI master and returns the body it got.</summary>
        public CharacterBody Ai()
        {
            var m = Keep(Object.Instantiate(Plugin.Master)).GetComponent<CharacterMaster>();
            var b = m.SpawnBody(new Vector3(-6f, 0f, 0f), Quaternion.identity);
            Keep(b.gameObject);
            Console.WriteLine("ai master " + m.name + " body: " + b.name);
            return b;
        }

        /// <summary>Each body's health, buffs, position and states, then the player's slots.</summary>
        public void Summary()
        {
            var buffs = ContentManager.allLoadedContentPacks.SelectMany(p => p.buffDefs).ToList();
            foreach (var b in new[] { Player }.Concat(Enemies).Where(b => b))
            {
                var states = b.GetComponents<EntityStateMachine>().Select(m => m.customName + "=" + (m.state != null ? m.state.GetType().Name : "none"));
                Console.WriteLine("body " + b.name + " health=" + b.healthComponent.health.ToString("0.0") + "/" + b.healthComponent.fullHealth.ToString("0.0")
                    + " armor=" + b.armor.ToString("0") + " buffs=[" + string.Join(",", buffs.Where(b.HasBuff).Select(d => d.name)) + "] pos=" + b.transform.position.ToString("F2")
                    + " vel=" + (b.characterMotor ? b.characterMotor.velocity.ToString("F1") : "none")
                    + " states=[" + string.Join(",", states) + "]");
            }
            Console.WriteLine("foresight last cue: " + Foresight.LastCueText);
            if (!Player) return;
            var sl = Player.skillLocator;
            var extra = Player.GetComponent<ExtraSkillLocator>();
            var slots = new[] { ("primary", sl.primary), ("secondary", sl.secondary), ("utility", sl.utility), ("special", sl.special),
                ("extraFirst", extra ? extra.extraFirst : null), ("extraSecond", extra ? extra.extraSecond : null) };
            foreach (var (name, s) in slots)
                if (s) Console.WriteLine("slot " + name + ": " + (s.skillDef ? s.skillDef.skillName : "none") + " stock=" + s.stock);
        }
    }
}
