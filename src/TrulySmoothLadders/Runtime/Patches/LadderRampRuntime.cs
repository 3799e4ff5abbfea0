/*
 * Lays a thin sloped box collider over the step colliders of a ladder piece that passes the prefab
 * check, then keeps per-character collision-ignore and monster-blocking state for those ramps.
 * Ensure finds the lowest and highest step colliders, fits a plane on or above every step top, and
 * builds the ramp plus an optional flat upper cap. It caches the ramp by ladder instance id, or
 * caches a rejection that is retried after two seconds. Tick reloads settings, then once per
 * second drops destroyed objects and rebuilds each character's list of ramps within 30 units.
 * MonsterMovementMultiplier reads that list, and DestroyAll resets every cache.
 */
using System.Collections.Generic;
using MELNOTO.TrulySmoothLadders.Core;
using UnityEngine;

namespace MELNOTO.TrulySmoothLadders.Patches;

internal static class LadderRampRuntime
{
    /// <summary>
    /// Marks every generated object, so the step scan, character collider collection and
    /// IsRampCollider can all recognise and skip ramp geometry.
    /// </summary>
    internal const string RampObjectName = "MELNOTO_BetterLadderRamp";
    /// <summary>
    /// Boxes are shifted down by half this thickness, so their top face lies on the fitted surface
    /// rather than their centre.
    /// </summary>
    private const float RampThickness = 0.08f;

    /// <summary>
    /// LocalBottom and LocalForward are kept in ladder-local space, so climb-area checks still line
    /// up if the ladder transform moves. Span is the horizontal distance between the lowest and
    /// highest step, and Rise is the height between their tops.
    /// </summary>
    private sealed class RampEntry
    {
        internal GameObject Root;
        internal Collider[] Colliders;
        internal Transform Ladder;
        internal Piece Piece;
        internal Vector3 LocalBottom;
        internal Vector3 LocalForward;
        internal float Span;
        internal float Rise;
        internal float Width;
    }
    /// <summary>
    /// Colliders is filled once per character. NearbyRamps is cleared and rebuilt on each cleanup
    /// pass in Tick.
    /// </summary>
    private sealed class CharacterEntry
    {
        internal Character Owner;
        internal Collider[] Colliders;
        internal readonly List<RampEntry> NearbyRamps = new();
    }

    /// <summary>
    /// Piece is kept so that an instance id reused by a different object is not treated as already
    /// rejected.
    /// </summary>
    private sealed class Rejection
    {
        internal Piece Piece;
        internal float RetryAfter;
    }

    /// <summary>
    /// Ramps and Rejected are keyed by ladder instance id, and Isolated by character instance id.
    /// Nearby and Stale are shared scratch lists: Stale collects keys so dictionaries are only
    /// changed after enumeration ends.
    /// </summary>
    private static readonly Dictionary<int, RampEntry> Ramps = new();
    private static readonly Dictionary<int, CharacterEntry> Isolated = new();
    private static readonly List<Character> Nearby = new();
    private static readonly Dictionary<int, Rejection> Rejected = new();
    private static readonly List<int> Stale = new();
    private static string _raw;
    /// <summary>
    /// _raw starts null while the setting is read with a "" fallback, so the first RefreshSettings
    /// call always reparses.
    /// </summary>
    private static Dictionary<string, LadderAdjustment> _adjustments = LadderAdjustment.Parse("");
    private static float _nextCleanup;

