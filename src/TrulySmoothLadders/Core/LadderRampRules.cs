using System;
using System.Collections.Generic;
using System.Globalization;

namespace MELNOTO.TrulySmoothLadders.Core;

internal static class PrefabRules
{
    private static readonly HashSet<string> VanillaLadders = new(StringComparer.OrdinalIgnoreCase)
    {
        "wood_stepladder", "Piece_grausten_stone_ladder", "goblin_stepladder"
    };

    internal static bool IsVanillaLadder(string name) =>
        name != null && VanillaLadders.Contains(name.Replace("(Clone)", "").Trim());
}

internal static class LadderColliderRules
{
    private const float MaximumTreadHeight = 0.25f;
    private const float MinimumTreadLength = 0.3f;

    /// <summary>A tread is a flat box; rails and posts are tall.</summary>
    internal static bool IsStepSurface(float sizeX, float sizeY, float sizeZ) =>
        sizeY <= MaximumTreadHeight && Math.Max(sizeX, sizeZ) >= MinimumTreadLength;
}

internal static class LadderRampRules
{
    private const float MinimumSpan = 0.1f;
    private const float MinimumSlope = 0.2f;
    private const float MaximumSlope = 4f;
    private const float UpperCapClearance = 0.02f;
    private const float MinimumInclineRun = 0.1f;

    internal readonly record struct Profile(float Slope, float SurfaceLength);

    internal readonly record struct Route(float LowerForward, float LowerHeight, float UpperForward, float UpperHeight,
        float CapEndForward, float InclineLength);

    /// <summary>The incline from the first tread's top to the last's, along the climbing direction.</summary>
    internal static bool TryCreateProfile(float lowAlong, float lowTop, float highAlong, float highTop, out Profile profile)
    {
        float span = highAlong - lowAlong, rise = highTop - lowTop;
        profile = new Profile(span > 0f ? rise / span : 0f, MathF.Sqrt(span * span + rise * rise));
        return span >= MinimumSpan && profile.Slope >= MinimumSlope && profile.Slope <= MaximumSlope;
    }

    /// <summary>
    /// Ends of a plane of that slope centred on (planeAlong, planeHeight); where it would rise above the highest tread plus
    /// 2 cm, the incline stops at that height and a flat landing runs on to the uncapped end (CapEndForward).
    /// </summary>
    internal static bool TryCreateLanding(float planeAlong, float planeHeight, float slope, float surfaceLength,
        float upperTreadTop, out Route route)
    {
        float stretch = MathF.Sqrt(1f + slope * slope), half = surfaceLength * 0.5f / stretch;
        float lowerForward = planeAlong - half, endForward = planeAlong + half;
        float upperForward = endForward, upperHeight = planeHeight + slope * half;
        float cap = upperTreadTop + UpperCapClearance;
        if (upperHeight > cap)
        {
            upperForward = planeAlong + (cap - planeHeight) / slope;
            upperHeight = cap;
        }
        float run = upperForward - lowerForward;
        route = new Route(lowerForward, planeHeight - slope * half, upperForward, upperHeight, endForward, run * stretch);
        return run >= MinimumInclineRun;
    }

    internal static bool ShouldUseVanillaJump(bool rampReady) => !rampReady;
}

/// <summary>A prefab's ramp width, offset along the ramp's normal and end margin, in metres.</summary>
internal readonly record struct LadderAdjustment(float Width, float Offset, float Margin)
{
    internal static readonly LadderAdjustment Default = new(1f, 0f, 0f);

    /// <summary>Reads prefab=width,normalOffset,endMargin entries separated by ';'; malformed entries are skipped.</summary>
    internal static Dictionary<string, LadderAdjustment> Parse(string raw)
    {
        var result = new Dictionary<string, LadderAdjustment>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in (raw ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = entry.Split('=', StringSplitOptions.TrimEntries);
            var values = pair.Length == 2 ? pair[1].Split(',') : Array.Empty<string>();
            if (values.Length != 3 || pair[0].Length == 0 || !TryRead(values[0], out float width) ||
                !TryRead(values[1], out float offset) || !TryRead(values[2], out float margin)) continue;
            result[pair[0]] = new LadderAdjustment(Math.Clamp(width, 0.5f, 3f), Math.Clamp(offset, 0f, 0.75f), Math.Clamp(margin, 0f, 1f));
        }
        return result;
    }

    private static bool TryRead(string text, out float value) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
