/*
 * Stand-in for the game assembly (RoR2 and its HG helpers): the burn effect's parameters, the
 * character select screen, and the namespaces the mod imports without using anything from them.
 * Holds only what the mod calls. The burn's art is a blank placeholder.
 */
using UnityEngine;

namespace RoR2
{
    public class BurnEffectController : MonoBehaviour
    {
        public class EffectParams
        {
            public GameObject fireEffectPrefab;
            public Material overlayMaterial;
        }

        /// <summary>The ordinary burn: a flame prefab kept inert with the stock prefabs, and its overlay material.</summary>
        public static readonly EffectParams normalEffect = new EffectParams
        {
            fireEffectPrefab = LegacyResourcesAPI.NewPrefab("FireEffect"),
            overlayMaterial = new Material(Shader.Find("Standard")) { name = "matOnFire" },
        };
    }
}

namespace RoR2.UI
{
    /// <summary>
    /// The character select screen: shows the display prefab of the survivor the first local
    /// user picked (NetworkUser.bodyIndexPreference), in the skin of the user's loadout, made
    /// again whenever the pick changes.
    /// </summary>
    public class CharacterSelectController : MonoBehaviour
    {
        /// <summary>The display now shown, a live copy of the survivor's display prefab.</summary>
        public GameObject currentDisplay;
        BodyIndex shown = BodyIndex.None;

        void Update()
        {
            var user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            var pick = user ? user.bodyIndexPreference : BodyIndex.None;
            if (pick == shown) return;
            shown = pick;
            if (currentDisplay) Destroy(currentDisplay);
            var survivor = SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.GetBodyPrefab(pick));
            currentDisplay = survivor && survivor.displayPrefab ? Instantiate(survivor.displayPrefab, transform) : null;
            var skins = currentDisplay ? currentDisplay.GetComponentInChildren<ModelSkinController>() : null;
            if (skins) skins.ApplySkin((int)user.localUser.userProfile.loadout.bodyLoadoutManager.GetSkinIndex(pick));
        }
    }
}

namespace RoR2.Audio
{
    /// <summary>The mod imports this namespace but uses nothing from it.</summary>
    internal static class NamespaceImported { }
}

namespace RoR2.Navigation
{
    /// <summary>The mod imports this namespace but uses nothing from it.</summary>
    internal static class NamespaceImported { }
}

namespace HG
{
    /// <summary>The mod imports this namespace but uses nothing from it.</summary>
    internal static class NamespaceImported { }
}