    /// <summary>
    /// Returns true when a live ramp already exists or was just built. Returns false when the
    /// feature is off, the piece fails the prefab check, or fitting fails.
    /// </summary>
    internal static bool Ensure(Piece ladder, Vector3 ladderForward)
    {
        if (!ladder || Plugin.Settings?.BetterLaddersEnabled.Value != true ||
            !PrefabRules.IsVanillaLadder(ladder.gameObject.name)) return false;
        RefreshSettings();
        int id = ladder.GetInstanceID();
        // A cached entry whose root was destroyed falls through, and the ramp is rebuilt.
        if (Ramps.TryGetValue(id, out var cached) && cached.Root) return true;
        // A rejection only suppresses rebuilding for the same object until its retry time passes.
        if (Rejected.TryGetValue(id, out var retry) && retry.Piece == ladder &&
            Time.unscaledTime < retry.RetryAfter) return false;
        // Adjustments are keyed by prefab name, so an instance name has its "(Clone)" suffix
        // removed before lookup.
        string prefab = ladder.gameObject.name.Replace("(Clone)", "").Trim();
        if (!_adjustments.TryGetValue(prefab, out var adjustment))
            adjustment = LadderAdjustment.Default;
        Vector3 along = new(ladderForward.x, 0f, ladderForward.z);
        // The check rejects a forward direction whose horizontal part is shorter than 0.1, because
        // normalising it would give an unreliable direction.
        if (along.sqrMagnitude < 0.01f) return Reject(ladder, "ladder forward direction is vertical");
        along.Normalize();
        // This gives a horizontal unit vector perpendicular to along. Positions are measured on
        // along and side as world dot products, so the centre can be rebuilt as along*p + side*s
        // with y set separately.
        Vector3 side = Vector3.Cross(Vector3.up, along).normalized;
        Collider[] colliders = ladder.GetComponentsInChildren<Collider>(true);
        Collider low = null, high = null;
        float lowAlong = float.MaxValue, highAlong = float.MinValue;
        float sideSum = 0f;
        int steps = 0;
        int layer = ladder.gameObject.layer;
        foreach (var collider in colliders)
        {
            if (!collider || collider.isTrigger || collider.gameObject.name == RampObjectName) continue;
            // The layer is taken from the last non-trigger, non-ramp collider seen, even one that
            // is not a step, so the ramp shares the ladder's collision layer.
            layer = collider.gameObject.layer;
            Vector3 size = collider.bounds.size;
            if (!LadderColliderRules.IsStepSurface(size.x, size.y, size.z)) continue;
            float position = Vector3.Dot(collider.bounds.center, along);
            sideSum += Vector3.Dot(collider.bounds.center, side);
            steps++;
            if (position < lowAlong) { lowAlong = position; low = collider; }
            if (position > highAlong) { highAlong = position; high = collider; }
        }
        // At least two step surfaces are needed. The profile is built only from the lowest and
        // highest step positions and their top heights.
        if (steps < 2 || !low || !high || !LadderRampRules.TryCreateProfile(
                lowAlong, low.bounds.max.y, highAlong, high.bounds.max.y, out var profile))
            return Reject(ladder, "fewer than two suitable steps or unsupported slope/span");
        // Carry the existing step projection forward. The steepest projection
        // stays satisfied, and every picked-up stair projection is honored.
        float clearance = float.MinValue;
        // Example: with slope 0.5, a step at position 2 with top 1.3 gives 0.3, and a step at 4
        // with top 2.1 gives 0.1. The clearance becomes 0.3, so y = 0.5p + 0.3 is at or above
        // every step top.
        foreach (var collider in colliders)
        {
            if (!collider || collider.isTrigger || collider.gameObject.name == RampObjectName) continue;
            Vector3 size = collider.bounds.size;
            if (!LadderColliderRules.IsStepSurface(size.x, size.y, size.z)) continue;
            float position = Vector3.Dot(collider.bounds.center, along);
            clearance = Mathf.Max(clearance, collider.bounds.max.y - profile.Slope * position);
        }
        float midpoint = (lowAlong + highAlong) * 0.5f;
        float averageSide = sideSum / steps;
        Vector3 tangent = (along + Vector3.up * profile.Slope).normalized;
        // The dot product of (along + up*s) and (up - along*s) is s - s = 0, so the normal is
        // perpendicular to the incline tangent.
        Vector3 normal = (Vector3.up - along * profile.Slope).normalized;
        Vector3 center = along * midpoint + side * averageSide;
        // Continuing the example, lowAlong 2 and highAlong 4 give midpoint 3 and centre height
        // 0.5*3 + 0.3 = 1.8.
        center.y = profile.Slope * midpoint + clearance;
        // The prefab offset pushes the plane along its normal, and the margin lengthens it at both
        // ends before the landing fit.
        Vector3 offset = center + normal * adjustment.Offset;
        float surfaceLength = profile.SurfaceLength + adjustment.Margin * 2f;
        float planeAlong = Vector3.Dot(offset, along);
        if (!LadderRampRules.TryCreateLanding(
                planeAlong, offset.y, profile.Slope, surfaceLength,
                high.bounds.max.y, out var route))
            return Reject(ladder, "ramp cannot meet the upper tread safely");
        // The ramp is then re-centred on the incline segment returned by the landing fit, rather
        // than on the step midpoint.
        offset = along * ((route.LowerForward + route.UpperForward) * 0.5f) + side * averageSide;
        offset.y = (route.LowerHeight + route.UpperHeight) * 0.5f;
        var go = new GameObject(RampObjectName)
        {
            hideFlags = HideFlags.HideAndDontSave,
            layer = layer
        };
        go.transform.position = offset - normal * (RampThickness * 0.5f);
        // LookRotation makes local z the incline and local y the normal, so the box size below is
        // width by thickness by incline length.
        go.transform.rotation = Quaternion.LookRotation(tangent, normal);
        // The world pose is kept while parenting, so the ramp follows the ladder from here on.
        go.transform.SetParent(ladder.transform, true);
        var rampCollider = go.AddComponent<BoxCollider>();
        rampCollider.size = new Vector3(adjustment.Width, RampThickness, route.InclineLength);

        float endLength = route.CapEndForward - route.UpperForward;
        // The flat cap is built only when the landing extends past the incline's upper end by more
        // than a millimetre.
        if (endLength > 0.001f)
        {
            var end = new GameObject(RampObjectName)
            {
                hideFlags = HideFlags.HideAndDontSave,
                layer = layer
            };
            Vector3 endCenter = along * ((route.UpperForward + route.CapEndForward) * 0.5f) +
                                side * averageSide;
            // The cap's top face sits exactly at the incline's upper height.
            endCenter.y = route.UpperHeight - RampThickness * 0.5f;
            end.transform.position = endCenter;
            end.transform.rotation = Quaternion.LookRotation(along, Vector3.up);
            // Parenting the cap under the ramp root means it is destroyed with the root and is
            // picked up by CollectColliders.
            end.transform.SetParent(go.transform, true);
            var endCollider = end.AddComponent<BoxCollider>();
            endCollider.size = new Vector3(adjustment.Width, RampThickness, endLength);
        }
        Vector3 bottom = along * lowAlong + side * averageSide;
        // The bottom reference is the top of the lowest step, and Rise is measured from there to
        // the highest step top.
        bottom.y = low.bounds.max.y;
        var entry = new RampEntry
        {
            Root = go,
            Colliders = CollectColliders(go),
            Ladder = ladder.transform,
            Piece = ladder,
            LocalBottom = ladder.transform.InverseTransformPoint(bottom),
            LocalForward = ladder.transform.InverseTransformDirection(along),
            Span = highAlong - lowAlong,
            Rise = high.bounds.max.y - bottom.y,
            Width = adjustment.Width
        };
        // A successful build clears any earlier rejection, then immediately applies collision
        // ignores for characters already within range.
        Ramps[id] = entry;
        Rejected.Remove(id);
        IsolateRamp(entry);
        if (Plugin.Settings.FitDiagnostics.Value)
            Plugin.Log?.LogInfo($"Ladder fit {prefab}: steps={steps}, slope={profile.Slope}, inclineLength={route.InclineLength}, landingLength={endLength}, landingHeight={route.UpperHeight}");
        return true;
    }
    /// <summary>
    /// The warning is logged only when a new rejection record is made. Repeat failures just push
    /// the retry time, for example from 10 to 12.
    /// </summary>
    private static bool Reject(Piece ladder, string reason)
    {
        int id = ladder.GetInstanceID();
        if (!Rejected.TryGetValue(id, out var rejection) || rejection.Piece != ladder)
        {
            rejection = new Rejection { Piece = ladder };
            Rejected[id] = rejection;
            if (Plugin.Settings?.FitDiagnostics.Value == true)
                Plugin.Log?.LogWarning($"Ladder fit rejected for {ladder.name}: {reason}; vanilla auto-jump retained.");
        }
        rejection.RetryAfter = Time.unscaledTime + 2f;
        return false;
    }

