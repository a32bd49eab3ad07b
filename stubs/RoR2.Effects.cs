/*
 * Stand-in for the game assembly's effects (RoR2): effect prefabs and their data, the effect
 * manager that spawns them, and camera shake. It holds only what the mod calls. Nothing is drawn:
 * SpawnEffect makes a live copy of the prefab at the data's origin, whose EffectComponent has the
 * data before its Start, and traces "effect <prefab> at (x, y, z)".
 */
using System.Globalization;
using UnityEngine;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f, genericFloat;
        public Color color = Color.white;
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool applyScale, parentToReferencedTransform;

        void Start() { if (applyScale && effectData != null) transform.localScale = Vector3.one * effectData.scale; }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public bool DoNotPool;
    }

    public class EffectDef
    {
        public GameObject prefab;
        public string prefabName;
        public EffectComponent prefabEffectComponent;

        public EffectDef(GameObject prefab)
        {
            this.prefab = prefab;
            prefabName = prefab ? prefab.name : null;
            prefabEffectComponent = prefab ? prefab.GetComponent<EffectComponent>() : null;
        }
    }

    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            var go = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            var ec = go.GetComponent<EffectComponent>();
            if (ec) ec.effectData = effectData;
            Vector3 o = effectData.origin;
            StandIn.Engine.Trace("effect " + effectPrefab.name + " at (" + string.Join(", ",
                o.x.ToString("0.00", CultureInfo.InvariantCulture), o.y.ToString("0.00", CultureInfo.InvariantCulture),
                o.z.ToString("0.00", CultureInfo.InvariantCulture)) + ")");
        }
    }

    public struct Wave
    {
        public float amplitude, frequency, cycleOffset;
    }

    /// <summary>A camera shake source; the stand-in has no camera to shake, so it only lives for its duration.</summary>
    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration, radius;
        public bool amplitudeTimeDecay;

        public static void CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool amplitudeTimeDecay)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var s = go.AddComponent<ShakeEmitter>();
            s.wave = wave; s.duration = duration; s.radius = radius; s.amplitudeTimeDecay = amplitudeTimeDecay;
            Destroy(go, duration);
        }
    }
}
