/*
 * Mod entry point for a client-only camera mod. It applies the Harmony patches and then keeps
 * trying to set up the BaseCamera until one is active.
 */
using UnityEngine;

namespace Zenvitia.BaseCam
{
    public sealed class Entry : IModApi
    {
        public static string? Folder;
        internal static bool Initialized;
        private static float nextPlayerCheck;

        public void InitMod(Mod mod)
        {
            // On a dedicated server, or when patching fails, nothing is registered and Initialized
            // stays false.
            if (GameManager.IsDedicatedServer || !Remote.Compatibility.TryPatch("zenvitia.basecam.localconsole", typeof(Entry).Assembly)) return;

            Folder = mod.Path;
            Initialized = true;
            Log.Out("[BaseCam] Local console and desktop controls initialized.");
            ModEvents.GameStartDone.RegisterHandler(Start);
            ModEvents.GameUpdate.RegisterHandler(FindPlayer);
        }

        private static void FindPlayer(ref ModEvents.SGameUpdateData data)
        {
            // Polls at most once per real-time second. It stops once a camera is active.
            if (BaseCamera.Active != null || GameManager.IsDedicatedServer || Time.realtimeSinceStartup < nextPlayerCheck) return;
            nextPlayerCheck = Time.realtimeSinceStartup + 1; BaseCamera.EnsureReady();
        }

        /// <summary>
        /// Also attempts setup as soon as the game has started.
        /// </summary>
        private static void Start(ref ModEvents.SGameStartDoneData data) { BaseCamera.EnsureReady(); }
    }
}