    private static void RefreshSettings()
    {
        string raw = Plugin.Settings?.PrefabAdjustments.Value ?? "";
        // Any change to the adjustment string destroys all ramps, so the next Ensure rebuilds them
        // with the new values.
        if (_raw == raw) return;
        DestroyAll();
        _raw = raw;
        _adjustments = LadderAdjustment.Parse(raw);
    }

    /// <summary>
    /// Expected every frame. Disabling the feature tears everything down, and the dictionary
    /// cleanup below runs at most once per unscaled second.
    /// </summary>
    internal static void Tick()
    {
        if (Plugin.Settings?.BetterLaddersEnabled.Value != true) { DestroyAll(); return; }
        RefreshSettings();
        // When monsters may climb, monster attack state is discarded on every call.
        if (!MonsterClimbingBlocked) MonsterLadderAttackRuntime.DestroyAll();
        if (Time.unscaledTime < _nextCleanup) return;
        _nextCleanup = Time.unscaledTime + 1f;
        MonsterLadderAttackRuntime.Sweep();
        Stale.Clear();
        foreach (var pair in Ramps)
            if (!pair.Value.Root) Stale.Add(pair.Key);
        for (int i = 0; i < Stale.Count; i++) Ramps.Remove(Stale[i]);
        Stale.Clear();
        foreach (var pair in Rejected)
            if (!pair.Value.Piece) Stale.Add(pair.Key);
        for (int i = 0; i < Stale.Count; i++) Rejected.Remove(Stale[i]);
        Stale.Clear();
        foreach (var pair in Isolated)
            if (pair.Value.Owner == null || !pair.Value.Owner) Stale.Add(pair.Key);
        for (int i = 0; i < Stale.Count; i++) Isolated.Remove(Stale[i]);
        Stale.Clear();
        // Ramp lists are emptied and then rebuilt by the range queries below, so a ramp a
        // character has left stops affecting it.
        foreach (var entry in Isolated.Values) entry.NearbyRamps.Clear();
        // Catch characters that spawn/enter range without a reliable initialize
        // callback. This runs on the cleanup interval, not per frame.
        foreach (var ramp in Ramps.Values)
        {
            if (!ramp.Root) continue;
            Nearby.Clear();
            Character.GetCharactersInRange(ramp.Root.transform.position, 30f, Nearby);
            for (int i = 0; i < Nearby.Count; i++) IsolateCharacter(Nearby[i], ramp);
            Nearby.Clear();
        }
    }

