/*
 * Builds and animates the visible model of one character. Build replaces a template model's
 * renderers with an instantiated rig, registers the rig's renderers and generated skins with the
 * game's CharacterModel and ModelSkinController, and remaps the ChildLocator onto rig bones. Each
 * LateUpdate runs after the Animation component has posed the rig: it applies the selected skin,
 * places and turns the presentation pivot (blending onto a wall during wall runs), and picks a
 * clip from the current action, the air state or ground speed. It then layers procedural overrides
 * in a fixed order: gesture blending, guard-pose arm IK, the fan riding on the chest or following
 * the right hand, and the fan glow. Other scripts drive it through PlayAction, PlayGesture,
 * LobbyPose and FanGlow, and the Action, Gest and current fields are the state those calls share
 * with the per-frame loop.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using RoR2;

namespace MadaraMod;

/// <summary>
/// Runs late in the frame order so its LateUpdate writes land after other default-order scripts;
/// one instance sits on each model, either the in-game body model or the character-select display
/// copy.
/// </summary>
[DefaultExecutionOrder(1000)]
public sealed class CharVisual : MonoBehaviour {
    /// <summary>
    /// Looks up the motion source for body once and caches it; Unity's null test on the cached
    /// object makes it look up again if that object is destroyed.
    /// </summary>
    MadaraRemoteMotion Motion => motion ? motion : (motion = MadaraRemoteMotion.For(body));
    MadaraRemoteMotion motion;

    /// <summary>
    /// True for the character-select copy, which only idles, turns to LobbyYaw and keeps the fan on
    /// its back.
    /// </summary>
    public bool isDisplay;
    public CharacterBody body;
    /// <summary>
    /// Pivot between the model root and the rig; facing, wall tilt and foot placement are written
    /// here, so the rig's own root stays under animation control.
    /// </summary>
    public Transform Presentation;
    public Transform Rig;
    WallRun wall;
    /// <summary>
    /// Weight of the wall pose from 0 to 1, moving at 8 per second, so a full switch takes 0.125 s.
    /// </summary>
    float wallBlend;
    Quaternion wallRot = Quaternion.identity;
    Vector3 wallPos;
    /// <summary>
    /// Smoothed distance from the body core to the wall plane; wallDistKnown false makes the first
    /// wall frame take the raw value instead of easing from a stale one.
    /// </summary>
    float wallDist;
    bool wallDistKnown;
    public Animation Anim;
    public ActionPlay Action;
    public Gesture Gest;
    /// <summary>
    /// Once set, LateUpdate does nothing more, so the model keeps its last pose.
    /// </summary>
    public bool Dying;
    public KamaProp Kama;
    public EyeGlow Eyes;

    public SkinnedMeshRenderer[] GhostSources;

    /// <summary>
    /// Name of the clip last started; PlayLoop compares against it so a playing loop is not
    /// restarted, and null means no clip is owned.
    /// </summary>
    string current;
    /// <summary>
    /// Every transform under the rig, with a parallel mask of which ones sit under the spine bone
    /// and two scratch arrays of the same length that ApplyGesture fills each frame.
    /// </summary>
    Transform[] bones;
    bool[] upper;
    Vector3[] cachePos;
    Quaternion[] cacheRot;
    /// <summary>
    /// Gesture weight for bones outside the spine chain; rises only while the character stands
    /// still.
    /// </summary>
    float legWeight;
    /// <summary>
    /// Extra yaw in degrees, chasing the action's yaw at 900 degrees per second, so a 90 degree
    /// turn takes 0.1 s.
    /// </summary>
    float yawNow;

    /// <summary>
    /// Every rig bone name begins with this text; Bone and RemapChildLocator pass only what follows
    /// it.
    /// </summary>
    public const string Prefix = "3mdr00t0 ";
    /// <summary>
    /// Skins from the first non-display Build, reused by later display builds so both models list
    /// the same SkinDef objects.
    /// </summary>
    public static SkinDef[] SharedSkins;

    /// <summary>
    /// Skin index last applied to v, or -1 for a null visual or before the first ApplySkinTex.
    /// </summary>
    public static int ShownSkin(CharVisual v) => v ? v.appliedSkin : -1;

    /// <summary>
    /// The skin tables below are parallel arrays indexed by skin; entries 0 and 2 use the same
    /// texture and differ only in rig group.
    /// </summary>
    public static readonly string[] SkinTex = {
        "Storm_3mdrbody_0.png", "Storm_3mdrbody_1.png", "Storm_3mdrbody_0.png",
    };
    public static readonly string[] SkinIds = {
        "MadaraSkinLiving", "MadaraSkinAltColors", "MadaraSkinBlackRobe",
    };
    public static readonly string[] SkinTokens = {
        "MADARA_SKIN_DEFAULT", "MADARA_SKIN_ALT", "MADARA_SKIN_ROBE",
    };
    public static readonly string[] SkinIcons = { "skin_default", "skin_alt", "skin_robe" };
    /// <summary>
    /// A non-null entry means the skin needs its own rig child; ApplySkinTex falls back to texture
    /// 0 when that child is missing.
    /// </summary>
    public static readonly string[] SkinRig = { null, null, "MadaraRobe" };
    /// <summary>
    /// Which Skin&lt;n&gt; rig child each skin shows: skins 0 and 1 share Skin0, skin 2 shows
    /// Skin2.
    /// </summary>
    public static readonly int[] SkinGroup = { 0, 0, 2 };
    int appliedSkin = -1;

    /// <summary>
    /// Polls the skin controller every frame but works only when the index changes, updating both
    /// the live renderers and CharacterModel's base renderer infos.
    /// </summary>
    void ApplySkinTex() {
        if (!msc) msc = GetComponent<ModelSkinController>();
        if (!msc) return;
        // Out-of-range indices are clamped: an index of 5 shows skin 2, a negative one shows skin
        // 0.
        int s = Mathf.Clamp(msc.currentSkinIndex, 0, SkinTex.Length - 1);
        if (s == appliedSkin) return;
        // Recorded before the fallback below, so a missing rig child still counts as applied and
        // is not retried every frame.
        appliedSkin = s;
        if (SkinRig[s] != null && !Rig.Find("Skin" + SkinGroup[s]))
            s = 0;
        Material mat = Rigs.Mat(SkinTex[s]);
        // Used to recognise renderers that carry a skin texture; Contains compares references, so
        // only materials Rigs.Mat returns for these names are swapped and all other materials are
        // left alone.
        var madaraMats = new System.Collections.Generic.List<Material>();
        foreach (var tex in SkinTex)
            madaraMats.Add(Rigs.Mat(tex));
        if (!cmodel) cmodel = GetComponent<CharacterModel>();
        if (cmodel && cmodel.baseRendererInfos != null)
            for (int i = 0; i < cmodel.baseRendererInfos.Length; i++)
                if (madaraMats.Contains(cmodel.baseRendererInfos[i].defaultMaterial))
                    cmodel.baseRendererInfos[i].defaultMaterial = mat;
        foreach (var r in Rig.GetComponentsInChildren<Renderer>(true))
            if (madaraMats.Contains(r.sharedMaterial)) r.sharedMaterial = mat;
        // Leaves exactly one Skin<k> child active and calls SetActive only when the state differs;
        // for skin 2, Skin2 is enabled and Skin0 and Skin1 are hidden.
        for (int k = 0; k < SkinTex.Length; k++) {
            Transform group = Rig.Find("Skin" + k);
            if (group && group.gameObject.activeSelf != (k == SkinGroup[s]))
                group.gameObject.SetActive(k == SkinGroup[s]);
        }
        Plugin.Log.LogInfo($"MADARA_SKIN show index={msc.currentSkinIndex} skin={SkinIds[s]} display={isDisplay}");
    }

    ModelSkinController msc;
    CharacterModel cmodel;

    /// <summary>
    /// Shared empty item rule set made by InstallRules; stays null until that succeeds.
    /// </summary>
    public static ItemDisplayRuleSet NoRules;

    /// <summary>
    /// Builds the activation list for skin s over only the Skin&lt;i&gt; children that exist; for s
    /// = 1 it activates Skin0, the same group as skin 0.
    /// </summary>
    static SkinDef.GameObjectActivation[] SkinActivations(Transform rig, int s) {
        var list = new List<SkinDef.GameObjectActivation>();
        for (int i = 0; i < SkinTex.Length; i++) {
            Transform g = rig.Find("Skin" + i);
            if (!g) continue;
            list.Add(new SkinDef.GameObjectActivation {
                gameObject = g.gameObject,
                shouldActivate = i == SkinGroup[s],
            });
        }
        return list.ToArray();
    }

    /// <summary>
    /// Returns null when the body, its model locator or its model transform is missing, or when the
    /// model has no CharVisual.
    /// </summary>
    public static CharVisual Find(CharacterBody b) =>
        b && b.modelLocator && b.modelLocator.modelTransform
            ? b.modelLocator.modelTransform.GetComponent<CharVisual>() : null;

    /// <summary>
    /// Map from suffix to bone. Misses are stored as null, which fails the truth test on lookup, so
    /// missing bones are searched again on every call.
    /// </summary>
    readonly Dictionary<string, Transform> boneCache = new Dictionary<string, Transform>();

    /// <summary>
    /// Finds the rig transform named exactly Prefix + suffix by scanning bones, filling that array
    /// first if Start has not run. A destroyed cached transform also fails the test and triggers a
    /// new scan.
    /// </summary>
    public Transform Bone(string suffix) {
        if (boneCache.TryGetValue(suffix, out Transform hit) && hit) return hit;
        if (bones == null) bones = Rig.GetComponentsInChildren<Transform>(true);
        string target = Prefix + suffix;
        hit = null;
        foreach (Transform b in bones) if (b.name == target) { hit = b; break; }
        boneCache[suffix] = hit;
        return hit;
    }

    /// <summary>
    /// Turns a template model into this character's model. Template renderers are destroyed first
    /// so CharacterModel lists only the rig's renderers, rig and props exist before that list is
    /// built, and RemapChildLocator runs once bones are known. The display copy gets no
    /// SusanooVisual and no panel setup, and it reuses the shared skins.
    /// </summary>
    public static CharVisual Build(GameObject model, bool display) {
        // Strip everything the template provided.
        foreach (var r in model.GetComponentsInChildren<Renderer>(true)) Object.DestroyImmediate(r);
        // Animators are only disabled, so the rig's Animation component is the only thing posing
        // bones.
        foreach (var a in model.GetComponentsInChildren<Animator>(true)) a.enabled = false;
        var v = model.AddComponent<CharVisual>();
        v.isDisplay = display;
        var holder = new GameObject("Madara presentation pivot").transform;
        v.Presentation = holder; holder.SetParent(model.transform, false);
        var rig = Rigs.Instantiate("Madara", holder);
        v.Rig = rig.transform;
        v.Anim = rig.GetComponent<Animation>();
        HullOutline.Add(rig, "kao_0", HullOutline.FaceWidth);
        if (HullOutline.Body) {
            HullOutline.Add(rig, "body_0", HullOutline.BodyWidth);
            HullOutline.Add(rig, "kami_0", HullOutline.BodyWidth);
        }
        // Filled here because RemapChildLocator calls Bone before Start runs.
        v.bones = rig.GetComponentsInChildren<Transform>(true);
        var kamaHolder = new GameObject("Madara Kama");
        kamaHolder.transform.SetParent(model.transform, false);
        v.Kama = kamaHolder.AddComponent<KamaProp>();
        v.Eyes = model.AddComponent<EyeGlow>();
        v.Eyes.visual = v;
        if (!display) model.AddComponent<SusanooVisual>().madara = v;

        var cm = model.GetComponent<CharacterModel>();
        if (cm) {
            // Every rig renderer becomes a shadow-casting base renderer; the kama renderer, if its
            // holder already has one, is added with overlays ignored.
            var infos = new List<CharacterModel.RendererInfo>();
            foreach (var r in rig.GetComponentsInChildren<Renderer>(true)) {
                infos.Add(new CharacterModel.RendererInfo {
                    renderer = r,
                    defaultMaterial = r.sharedMaterial,
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                });
            }
            var kamaRenderer = kamaHolder.GetComponent<Renderer>();
            if (kamaRenderer) {
                infos.Add(new CharacterModel.RendererInfo {
                    renderer = kamaRenderer,
                    defaultMaterial = kamaRenderer.sharedMaterial,
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = true,
                });
            }
            cm.baseRendererInfos = infos.ToArray();
            SkinDef[] skins;
            // A display built before any non-display model has no shared skins, so it makes its
            // own set and does not store it.
            if (display && SharedSkins != null) {
                skins = SharedSkins;
            } else {
                var list = new List<SkinDef>();
                for (int s = 0; s < SkinTex.Length; s++) {
                    var skin = ScriptableObject.CreateInstance<SkinDef>();
                    skin.name = SkinIds[s];
                    skin.nameToken = SkinTokens[s];
                    skin.icon = Media.Icon(SkinIcons[s]);
                    skin.rootObject = model;
                    // Per-skin copy of the renderer infos in which skin 0's texture material is
                    // replaced by this skin's, e.g. for s = 1 the Storm_3mdrbody_0.png material
                    // becomes the Storm_3mdrbody_1.png one.
                    CharacterModel.RendererInfo[] infosCopy = infos.Select(x => {
                        var info = x;
                        if (info.defaultMaterial == Rigs.Mat(SkinTex[0]))
                            info.defaultMaterial = Rigs.Mat(SkinTex[s]);
                        return info;
                    }).ToArray();
                    skin.baseSkins = System.Array.Empty<SkinDef>();
                    skin.rendererInfos = infosCopy;
                    skin.gameObjectActivations = SkinActivations(rig.transform, s);
                    skin.meshReplacements = new SkinDef.MeshReplacement[0];
                    skin.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[0];
                    skin.minionSkinReplacements = new SkinDef.MinionSkinReplacement[0];
                    // Looks up RoR2.SkinDefParams.FromSkinDef by reflection and, when both it and
                    // the skinDefParams field exist, stores its result on the skin; when either is
                    // absent the step is skipped.
                    var fromSkinDef = typeof(SkinDef).Assembly
                        .GetType("RoR2.SkinDefParams")?.GetMethod("FromSkinDef",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    if (fromSkinDef != null)
                        typeof(SkinDef).GetField("skinDefParams")?.SetValue(skin,
                            fromSkinDef.Invoke(null, new object[] { skin }));
                    list.Add(skin);
                }
                skins = list.ToArray();
                // Only the in-game model publishes its skins, so a later display build can share
                // them.
                if (!display) SharedSkins = skins;
            }
            var controller = model.GetComponent<ModelSkinController>() ?? model.AddComponent<ModelSkinController>();
            controller.skins = skins;
        }
        v.RemapChildLocator(model);
        if (!display) {
            // Puts the panel focus 1 unit above the root and the camera 1.2 left, 1.3 up and 4
            // forward in model space, with zoom limited to 2.2 to 6.5.
            var panel = model.GetComponent<ModelPanelParameters>() ?? model.AddComponent<ModelPanelParameters>();
            var focus = new GameObject("MadaraPanelFocus").transform;
            focus.SetParent(model.transform, false);
            focus.localPosition = new Vector3(0f, 1.0f, 0f);
            var cam = new GameObject("MadaraPanelCamera").transform;
            cam.SetParent(model.transform, false);
            cam.localPosition = new Vector3(-1.2f, 1.3f, 4.0f);
            panel.focusPointTransform = focus;
            panel.cameraPositionTransform = cam;
            panel.minDistance = 2.2f; panel.maxDistance = 6.5f;
            panel.modelRotation = Quaternion.identity;
        }
        return v;
    }

    /// <summary>
    /// Makes a rule set with the same group layout as the CommandoBody prefab's rule set but no
    /// rules in any group, then assigns it to every CharacterModel on Plugin.Body and
    /// Plugin.Display, so no item or equipment displays attach. Any exception stops the work and is
    /// only logged as a warning.
    /// </summary>
    public static void InstallRules() {
        try {
            var commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            ItemDisplayRuleSet source = commando
                ? commando.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>().itemDisplayRuleSet
                : null;
            // Without a source rule set nothing is installed and NoRules stays null.
            if (!source) return;
            var type = typeof(ItemDisplayRuleSet);
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
            NoRules = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            NoRules.name = "idrsMadaraNone";
            // Fields are read by name through reflection, public or not; a field that is absent or
            // not a DisplayRuleGroup array is skipped.
            foreach (string fieldName in new[] { "runtimeItemRuleGroups", "runtimeEquipmentRuleGroups", "runtimeKeyItemRuleGroups" }) {
                System.Reflection.FieldInfo field = type.GetField(fieldName, flags);
                if (field == null) continue;
                if (!(field.GetValue(source) is DisplayRuleGroup[] groups)) continue;
                // One empty group per source group keeps each array the same length as the source,
                // e.g. 200 source groups give 200 empty ones.
                var empty = new DisplayRuleGroup[groups.Length];
                for (int i = 0; i < groups.Length; i++)
                    empty[i] = new DisplayRuleGroup { rules = new ItemDisplayRule[0] };
                field.SetValue(NoRules, empty);
            }
            foreach (GameObject prefab in new GameObject[] { Plugin.Body, Plugin.Display }) {
                if (!prefab) continue;
                foreach (var cm in prefab.GetComponentsInChildren<CharacterModel>(true))
                    cm.itemDisplayRuleSet = NoRules;
            }
            Plugin.Log.LogInfo("MADARA_ITEMS no-display rule set installed");
        } catch (System.Exception e) {
            Plugin.Log.LogWarning("MADARA_ITEMS " + e.Message);
        }
    }

    /// <summary>
    /// Points the ChildLocator's standard child names at rig bones: pairs whose name is in the map
    /// get retargeted, and mapped names that are absent get appended. A bone that cannot be found
    /// leaves an existing pair as it was and adds nothing; several names share one bone, e.g.
    /// HandR, MuzzleRight and GunR all resolve to Prefix + "r hand".
    /// </summary>
    void RemapChildLocator(GameObject model) {
        var locator = model.GetComponent<ChildLocator>();
        if (!locator) return;
        var map = new Dictionary<string, string> {
            { "Head", "head" }, { "Chest", "spine1" }, { "Pelvis", "pelvis" },
            { "HandR", "r hand" }, { "HandL", "l hand" },
            { "MuzzleRight", "r hand" }, { "MuzzleLeft", "l hand" },
            { "Stomach", "spine" }, { "FootR", "r foot" }, { "FootL", "l foot" },
            { "ThighR", "r thigh" }, { "ThighL", "l thigh" },
            { "UpperArmR", "r upperarm" }, { "UpperArmL", "l upperarm" },
            { "LowerArmR", "r forearm" }, { "LowerArmL", "l forearm" },
            { "CalfR", "r calf" }, { "CalfL", "l calf" },
            { "GunR", "r hand" }, { "GunL", "l hand" },
            { "Neck", "neck" }, { "Base", "trall" }, { "LeftJet", "spine1" },
        };
        var pairs = locator.transformPairs;
        if (pairs == null) return;
        for (int i = 0; i < pairs.Length; i++) {
            if (!map.TryGetValue(pairs[i].name, out string boneName)) continue;
            Transform t = Bone(boneName);
            if (t) pairs[i].transform = t;
        }
        // Runs after the retargeting loop so names the template already had are not added twice.
        var list = pairs.ToList();
        foreach (var kv in map) {
            if (list.Any(p => p.name == kv.Key)) continue;
            Transform t = Bone(kv.Value);
            if (t) list.Add(new ChildLocator.NameTransformPair { name = kv.Key, transform = t });
        }
        locator.transformPairs = list.ToArray();
    }

    /// <summary>
    /// Rescans bones and clears boneCache so every later lookup comes from the same array that the
    /// masks and caches are sized to.
    /// </summary>
    void Start() {
        var cm = GetComponent<CharacterModel>();
        body = cm ? cm.body : null;
        bones = Rig.GetComponentsInChildren<Transform>(true);
        boneCache.Clear();
        Transform spine = Bone("spine");
        // IsChildOf is also true for spine itself; with no spine bone every entry is false, so
        // gestures then move bones only through legWeight.
        upper = bones.Select(t => spine && t.IsChildOf(spine)).ToArray();
        cachePos = new Vector3[bones.Length];
        cacheRot = new Quaternion[bones.Length];
        // Starting the idle here sets current before the first LateUpdate.
        PlayLoop(isDisplay ? "charsel_nut0" : "nut0", 1f);
        if (!isDisplay) DashTrail.Warm(this);
    }

    /// <summary>
    /// HoldClip is a second state built from jmp0's clip in AirStep, so the rise and the frozen
    /// fall frame can cross-fade as separate states.
    /// </summary>
    const string HoldClip = "jmp0_hold", LandClip = "lan0";
    /// <summary>
    /// Frames are counted at 30 per second throughout: the rise plays frames 1 to 10 in UpTime
    /// seconds.
    /// </summary>
    public const float UpStartF = 1f, UpEndF = 10f;
    /// frame `jmp0_hold` freezes at
    public const float HoldF = 20f;
    public const float UpTime = 0.42f;
    /// <summary>
    /// Cross-fade times into the held frame: slow from a jump crest, quick when walking off a
    /// ledge.
    /// </summary>
    public const float CrestBlend = 0.4f, WalkOffBlend = 0.18f;
    /// <summary>
    /// Vertical speed below which a rise turns into the crest hold, and the minimum one-frame gain
    /// in vertical speed that restarts the rise while airborne.
    /// </summary>
    public const float CrestVy = 3f;
    /// a landing faster than this is a hard landing (`lan0`)
    public const float HardLandVy = -6f;
    /// <summary>
    /// None means no air clip owns the body; Up is the rise on jmp0; Crest is the frozen HoldClip.
    /// </summary>
    enum AirSt { None, Up, Crest }
    AirSt air;
    /// <summary>
    /// Starts true, so a body that appears in mid-air counts as having just left the ground.
    /// </summary>
    bool groundedBefore = true;
    /// <summary>
    /// Lowest vertical speed seen during this airtime, reset to 0 on the ground and compared with
    /// HardLandVy to pick a landing.
    /// </summary>
    float airMin;
    float landUntil;
    float prevVy;
    public int FallEntries;
    public string AirPhase => air.ToString();

    /// <summary>
    /// Until this time the display keeps its LobbyPose clip instead of returning to idle.
    /// </summary>
    float lobbyPoseUntil;
    /// Returns true while an air or landing clip owns the body.
    bool AirStep(CharacterMotor m, Vector3 vel, float flat) {
        bool grounded = m.isGrounded;
        float vy = vel.y;
        bool justLanded = grounded && !groundedBefore;
        bool justLeft = !grounded && groundedBefore;
        groundedBefore = grounded;
        // Without a jmp0 clip no air animation is tried, and ground logic runs even mid-air.
        var up = Anim["jmp0"];
        if (!up) return false;
        if (!Anim[HoldClip])
            Anim.AddClip(up.clip, HoldClip);
        if (!grounded) {
            airMin = Mathf.Min(airMin, vy);
            // If an action or anything else replaced the air clip, the state is dropped so it can
            // be chosen again below.
            if (air == AirSt.Up && current != "jmp0") air = AirSt.None;
            if (air == AirSt.Crest && current != HoldClip) air = AirSt.None;
            // A fresh rise needs vy above 4 plus either leaving the ground this frame or vy rising
            // by more than CrestVy since last frame; vy going from 1 to 9 mid-air restarts the
            // rise from frame 1.
            if (vy > 4f && (justLeft || vy - prevVy > CrestVy)) {
                StartUp(up, 0f);
            } else if (air == AirSt.None) {
                // Rising with no air state starts the rise 0.12 s in; falling freezes every
                // playing state so the pose stops where it is while it blends into the held frame.
                if (vy > 4f) StartUp(up, 0.12f);
                else {
                    foreach (AnimationState a in Anim) if (a.enabled) a.speed = 0f;
                    StartHold(WalkOffBlend);
                }
            } else if (air == AirSt.Up) {
                // Freezes on the last rise frame once frame 10, 0.333 s of clip time, is reached.
                if (up.time >= UpEndF / 30f) up.speed = 0f;
                if (vy < CrestVy) {
                    up.speed = 0f;
                    StartHold(CrestBlend);
                }
            }
            prevVy = vy;
            return true;
        }
        prevVy = vy;
        // A hard landing needs an air state to have been active and a lowest vy below -6: a fall
        // at -8 plays lan0, a hop that peaks at -4 does not.
        if (justLanded && air != AirSt.None && airMin < HardLandVy
            && Anim[LandClip]) {
            var lan = Anim[LandClip];
            lan.wrapMode = WrapMode.ClampForever;
            lan.speed = 1f;
            Anim.CrossFade(LandClip, 0.08f);
            lan.time = 0f;
            current = LandClip;
            // Moving faster than 1.5 holds the landing 0.1 s, otherwise 0.3 s.
            landUntil = Time.time + (flat > 1.5f ? 0.1f : 0.3f);
        }
        if (justLanded || grounded) { air = AirSt.None; airMin = 0f; }
        if (Time.time < landUntil && current == LandClip) {
            // Starting to move during a long landing cuts the remaining hold to 0.1 s.
            if (flat > 1.5f && landUntil - Time.time > 0.1f) landUntil = Time.time + 0.1f;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Starts the rise at frame 1 plus t seconds. Speed is (10 - 1) / 30 / 0.42 ≈ 0.714, so the 0.3
    /// s of clip from frame 1 to 10 plays in 0.42 s; time is set after CrossFade so the fade begins
    /// from that frame.
    /// </summary>
    void StartUp(AnimationState js, float t) {
        js.wrapMode = WrapMode.ClampForever;
        js.speed = (UpEndF - UpStartF) / 30f / UpTime;
        Anim.CrossFade(js.name, 0.08f);
        js.time = UpStartF / 30f + t;
        current = js.name;
        air = AirSt.Up;
    }

    /// <summary>
    /// Freezes HoldClip at frame 20, 0.667 s into the clip, and fades into it over blend seconds.
    /// </summary>
    void StartHold(float blend) {
        var h = Anim[HoldClip];
        h.wrapMode = WrapMode.ClampForever;
        h.speed = 0f;
        h.time = HoldF / 30f;
        Anim.CrossFade(HoldClip, blend);
        current = HoldClip;
        air = AirSt.Crest;
        FallEntries++;
    }

    /// <summary>
    /// Speed is written on every call so a loop's rate follows ground speed, but a fade happens
    /// only when the clip changes: 0.2 s into nut0, 0.12 s otherwise.
    /// </summary>
    void PlayLoop(string clip, float speed) {
        var a = Anim[clip];
        if (!a) return;
        a.speed = speed;
        if (current != clip) { Anim.CrossFade(clip, clip == "nut0" ? 0.2f : 0.12f); current = clip; }
    }

    /// Play a move, timed so its frame range lasts `a.duration`.
    public void PlayAction(ActionPlay a) {
        // Speed maps the frame range onto the duration: startF 0, endF 15 and duration 0.25 give
        // (15 / 30) / 0.25 = 2. The 0.01 floor keeps a zero duration from dividing by zero, and a
        // missing clip leaves Action unchanged.
        var state = Anim[a.clip];
        if (!state) { Plugin.Log.LogWarning($"MADARA_VISUAL missing clip {a.clip}"); return; }
        a.started = Time.time;
        Action = a;
        state.wrapMode = WrapMode.ClampForever;
        state.time = a.startF / 30f;
        state.speed = (a.endF - a.startF) / 30f / Mathf.Max(0.01f, a.duration);
        // Coming from idle, run, jump, fall or landing uses a slightly longer fade than chaining
        // from another move.
        bool fromRest = current == null || current == "nut0" || current == "run1" || current == "jmp0" || current == HoldClip
                        || current == LandClip;
        Anim.CrossFade(a.clip, fromRest ? 0.08f : 0.05f);
        current = a.clip;
        // Time is written again after the cross-fade so the move starts on startF.
        Anim[a.clip].time = a.startF / 30f;
    }

    /// <summary>
    /// Clears only when a is still the current action, so an older move ending late cannot cancel a
    /// newer one; clearing current lets the next PlayLoop fade in.
    /// </summary>
    public void EndAction(ActionPlay a) { if (Action == a) { Action = null; current = null; } }

    /// <summary>
    /// Nothing is played here; ApplyGesture does the blending each frame.
    /// </summary>
    public void PlayGesture(Gesture g) { g.started = Time.time; Gest = g; }

    /// <summary>
    /// Shortens the gesture so it ends fade seconds from now, never lengthening it: age 0.5,
    /// duration 2 and fade 0.12 make the duration 0.62, and the weight falls to zero over those
    /// 0.12 s.
    /// </summary>
    public void EndGesture(Gesture g, float fade = 0.12f) {
        if (Gest == g) { g.duration = Mathf.Min(g.duration, g.Age + fade); g.fadeOut = fade; }
    }

    /// <summary>
    /// Plays clip once from its start and keeps it for its length; afterwards LateUpdate returns
    /// the display to charsel_nut0.
    /// </summary>
    public void LobbyPose(string clip) {
        var a = Anim[clip];
        if (!a) return;
        a.wrapMode = WrapMode.ClampForever;
        a.speed = 1f;
        Anim.CrossFade(clip, 0.1f);
        a.time = 0f;
        current = clip;
        lobbyPoseUntil = Time.time + a.length;
    }

    /// <summary>
    /// Runs after the Animation component has posed the rig, so every write here overrides this
    /// frame's sampled pose. The guard pass runs before UpdateFan so the fan attaches to the hand
    /// after it has been moved.
    /// </summary>
    void LateUpdate() {
        if (Dying) return;
        ApplySkinTex();
        if (isDisplay || !body) {
            // The display and a body-less model both fall back to the display idle once any lobby
            // pose has run out.
            if (current != "charsel_nut0" && Time.time > lobbyPoseUntil) PlayLoop("charsel_nut0", 1f);
            if (isDisplay && Presentation) Presentation.localRotation = Quaternion.Euler(0f, LobbyYaw, 0f);
            if (Kama) Kama.Show(this, false);
            UpdateFan(false);
            return;
        }
        // Setting Dying stops every later LateUpdate, so the model keeps its last pose.
        if (!body.healthComponent.alive) {
            Dying = true;
            if (Kama) Kama.Show(this, false);
            return;
        }
        // An action can turn the model away from the body's facing by Action.yaw degrees.
        float yawWant = Action != null ? Action.yaw : 0f;
        yawNow = Mathf.MoveTowardsAngle(yawNow, yawWant, Time.deltaTime * 900f);
        Quaternion facing = body.characterDirection ? Util.QuaternionSafeLookRotation(body.characterDirection.forward) : body.gameObject.transform.rotation;
        if (!wall) wall = body.GetComponent<WallRun>();
        bool w = wall && wall.ViewRunning;
        wallBlend = Mathf.MoveTowards(wallBlend, w ? 1f : 0f, Time.deltaTime * 8f);
        if (w) {
            wallRot = Quaternion.LookRotation(wall.ViewTravel, wall.ViewNormal);
            Vector3 n = wall.ViewNormal;
            Vector3 core = body.corePosition;
            // Perpendicular distance of the body core from the wall plane through the contact
            // point.
            float dryPerp = Vector3.Dot(core - wall.ViewContact, n);
            // Eased at rate 20 per second: at 60 fps each frame closes 1 - e^(-1/3), about 28% of
            // the gap.
            wallDist = wallDistKnown ? Mathf.Lerp(wallDist, dryPerp, 1f - Mathf.Exp(-Time.deltaTime * 20f)) : dryPerp;
            wallDistKnown = true;
            // Drops the core onto the wall plane along the normal using the smoothed distance,
            // then lifts it 0.06 off the surface.
            wallPos = core - n * wallDist + n * 0.06f;
        } else wallDistKnown = false;
        // On a wall the model's up follows the wall normal and it faces the travel direction;
        // otherwise it takes the body's facing plus yawNow.
        Quaternion world = w ? wallRot : facing * Quaternion.AngleAxis(yawNow, Vector3.up);
        Presentation.rotation = Quaternion.Slerp(Presentation.rotation, world, 1f - Mathf.Exp(-Time.deltaTime * (w ? 18f : 20f)));
        var modelRoot = body.modelLocator ? body.modelLocator.modelBaseTransform : null;
        // Keeps the pivot at the feet by adding the foot position's offset from the model parent,
        // or using the foot position itself when there is no parent.
        Presentation.position = modelRoot ? transform.position + (body.footPosition - modelRoot.position) : body.footPosition;
        // Smoothstep of wallBlend: at 0.5 the pivot is halfway to wallPos, at 0.25 only 15.6% of
        // the way.
        if (wallBlend > 0f)
            Presentation.position = Vector3.Lerp(Presentation.position, wallPos, wallBlend * wallBlend * (3f - 2f * wallBlend));
        // An action whose age passes its duration either extends once into its follow-through
        // frames or ends; holdEnd actions stay on their last frame until EndAction.
        if (Action != null && !Action.holdEnd && Action.Age >= Action.duration) {
            if (Action.followEndF > Action.endF && !Action.follow) {
                // Stretch the duration so the clip keeps its rate through the follow-through frames.
                Action.duration *= (Action.followEndF - Action.startF)
                                 / Mathf.Max(0.01f, Action.endF - Action.startF);
                // Example: startF 0, endF 12, followEndF 24 and duration 0.3 give 0.6, so frames
                // 12 to 24 take the next 0.3 s at the same rate.
                Action.endF = Action.followEndF;
                Action.follow = true;
            } else {
                // A fan still wanted at the end stays in hand for FollowFanHold more seconds, 0.14
                // by default.
                if (Action.follow && FanWanted(Action)) fanHoldUntil = Time.time + FollowFanHold;
                Action = null;
            }
        }
        if (Action != null && Action.follow) {
            // Moving or leaving the ground cancels the follow-through.
            Vector3 followVel = Motion ? Motion.Velocity : Vector3.zero;
            // With no motion source the character counts as grounded and still, so only the end of
            // the frames stops the follow-through.
            bool followGrounded = !Motion || Motion.Grounded;
            if (new Vector2(followVel.x, followVel.z).magnitude > FollowCancelSpeed || !followGrounded) {
                if (FanWanted(Action)) fanHoldUntil = Time.time + FollowFanHold;
                Action = null;
            }
        }
        if (Action != null && Action.warp != null) {
            // Pin the action clip to the action's own frame.
            var a = Anim[Action.clip];
            // Speed 0 stops the Animation from advancing, so only Action.Frame sets the pose.
            if (a) { a.speed = 0f; a.time = Action.Frame / 30f; }
        }
        // With no action the clip comes from the wall run, the air state or ground speed.
        if (Action == null) {
            var m = body.characterMotor;
            var mot = Motion;
            Vector3 vel = mot ? mot.Velocity : Vector3.zero;
            float flat = new Vector2(vel.x, vel.z).magnitude;
            if (w) {
                // Wall running scales run1 by the speed along the wall divided by 8.5, kept
                // between 0.5 and 1.7.
                if (wall.ViewStanding) PlayLoop("nut0", 1f);
                else PlayLoop("run1", Mathf.Clamp(Vector3.ProjectOnPlane(vel, wall.ViewNormal).magnitude / 8.5f, 0.5f, 1.7f));
            } else if (!m || !AirStep(m, vel, flat)) {
                // Ground run speed is flat / 9 clamped to 0.65 to 1.7, so 7 units per second plays
                // at 0.78; at 1.2 or below the character idles.
                if (flat > 1.2f) PlayLoop("run1", Mathf.Clamp(flat / 9f, 0.65f, 1.7f));
                else PlayLoop("nut0", 1f);
            }
        }
        ApplyGesture();
        if (Kama) Kama.Show(this, Action != null && Action.kama);
        ApplyGuard(Action != null && Action.guard);
        // returnBlend outlives the action, so the fan's trip back to the chest afterwards uses
        // that action's fanBlend or FanReturn.
        if (Action != null && Action.fanBlend > 0f) returnBlend = Action.fanBlend;
        else if (Action != null) returnBlend = FanReturn;
        // True when an action keeps the fan only through its fanUntilF window without the fan
        // flag; ApplyHoldGrip then closes the hand around it.
        HoldOverNow = Action != null && Action.fanUntilF > 0f && !Action.fan;
        // The fan is drawn while the action wants it, or with no action until fanHoldUntil.
        UpdateFan((Action != null && FanWanted(Action))
                  || (Action == null && Time.time < fanHoldUntil),
                  Action != null ? Action.fanTwist : 0f);
        UpdateFanGlow();
    }

    /// <summary>
    /// Guard weight from 0 to 1, changing at 1/GuardBlend per second, so with 0.12 a full raise
    /// takes 0.12 s.
    /// </summary>
    float guardW;
    /// <summary>
    /// Fan handle and face directions in the fan root's space, found once on the first guarded
    /// frame.
    /// </summary>
    bool fanAxesKnown;
    Vector3 fanHandleLocal, fanFaceLocal;

    Transform upperR, foreR, spine1, head, fanTip, upperL, foreL, handL;

    /// <summary>
    /// Layers a guard pose on the animated bones: leans spine1 and head, then solves each arm as a
    /// two-bone chain so the right hand holds the fan at a fixed point in front of the pivot and
    /// the left hand steadies it. Everything is weighted by the smoothstep of guardW, and at guardW
    /// 0 the method returns before looking up bones.
    /// </summary>
    void ApplyGuard(bool want) {
        guardW = Mathf.MoveTowards(guardW, want ? 1f : 0f, Time.deltaTime / GuardBlend);
        if (guardW <= 0f) return;
        if (!fanRoot) {
            fanRoot = Bone("bigfan01_trall"); fanGrip = Bone("bigfan01 hand root"); handR = Bone("r hand");
        }
        if (!upperR) {
            upperR = Bone("r upperarm"); foreR = Bone("r forearm");
            spine1 = Bone("spine1"); head = Bone("head");
            fanTip = Bone("bigfan01_bone03");
        }
        // All right-arm and fan bones are required; head, spine1 and the left arm are optional.
        if (!fanRoot || !fanGrip || !handR || !upperR || !foreR || !fanTip) return;
        float e = guardW * guardW * (3f - 2f * guardW);
        Transform pv = Presentation;

        // Each basis axis is made perpendicular to the handle, and the one most aligned with the
        // pivot's forward, signed to point forward, becomes the fan's face direction.
        if (!fanAxesKnown) {
            Quaternion gripFromHand = handR.rotation * Quaternion.Inverse(fanGrip.localRotation);
            Quaternion inFan = Quaternion.Inverse(fanRoot.rotation);
            fanHandleLocal = (inFan * (fanTip.position - fanGrip.position)).normalized;
            Vector3 f = Vector3.forward; float best = -1f;
            foreach (var a in new[] { Vector3.right, Vector3.up, Vector3.forward }) {
                Vector3 cross = (a - fanHandleLocal * Vector3.Dot(a, fanHandleLocal)).normalized;
                float s = Mathf.Abs(Vector3.Dot(gripFromHand * cross, pv.forward));
                if (s > best) {
                    best = s;
                    f = Vector3.Dot(gripFromHand * cross, pv.forward) >= 0 ? cross : -cross;
                }
            }
            fanFaceLocal = f;
            fanAxesKnown = true;
            Plugin.Log.LogInfo($"MADARA_GUARD fan axes handle={fanHandleLocal.ToString("F2")} face={fanFaceLocal.ToString("F2")}");
        }

        // Rotations are applied in world space about the pivot's axes, so they do not depend on
        // each bone's local frame.
        if (spine1) spine1.rotation = Quaternion.AngleAxis(GuardLean * e, pv.right)
                                    * Quaternion.AngleAxis(GuardChestYaw * e, pv.up) * spine1.rotation;
        if (head) head.rotation = Quaternion.AngleAxis(GuardHead * e, pv.right) * head.rotation;

        // The blade axis is the pivot's up tilted GuardTilt about right and rolled GuardRoll about
        // forward; the fan is turned so its handle runs along it and its face, spun GuardFaceSpin
        // about the handle, points along forward.
        Vector3 bladeAxis = Quaternion.AngleAxis(GuardTilt, pv.right)
                                    * Quaternion.AngleAxis(GuardRoll, pv.forward) * pv.up;
        Vector3 holdFwd = Vector3.ProjectOnPlane(pv.forward, bladeAxis).normalized;
        Vector3 fanWant = Quaternion.AngleAxis(GuardFaceSpin, fanHandleLocal) * fanFaceLocal;
        Quaternion fanTgt = Quaternion.LookRotation(holdFwd, bladeAxis)
                            * Quaternion.Inverse(Quaternion.LookRotation(fanWant, fanHandleLocal));

        // Hand rotation that brings the grip child to fanTgt.
        Quaternion handTgt = fanTgt * fanGrip.localRotation;
        // Grip point in pivot space, so it moves, turns and scales with the model.
        Vector3 holdAt = pv.TransformPoint(new Vector3(GuardGripX, GuardGripY, GuardGripZ));
        Vector3 handAt = Vector3.Lerp(handR.position, holdAt, e);
        Quaternion handBlended = Quaternion.Slerp(handR.rotation, handTgt, e);
        Vector3 shoulder = upperR.position;
        float l1 = Vector3.Distance(shoulder, foreR.position), l2 = Vector3.Distance(foreR.position, handR.position);
        Vector3 toR = handAt - shoulder;
        // Clamping the reach just under l1 + l2 keeps the cosine defined and the arm slightly
        // bent; the 0.05 floor avoids dividing by a near-zero distance.
        float dR = Mathf.Clamp(toR.magnitude, 0.05f, l1 + l2 - 0.002f);
        toR = toR.sqrMagnitude > 1e-6f ? toR.normalized : pv.forward;
        // The pole bends the elbow down and out to the right; its component along the reach is
        // removed so the elbow lies in a plane through the shoulder-hand line.
        Vector3 poleR = -pv.up + pv.right * GuardPoleOut;
        Vector3 poleRT = poleR - toR * Vector3.Dot(poleR, toR);
        poleRT = poleRT.sqrMagnitude > 1e-6f ? poleRT.normalized : -pv.up;
        // Law of cosines for the angle at the shoulder: l1 = l2 = 0.3 with reach 0.3 gives cos
        // 0.5, so the elbow sits 60 degrees off the reach line.
        float cosR = Mathf.Clamp((l1 * l1 + dR * dR - l2 * l2) / (2f * l1 * dR), -1f, 1f);
        Vector3 elbowR = shoulder + toR * l1 * cosR + poleRT * l1 * Mathf.Sqrt(1f - cosR * cosR);
        // The upper arm turns to point at the solved elbow, then the forearm to point at the hand
        // target, each by the shortest rotation from its current direction.
        upperR.rotation = Quaternion.FromToRotation(foreR.position - shoulder, elbowR - shoulder) * upperR.rotation;
        foreR.rotation = Quaternion.FromToRotation(handR.position - foreR.position, handAt - foreR.position) * foreR.rotation;
        handR.rotation = handBlended;

        if (!upperL) { upperL = Bone("l upperarm"); foreL = Bone("l forearm"); handL = Bone("l hand"); }
        if (upperL && foreL && handL) {
            // The left wrist target lies along the handle from the grip by GuardLeftUp times the
            // pivot's height scale, 0.03 behind it.
            Vector3 slotDir = fanTgt * fanHandleLocal;
            Vector3 wristT = Vector3.Lerp(handL.position,
                                          holdAt + slotDir * GuardLeftUp * pv.lossyScale.y - pv.forward * 0.03f, e);
            Vector3 shoulder2 = upperL.position;
            float l1b = Vector3.Distance(shoulder2, foreL.position), l2b = Vector3.Distance(foreL.position, handL.position);
            Vector3 toL = wristT - shoulder2;
            float dL = Mathf.Clamp(toL.magnitude, 0.05f, l1b + l2b - 0.002f);
            toL = toL.sqrMagnitude > 1e-6f ? toL.normalized : pv.forward;
            Vector3 poleL = -pv.up - pv.right * GuardPoleOut;            // mirrored
            Vector3 poleLT = poleL - toL * Vector3.Dot(poleL, toL);
            poleLT = poleLT.sqrMagnitude > 1e-6f ? poleLT.normalized : -pv.up;
            float cosL = Mathf.Clamp((l1b * l1b + dL * dL - l2b * l2b) / (2f * l1b * dL), -1f, 1f);
            Vector3 elbowL = shoulder2 + toL * l1b * cosL + poleLT * l1b * Mathf.Sqrt(1f - cosL * cosL);
            upperL.rotation = Quaternion.FromToRotation(foreL.position - shoulder2, elbowL - shoulder2) * upperL.rotation;
            foreL.rotation = Quaternion.FromToRotation(handL.position - foreL.position, wristT - foreL.position) * foreL.rotation;
            // The left hand turns only 60% of the guard weight toward its target.
            handL.rotation = Quaternion.Slerp(handL.rotation,
                Quaternion.LookRotation(-pv.right, slotDir) * Quaternion.Inverse(Quaternion.LookRotation(Vector3.forward, Vector3.up)), e * 0.6f);
        }
    }

    Material fanMat;
    Renderer fanRend;
    GameObject halo;
    Material haloMat;
    float glowStart = -9f;
    float glowRelease = -9f;

    /// <summary>
    /// Starts a glow that builds for build seconds and then fades over GlowFade.
    /// </summary>
    public void FanGlow(float build) {
        glowStart = Time.time;
        glowRelease = Time.time + build;
    }

    /// <summary>
    /// Charge ramps from 0 to 1 between glowStart and glowRelease, then back to 0 over GlowFade:
    /// FanGlow(0.2) at time 10 gives 0.5 at 10.1, 1 at 10.2, 0.5 at 10.35 and 0 after 10.5.
    /// </summary>
    void UpdateFanGlow() {
        float now = Time.time;
        float charge = now < glowRelease
            ? Mathf.Clamp01((now - glowStart) / Mathf.Max(0.01f, glowRelease - glowStart))
            : Mathf.Clamp01(1f - (now - glowRelease) / GlowFade);
        // glowStart below zero means FanGlow has never been called.
        if (glowStart < 0f || now - glowRelease > GlowFade + 0.05f) charge = 0f;
        // Nothing is set up before the first glow; after that the method runs every frame to write
        // the fading values.
        if (charge <= 0f && (!halo || !halo.activeSelf) && fanMat == null) return;
        // First use clones the fan renderer's material so emission changes reach only this model,
        // and points the matching CharacterModel base info at the clone.
        if (!fanRend) {
            foreach (var r in Rig.GetComponentsInChildren<Renderer>(true))
                if (r.name.Contains("bigfan")) { fanRend = r; break; }
            if (!fanRend) return;
            fanMat = new Material(fanRend.sharedMaterial);
            fanRend.sharedMaterial = fanMat;
            if (!cmodel) cmodel = GetComponent<CharacterModel>();
            if (cmodel && cmodel.baseRendererInfos != null)
                for (int i = 0; i < cmodel.baseRendererInfos.Length; i++)
                    if (cmodel.baseRendererInfos[i].renderer == fanRend)
                        cmodel.baseRendererInfos[i].defaultMaterial = fanMat;
            if (fanMat.HasProperty("_EmTex")) fanMat.SetTexture("_EmTex", Texture2D.whiteTexture);
            haloMat = Fx.Additive(Fx.Soft);
            halo = Fx.Quad(Presentation, haloMat, "MadaraFanGlow");
            halo.SetActive(false);
        }
        // Smoothstep of charge shapes both the emission and the halo.
        float c = charge * charge * (3f - 2f * charge);
        if (fanMat.HasProperty("_EmColor")) fanMat.SetColor("_EmColor", new Color(0.55f, 0.8f, 1f) * c);
        if (fanMat.HasProperty("_EmPower")) fanMat.SetFloat("_EmPower", GlowEm * c);
        halo.SetActive(c > 0.01f);
        // The halo sits 55% of the way from grip to tip, faces the camera and grows from 0.8 to 1
        // times GlowHalo with charge.
        if (c > 0.01f && fanTip && fanGrip) {
            var cam = Fx.Cam();
            Vector3 at = Vector3.Lerp(fanGrip.position, fanTip.position, 0.55f);
            halo.transform.position = at;
            if (cam) halo.transform.rotation = cam.transform.rotation;
            halo.transform.localScale = Vector3.one * GlowHalo * (0.8f + 0.2f * c);
            haloMat.SetColor("_TintColor", new Color(0.5f, 0.78f, 1f, GlowHaloAlpha * c));
        }
    }

    /// 0..1: 0 = fan on the back, 1 = fan in hand.
    float runK;
    /// <summary>
    /// Rises at 1/FanDraw per second when the fan is wanted and falls at 1/returnBlend per second
    /// otherwise, so with 0.1 a draw takes 0.1 s.
    /// </summary>
    float fanW;
    Transform fanRoot, fanGrip, handR, chest;

    public bool FanInHand => fanW > 0.5f;

    /// <summary>
    /// Records where the fan sits on the back relative to the chest in the idle's first frame: bone
    /// poses are saved, the clip is sampled at 0, the fan root is set to FanBackOffset, the
    /// chest-relative pose is stored, and the bones are restored so the live pose is undisturbed.
    /// backCaptured is set first, so a missing clip or chest stops further tries.
    /// </summary>
    void CaptureBack() {
        backCaptured = true;
        chest = Bone("spine1");
        var clip = Anim ? Anim.GetClip(isDisplay ? "charsel_nut0" : "nut0") : null;
        if (!clip || !chest || bones == null) return;
        var pos = new Vector3[bones.Length]; var rot = new Quaternion[bones.Length];
        for (int i = 0; i < bones.Length; i++) { pos[i] = bones[i].localPosition; rot[i] = bones[i].localRotation; }
        clip.SampleAnimation(Rig.gameObject, 0f);
        fanRoot.localPosition = FanBackOffset;
        backPos = chest.InverseTransformPoint(fanRoot.position);
        backRot = Quaternion.Inverse(chest.rotation) * fanRoot.rotation;
        for (int i = 0; i < bones.Length; i++) { bones[i].localPosition = pos[i]; bones[i].localRotation = rot[i]; }
    }

    bool backCaptured;
    Vector3 backPos;
    Quaternion backRot = Quaternion.identity;
    /// <summary>
    /// Seconds the fan takes to return to the back, taken from the last action.
    /// </summary>
    float returnBlend = FanReturn;
    float twistNow;
    public float SmashExitAt = -9f;
    /// <summary>
    /// Read by ApplyHoldGrip to decide whether the right hand closes around the fan.
    /// </summary>
    public bool HoldOverNow;

    /// <summary>
    /// Finger transforms under the right hand and their fist rotations sampled from cmb10.
    /// </summary>
    Transform[] gripFingers;
    Quaternion[] gripFist;
    /// <summary>
    /// Eased hand rotation while gripping, seeded from the last hand rotation UpdateFan recorded
    /// when a grip starts.
    /// </summary>
    Quaternion handSmooth;
    Quaternion lastHandRot;
    bool lastHandKnown;
    float gripW;

    /// <summary>
    /// Collects every transform below the right hand except fan parts, samples cmb10 at frame
    /// GripSampleF (2 / 30 s) and keeps their local rotations as the fist, then restores the bones
    /// and the rig root, which sampling can move. Without cmb10 the finger list is emptied so
    /// gripping does nothing.
    /// </summary>
    void CaptureFist() {
        gripFingers = new List<Transform>(handR.GetComponentsInChildren<Transform>(true))
            .Where(x => x != handR && !x.name.Contains("bigfan")).ToArray();
        gripFist = new Quaternion[gripFingers.Length];
        var clip = Anim ? Anim.GetClip("cmb10") : null;
        if (!clip || bones == null) { gripFingers = new Transform[0]; return; }
        var pos = new Vector3[bones.Length]; var rot = new Quaternion[bones.Length];
        for (int i = 0; i < bones.Length; i++) { pos[i] = bones[i].localPosition; rot[i] = bones[i].localRotation; }
        var rp = Rig.localPosition; var rr = Rig.localRotation;
        clip.SampleAnimation(Rig.gameObject, GripSampleF / 30f);
        for (int i = 0; i < gripFingers.Length; i++) gripFist[i] = gripFingers[i].localRotation;
        for (int i = 0; i < bones.Length; i++) { bones[i].localPosition = pos[i]; bones[i].localRotation = rot[i]; }
        Rig.localPosition = rp; Rig.localRotation = rr;
    }

    void ApplyHoldGrip() {
        float e = fanW * fanW * (3f - 2f * fanW);
        // While HoldOverNow, grip weight follows the smoothstep of fanW; otherwise it fades to 0
        // over GripFade seconds.
        if (HoldOverNow) { if (gripW <= 0f) handSmooth = lastHandKnown ? lastHandRot : handR.rotation; gripW = e; }
        else gripW = Mathf.MoveTowards(gripW, 0f, Time.deltaTime / GripFade);
        if (gripW <= 0f) return;
        if (gripFingers == null) CaptureFist();
        for (int i = 0; i < gripFingers.Length; i++)
            gripFingers[i].localRotation = Quaternion.Slerp(gripFingers[i].localRotation, gripFist[i], gripW);
        Quaternion refRot = Presentation ? Presentation.rotation : transform.rotation;
        // The target is the animated hand tilted GripLean degrees about the pivot's right axis,
        // approached at rate GripEase.
        Quaternion target = Quaternion.AngleAxis(GripLean, refRot * Vector3.right) * handR.rotation;
        handSmooth = Quaternion.Slerp(handSmooth, target, 1f - Mathf.Exp(-Time.deltaTime * GripEase));
        handR.rotation = Quaternion.Slerp(handR.rotation, handSmooth, gripW);
    }

    /// <summary>
    /// With a fanUntilF window the fan is wanted only before that frame, so fanUntilF 12 means
    /// frames below 12; otherwise the action's fan flag decides.
    /// </summary>
    static bool FanWanted(ActionPlay a) => a.fanUntilF > 0f ? a.Frame < a.fanUntilF : a.fan;
    /// <summary>
    /// Time until which the fan stays drawn with no action running.
    /// </summary>
    float fanHoldUntil = -9f;

    /// <summary>
    /// Places the fan each frame, first on the back and then blended toward the right hand by fanW.
    /// The back pose follows the chest through the captured offsets, plus offsets in the pivot's
    /// frame that shift with running speed.
    /// </summary>
    void UpdateFan(bool want, float twist = 0f) {
        if (!fanRoot) {
            fanRoot = Bone("bigfan01_trall"); fanGrip = Bone("bigfan01 hand root"); handR = Bone("r hand");
            if (!fanRoot || !fanGrip || !handR) return;
        }
        if (!backCaptured) CaptureBack();
        if (chest) {
            Quaternion face = Presentation ? Presentation.rotation : base.transform.rotation;
            // runK follows horizontal speed over 7 at up to 4 per second: at 3.5 units per second
            // it settles at 0.5, giving BackZ + RunZ * 0.5 = -0.2 and a roll of -9 degrees.
            float speedN = body && Motion ? Mathf.Clamp01(new Vector2(Motion.Velocity.x, Motion.Velocity.z).magnitude / 7f) : 0f;
            runK = Mathf.MoveTowards(runK, speedN, Time.deltaTime * 4f);
            bool robe = appliedSkin >= 0 && SkinGroup[appliedSkin] == 2;
            Vector3 rlocal = robe ? new Vector3(RobeBackX, RobeBackY, RobeBackZ) : Vector3.zero;
            float rpitch = robe ? RobeBackPitch : 0f;
            // Euler offsets are wrapped as face * offset * inverse(face), so they turn about the
            // pivot's axes rather than the world's.
            fanRoot.SetPositionAndRotation(
                chest.TransformPoint(backPos) + face * (rlocal + new Vector3(
                    BackX + RunX * runK,
                    BackY + RunY * runK,
                    BackZ + RunZ * runK)),
                face * Quaternion.Euler(BackPitch + rpitch + RunPitch * runK, BackYaw + RunYaw * runK, BackRoll + RunRoll * runK)
                    * Quaternion.Inverse(face) * (chest.rotation * backRot));
        }
        else fanRoot.localPosition = FanBackOffset;
        float goal = want ? 1f : 0f;
        // The 0.02 floor keeps a zero returnBlend from dividing by zero.
        fanW = Mathf.MoveTowards(fanW, goal, Time.deltaTime / (want ? FanDraw : Mathf.Max(0.02f, returnBlend)));
        if (fanW <= 0f) return;
        ApplyHoldGrip();
        twistNow = Mathf.MoveTowards(twistNow, twist, Time.deltaTime * 900f);
        // Fan rotation that makes the grip child match the hand, with the action's twist about the
        // hand's forward axis; twistNow chases it at 900 degrees per second.
        Quaternion held = handR.rotation * Quaternion.AngleAxis(-twistNow, Vector3.forward) * Quaternion.Inverse(fanGrip.localRotation);
        // Moves the root so the grip lands on the hand, scaling the grip offset by the fan's world
        // scale.
        Vector3 heldPos = handR.position - held * Vector3.Scale(fanGrip.localPosition, fanRoot.lossyScale);
        // During a guard the fan slides back along its handle by GuardSlide times the guard
        // weight.
        if (guardW > 0f && fanAxesKnown)
            heldPos -= held * fanHandleLocal * GuardSlide * guardW * Mathf.Max(0.01f, fanRoot.lossyScale.x);
        float e = fanW * fanW * (3f - 2f * fanW);
        // Blends from the back pose written above, so at fanW 0.5 the fan sits halfway between
        // back and hand.
        fanRoot.SetPositionAndRotation(Vector3.Lerp(fanRoot.position, heldPos, e), Quaternion.Slerp(fanRoot.rotation, held, e));
        lastHandRot = handR.rotation;
        lastHandKnown = true;
    }

    /// <summary>
    /// Blends a gesture clip over the current pose, only while no action runs: the whole rig is
    /// sampled at the gesture frame, then each bone is mixed back toward the pose cached before
    /// sampling.
    /// </summary>
    void ApplyGesture() {
        Gesture g = Gest;
        if (g == null || Action != null) return;
        float age = g.Age;
        if (age >= g.duration) { Gest = null; return; }
        AnimationClip clip = Anim.GetClip(g.clip);
        if (!clip) { Gest = null; return; }
        // Ramps in over fadeIn and out over fadeOut: with fadeIn 0.1, fadeOut 0.12 and duration 1,
        // ages 0.05 and 0.94 both give 0.5.
        float weight = Mathf.Clamp01(age / g.fadeIn) * Mathf.Clamp01((g.duration - age) / g.fadeOut);
        // Standing means grounded with squared horizontal speed under 1.2, about 1.1 units per
        // second.
        bool still = body && Motion && Motion.Grounded
                     && new Vector2(Motion.Velocity.x, Motion.Velocity.z).sqrMagnitude < 1.2f;
        legWeight = Mathf.MoveTowards(legWeight, g.fullBodyWhenStill && still ? 1f : 0f, Time.deltaTime * 6f);
        for (int i = 0; i < bones.Length; i++) { cachePos[i] = bones[i].localPosition; cacheRot[i] = bones[i].localRotation; }
        var rp = Rig.localPosition; var rr = Rig.localRotation;
        // The clip advances from startF to endF over playSeconds when set, otherwise over the
        // whole duration, and holds endF afterwards.
        float playTime = g.playSeconds > 0f ? g.playSeconds : g.duration;
        clip.SampleAnimation(Rig.gameObject, Mathf.Lerp(g.startF, g.endF, Mathf.Clamp01(age / playTime)) / 30f);
        // Sampling can move the rig root, so its local transform is put back.
        Rig.localPosition = rp; Rig.localRotation = rr;
        for (int i = 0; i < bones.Length; i++) {
            if (bones[i] == Rig) continue;
            // Bones under spine take the full gesture weight and the rest only as legWeight
            // allows, so legs keep their run while arms gesture.
            float bw = upper[i] ? weight : weight * legWeight;
            if (bw >= 0.999f) continue;
            bones[i].localPosition = Vector3.Lerp(cachePos[i], bones[i].localPosition, bw);
            bones[i].localRotation = Quaternion.Slerp(cacheRot[i], bones[i].localRotation, bw);
        }
    }

    /// <summary>
    /// Falls back to Mouth when the kuti_down bone is missing.
    /// </summary>
    public Vector3 MouthFront(Vector3 dir) {
        Transform jaw = Bone("kuti_down");
        if (!jaw) return Mouth();
        return jaw.position + dir * 0.12f;
    }

    /// <summary>
    /// Without a head bone, returns a point 1.6 above the model root, or 0.55 above the body core
    /// when there is a body.
    /// </summary>
    public Vector3 Mouth() {
        Transform h = Bone("head");
        if (!h) {
            if (!body) return transform.position + Vector3.up * 1.6f;
            return body.corePosition + Vector3.up * 0.55f;
        }
        return h.position + Presentation.forward * 0.12f - Vector3.up * 0.06f;
    }

    /// <summary>
    /// Only renderers on active objects are found and disabled; Dying stops further animation
    /// updates.
    /// </summary>
    public void Hide() {
        foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = false;
        Dying = true;
    }

    /// <summary>
    /// Tuning values shared by every instance; being static and writable, a change applies to all
    /// models at once.
    /// </summary>
    public static float LobbyYaw = -28f;
    public static float GuardFaceSpin = 90f;
    public static float GuardSlide = 0.36f;
    /// <summary>
    /// Guard grip point in the pivot's local space.
    /// </summary>
    public static float GuardGripX = -0.2f, GuardGripY = 0.5f, GuardGripZ = 0.3f;
    public static float GuardTilt = 18f, GuardRoll = -8f;
    public static float GuardLean = 9f, GuardHead = 10f, GuardChestYaw = 0f;
    public static float GuardBlend = 0.12f;
    public static float GuardPoleOut = 0.45f;
    public static float GuardLeftUp = 0.16f;
    public static float GlowBuild = 0.1f;
    public static float GlowFade = 0.3f;
    public static float GlowHalo = 1.7f, GlowHaloAlpha = 0.5f, GlowEm = 3.2f;
    /// <summary>
    /// Fan root's local position on the back used during capture, and directly when no chest bone
    /// exists.
    /// </summary>
    public static Vector3 FanBackOffset = new Vector3(-0.059f, 0.095f, -0.031f);
    public static float FanDraw = 0.1f, FanReturn = 0.15f;
    public static float FollowFanHold = 0.14f;
    public static float FollowCancelSpeed = 2.5f;
    /// Forward-run posture of the fan on the back.
    public static float RunZ = -0.1f, RunX = 0f, RunY = -0.1f, RunPitch = 0f, RunYaw = 0f, RunRoll = -18f;
    /// <summary>
    /// Base back offsets and angles in the pivot's frame, added on top of the captured chest pose.
    /// </summary>
    public static float BackX = 0f, BackY = 0f, BackZ = -0.15f, BackPitch = -5f, BackYaw = 0f, BackRoll = 0f;
    /// Extra offset and pitch of the fan on the back for the robe skin.
    public static float RobeBackX = 0f, RobeBackY = 0f, RobeBackZ = 0f, RobeBackPitch = 0f;
    public static float GripLean = -25f;
    /// <summary>
    /// GripSampleF is the cmb10 frame used for the fist; GripFade is the seconds taken to release
    /// the grip.
    /// </summary>
    public static float GripEase = 22f, GripSampleF = 2f, GripFade = 0.08f;
}
