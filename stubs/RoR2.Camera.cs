/*
 * Stand-in for the game assembly (RoR2): the camera rig, a body's camera parameters with their
 * overrides, and the basic player camera mode. Holds only what the mod calls. It renders nothing:
 * each frame the rig places its scene camera behind its target from the target's current camera
 * parameters and the mode's pitch and yaw, so the camera's transform is there to be read.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.CameraModes;
using UnityEngine;

namespace RoR2
{
    public struct BlendableFloat { public float value, alpha; }
    public struct BlendableVector3 { public Vector3 value; public float alpha; }

    public struct CharacterCameraParamsData
    {
        public BlendableVector3 idealLocalCameraPos;
        public BlendableFloat pivotVerticalOffset;
    }

    /// <summary>A body's authored camera setup.</summary>
    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public CharacterCameraParams cameraParams;
        public bool dontRaycastToPivot;

        public struct CameraParamsOverrideRequest { public CharacterCameraParamsData cameraParamsData; public float priority; }
        public struct CameraParamsOverrideHandle { internal int id; }

        readonly List<(int id, CameraParamsOverrideRequest request)> overrides = new List<(int, CameraParamsOverrideRequest)>();
        int lastId;

        /// <summary>Adds an override, which counts at once: the stand-in does not blend over time.</summary>
        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = 0.2f)
        {
            overrides.Add((++lastId, request));
            return new CameraParamsOverrideHandle { id = lastId };
        }
        public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = 0.2f)
        {
            overrides.RemoveAll(o => o.id == handle.id);
            return default;
        }

        /// <summary>The authored data with each override laid over it in priority order, weighted by its alphas.</summary>
        internal CharacterCameraParamsData currentData
        {
            get
            {
                var d = cameraParams ? cameraParams.data : default;
                foreach (var o in overrides.OrderBy(o => o.request.priority))
                {
                    var r = o.request.cameraParamsData;
                    d.idealLocalCameraPos.value = Vector3.Lerp(d.idealLocalCameraPos.value, r.idealLocalCameraPos.value, r.idealLocalCameraPos.alpha);
                    d.pivotVerticalOffset.value = Mathf.Lerp(d.pivotVerticalOffset.value, r.pivotVerticalOffset.value, r.pivotVerticalOffset.alpha);
                }
                return d;
            }
        }
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();

        public Camera sceneCam;
        public GameObject target;
        public LocalUser localUserViewer;
        public CameraModeBase cameraMode = CameraModePlayerBasic.playerBasic;
        internal object cameraModeInstanceData;

        void Awake()
        {
            if (sceneCam) return;
            sceneCam = new GameObject("Scene Camera").AddComponent<Camera>();
            sceneCam.transform.SetParent(transform, false);
        }
        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        void LateUpdate()
        {
            if (!target || cameraMode == null) return;
            var ct = target.GetComponent<CameraTargetParams>();
            var d = ct ? ct.currentData : default;
            var rot = cameraMode.GetRotation(this);
            var pivot = target.transform.position + Vector3.up * d.pivotVerticalOffset.value;
            sceneCam.transform.position = pivot + rot * d.idealLocalCameraPos.value;
            sceneCam.transform.rotation = rot;
        }
    }
}

namespace RoR2.CameraModes
{
    public abstract class CameraModeBase
    {
        /// <summary>The state this mode keeps for the given rig, made on first use.</summary>
        public object DebugGetInstanceData(CameraRigController cameraRigController)
        {
            if (cameraRigController.cameraModeInstanceData == null) cameraRigController.cameraModeInstanceData = CreateInstanceData(cameraRigController);
            return cameraRigController.cameraModeInstanceData;
        }
        protected abstract object CreateInstanceData(CameraRigController cameraRigController);
        internal abstract Quaternion GetRotation(CameraRigController cameraRigController);
    }

    public class CameraModePlayerBasic : CameraModeBase
    {
        public static readonly CameraModePlayerBasic playerBasic = new CameraModePlayerBasic();

        public class InstanceData
        {
            public float pitch, yaw;
            public void SetPitchYawFromLookVector(Vector3 lookVector)
            {
                var v = lookVector.normalized;
                yaw = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
                pitch = -Mathf.Asin(Mathf.Clamp(v.y, -1f, 1f)) * Mathf.Rad2Deg;
            }
        }

        protected override object CreateInstanceData(CameraRigController rig)
        {
            var data = new InstanceData();
            if (rig.target) data.SetPitchYawFromLookVector(rig.target.transform.forward);
            return data;
        }
        internal override Quaternion GetRotation(CameraRigController rig)
        {
            var data = (InstanceData)DebugGetInstanceData(rig);
            return Quaternion.Euler(data.pitch, data.yaw, 0f);
        }
    }
}
