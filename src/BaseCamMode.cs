/*
 * Harmony patches that forward game events to the active BaseCamera. They report player mesh
 * regeneration and animation trigger set/reset calls, stop melee attack state callbacks from
 * running on the camera's own animator, and take over console lines that start with "bc" or
 * "basecam". Every patch except the console route does nothing when no BaseCamera is active.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Zenvitia.BaseCam
{
    [HarmonyPatch(typeof(EModelSDCS), nameof(EModelSDCS.GenerateMeshes))]
    internal static class PlayerMeshRefresh
    {
        private static void Postfix(EModelSDCS __instance) { BaseCamera.Active?.OnPlayerMeshesChanged(__instance); }
    }

    [HarmonyPatch]
    internal static class PlayerAnimationTriggers
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            Type[] signature = { typeof(int), typeof(bool) };
            // Patches four methods: the trigger setter and resetter on both controller types.
            foreach (Type type in new[] { typeof(AvatarController), typeof(AvatarMultiBodyController) })
                foreach (string name in new[] { "_setTrigger", "_resetTrigger" })
                    yield return AccessTools.DeclaredMethod(type, name, signature);
        }

        private static void Postfix(AvatarController __instance, int __0, MethodBase __originalMethod) =>
            BaseCamera.Active?.OnAnimationTrigger(__instance, __0, __originalMethod.Name == "_setTrigger");
    }

    [HarmonyPatch]
    internal static class CameraMeleeState
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "OnStateEnter", "OnStateUpdate", "OnStateExit" })
                yield return AccessTools.DeclaredMethod(typeof(AnimatorMeleeAttackState), name);
        }

        /// <summary>
        /// Returning false skips the original. With no active camera the comparison is null, which
        /// is not true, so the game's handler still runs.
        /// </summary>
        private static bool Prefix(Animator __0) => BaseCamera.Active?.IsCameraAnimator(__0) != true;
    }

    [HarmonyPatch(typeof(GUIWindowConsole), nameof(GUIWindowConsole.EnterCommand))]
    internal static class LocalConsoleRoute
    {
        private static bool Prefix(GUIWindowConsole __instance, string __0)
        {
            if (String.IsNullOrWhiteSpace(__0)) return true;
            // A null separator array splits on any whitespace. For example, "bc  save top" becomes
            // ["bc", "save", "top"].
            string[] words = __0.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words[0] != "bc" && words[0] != "basecam") return true;
            // Only the words after the command name are passed on, so "bc save top" hands over
            // ["save", "top"].
            new ConsoleCmdBaseCam().Execute(new List<string>(words).GetRange(1, words.Length - 1), default);
            // The original EnterCommand is skipped, so the input field is cleared and refocused
            // here instead.
            UnityEngine.UI.InputField? field = AccessTools.Field(typeof(GUIWindowConsole), "commandField").GetValue(__instance) as UnityEngine.UI.InputField;
            if (field != null) { field.text = ""; field.Select(); field.ActivateInputField(); }
            return false;
        }
    }
}
