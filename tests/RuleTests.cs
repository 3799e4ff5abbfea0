/*
 * Checks the ladder rule helpers with fixed inputs: prefab names and collider sizes, ramp profiles
 * and landing routes, adjustment strings, monster climb areas and pursuit, and friction holding.
 * Each test calls static methods and compares booleans or route fields, so no state carries
 * between tests.
 */
using System;
using MELNOTO.TrulySmoothLadders.Core;
using Xunit;

namespace MELNOTO.TrulySmoothLadders.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// Length of a run 1 forward and 1.5 up, √3.25 ≈ 1.803, the expected incline length.
    /// </summary>
    private static readonly float TreadLine = MathF.Sqrt(1f + 1.5f * 1.5f);

    [Fact]
    public void OnlyTreadsOfVanillaLaddersCount()
    {
        // A leading space and "(Clone)" suffix still match.
        Assert.True(PrefabRules.IsVanillaLadder(" piece_grausten_stone_ladder(Clone)"));
        Assert.False(PrefabRules.IsVanillaLadder("wood_ladder"));
        // Only the first size tuple counts; the two others differ in one or two axes.
        Assert.True(LadderColliderRules.IsStepSurface(1f, 0.06f, 0.2f));
        Assert.False(LadderColliderRules.IsStepSurface(0.08f, 2.6f, 0.08f));
        Assert.False(LadderColliderRules.IsStepSurface(0.2f, 0.06f, 0.2f));
    }

    [Fact]
    public void ProfileFollowsTheTreadsAndRejectsOddSlopes()
    {
        // Rise 1.5 over run 1 gives slope 1.5; the cases below fail for too short, too flat (0.1)
        // and too steep (5).
        Assert.True(LadderRampRules.TryCreateProfile(0f, 0f, 1f, 1.5f, out var profile));
        Assert.Equal((1.5f, TreadLine), (profile.Slope, profile.SurfaceLength));
        Assert.False(LadderRampRules.TryCreateProfile(0f, 0f, 0.05f, 0.05f, out _));
        Assert.False(LadderRampRules.TryCreateProfile(0f, 0f, 1f, 0.1f, out _));
        Assert.False(LadderRampRules.TryCreateProfile(0f, 0f, 1f, 5f, out _));
    }

    [Fact]
    public void LandingCapsTheUpperEnd()
    {
        Assert.True(LadderRampRules.TryCreateLanding(0.5f, 0.75f, 1.5f, TreadLine, 1.5f, out var uncapped));
        AssertNear(new[] { 0f, 0f, 1f, 1.5f, 1f, TreadLine }, uncapped);

        // Raising the second argument from 0.75 to 1.05 moves the lower end up 0.3 and shortens
        // the incline to 0.8133 of its length; 3 fails outright.
        Assert.True(LadderRampRules.TryCreateLanding(0.5f, 1.05f, 1.5f, TreadLine, 1.5f, out var capped));
        AssertNear(new[] { 0f, 0.3f, 0.8133f, 1.52f, 1f, 0.8133f * TreadLine }, capped);

        Assert.False(LadderRampRules.TryCreateLanding(0.5f, 3f, 1.5f, TreadLine, 1.5f, out _));
    }

    private static void AssertNear(float[] expected, LadderRampRules.Route route)
    {
        float[] actual = { route.LowerForward, route.LowerHeight, route.UpperForward, route.UpperHeight, route.CapEndForward, route.InclineLength };
        // Fields match by position in actual and are compared to three decimals.
        for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], actual[i], 3);
    }

    [Fact]
    public void AdjustmentsAreParsedClampedOrSkipped()
    {
        // Five entries give two: the two-value entry, empty name and non-numeric value are
        // dropped, out-of-range values clamped, lookup ignores case.
        var parsed = LadderAdjustment.Parse("wood_stepladder=1.3,0.42,0.35; goblin_stepladder=9,-1,5; broken=1,2; =1,0,0; odd=a,0,0");
        Assert.Equal(2, parsed.Count);
        Assert.Equal(new LadderAdjustment(1.3f, 0.42f, 0.35f), parsed["WOOD_STEPLADDER"]);
        Assert.Equal(new LadderAdjustment(3f, 0f, 1f), parsed["goblin_stepladder"]);
        Assert.Empty(LadderAdjustment.Parse(""));
    }

    [Fact]
    public void ClimbAreaAndPursuitHaveEdges()
    {
        Assert.True(MonsterLadderRules.IsInClimbArea(-0.4f, 0.9f, -1f, 1.2f, 1.8f, 1f, 0.4f));
        Assert.True(MonsterLadderRules.IsInClimbArea(1.6f, -0.9f, 2.8f, 1.2f, 1.8f, 1f, 0.4f));
        Assert.False(MonsterLadderRules.IsInClimbArea(-0.5f, 0f, 0f, 1.2f, 1.8f, 1f, 0.4f));
        Assert.False(MonsterLadderRules.IsInClimbArea(1.7f, 0f, 0f, 1.2f, 1.8f, 1f, 0.4f));
        Assert.False(MonsterLadderRules.IsInClimbArea(0.5f, 1f, 0f, 1.2f, 1.8f, 1f, 0.4f));
        Assert.False(MonsterLadderRules.IsInClimbArea(0.5f, 0f, 2.9f, 1.2f, 1.8f, 1f, 0.4f));
        Assert.True(MonsterLadderRules.IsPursuitBeyondLadder(0f, 1.5f, 0f, 2f));
        Assert.False(MonsterLadderRules.IsPursuitBeyondLadder(0f, 1.5f, 0f, 0.5f));
        Assert.False(MonsterLadderRules.IsPursuitBeyondLadder(0f, -0.5f, 0f, 2f));
        // Returns false when the last argument is zero, even with all flags true.
        Assert.False(LadderFrictionRules.ShouldHoldPosition(true, true, true, 0f));
    }
}
