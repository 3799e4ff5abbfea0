// The start: plays BepInEx's chainloader and a little of Valheim, on the stand-ins in stubs/, around the real Plugin.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using MELNOTO.ModCore.API;
using MELNOTO.TrulySmoothLadders;
using UnityEngine;
using Object = UnityEngine.Object;

// With no arguments the run prints its usage and exits with code 2, before anything is loaded.
if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- <config folder> [GUID=version ...]");
    return 2;
}
GameObject manager;
// The arguments after the config folder are GUID=version entries. An entry with no '=' leaves
// plugin[1] out of range, and a version that Version cannot parse throws. Either error, like any
// thrown while the plugins are added, ends the run with code 1.
try { manager = Scene.Load(args[0], args[1..]); }
catch (Exception error)
{
    Console.WriteLine("TrulySmoothLadders did not load: " + error.Message);
    return 1;
}
var core = ModCoreApi.Services;
var state = core.Modules.GetState(Plugin.ModuleId);
// GetState may give null for a module that never registered. The ?. operators then print empty
// state and reason.
Console.WriteLine($"Module {Plugin.ModuleId}: {state?.State} ({state?.Reason})");
foreach (var setting in core.Configuration.Settings) Console.WriteLine($"Setting {setting.Name} = {setting.Value}");

var ladder = Scene.Ladder(5);
var ramps = Scene.Ramps(ladder);
foreach (var ramp in ramps) Console.WriteLine($"Ramp collider at {ramp.transform.position}, size {ramp.size}");
if (ramps.Length == 0) Console.WriteLine("No ramp: the ladder keeps the vanilla hop.");

var player = Scene.Character<Player>(new Vector3(0f, 0f, -0.3f));
Player.m_localPlayer = player;
// The stub ledge calls OnAutoJump with m_upVel 3, which would set m_currentVel.y to 3 and print
// "yes". "No" means that call did not run or gave no upward speed.
ladder.GetComponentInChildren<AutoJumpLedge>(true).gameObject.SendMessage("OnTriggerStay", player.GetCollider());
Console.WriteLine("Player at the ladder foot, vanilla hop: " + (player.m_currentVel.y > 0f ? "yes" : "no"));
// Sets the ladder's first ramp as the player's ground, or null if there is none, so the next
// FixedUpdate sees the player standing on a ramp.
player.m_lastGroundCollider = ramps.FirstOrDefault();
// m_moveDir is still zero, so the player is idle. The stub alone would give friction 0.5/0.5,
// Average, and slide angle 40, so any other printed value was changed on the way.
player.gameObject.SendMessage("FixedUpdate");
var material = player.GetCollider().material;
Console.WriteLine($"Player standing still: friction {material.staticFriction}/{material.dynamicFriction} ({material.frictionCombine}), slide angle {player.GetSlideAngle()}");

// The fifth tread's top is at 0.23 + 4 × 0.45 = 2.03 m, at z 1.2. The target stands 0.4 m past it
// and 2.3 m above the monster's start, so it is further along and at least 1 m higher, as
// IsPursuitBeyondLadder asks.
player.transform.position = new Vector3(0f, 2.3f, 1.6f);
var monster = Scene.Monster(new Vector3(0f, 0f, -0.3f), player);
var start = monster.transform.position;
// Each frame runs the monster's FixedUpdate, then the manager's Update, in that order. At the
// stub's 2 m/s and 0.02 s a step, an unhindered monster would move 25 × 0.04 = 1.00 m.
for (int frame = 0; frame < 25; frame++)
{
    monster.gameObject.SendMessage("FixedUpdate");
    manager.SendMessage("Update");
}
// The stub's UpdateTarget clears m_targetStatic on every FixedUpdate. A name here was set after
// that clearing in the last frame.
var target = monster.GetComponent<MonsterAI>().m_targetStatic;
Console.WriteLine($"Monster walking up toward the player: moved {(monster.transform.position - start).magnitude:F2} m in 25 frames " +
    $"(first tread 0.30 m ahead), ignores {ramps.Count(ramp => Physics.GetIgnoreCollision(monster.GetCollider(), ramp))} of {ramps.Length} ramp colliders, " +
    $"static target: {(target ? target.name : "none")}");

// Raises the event through ModCore, then counts the ramp colliders again on the same ladder.
core.Lifecycle.Raise(LifecycleEventKind.ZnetDestroyed);
Console.WriteLine($"After ZnetDestroyed: {Scene.Ramps(ladder).Length} ramp colliders");
// Removing the Plugin component alone lets the counts below show what its teardown left registered
// in ModCore, before the manager itself goes.
Object.Destroy(manager.GetComponent<Plugin>());
state = core.Modules.GetState(Plugin.ModuleId);
Console.WriteLine($"After the plugin's end: module last {state?.State}, registrations left in ModCore: {core.Modules.Registered.Count} modules, " +
    $"{core.Configuration.Settings.Count} settings, {core.Compatibility.Rules.Count} rules, {core.Lifecycle.Handlers.Count} handlers");
