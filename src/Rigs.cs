/*
 * Builds Unity GameObject hierarchies from Media model data. Instantiate keeps one inactive,
 * persistent template per role, built by Make, and returns a fresh clone on each call. Make turns
 * the bone rest poses into Transforms and each mesh into a SkinnedMeshRenderer whose material
 * comes from Mat. It then converts every clip into legacy AnimationClip curves addressed by bone
 * path. For the "Madara" role, the main meshes go under Skin0, and each alternate skin listed in
 * CharVisual.SkinRig gets its own hidden SkinN child. Both caches are static and never cleared, so
 * PupilScale only affects templates built after it changes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace MadaraMod
{
    /// <summary>
    /// Rebuilds the exported skeleton, skin and clips on a real GameObject
    /// hierarchy with a legacy Animation component. Each role gets one hidden
    /// template, and every request gets its own instance of it.
    /// </summary>
    public static class Rigs
    {
        /// <summary>
        /// Keyed by role; a role's template is built once and every later call clones it.
        /// </summary>
        static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();
        /// <summary>
        /// Keyed by texture name, so every mesh using the same texture shares one material
        /// instance, and editing it changes them all.
        /// </summary>
        static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        // Scale applied to the eye meshes' UVs about the iris centre.
        public static float PupilScale = 0.8f;
        public static readonly Vector2 IrisCentre = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// V reads the first three floats; Q reads them in x, y, z, w order, the order Unity's
        /// Quaternion constructor expects.
        /// </summary>
        static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        static Quaternion Q(float[] a) { return new Quaternion(a[0], a[1], a[2], a[3]); }

        const string MaterialShader = "Hopoo Games/Deferred/Standard";

        /// <summary>
        /// One shared material per texture: two-sided, white, with low specular.
        /// </summary>
        public static Material Mat(string texture)
        {
            string key = texture ?? "";
            Material mat;
            if (materials.TryGetValue(key, out mat)) return mat;
            // Falls back to Unity's Standard shader when the named shader is not loaded.
            mat = new Material(Shader.Find(MaterialShader) ?? Shader.Find("Standard"));
            mat.color = Color.white;
            // A _Cull value of 0 is Unity's CullMode.Off, which disables back-face culling and
            // makes the surface two-sided.
            if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", 0);
            if (mat.HasProperty("_SpecularStrength")) mat.SetFloat("_SpecularStrength", 0.08f);
            // If no texture is found, the material keeps no main texture but is still cached under
            // this key.
            Texture2D tex = Media.Texture(texture);
            if (tex != null) mat.mainTexture = tex;

            // The big fan gets a warm grey tint and more specular and smoothness.
            if (key.Contains("bigfan"))
            {
                mat.color = new Color(0.78f, 0.76f, 0.72f);
                if (mat.HasProperty("_SpecularStrength")) mat.SetFloat("_SpecularStrength", 0.25f);
                if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.35f);
            }

            return materials[key] = mat;
        }

        /// <summary>A full skeleton + skin hierarchy instance, named <paramref name="role"/>.</summary>
        public static GameObject Instantiate(string role, Transform parent)
        {
            GameObject template;
            if (!templates.TryGetValue(role, out template))
            {
                // The template is deactivated so it never renders or animates itself. It also
                // survives scene loads, so the build cost is paid once per role.
                template = Make(role, Media.Model(role));
                template.SetActive(false);
                Object.DontDestroyOnLoad(template);
                templates[role] = template;
            }
            // With worldPositionStays false the clone keeps its local transform relative to
            // parent. The rename drops Unity's "(Clone)" suffix.
            GameObject instance = Object.Instantiate(template, parent, false);
            instance.name = role;
            instance.SetActive(true);
            return instance;
        }

        static GameObject Make(string role, ModelData data)
        {
            GameObject root = new GameObject("MadaraRig_" + role);
            Animation anim = root.AddComponent<Animation>();
            anim.cullingType = AnimationCullingType.AlwaysAnimate;

            // Transforms are created in data.bones order, so parent indices and mesh bone indices
            // both point into this array. Creating them all first lets a bone's parent appear
            // later in the list.
            Transform[] bones = data.bones.Select(b => new GameObject(b.name).transform).ToArray();
            for (int i = 0; i < bones.Length; i++)
            {
                BoneData b = data.bones[i];
                // A negative parent index attaches the bone directly to the root object.
                bones[i].SetParent(b.parent < 0 ? root.transform : bones[b.parent], false);
                bones[i].localPosition = V(b.rest.p);
                bones[i].localRotation = Q(b.rest.q);
                bones[i].localScale = V(b.rest.s);
            }

            // The main character's meshes (all but the fan) go under "Skin0";
            // every alternate skin's meshes go under its own hidden "SkinN" child.
            bool hasSkins = role == "Madara";
            Transform skin0 = null;
            // Index 0 is the base model's own meshes; alternate skins are appended with their
            // SkinRig index.
            var skins = new List<(int index, MeshData[] m)> { (0, data.meshes) };
            if (hasSkins)
            {
                skin0 = new GameObject("Skin0").transform;
                skin0.SetParent(root.transform, false);
                // Starts at 1 because index 0 is the base. Entries with an empty name or no loaded
                // model are skipped, so that skin gets no child object.
                for (int k = 1; k < CharVisual.SkinRig.Length; k++)
                {
                    string rig = CharVisual.SkinRig[k];
                    if (!string.IsNullOrEmpty(rig) && Media.HasModel(rig))
                        skins.Add((k, Media.Model(rig).meshes));
                }
            }

            foreach (var skin in skins)
            foreach (MeshData m in skin.m)
            {
                Transform parent = root.transform;
                // Meshes named "bigfan" stay directly under root, so toggling skin children never
                // hides them.
                if (hasSkins && skin.index == 0 && !m.name.Contains("bigfan"))
                    parent = skin0;
                else if (hasSkins && skin.index > 0)
                {
                    // Reuses the child made by an earlier mesh of the same skin. A new child
                    // starts inactive.
                    parent = root.transform.Find("Skin" + skin.index);
                    if (!parent)
                    {
                        parent = new GameObject("Skin" + skin.index).transform;
                        parent.SetParent(root.transform, false);
                        parent.gameObject.SetActive(false);
                    }
                }
                GameObject mo = new GameObject(m.name);
                mo.transform.SetParent(parent, false);

                SkinnedMeshRenderer smr = mo.AddComponent<SkinnedMeshRenderer>();
                // 32-bit indices allow meshes with more than 65535 vertices.
                Mesh mesh = new Mesh { name = role + "_" + m.name, indexFormat = IndexFormat.UInt32 };
                // Arrays are flat: v and n hold 3 floats per vertex, uv 2, and bi and bw 4. For
                // example, vertex 2's position is v[6], v[7], v[8].
                int vc = m.v.Length / 3;
                Vector3[] vs = new Vector3[vc], ns = new Vector3[vc];
                Vector2[] uvs = new Vector2[vc];
                BoneWeight[] bw = new BoneWeight[vc];
                bool iris = m.name.Contains("eye_l_") || m.name.Contains("eye_r_");
                for (int k = 0; k < vc; k++)
                {
                    vs[k] = new Vector3(m.v[k * 3], m.v[k * 3 + 1], m.v[k * 3 + 2]);
                    ns[k] = new Vector3(m.n[k * 3], m.n[k * 3 + 1], m.n[k * 3 + 2]);
                    uvs[k] = new Vector2(m.uv[k * 2], m.uv[k * 2 + 1]);
                    // Scale the eye UVs about the iris centre.
                    if (iris) uvs[k] = IrisCentre + (uvs[k] - IrisCentre) * PupilScale;
                    bw[k] = new BoneWeight
                    {
                        boneIndex0 = m.bi[k * 4], boneIndex1 = m.bi[k * 4 + 1],
                        boneIndex2 = m.bi[k * 4 + 2], boneIndex3 = m.bi[k * 4 + 3],
                        weight0 = m.bw[k * 4], weight1 = m.bw[k * 4 + 1],
                        weight2 = m.bw[k * 4 + 2], weight3 = m.bw[k * 4 + 3],
                    };
                }
                mesh.vertices = vs;
                mesh.normals = ns;
                mesh.uv = uvs;
                mesh.triangles = m.tri;
                mesh.boneWeights = bw;
                // Bind poses come from the bones' current rest transforms relative to root, so
                // vertex data must be in the root's space.
                mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * root.transform.localToWorldMatrix).ToArray();
                mesh.RecalculateBounds();

                smr.sharedMesh = mesh;
                smr.bones = bones;
                // Assumes the model has at least one bone.
                smr.rootBone = bones[0];
                smr.updateWhenOffscreen = true;
                // A fixed box, 6 units wide and centred 1 unit up, serves as the renderer's
                // bounds.
                smr.localBounds = new Bounds(Vector3.up, Vector3.one * 6f);
                smr.sharedMaterial = Mat(m.texture);
            }

            // Each path walks the parent chain up to the root, for example a bone "hand" under
            // "arm" under "hips" gives "hips/arm/hand". Paths are relative to the object holding
            // the Animation component.
            string[] paths = new string[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                string path = data.bones[i].name;
                for (int p = data.bones[i].parent; p >= 0; p = data.bones[p].parent) path = data.bones[p].name + "/" + path;
                paths[i] = path;
            }

            foreach (ClipData clip in data.clips)
            {
                AnimationClip ac = new AnimationClip
                {
                    legacy = true,
                    frameRate = 30f,
                    wrapMode = clip.loop ? WrapMode.Loop : WrapMode.ClampForever,
                };
                // Frames are evenly spaced over the duration, for example 1 s with 31 frames gives
                // 1/30 s. A single-frame clip uses 1/30 s and avoids dividing by zero.
                float dt = clip.frames.Length > 1 ? clip.duration / (clip.frames.Length - 1) : 1f / 30f;
                for (int bi = 0; bi < bones.Length; bi++)
                {
                    // Channels 0-2 are position, 3-6 rotation x, y, z, w, and 7-9 scale.
                    for (int aspect = 0; aspect < 10; aspect++)
                    {
                        Keyframe[] keys = new Keyframe[clip.frames.Length];
                        bool flat = true;
                        float first = 0f;
                        for (int f = 0; f < keys.Length; f++)
                        {
                            PoseData p = clip.frames[f].bones[bi];
                            float v = aspect < 3 ? p.p[aspect] : aspect < 7 ? p.q[aspect - 3] : p.s[aspect - 7];
                            keys[f] = new Keyframe(f * dt, v);
                            if (f == 0) first = v;
                            else if (v != first) flat = false;
                        }
                        // A constant channel with more than two keys is reduced to a key at 0 and
                        // a key at duration. This keeps the clip small but still overrides the
                        // bone.
                        if (flat && keys.Length > 2)
                            keys = new Keyframe[] { keys[0], new Keyframe(clip.duration, first) };
                        for (int k = 0; k < keys.Length; k++)
                        {
                            // Linear tangents: each key's slope toward its neighbour, and zero at
                            // the ends. For example, values 0 and 3 one second apart give tangents
                            // of 3. The 1e-4 floor prevents division by zero when two keys share a
                            // time.
                            keys[k].inTangent = k > 0 ? (keys[k].value - keys[k - 1].value) / Mathf.Max(1e-4f, keys[k].time - keys[k - 1].time) : 0f;
                            keys[k].outTangent = k + 1 < keys.Length ? (keys[k + 1].value - keys[k].value) / Mathf.Max(1e-4f, keys[k + 1].time - keys[k].time) : 0f;
                        }
                        string prop = aspect < 3 ? "localPosition." + "xyz"[aspect]
                            : aspect < 7 ? "localRotation." + "xyzw"[aspect - 3]
                            : "localScale." + "xyz"[aspect - 7];
                        ac.SetCurve(paths[bi], typeof(Transform), prop, new AnimationCurve(keys));
                    }
                }
                // Flips quaternion signs between keys so rotations interpolate the short way
                // instead of spinning.
                ac.EnsureQuaternionContinuity();
                // Clips are registered by name on the template's Animation, so every clone carries
                // them.
                anim.AddClip(ac, clip.name);
            }
            return root;
        }
    }
}
