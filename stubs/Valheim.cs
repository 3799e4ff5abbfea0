// Stand-in for Valheim's own classes (global namespace, as in the game): the members TrulySmoothLadders patches or calls,
// kept under the game's names, with plain state that the start and the tests set. No network, animation or physics.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new();
    public CapsuleCollider m_collider;
    public Collider m_lastGroundCollider;
    public Vector3 m_moveDir, m_currentVel;
    public float m_walkSpeed = 2f;
    public bool m_owner = true, m_onGround = true;
    public bool m_dead, m_swimming, m_flying, m_debugFlying, m_attached, m_teleporting, m_inAttack, m_inDodge, m_knockedBack;

    private void Awake()
    {
        m_collider = GetComponent<CapsuleCollider>();
        s_characters.Add(this);
    }

    private void OnDestroy() => s_characters.Remove(this);

    private void FixedUpdate()
    {
        UpdateWalking(0.02f);
        UpdateBodyFriction();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWalking(float dt) => transform.position += m_moveDir * (m_walkSpeed * dt);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBodyFriction()
    {
        bool moving = m_moveDir.magnitude > 0.01f;
        m_collider.material.staticFriction = moving ? 0f : 0.5f;
        m_collider.material.dynamicFriction = moving ? 0f : 0.5f;
        m_collider.material.frictionCombine = PhysicsMaterialCombine.Average;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSlideAngle() => 40f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAutoJump(Vector3 dir, float upVel, float forwardVel) => m_currentVel = dir * forwardVel + Vector3.up * upVel;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (var character in s_characters)
            if (character && (character.transform.position - point).magnitude <= radius) characters.Add(character);
    }

    public bool IsPlayer() => this is Player;
    public bool IsOwner() => m_owner;
    public bool IsOnGround() => m_onGround;
    public bool IsDead() => m_dead;
    public bool IsSwimming() => m_swimming;
    public bool IsFlying() => m_flying;
    public bool IsDebugFlying() => m_debugFlying;
    public bool IsAttached() => m_attached;
    public bool IsTeleporting() => m_teleporting;
    public bool InAttack() => m_inAttack;
    public bool InDodge() => m_inDodge;
    public bool IsKnockedBack() => m_knockedBack;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
    public CapsuleCollider GetCollider() => m_collider;
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

public class StaticTarget : MonoBehaviour { }

public class Piece : StaticTarget
{
    private void Awake() { }
}

public class ZNetView : MonoBehaviour
{
    private bool m_valid;
    /// <summary>
    /// Valid from Awake on here, unlike the game, whose ZNetView is valid only while it holds a
    /// ZDO.
    /// </summary>
    private void Awake() => m_valid = true;
    public bool IsValid() => m_valid && this;
}

public class AutoJumpLedge : MonoBehaviour
{
    public float m_upVel = 3f, m_forwardVel = 1f;

    private void OnTriggerStay(Collider collider)
    {
        var character = collider.GetComponent<Character>();
        if (character) character.OnAutoJump(transform.forward, m_upVel, m_forwardVel);
    }
}

public class MonsterAI : MonoBehaviour
{
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;

    private void FixedUpdate() => UpdateTarget(GetComponent<Humanoid>(), 0.02f, out _, out _);

    // The game's own choice: keeps the creature it hunts and drops any static target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_targetStatic = null;
        canHearTarget = canSeeTarget = m_targetCreature;
    }
}

public static class Game
{
    public static bool isModded;
}
