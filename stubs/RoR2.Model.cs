/*
 * Stand-in for the game assembly (RoR2): survivors, skins and the parts of a character model
 * (CharacterModel, ChildLocator, ModelLocator, panel parameters, item display rules). Holds only
 * what the mod calls; data classes are plain fields. SkinDef.Apply really swaps materials and
 * activates objects on the model it is given.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public class SkinDef : ScriptableObject
    {
        public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        /// <summary>The mod gives these empty; nothing here replaces meshes, ghosts or minion skins.</summary>
        public struct MeshReplacement { }
        public struct ProjectileGhostReplacement { }
        public struct MinionSkinReplacement { }

        public string nameToken;
        public Sprite icon;
        /// <summary>The model the renderers and objects below belong to; Apply finds their counterparts by path.</summary>
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObjectActivation[] gameObjectActivations;
        public MeshReplacement[] meshReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;

        /// <summary>
        /// Applies the base skins, then this one, to model (rootObject or a copy of it): each
        /// renderer gets its material and the CharacterModel's base infos become these, and each
        /// listed object is shown or hidden.
        /// </summary>
        public void Apply(GameObject model)
        {
            if (baseSkins != null) foreach (var b in baseSkins) if (b) b.Apply(model);
            var infos = new List<CharacterModel.RendererInfo>();
            if (rendererInfos != null)
                foreach (var info in rendererInfos)
                {
                    var copy = info;
                    var t = Counterpart(model, info.renderer ? info.renderer.transform : null);
                    copy.renderer = t ? t.GetComponent<Renderer>() : null;
                    if (!copy.renderer) continue;
                    copy.renderer.sharedMaterial = copy.defaultMaterial;
                    infos.Add(copy);
                }
            var cm = model.GetComponent<CharacterModel>();
            if (cm && rendererInfos != null && rendererInfos.Length > 0) cm.baseRendererInfos = infos.ToArray();
            if (gameObjectActivations != null)
                foreach (var a in gameObjectActivations)
                {
                    var t = Counterpart(model, a.gameObject ? a.gameObject.transform : null);
                    if (t) t.gameObject.SetActive(a.shouldActivate);
                }
        }

        /// <summary>The transform under model at the path t has under rootObject.</summary>
        Transform Counterpart(GameObject model, Transform t)
        {
            if (!t || !rootObject || model == rootObject) return t;
            var path = new List<string>();
            for (var p = t; p && p != rootObject.transform; p = p.parent) path.Insert(0, p.name);
            return path.Count == 0 ? model.transform : model.transform.Find(string.Join("/", path));
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
        public int currentSkinIndex;

        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length) return;
            currentSkinIndex = skinIndex;
            skins[skinIndex].Apply(gameObject);
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        public RendererInfo[] baseRendererInfos;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        /// <summary>The body this model belongs to; none for a lobby display.</summary>
        public CharacterBody body;

        void Awake() { body = GetComponentInParent<CharacterBody>(); }
    }

    public class ChildLocator : MonoBehaviour
    {
        public struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs;

        public Transform FindChild(string childName)
        {
            if (transformPairs != null)
                foreach (var p in transformPairs) if (p.name == childName) return p.transform;
            return null;
        }
    }

    /// <summary>Points a body at its model, which here stays a child of the body.</summary>
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        /// <summary>The transform the model hangs from.</summary>
        public Transform modelBaseTransform;
    }

    /// <summary>How the character select and logbook panels frame the model.</summary>
    public class ModelPanelParameters : MonoBehaviour
    {
        public Transform focusPointTransform, cameraPositionTransform;
        public float minDistance, maxDistance;
        public Quaternion modelRotation;
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        /// <summary>One group per item and per equipment; the stand-in has no items, so both start empty.</summary>
        public DisplayRuleGroup[] runtimeItemRuleGroups = new DisplayRuleGroup[0];
        public DisplayRuleGroup[] runtimeEquipmentRuleGroups = new DisplayRuleGroup[0];
    }

    public struct DisplayRuleGroup { public ItemDisplayRule[] rules; }

    /// <summary>The mod only makes empty arrays of these.</summary>
    public struct ItemDisplayRule { }

    public static class ViewablesCatalog
    {
        /// <summary>An entry in the tree of things a profile has seen (a skill variant here).</summary>
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }
}
