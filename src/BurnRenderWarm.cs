/*
 * Places a tiny quad carrying the burn effect's overlay material 0.6 units ahead of the camera
 * returned by Fx.Cam once a run, a camera rig and an enabled camera exist. It keeps the quad there
 * for three further LateUpdate calls and then destroys it. The static done flag is shared by every
 * instance, so after one warm-up, or one failed setup, any other instance disables itself on its
 * next LateUpdate.
 */
using System;
using RoR2;
using UnityEngine;

namespace MadaraMod
{
    // Renders the burn overlay material for a few frames in front of the game's camera,
    // so it is already warmed up when the burn is first shown.
    public sealed class BurnRenderWarm : MonoBehaviour
    {
        /// <summary>
        /// Static, so once set it stops every instance for the rest of the process; a failed setup
        /// also sets it, so setup is never retried.
        /// </summary>
        private static bool done;
        private GameObject probe;
        private int frames;

        private void LateUpdate()
        {
            if (done)
            {
                enabled = false;
                return;
            }
            // The first call that finds a run, a rig and an enabled camera only builds the probe
            // and returns; counting starts on the next call.
            if (probe == null)
            {
                if (!Run.instance || CameraRigController.readOnlyInstancesList.Count == 0) return;
                Camera cam = Fx.Cam();
                if (cam == null || !cam.isActiveAndEnabled) return; // wait for an active game camera
                try
                {
                    probe = new GameObject("MadaraBurnWarm");
                    var fx = BurnEffectController.normalEffect;
                    // If the effect or its material is absent, the probe stays empty but still
                    // goes through the three frames before it is destroyed.
                    if (fx != null && fx.overlayMaterial) Fx.Quad(probe.transform, fx.overlayMaterial, "overlay").transform.localScale = Vector3.one * 0.0005f;
                    probe.transform.position = cam.transform.position + cam.transform.forward * 0.6f;
                    probe.transform.rotation = cam.transform.rotation;
                    frames = 0;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogInfo("MADARA_GFA render warm skipped " + ex.Message);
                    done = true;
                }
                return;
            }
            // Keep it in front of the game's own camera so that camera renders it.
            var c = Fx.Cam();
            if (c != null)
            {
                probe.transform.position = c.transform.position + c.transform.forward * 0.6f;
                probe.transform.rotation = c.transform.rotation;
            }
            // Pre-increment counts the calls after setup, so the probe is destroyed on the third
            // of them.
            if (++frames >= 3)
            {
                UnityEngine.Object.Destroy(probe);
                done = true; enabled = false;
                Plugin.Log.LogInfo("MADARA_GFA render warm done");
            }
        }
    }
}
