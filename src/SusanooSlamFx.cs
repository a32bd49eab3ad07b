/*
 * SusanooSlamFx turns a slam into a SusanooFx.ChakraImpact plus shake and sound. SusanooRingFx
 * draws an expanding, fading ground ring with dust and light. FaceCamera turns its object to the
 * camera's rotation every frame. The first two are the behaviours that Make attaches to the Slam
 * and Ring prefabs.
 */
using RoR2;
using UnityEngine;

namespace MadaraMod
{
    // Slam: a chakra blast at the ground impact.
    public sealed class SusanooSlamFx : FxBase
    {
        private GameObject ringObj;
        private Material ringMat;

        protected override void Begin()
        {
            life = 1.2f;
            float s = data.scale;
            // data.genericFloat carries the blast weight; without it the stride weight is used.
            float w = data.genericFloat > 0f ? data.genericFloat : SusanooFx.WStride;
            // Slams pass repeat false, so they always take the full path and never reset the
            // repeat window.
            SusanooFx.ChakraImpact(data.origin + Vector3.up * 0.8f, SusanooFx.RefRadius, w, false);
            RoR2.ShakeEmitter.CreateSimpleShakeEmitter(data.origin, new Wave { amplitude = 1.8f, frequency = 20f }, 0.4f, 50f, true);
            Util.PlaySound("Play_Madara_Stride_Slam", gameObject);
        }
    }

    // One outward ring where the heavy overhead swing meets the ground.
    public sealed class SusanooRingFx : FxBase
    {
        private GameObject ringObj;
        private Material ringMat;

        protected override void Begin()
        {
            life = 1.0f;
            float s = data.scale;
            Vector3 ground = Combat.Ground(data.origin + Vector3.up, 4f);
            ringObj = Fx.Quad(transform, null, "SusanooPressureRing");
            ringMat = Fx.Additive(Fx.Ring);
            ringObj.GetComponent<Renderer>().sharedMaterial = ringMat;
            ringObj.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            ringObj.transform.position = ground + Vector3.up * 0.15f;
            var dust = WindFx.Dust(transform, 40, true);
            var ds = dust.shape;
            // Dust radius and speed grow with data.scale; scale 5 gives a radius of 1.5 and speeds
            // of 6 to 11.
            ds.shapeType = ParticleSystemShapeType.Circle; ds.radius = s * 0.3f;
            ds.rotation = new Vector3(-90f, 0f, 0f);
            dust.transform.position = ground + Vector3.up * 0.2f;
            var dm = dust.main;
            dm.startSpeed = new ParticleSystem.MinMaxCurve(s * 1.2f, s * 2.2f);
            dm.startSize = new ParticleSystem.MinMaxCurve(1.2f, 3f);
            dust.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.2f;
            dust.Emit(22);
            var light = gameObject.AddComponent<Light>();
            light.color = MadaraFx.Blue; light.range = s * 2.5f; light.intensity = 5f;
            gameObject.AddComponent<LightFade>().life = 0.5f;
            RoR2.ShakeEmitter.CreateSimpleShakeEmitter(ground, new Wave { amplitude = 1.4f, frequency = 18f }, 0.35f, 40f, true);
        }

        /// <summary>
        /// Over the first 0.55 s the ring grows from 0.3 to 2.4 times data.scale on a square-root
        /// ease while its alpha falls from 0.8 to 0. At 0.1375 s it is at 1.35 times scale with
        /// alpha 0.6, and afterwards it holds full size at zero alpha.
        /// </summary>
        private void LateUpdate()
        {
            if (!ringObj) return;
            float a = Mathf.Clamp01(Age / 0.55f);
            ringObj.transform.localScale = Vector3.one * Mathf.Lerp(0.3f, 2.4f, Mathf.Sqrt(a)) * data.scale;
            ringMat.SetColor("_TintColor", new Color(0.55f, 0.82f, 1f, (1f - a) * 0.8f));
        }
    }

    // Keeps the magatama eye and halo quads facing the camera.
    public sealed class FaceCamera : MonoBehaviour
    {
        private void LateUpdate()
        {
            // Copying the camera's rotation keeps the quad parallel to the view plane; with no
            // camera, the rotation is left unchanged.
            var cam = Fx.Cam();
            if (cam) transform.rotation = cam.transform.rotation;
        }
    }
}