    /// <summary>
    /// A new character is checked against every ramp. IsolateCharacter records only the ramps
    /// within 30 units as nearby.
    /// </summary>
    internal static void OnCharacterInitialized(Character character)
    {
        if (Plugin.Settings?.BetterLaddersEnabled.Value != true || !character || Ramps.Count == 0) return;
        if (!LadderIsolationRules.ShouldIsolateCharacter(character.IsPlayer())) return;
        foreach (var ramp in Ramps.Values) IsolateCharacter(character, ramp);
    }

    private static void IsolateRamp(RampEntry ramp)
    {
        if (!ramp.Root) return;
        Nearby.Clear();
        Character.GetCharactersInRange(ramp.Root.transform.position, 30f, Nearby);
        for (int i = 0; i < Nearby.Count; i++) IsolateCharacter(Nearby[i], ramp);
        Nearby.Clear();
    }

    /// <summary>
    /// GetCharacterColliders must run before the Isolated lookup, because it is what creates the
    /// entry indexed next.
    /// </summary>
    private static void IsolateCharacter(Character character, RampEntry ramp)
    {
        if (!character || !ramp.Root || !LadderIsolationRules.ShouldIsolateCharacter(character.IsPlayer())) return;
        var owned = GetCharacterColliders(character);
        var entry = Isolated[character.GetInstanceID()];
        // The distance check is needed because OnCharacterInitialized passes every ramp regardless
        // of range.
        if ((character.transform.position - ramp.Root.transform.position).sqrMagnitude <= 30f * 30f &&
            !entry.NearbyRamps.Contains(ramp)) entry.NearbyRamps.Add(ramp);
        foreach (Collider a in owned)
        {
            if (!ShouldUse(a, character)) continue;
            foreach (Collider b in ramp.Colliders)
            {
                if (!ShouldUse(b, null)) continue;
                Physics.IgnoreCollision(a, b, true);
            }
        }
    }

