/*
 * Widens what the game renders for another camera. Enter scans the occlusion manager's entries and
 * marks those near the camera or inside its frustum in a bit mask. It also forces their hidden
 * renderers on with each item's stored shadow mode, and Dispose restores every renderer it
 * changed. While that mask is recent, the Harmony prefix on UpdateVisibility routes the game's
 * mask through Include, which ORs in the marked bits. ResetMask or a new Enter stops the merge
 * until a fresh mask is built.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zenvitia.BaseCam
{
    /// <summary>
    /// Lets the active base camera add its own view to the visibility mask
    /// before the occlusion manager applies it.
    /// </summary>
    [HarmonyPatch(typeof(OcclusionManager), "UpdateVisibility", new Type[] {typeof(uint[])})]
    internal static class CameraVisibility
    {
        // __0 is the mask argument; replacing it through ref changes what UpdateVisibility
        // receives.
        private static void Prefix(OcclusionManager __instance, ref uint[] __0)
        {
            BaseCamera view = BaseCamera.Active;
            if (view != null) view.IncludeCameraView(__instance, ref __0);
        }
    }

    internal sealed class WorldRenderScope : IDisposable
    {
        /// <summary>
        /// Upper bound on the shadow distance used for the entry range in Enter.
        /// </summary>
        internal const float ShadowLimit = 36f;
        private readonly List<State> changed = new List<State>();
        private readonly Plane[] viewPlanes = new Plane[6];
        private uint[] requested, combined;
        private OcclusionManager source;
        private int maskFrame;

        /// <summary>
        /// Each half-extent is padded by 8, and the entry passes if the eye is within range of that
        /// box. For size 4 on each axis the half-extents are 10, and an eye 50 units away on x
        /// gives dx 40; 1600 is within 52 squared (2704). Otherwise the padded box must not lie
        /// fully outside any frustum plane.
        /// </summary>
        private bool InView(Vector3 c, Vector3 size, Vector3 eye, float rangeSquared)
        {
            float ex = size.x * .5f + 8f, ey = size.y * .5f + 8f, ez = size.z * .5f + 8f;
            float dx = Math.Max(0f, Math.Abs(eye.x - c.x) - ex);
            float dy = Math.Max(0f, Math.Abs(eye.y - c.y) - ey);
            float dz = Math.Max(0f, Math.Abs(eye.z - c.z) - ez);
            if (dx * dx + dy * dy + dz * dz <= rangeSquared) return true;
            for (int i = 0; i < viewPlanes.Length; ++i)
            {
                var plane = viewPlanes[i];
                Vector3 n = plane.normal;
                // Projected radius of the box on the plane normal; the box is outside only if its
                // center lies further behind the plane than this.
                float radius = Math.Abs(n.x) * ex + Math.Abs(n.y) * ey + Math.Abs(n.z) * ez;
                if (Vector3.Dot(n, c) + plane.distance < -radius - .01f) return false;
            }
            return true;
        }

        internal void ResetMask() { source = null; }

        internal void Include(OcclusionManager manager, ref uint[] bits)
        {
            // Merges only for the manager that built the mask, when sizes match, and when the mask
            // is at most 8 frames old.
            if (source != manager || requested == null || bits == null ||
                bits.Length != requested.Length || Time.frameCount - maskFrame > 8) return;
            // Returning a new array represents the per-call mask. Unity's stored
            // bits remain separate and are not changed by the returned value.
            for (int i = 0; i < bits.Length; ++i) combined[i] = bits[i] | requested[i];
            // combined is reused, so each call overwrites the array handed out by the previous
            // call.
            bits = combined;
            if (FrameSample.Active) FrameSample.Merged();
        }

        public WorldRenderScope Enter(Camera camera, bool distantView)
        {
            // On any exception, changes made so far are undone before rethrowing.
            try
            {
                OcclusionManager manager = OcclusionManager.Instance;
                // Without an occlusion manager nothing is changed and Dispose has nothing to
                // restore.
                if (manager == null) return this;
                Vector3 eye = camera.transform.position;
                Vector3 forward = camera.transform.forward;
                Vector3 depthAxis = new Vector3(Mathf.Abs(forward.x), Mathf.Abs(forward.y), Mathf.Abs(forward.z));
                // At least 1024, or four times the shadow distance if larger.
                float distantLimit = Mathf.Max(1024f, 4f * QualitySettings.shadowDistance);
                // With FrameSample.Baseline set or no visibility data, no mask is built and only
                // hidden renderers are forced on.
                bool broadenCulling = !FrameSample.Baseline && manager.visibleData != null;
                // Cleared before rebuilding so Include cannot merge a half-filled mask.
                source = null;
                if (broadenCulling)
                {
                    int words = manager.visibleData.Length;
                    if (requested == null || requested.Length != words)
                    {
                        requested = new uint[words];
                        combined = new uint[words];
                    }
                    else Array.Clear(requested, 0, words);
                }
                GeometryUtility.CalculateFrustumPlanes(camera, viewPlanes);
                // Clamped to 32..52: shadow distance 20 gives max(32, 36) = 36, and any value of
                // 36 or more gives 52.
                float lodDistance = Mathf.Max(32f, Mathf.Min(ShadowLimit,
                    QualitySettings.shadowDistance) + 16f);

                foreach (OcclusionManager.OcclusionEntry entry in manager.usedEntries)
                {
                    if (entry.renderItems == null || entry.renderItemsUsed == 0) continue;
                    // Visible entries already render; when broadening they are still scanned so
                    // their bits get set.
                    if (entry.isVisible && !broadenCulling) continue;
                    // Entries without a known area skip the range test and are always taken.
                    if (entry.isAreaFound && entry.size.sqrMagnitude > 0f)
                    {
                        if (!InView(entry.centerPos, entry.size, eye, lodDistance * lodDistance)) continue;
                    }
                    // One bit per entry index: index 70 sets bit 6 of word 2. The uint cast makes
                    // negative indices fail the bounds check.
                    if (broadenCulling && (uint)entry.index / 32u < (uint)requested.Length)
                        requested[entry.index >> 5] |= 1u << (entry.index & 31);
                    if (entry.isVisible) continue;
                    for (int i = 0; i < entry.renderItemsUsed; ++i)
                    {
                        OcclusionManager.RenderItem item = entry.renderItems[i];
                        Renderer renderer = item.renderer;
                        if (renderer == null) continue;
                        if (distantView)
                        {
                            Bounds bounds = renderer.bounds;
                            // Adds the bounds' extent along forward; if even the nearest-to-front
                            // point lies more than distantLimit behind the eye, the renderer is
                            // skipped.
                            if (Vector3.Dot(bounds.center - eye, forward)
                                + Vector3.Dot(bounds.extents, depthAxis) < -distantLimit) continue;
                        }
                        bool wasOff = renderer.forceRenderingOff;
                        ShadowCastingMode previousShadows = renderer.shadowCastingMode;
                        bool restoreShadows = previousShadows != item.shadowMode;
                        // State is recorded only when something actually changes, so Dispose
                        // touches no other renderer.
                        if (wasOff || restoreShadows)
                        {
                            changed.Add(new State {renderer = renderer, off = wasOff,
                                shadows = previousShadows, changedShadows = restoreShadows});
                            if (wasOff) renderer.forceRenderingOff = false;
                            if (restoreShadows) renderer.shadowCastingMode = item.shadowMode;
                        }
                    }
                }
                if (broadenCulling) { maskFrame = Time.frameCount; source = manager; }
            }
            catch { Dispose(); throw; }
            return this;
        }

        public void Dispose()
        {
            // Restores in reverse order of change and skips renderers destroyed in the meantime.
            for (int i = changed.Count - 1; i >= 0; --i)
            {
                State state = changed[i];
                if (state.renderer == null) continue;
                if (state.off) state.renderer.forceRenderingOff = true;
                if (state.changedShadows) state.renderer.shadowCastingMode = state.shadows;
            }
            changed.Clear();
        }

        private struct State
        {
            public Renderer renderer;
            public bool off, changedShadows;
            public ShadowCastingMode shadows;
        }
    }
}
