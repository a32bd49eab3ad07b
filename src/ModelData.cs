/*
 * The model data that Media reads from the Assets/Models JSON files and Rigs turns into a rig:
 * bones with their rest poses, skinned meshes as flat arrays, and clips as one pose per bone per
 * frame. Plain public fields, so JsonUtility fills them by name.
 */
using System;

namespace MadaraMod
{
    /// <summary>
    /// One exported figure. Mesh bone indices, bone parent indices and each frame's poses all
    /// follow the order of bones.
    /// </summary>
    [Serializable]
    public class ModelData
    {
        public BoneData[] bones;
        public MeshData[] meshes;
        public ClipData[] clips;
    }

    /// <summary>
    /// A bone and its rest pose relative to its parent; a negative parent hangs it on the rig root.
    /// </summary>
    [Serializable]
    public class BoneData
    {
        public string name;
        public int parent;
        public PoseData rest;
    }

    /// <summary>
    /// Flat vertex arrays: v and n hold 3 floats per vertex, uv 2, bi and bw 4 bone indices and
    /// weights; tri holds 3 vertex indices per triangle. texture names a file in Assets/Textures.
    /// </summary>
    [Serializable]
    public class MeshData
    {
        public string name;
        public string texture;
        public float[] v, n, uv, bw;
        public int[] tri, bi;
    }

    /// <summary>
    /// Frames are spread evenly over duration seconds.
    /// </summary>
    [Serializable]
    public class ClipData
    {
        public string name;
        public bool loop;
        public float duration;
        public FrameData[] frames;
    }

    /// <summary>
    /// One frame of a clip: a local pose for every bone, in bone order.
    /// </summary>
    [Serializable]
    public class FrameData
    {
        public PoseData[] bones;
    }

    /// <summary>
    /// Local position, rotation (x, y, z, w) and scale.
    /// </summary>
    [Serializable]
    public class PoseData
    {
        public float[] p, q, s;
    }
}