    /// <summary>
    /// Ramp colliders pass a null owner, which skips the check that the collider belongs to the
    /// character.
    /// </summary>
    private static bool ShouldUse(Collider collider, Character owner)
    {
        return collider && LadderIsolationRules.ShouldIsolateCollider(
            collider.isTrigger, collider.enabled, collider.gameObject.activeInHierarchy,
            owner == null || collider.GetComponentInParent<Character>() == owner);
    }

    /// <summary>
    /// A cached array is reused only while the same object owns the entry and it is non-empty.
    /// Otherwise a fresh entry replaces it, and its NearbyRamps list starts empty.
    /// </summary>
    private static Collider[] GetCharacterColliders(Character character)
    {
        int id = character.GetInstanceID();
        if (Isolated.TryGetValue(id, out var entry) && entry.Owner == character &&
            entry.Colliders != null && entry.Colliders.Length > 0) return entry.Colliders;
        var colliders = new List<Collider>();
        // The main collider is added first, and duplicates from the child scan are skipped by
        // AddCollider.
        AddCollider(colliders, character, character.GetCollider());
        foreach (Collider child in character.GetComponentsInChildren<Collider>(true))
            AddCollider(colliders, character, child);
        var result = colliders.ToArray();
        Isolated[id] = new CharacterEntry
        {
            Owner = character,
            Colliders = result
        };
        return result;
    }

    private static void AddCollider(List<Collider> colliders, Character owner, Collider collider)
    {
        if (!collider || collider.isTrigger || collider.gameObject.name == RampObjectName) return;
        // Colliders belonging to a nested Character are excluded.
        if (collider.GetComponentInParent<Character>() != owner) return;
        if (colliders.Contains(collider)) return;
        colliders.Add(collider);
    }

    private static Collider[] CollectColliders(GameObject ramp)
    {
        // Inactive children are included, and trigger colliders are left out.
        var all = ramp.GetComponentsInChildren<Collider>(true);
        var result = new List<Collider>(all.Length);
        for (int i = 0; i < all.Length; i++)
            if (all[i] && !all[i].isTrigger) result.Add(all[i]);
        return result.ToArray();
    }
    internal static bool IsRampCollider(Collider collider) =>
        collider && collider.gameObject.name == RampObjectName;
    internal static bool MonsterClimbingBlocked =>
        (Plugin.Settings?.BetterLaddersEnabled.Value ?? false) &&
        !Plugin.Settings.AllowMonsterClimbing.Value;
    internal static bool IsMonsterClimbBlocked(Piece ladder) =>
        MonsterClimbingBlocked && ladder && Ramps.TryGetValue(ladder.GetInstanceID(), out var ramp) &&
        ramp.Root && ramp.Root.activeInHierarchy;
    /// <summary>
    /// IsMonsterClimbBlocked confirms the ramp key exists, so the dictionary indexer below cannot
    /// miss.
    /// </summary>
    internal static bool IsAtLadder(Character character, Piece ladder)
    {
        if (!character || !IsMonsterClimbBlocked(ladder) || !character.GetCollider()) return false;
        var ramp=Ramps[ladder.GetInstanceID()];
        Vector3 along = ramp.Ladder.TransformDirection(ramp.LocalForward);
        Vector3 relative = character.transform.position - ramp.Ladder.TransformPoint(ramp.LocalBottom);
        Vector3 extents = character.GetCollider().bounds.extents;
        return MonsterLadderRules.IsInClimbArea(
            Vector3.Dot(relative, along), Vector3.Dot(relative, Vector3.Cross(Vector3.up, along)),
            relative.y, ramp.Span, ramp.Rise, ramp.Width, Mathf.Max(extents.x, extents.z));
    }
    internal static bool IsPursuitBeyondLadder(Character character, Character enemy, Piece ladder)
    {
        if (!character || !enemy || !IsMonsterClimbBlocked(ladder)) return false;
        var ramp=Ramps[ladder.GetInstanceID()];
        Vector3 along = ramp.Ladder.TransformDirection(ramp.LocalForward);
        Vector3 bottom = ramp.Ladder.TransformPoint(ramp.LocalBottom);
        // Both characters are measured relative to the ramp bottom: distance along the ladder
        // direction and height above the lowest step top.
        return MonsterLadderRules.IsPursuitBeyondLadder(
            Vector3.Dot(character.transform.position - bottom, along),
            Vector3.Dot(enemy.transform.position - bottom, along),
            character.transform.position.y - bottom.y,
            enemy.transform.position.y - bottom.y);
    }

