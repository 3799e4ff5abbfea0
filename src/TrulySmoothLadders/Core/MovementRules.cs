/*
 * Plain decision rules for ladder movement, taking values already measured by their callers. They
 * cover when an idle player holds still on a ramp, which characters and colliders are kept off the
 * ramps, and when a monster counts as in a ladder's climb area, climbing, or chasing a target past
 * it.
 */
namespace MELNOTO.TrulySmoothLadders.Core;

internal static class LadderFrictionRules
{
    private const float IdleMoveMagnitude = 0.05f;

    /// <summary>
    /// Example: grounded on a ramp, in no special state, moving 0.04 gives true; moving 0.05 gives
    /// false.
    /// </summary>
    internal static bool ShouldHoldPosition(bool onGround, bool onRamp, bool special, float moveMagnitude) =>
        onGround && onRamp && !special && moveMagnitude < IdleMoveMagnitude;
}

/// <summary>Ramps are the player's: every other character's solid colliders ignore them.</summary>
internal static class LadderIsolationRules
{
    internal static bool ShouldIsolateCharacter(bool isPlayer) => !isPlayer;

    internal static bool ShouldIsolateCollider(bool isTrigger, bool enabled, bool activeInHierarchy, bool ownedByCharacter) =>
        !isTrigger && enabled && activeInHierarchy && ownedByCharacter;
}

internal static class MonsterLadderRules
{
    private const float HeightMargin = 1f;
    private const float AscendingMovement = 0.01f;
    private const float PursuitHeight = 1f;

    /// <summary>Positions are relative to the bottom tread: along the climbing direction, sideways and up.</summary>
    internal static bool IsInClimbArea(float along, float lateral, float height, float span, float rise, float width, float extent) =>
        along >= -extent && along <= span + extent && System.Math.Abs(lateral) <= width * 0.5f + extent &&
        height >= -HeightMargin && height <= rise + HeightMargin;

    internal static bool IsAscending(float alongMovement) => alongMovement > AscendingMovement;

    /// <summary>
    /// Needs the target strictly further along and at least 1 m higher. With equal along values, or
    /// a 0.9 m gap, the result is false.
    /// </summary>
    internal static bool IsPursuitBeyondLadder(float monsterAlong, float targetAlong, float monsterHeight, float targetHeight) =>
        targetAlong > monsterAlong && targetHeight - monsterHeight >= PursuitHeight;
}