Object.Destroy(manager);
return 0;

/// <summary>The host's part, shared by the start and the tests.</summary>
public static class Scene
{
    /// <summary>
    /// Tread i is centred at TreadTop - 0.03 + i × TreadRise, and its top sits at 0.23 + 0.45i. The
    /// rise per step is 0.45 / 0.3, a slope of 1.5, which falls within LadderRampRules' 0.2 to 4.
    /// </summary>
    public const float TreadStep = 0.3f, TreadRise = 0.45f, TreadTop = 0.23f;

    /// <summary>Plays the chainloader: ModCore, then TrulySmoothLadders; each GUID=version is listed only, as a plugin without code.</summary>
    public static GameObject Load(string configFolder, params string[] installed)
    {
        Paths.ConfigPath = configFolder;
        // Clearing first drops entries left by an earlier call. For a repeated GUID the last entry
        // wins, and the two loaded plugins overwrite any listed entry with their own GUID.
        Chainloader.PluginInfos.Clear();
        // Split('=') on "a=b=c" gives three parts; only the first two are used.
        foreach (var plugin in installed.Select(entry => entry.Split('=')))
            Chainloader.PluginInfos[plugin[0]] = new PluginInfo { Metadata = new BepInPlugin(plugin[0], plugin[0], plugin[1]) };
        return Chainloader.Load(typeof(ModCorePlugin), typeof(Plugin));
    }

    /// <summary>A vanilla ladder piece: treads rising at the ladder's slope, two rails, the auto-jump trigger, and its Piece last.</summary>
    public static Piece Ladder(int treads)
    {
        // PrefabRules.IsVanillaLadder strips "(Clone)", so this name reads as wood_stepladder.
        var ladder = new GameObject("wood_stepladder(Clone)");
        ladder.AddComponent<ZNetView>();
        // A tread is 0.06 m high and 1 m wide, so IsStepSurface accepts it. The rails below (2.6 m
        // high) and the 0.6 m trigger fail its 0.25 m limit.
        for (int i = 0; i < treads; i++) Box(ladder, new Vector3(0f, TreadTop - 0.03f + i * TreadRise, i * TreadStep), new Vector3(1f, 0.06f, 0.2f));
        Box(ladder, new Vector3(-0.55f, 1.2f, 0.6f), new Vector3(0.08f, 2.6f, 0.08f));
        Box(ladder, new Vector3(0.55f, 1.2f, 0.6f), new Vector3(0.08f, 2.6f, 0.08f));
        var ledge = Box(ladder, new Vector3(0f, 0.3f, -0.2f), new Vector3(1f, 0.6f, 0.3f));
        ledge.isTrigger = true;
        ledge.gameObject.AddComponent<AutoJumpLedge>();
        // AddComponent runs Piece.Awake at once, so anything run there already finds the treads,
        // rails and trigger.
        return ladder.AddComponent<Piece>();
    }

    /// <summary>
    /// Inactive children count too (true). Only boxes whose object carries exactly this name are
    /// returned.
    /// </summary>
    public static BoxCollider[] Ramps(Piece ladder) =>
        ladder.GetComponentsInChildren<BoxCollider>(true).Where(box => box.gameObject.name == "MELNOTO_BetterLadderRamp").ToArray();

    public static T Character<T>(Vector3 position) where T : Character
    {
        var body = new GameObject(typeof(T).Name);
        body.transform.position = position;
        // The collider must exist before AddComponent<T>, because Character.Awake reads it into
        // m_collider.
        body.AddComponent<CapsuleCollider>().radius = 0.4f;
        return body.AddComponent<T>();
    }

    /// <summary>A monster owned by this client, walking up the ladder toward its target.</summary>
    public static Humanoid Monster(Vector3 position, Character target)
    {
        var monster = Character<Humanoid>(position);
        monster.gameObject.AddComponent<MonsterAI>().m_targetCreature = target;
        // Walks along +z, toward the treads. m_owner is true by default.
        monster.m_moveDir = new Vector3(0f, 0f, 1f);
        return monster;
    }

    private static BoxCollider Box(GameObject parent, Vector3 position, Vector3 size)
    {
        var part = new GameObject("collider");
        part.transform.SetParent(parent.transform, false);
        // The parent sits at the origin here, so this world position equals the local one.
        part.transform.position = position;
        var box = part.AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }
}
