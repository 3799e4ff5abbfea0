/*
 * Adjusts the local player's physics on ladder ramps. After body friction is set up, the player's
 * collider material is forced to high friction whenever LadderFrictionRules says the player should
 * hold position on a ramp. The slide angle is also raised while the last ground collider is a
 * ramp.
 */
using HarmonyLib;
using MELNOTO.TrulySmoothLadders.Core;
using UnityEngine;

namespace MELNOTO.TrulySmoothLadders.Patches
{
    [HarmonyPatch(typeof(Character), "UpdateBodyFriction")]
    internal static class BetterLaddersFrictionPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance, CapsuleCollider ___m_collider, Vector3 ___m_moveDir)
        {
            // A null Settings counts as off, because the null-propagated comparison with true
            // fails.
            if (Plugin.Settings?.BetterLaddersEnabled.Value != true || !Player.m_localPlayer ||
                __instance != Player.m_localPlayer || !___m_collider) return;
            // States where something else drives movement; they go to the rule, which decides
            // whether holding still applies.
            bool special = __instance.IsDead() || __instance.IsSwimming() || __instance.IsFlying() ||
                __instance.IsDebugFlying() || __instance.IsAttached() || __instance.IsTeleporting() ||
                __instance.InAttack() || __instance.InDodge() || __instance.IsKnockedBack();
            var ground = __instance.GetLastGroundCollider();
            // A ramp collider counts only while it is enabled and active, so a disabled or
            // deactivated ramp never triggers the hold.
            bool smooth = LadderRampRuntime.IsRampCollider(ground) && ground.enabled && ground.gameObject.activeInHierarchy;
            if (!LadderFrictionRules.ShouldHoldPosition(__instance.IsOnGround(), smooth, special, ___m_moveDir.magnitude)) return;
            // Collider.material returns this collider's own material instance, so only the
            // player's collider is changed.
            var material = ___m_collider.material;
            // Friction is raised to at least 2 and never lowered, so 0.6 becomes 2 and 3 stays 3.
            // Maximum combine makes the higher of the two touching surfaces win, which keeps the
            // player from creeping down the slope.
            material.staticFriction = Mathf.Max(material.staticFriction, 2f);
            material.dynamicFriction = Mathf.Max(material.dynamicFriction, 2f);
            material.frictionCombine = PhysicsMaterialCombine.Maximum;
        }
    }

    /// <summary>Raises the slide angle to at least 55 degrees while the local player stands on a ladder ramp.</summary>
    [HarmonyPatch(typeof(Character), "GetSlideAngle")]
    internal static class BetterLaddersSlidePatch
    {
        private const float LadderSlideAngle = 55f;

        [HarmonyPostfix]
        private static void Postfix(Character __instance, ref float __result)
        {
            if (__instance != Player.m_localPlayer ||
                !LadderRampRuntime.IsRampCollider(__instance.GetLastGroundCollider())) return;
            // A vanilla 45 becomes 55, while 60 stays 60.
            __result = Mathf.Max(__result, LadderSlideAngle);
        }
    }
}
