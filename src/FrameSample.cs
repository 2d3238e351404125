using System.Diagnostics;
using UnityEngine;

namespace Zenvitia.BaseCam
{
    /// <summary>
    /// Timing probe for one sampled frame: each phase records the milliseconds since Begin, and
    /// RenderDone logs them in one line. Baseline marks a sample taken without the camera's own
    /// visibility work.
    /// </summary>
    internal static class FrameSample
    {
        internal static bool Active, Baseline;
        private static readonly Stopwatch watch = new Stopwatch();
        private static string line = "";

        internal static void Begin(bool camera, bool ndi, Vector3 player)
        {
            watch.Restart();
            line = "[BaseCam] Frame sample camera=" + camera + ", ndi=" + ndi + ", player=" + player + ", baseline=" + Baseline;
        }

        private static void Phase(string name) { line += ", " + name + "=" + watch.Elapsed.TotalMilliseconds.ToString("F2") + "ms"; }
        internal static void MapDone() { Phase("map"); }
        internal static void PollDone() { Phase("poll"); }
        internal static void ViewBegin() { Phase("viewBegin"); }
        internal static void ViewEnd() { Phase("viewEnd"); }
        internal static void Merged() { Phase("merged"); }
        internal static void RenderDone() { Phase("render"); Log.Out(line); }
    }
}
