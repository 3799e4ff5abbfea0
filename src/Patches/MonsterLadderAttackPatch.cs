/*
 * Hooks two monster behaviours through Harmony. After MonsterAI.UpdateTarget runs,
 * MonsterLadderAttackRuntime gets the chosen creature target and may replace the static target by
 * reference. Around Character.UpdateWalking, the move direction is scaled by LadderRampRuntime's
 * multiplier for that one walk step.
 */
using HarmonyLib;
using MELNOTO.TrulySmoothLadders.Core;
using UnityEngine;

namespace MELNOTO.TrulySmoothLadders.Patches
{
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class MonsterLadderAttackPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MonsterAI __instance, Humanoid humanoid, Character ___m_targetCreature, ref StaticTarget ___m_targetStatic)
        {
            // The private fields m_targetCreature and m_targetStatic arrive through Harmony's
            // triple-underscore injection, and the static target is passed by ref so the runtime's
            // choice is written back into the AI.
            MonsterLadderAttackRuntime.UpdateTarget(__instance, humanoid, ___m_targetCreature, ref ___m_targetStatic);
        }
    }

    /// <summary>
    /// Scales the move vector immediately before walking and restores the original vector in the finalizer.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    internal static class MonsterLadderWalkingPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance, ref Vector3 ___m_moveDir, out Vector3 __state)
        {
            // The unscaled vector goes into Harmony's state slot so the finalizer can put it back
            // even if UpdateWalking throws; without it the scaled vector would stay in the field
            // after the walk step.
            __state = ___m_moveDir;
            ___m_moveDir = ___m_moveDir * LadderRampRuntime.MonsterMovementMultiplier(__instance, ___m_moveDir);
        }

        [HarmonyFinalizer]
        private static void Finalizer(ref Vector3 ___m_moveDir, Vector3 __state)
        {
            ___m_moveDir = __state;
        }
    }
}
