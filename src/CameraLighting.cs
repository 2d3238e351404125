using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zenvitia.BaseCam
{
    /// <summary>
    /// Renders the base camera once. The game switches point and spot lights off when they are far
    /// from the player; for this one render the ones whose range reaches the camera are switched
    /// on, and off again afterwards, also when rendering throws.
    /// </summary>
    internal static class CameraLighting
    {
        private static Light[] lights;
        private static float nextRefresh;
        private static readonly List<Light> switched = new List<Light>();

        internal static void Render(Camera camera, World world, Vector3 position)
        {
            // The scene's light list is looked up at most once a second.
            if (lights == null || Time.realtimeSinceStartup >= nextRefresh)
            {
                lights = UnityEngine.Object.FindObjectsOfType<Light>();
                nextRefresh = Time.realtimeSinceStartup + 1f;
            }
            try
            {
                foreach (Light light in lights)
                {
                    // Lights destroyed since the last refresh are skipped.
                    if (light == null || light.enabled || light.type == LightType.Directional) continue;
                    if (Vector3.Distance(light.transform.position + Origin.position, position) > light.range) continue;
                    light.enabled = true;
                    switched.Add(light);
                }
                camera.Render();
            }
            finally
            {
                foreach (Light light in switched) if (light != null) light.enabled = false;
                switched.Clear();
            }
        }

        internal static void Reset() { lights = null; }
    }
}
