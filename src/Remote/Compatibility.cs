using System;
using System.Reflection;
using HarmonyLib;

namespace Zenvitia.BaseCam.Remote
{
    internal static class Compatibility
    {
        /// <summary>
        /// Applies every Harmony patch of the assembly under id. On failure it logs the error,
        /// undoes whatever was patched under that id and returns false.
        /// </summary>
        internal static bool TryPatch(string id, Assembly assembly)
        {
            Harmony harmony = new Harmony(id);
            try { harmony.PatchAll(assembly); return true; }
            catch (Exception ex)
            {
                Log.Error("[BaseCam] Patching failed, mod stays inactive: " + ex);
                harmony.UnpatchAll(id);
                return false;
            }
        }
    }
}
