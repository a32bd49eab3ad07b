/*
 * Finds the mod's Assets folder beside its DLL and serves what lies in it: icons from Icons/ as
 * sprites, textures from Textures/ and models from Models/<role>.json. Each is read from disk on
 * first request and kept, misses included, so later calls cost a dictionary lookup. Other files
 * in the folder (the sound bank, the blade table) are read by their own owners through Assets.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MadaraMod
{
    /// <summary>
    /// The one place that knows the asset folder's layout, so the rest of the mod asks for art
    /// and models by name.
    /// </summary>
    public static class Media
    {
        /// <summary>
        /// The Assets folder beside the mod's DLL; set by Load before anything else reads files.
        /// </summary>
        public static string Assets { get; private set; }

        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, ModelData> models = new Dictionary<string, ModelData>();

        /// <summary>
        /// Plugin.Awake calls this first, because the sound bank, buffs, skills and body all load
        /// files from the folder it finds.
        /// </summary>
        public static void Load()
        {
            Assets = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "Assets");
        }

        /// <summary>
        /// Never null, since callers read .texture straight off it: a missing file gives a blank
        /// 4x4 sprite under that name.
        /// </summary>
        public static Sprite Icon(string name)
        {
            Sprite icon;
            if (icons.TryGetValue(name, out icon)) return icon;
            Texture2D tex = Read(Path.Combine(Assets, "Icons", name + ".png")) ?? new Texture2D(4, 4) { name = name };
            icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            icon.name = name;
            return icons[name] = icon;
        }

        /// <summary>
        /// Null for a null name or a file that is not there, so callers can fall back to their
        /// own texture. One Texture2D per file name is shared by every caller.
        /// </summary>
        public static Texture2D Texture(string fileName)
        {
            if (fileName == null) return null;
            Texture2D tex;
            if (!textures.TryGetValue(fileName, out tex))
                textures[fileName] = tex = Read(Path.Combine(Assets, "Textures", fileName));
            return tex;
        }

        /// <summary>
        /// The parsed Models/&lt;role&gt;.json, or null when the role has no file.
        /// </summary>
        public static ModelData Model(string role)
        {
            ModelData data;
            if (!models.TryGetValue(role, out data))
            {
                string path = Path.Combine(Assets, "Models", role + ".json");
                models[role] = data = File.Exists(path) ? JsonUtility.FromJson<ModelData>(File.ReadAllText(path)) : null;
            }
            return data;
        }

        /// <summary>
        /// Lets Rigs skip a skin whose model was not shipped.
        /// </summary>
        public static bool HasModel(string role) { return Model(role) != null; }

        /// <summary>
        /// Decodes a PNG into a readable texture named after the file, or null when it is absent.
        /// </summary>
        static Texture2D Read(string path)
        {
            if (!File.Exists(path)) return null;
            var tex = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(path) };
            tex.LoadImage(File.ReadAllBytes(path));
            return tex;
        }
    }
}