    /// <summary>
    /// Returns 0 to cancel a monster's movement when it is inside a nearby ramp's climb area and
    /// moving up the ladder. Returns 1 in every other case.
    /// </summary>
    internal static float MonsterMovementMultiplier(Character character, Vector3 movement)
    {
        if (!character || character.IsPlayer()) return 1f;
        if (!MonsterClimbingBlocked) return 1f;
        if (!character.IsOwner() || character.IsDead() || character.IsSwimming() ||
            character.IsFlying() || character.IsDebugFlying() || character.IsAttached() ||
            character.IsTeleporting() || character.InAttack() || character.InDodge() ||
            character.IsKnockedBack()) return 1f;
        var cc = character.GetCollider();
        if (!cc || !cc.enabled || !cc.gameObject.activeInHierarchy) return 1f;
        Vector3 position = character.transform.position;
        float extent = Mathf.Max(cc.bounds.extents.x, cc.bounds.extents.z);
        // Only characters that have been through IsolateCharacter have a ramp list, so others are
        // never blocked.
        if (!Isolated.TryGetValue(character.GetInstanceID(), out var characterEntry) || characterEntry.Owner != character)
            return 1f;
        foreach (var ramp in characterEntry.NearbyRamps)
        {
            if (!ramp.Root || !ramp.Root.activeInHierarchy || !ramp.Ladder) continue;
            Vector3 along = ramp.Ladder.TransformDirection(ramp.LocalForward);
            Vector3 relative = position - ramp.Ladder.TransformPoint(ramp.LocalBottom);
            float forward = Vector3.Dot(relative, along);
            float lateral = Vector3.Dot(relative, Vector3.Cross(Vector3.up, along));
            // The character's widest horizontal half-extent is passed in, so its footprint counts
            // toward the climb area.
            if (MonsterLadderRules.IsInClimbArea(
                    forward, lateral, relative.y, ramp.Span, ramp.Rise, ramp.Width, extent) &&
                MonsterLadderRules.IsAscending(Vector3.Dot(movement, along)))
            {
                var ladder = ramp.Piece;
                // A vanilla attack frequently crosses the pre-step box; allow
                // only the combat envelope to pass, then suppress immediately.
                if (forward < 0f && MonsterLadderAttackRuntime.IsAttacking(character, ladder)) return 1f;
                MonsterLadderAttackRuntime.ObserveBlock(character, ladder);
                return 0f;
            }
        }
        return 1f;
    }
    internal static void DestroyAll()
    {
        MonsterLadderAttackRuntime.DestroyAll();
        foreach (var entry in Ramps.Values)
        {
            if (entry.Root)
            {
                // Destroy takes effect later, so the root is deactivated first to remove its
                // colliders from physics at once.
                entry.Root.SetActive(false);
                Object.Destroy(entry.Root);
            }
        }
        Ramps.Clear();
        Rejected.Clear();
        Isolated.Clear();
        Nearby.Clear();
        Stale.Clear();
        // Resetting the timer makes the next Tick run a cleanup pass straight away.
        _nextCleanup = 0f;
    }
}
