/*
 * Keys each monster's instance ID to the ladder that last held it back. UpdateTarget makes that
 * ladder the AI's static target while the monster stays at it and its target is ahead and higher,
 * and drops it otherwise. Sweep removes entries whose monster or ladder is gone or that left the
 * ladder.
 */
using System.Collections.Generic;

namespace MELNOTO.TrulySmoothLadders.Patches;

/// <summary>
/// A monster held back at a ladder while its target waits up beyond it attacks the ladder, as it attacks other buildings in its way.
/// </summary>
internal static class MonsterLadderAttackRuntime
{
    private sealed class Block
    {
        internal Character Monster;
        internal Piece Ladder;
        internal bool Attacking;
    }

    private static readonly Dictionary<int, Block> Blocks = new();
    private static readonly List<int> Stale = new();

    internal static void ObserveBlock(Character character, Piece ladder)
    {
        // The same monster at the same ladder keeps its entry and its Attacking flag. A new ladder
        // replaces the entry, with Attacking false.
        if (Blocks.TryGetValue(character.GetInstanceID(), out var block) && block.Monster == character && block.Ladder == ladder) return;
        Blocks[character.GetInstanceID()] = new Block { Monster = character, Ladder = ladder };
    }

    internal static void UpdateTarget(MonsterAI ai, Humanoid humanoid, Character targetCreature, ref StaticTarget targetStatic)
    {
        if (!humanoid || !Blocks.TryGetValue(humanoid.GetInstanceID(), out var block) || block.Monster != humanoid) return;
        block.Attacking = LadderRampRuntime.IsAtLadder(humanoid, block.Ladder) &&
            LadderRampRuntime.IsPursuitBeyondLadder(humanoid, targetCreature, block.Ladder);
        if (block.Attacking) targetStatic = block.Ladder;
        else if (targetStatic == block.Ladder) targetStatic = null;
    }

    internal static bool IsAttacking(Character character, Piece ladder) =>
        Blocks.TryGetValue(character.GetInstanceID(), out var block) && block.Monster == character && block.Ladder == ladder && block.Attacking;

    internal static void Sweep()
    {
        Stale.Clear();
        // Keys are collected first and removed afterwards, because a Dictionary cannot be changed
        // while it is being enumerated.
        foreach (var pair in Blocks)
            if (!pair.Value.Monster || !pair.Value.Ladder || !LadderRampRuntime.IsAtLadder(pair.Value.Monster, pair.Value.Ladder))
                Stale.Add(pair.Key);
        for (int i = 0; i < Stale.Count; i++) Blocks.Remove(Stale[i]);
        Stale.Clear();
    }

    internal static void DestroyAll() => Blocks.Clear();
}
