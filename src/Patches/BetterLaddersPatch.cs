/*
 * Harmony hooks that add smooth ladder ramps by attaching to Character and Piece Awake and to
 * AutoJumpLedge.OnTriggerStay. Each hook does nothing unless the BetterLaddersEnabled setting is
 * on. Character wake-up is passed to LadderRampRuntime. Vanilla ladder pieces with a valid network
 * view get a ramp aligned to their ledge trigger's forward direction. The trigger prefix decides
 * per contact whether the game's own auto-jump still runs: returning false skips it.
 */
using HarmonyLib;
using MELNOTO.TrulySmoothLadders.Core;
using UnityEngine;

namespace MELNOTO.TrulySmoothLadders.Patches
{
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class BetterLaddersCharacterPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            // Settings is null after plugin shutdown; the null-conditional yields null, which is
            // not equal to true, so the hook exits instead of throwing.
            if (Plugin.Settings?.BetterLaddersEnabled.Value != true) return;
            LadderRampRuntime.OnCharacterInitialized(__instance);
        }
    }

    [HarmonyPatch(typeof(Piece), "Awake")]
    internal static class BetterLaddersPiecePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Piece __instance)
        {
            if (Plugin.Settings?.BetterLaddersEnabled.Value != true || !__instance ||
                !PrefabRules.IsVanillaLadder(__instance.gameObject.name)) return;
            var view = __instance.GetComponent<ZNetView>();
            // Pieces without a valid ZNetView get no ramp here.
            if (!view || !view.IsValid()) return;
            // Passing true includes inactive children when looking for the ledge trigger.
            var trigger = __instance.GetComponentInChildren<AutoJumpLedge>(true);
            if (trigger) LadderRampRuntime.Ensure(__instance, trigger.transform.forward);
        }
    }

    [HarmonyPatch(typeof(AutoJumpLedge), "OnTriggerStay")]
    internal static class BetterLaddersPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(AutoJumpLedge __instance, Collider collider)
        {
            if (Plugin.Settings?.BetterLaddersEnabled.Value != true) return true;
            var character = collider ? collider.GetComponent<Character>() : null;
            if (!character) return true;
            var ladder = __instance.GetComponentInParent<Piece>();
            if (!ladder || !PrefabRules.IsVanillaLadder(ladder.gameObject.name)) return true;
            if (character.IsPlayer())
            {
                // Contacts from remote players keep vanilla behaviour; only the local player's
                // jumps are decided here.
                if (character != Player.m_localPlayer) return true;
                return LadderRampRules.ShouldUseVanillaJump(LadderRampRuntime.Ensure(ladder, __instance.transform.forward));
            }

            // Non-player characters are handled only by their owner, and only when Ensure yields a
            // ramp; otherwise vanilla runs.
            if (!character.IsOwner() || !LadderRampRuntime.Ensure(ladder, __instance.transform.forward)) return true;
            // A blocked monster climb returns false, which suppresses the vanilla auto-jump for
            // that character.
            return !LadderRampRuntime.IsMonsterClimbBlocked(ladder);
        }
    }
}
