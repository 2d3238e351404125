/*
 * Persisted camera settings and named view presets, serialized with Newtonsoft.Json. Presets store
 * a pose and field of view, and they can be looked up by shortcut or by name.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zenvitia.BaseCam
{
    [Serializable]
    public sealed class Settings
    {
        internal const int CameraFps = 30;
        /// <summary>
        /// Has no initializer, so it defaults to 0.
        /// </summary>
        public int treeRadius;
        public int schemaVersion = 1;
        public int width = 1920;
        public int height = 1080;
        public int fps = CameraFps;
        public float maxDistance = 100f;
        public string filter = "normal";
        public List<Preset> presets = new List<Preset>();

        /// <summary>
        /// Explicit shortcuts win first, and names are only checked on presets without a shortcut.
        /// Both checks ignore case. A preset named "Top" with shortcut "t" answers to "t" but not
        /// to "top". Returns null when nothing matches.
        /// </summary>
        internal Preset? Shortcut(string key) =>
            presets.Find(p => string.Equals(p.shortcut, key, StringComparison.OrdinalIgnoreCase)) ??
            presets.Find(p => p.shortcut == null && string.Equals(p.name, key, StringComparison.OrdinalIgnoreCase));
    }

    [Serializable]
    public sealed class Preset
    {
        public string name;
        /// <summary>
        /// Omitted from the JSON when null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? shortcut;
        public UnityEngine.Vector3 position;
        public UnityEngine.Vector3 angles;
        public UnityEngine.Vector3 viewOffset;
        public UnityEngine.Vector3? crossing, focus;
        public float fov = 60;

        internal Preset Renamed(string newName)
        {
            // Shallow copy, so the original preset is left unchanged.
            Preset copy = (Preset)MemberwiseClone();
            // For these two names with no shortcut, the old name becomes the shortcut, so the old
            // key still finds the renamed copy.
            if (shortcut == null && (String.Equals(name, "pickup", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(name, "Strassenblick", StringComparison.OrdinalIgnoreCase))) copy.shortcut = name;
            copy.name = newName;
            return copy;
        }
    }
}
