using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using MELNOTO.ModCore.API;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Harmony's patches and the runtime's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELNOTO.TrulySmoothLadders.Tests;

/// <summary>One test a job of ../shared/JOBS.md, through the real Plugin as the chainloader and the game join it.</summary>
public sealed class JobTests : IDisposable
{
    private static readonly Vector3 Foot = new(0f, 0f, -0.3f), AboveTop = new(0f, 2.3f, 1.6f);
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter _log = new();
    private GameObject _manager;

    public JobTests() => Console.SetOut(_log);

    public void Dispose() => Object.Destroy(_manager);

    private string OwnFile => Path.Combine(_folder, "melnoto.TrulySmoothLadders.cfg");
    private string LegacyFile => Path.Combine(_folder, "MELNOTO.GeneralTweaks.cfg");

    private ICoreServices Load(params string[] installed)
    {
        _manager = Scene.Load(_folder, installed);
        return ModCoreApi.Services;
    }

    private static Player LocalPlayer(Vector3 position) => Player.m_localPlayer = Scene.Character<Player>(position);

    private static void Touch(Piece ladder, Character character) =>
        ladder.GetComponentInChildren<AutoJumpLedge>(true).gameObject.SendMessage("OnTriggerStay", character.GetCollider());

    [Fact]
    public void J01_LoadRegistersWithModCoreAndPatchesTheGame()
    {
        Game.isModded = false;
        var core = Load("MELNOTO.GeneralTweaks=2.0.0");
        var file = File.ReadAllText(OwnFile);
        foreach (var line in new[] { "BetterLadders = True", "AllowMonsterClimbing = False", "PrefabAdjustments = ", "FitDiagnostics = False" })
            Assert.Contains(line, file);
        Assert.Equal((ModuleRuntimeState.Running, "Client-local smooth ladder ramps ready."), core.Modules.GetState(Plugin.ModuleId));
        Assert.Equal(new[] { "Movement.AllowMonsterClimbing=False", "Movement.PrefabAdjustments=", "Diagnostics.FitDiagnostics=False", "Movement.BetterLadders=True" },
            core.Configuration.Settings.Select(setting => setting.Name + "=" + setting.Value));
        Assert.Single(core.Compatibility.Rules);
        Assert.Equal(new[] { LifecycleEventKind.RuntimeShutdown, LifecycleEventKind.ZnetDestroyed }, core.Lifecycle.Handlers.Select(handler => handler.Kind));
        Assert.True(Harmony.HasAnyPatches(Plugin.PluginGuid));
        Assert.True(Game.isModded);
        Assert.Contains("[Info: TrulySmoothLadders] TrulySmoothLadders 0.5.4 loaded; protocol 1.", _log.ToString());
    }

    [Fact]
    public void J02_OldGeneralTweaksPausesThePlugin()
    {
        var core = Load("MELNOTO.GeneralTweaks=1.9.0");
        Assert.Equal(ModuleRuntimeState.Blocked, core.Modules.GetState(Plugin.ModuleId)?.State);
        Assert.Contains("[Warning: TrulySmoothLadders] GeneralTweaks 1.9.0 still contains smooth ladders", _log.ToString());
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
        Assert.Empty(Scene.Ramps(Scene.Ladder(5)));
    }

    [Fact]
    public void J03_WithoutModCoreTheLoadFailsSafely()
    {
        Paths.ConfigPath = _folder;
        Chainloader.PluginInfos.Clear();
        var error = Assert.Throws<InvalidOperationException>(() => Chainloader.Load(typeof(Plugin)));
        Assert.Equal("ModCore did not initialize before TrulySmoothLadders.", error.Message);
        Assert.Contains("[Error: TrulySmoothLadders] TrulySmoothLadders failed to initialize safely", _log.ToString());
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
        Assert.Null(Plugin.Settings);

        // With ModCore there, a second copy that ModCore refuses is marked Faulted.
        var core = Load();
        Assert.Throws<InvalidOperationException>(() => _manager.AddComponent<Plugin>());
        Assert.Equal(ModuleRuntimeState.Faulted, core.Modules.GetState(Plugin.ModuleId)?.State);
    }

    [Fact]
    public void J04_FirstStartImportsTheGeneralTweaksSetting()
    {
        File.WriteAllText(LegacyFile, "[Movement]\nBetterLadders = false\n");
        Load();
        Assert.Contains("BetterLadders = False", File.ReadAllText(OwnFile));
        Assert.Contains("[Info: TrulySmoothLadders] Imported the BetterLadders setting from MELNOTO.GeneralTweaks.cfg", _log.ToString());

        Object.Destroy(_manager);
        File.WriteAllText(OwnFile, "[Movement]\nBetterLadders = true\n");
        Load();
        Assert.True(Plugin.Settings.BetterLaddersEnabled.Value);

        Object.Destroy(_manager);
        File.Delete(OwnFile);
        File.WriteAllText(LegacyFile, "[Movement]\nBetterLadders = maybe\n");
        Load();
        Assert.True(Plugin.Settings.BetterLaddersEnabled.Value);
        Assert.Contains("[Warning: TrulySmoothLadders] Could not import the GeneralTweaks BetterLadders setting", _log.ToString());
    }

    [Fact]
    public void J05_LaddersGetRampsOverTheirTreads()
    {
        Load();
        var ramp = Assert.Single(Scene.Ramps(Scene.Ladder(5)));
        foreach (float along in new[] { -1f, 1f })
        {
            Vector3 top = ramp.transform.TransformPoint(new Vector3(0f, 0.04f, along));
            Assert.Equal(Scene.TreadTop + top.z / Scene.TreadStep * Scene.TreadRise, top.y, 3);
        }

        Plugin.Settings.PrefabAdjustments.Value = "wood_stepladder=1.3,0.42,0.35";
        var adjusted = Scene.Ramps(Scene.Ladder(5));
        Assert.Equal(new[] { 1.3f, 1.3f }, adjusted.Select(box => box.size.x));
        Assert.Equal(Scene.TreadTop + 4 * Scene.TreadRise + 0.02f, adjusted[1].transform.TransformPoint(new Vector3(0f, 0.04f, 0f)).y, 3);

        Plugin.Settings.FitDiagnostics.Value = true;
        var stub = Scene.Ladder(1);
        var player = LocalPlayer(Foot);
        Touch(stub, player);
        Touch(stub, player);
        Assert.Empty(Scene.Ramps(stub));
        Assert.True(player.m_currentVel.y > 0f);
        Assert.Single(_log.ToString().Split('\n'), line => line.Contains("Ladder fit rejected for wood_stepladder(Clone): fewer than two"));
    }

    [Fact]
    public void J06_LocalPlayerClimbsWithoutTheVanillaHop()
    {
        Load();
        var ladder = Scene.Ladder(5);
        var player = LocalPlayer(Foot);
        var other = Scene.Character<Player>(Foot);
        Touch(ladder, player);
        Touch(ladder, other);
        Assert.Equal(0f, player.m_currentVel.y);
        Assert.True(other.m_currentVel.y > 0f);

        Plugin.Settings.BetterLaddersEnabled.Value = false;
        Touch(ladder, player);
        Assert.True(player.m_currentVel.y > 0f);
    }

    [Fact]
    public void J07_IdlePlayerHoldsOnTheRamp()
    {
        Load();
        var player = LocalPlayer(Foot);
        player.m_lastGroundCollider = Scene.Ramps(Scene.Ladder(5))[0];
        var material = player.GetCollider().material;
        player.gameObject.SendMessage("FixedUpdate");
        Assert.Equal((2f, 2f, PhysicsMaterialCombine.Maximum), (material.staticFriction, material.dynamicFriction, material.frictionCombine));
        Assert.Equal(55f, player.GetSlideAngle());

        player.m_moveDir = new Vector3(0f, 0f, 1f);
        player.gameObject.SendMessage("FixedUpdate");
        Assert.Equal((0f, PhysicsMaterialCombine.Average), (material.staticFriction, material.frictionCombine));
        player.m_lastGroundCollider = null;
        Assert.Equal(40f, player.GetSlideAngle());
    }

    [Fact]
    public void J08_MonstersAreKeptOffTheLadder()
    {
        Load();
        var ladder = Scene.Ladder(5);
        var monster = Scene.Monster(new Vector3(0f, 0.3f, 0.2f), null);
        Assert.True(Physics.GetIgnoreCollision(monster.GetCollider(), Scene.Ramps(ladder)[0]));
        var start = monster.transform.position;
        monster.gameObject.SendMessage("FixedUpdate");
        Touch(ladder, monster);
        Assert.Equal(start, monster.transform.position);
        Assert.Equal(new Vector3(0f, 0f, 1f), monster.m_moveDir);
        Assert.Equal(0f, monster.m_currentVel.y);

        Plugin.Settings.AllowMonsterClimbing.Value = true;
        monster.gameObject.SendMessage("FixedUpdate");
        Touch(ladder, monster);
        Assert.NotEqual(start, monster.transform.position);
        Assert.True(monster.m_currentVel.y > 0f);
    }

    [Fact]
    public void J09_HeldBackMonsterAttacksTheLadder()
    {
        Load();
        var ladder = Scene.Ladder(5);
        var player = LocalPlayer(AboveTop);
        var monster = Scene.Monster(Foot, player);
        var ai = monster.GetComponent<MonsterAI>();
        monster.gameObject.SendMessage("FixedUpdate");
        Assert.Equal(Foot, monster.transform.position);
        Assert.Same(ladder, ai.m_targetStatic);
        monster.gameObject.SendMessage("FixedUpdate");
        Assert.True(monster.transform.position.z > Foot.z);

        player.transform.position = new Vector3(0.8f, 0f, -0.6f);
        monster.gameObject.SendMessage("FixedUpdate");
        var held = monster.transform.position;
        monster.gameObject.SendMessage("FixedUpdate");
        Assert.Equal(held, monster.transform.position);
        Assert.Null(ai.m_targetStatic);
    }

    [Fact]
    public void J10_UpdateKeepsRampsInStepWithTheSettings()
    {
        Load();
        var monster = Scene.Monster(new Vector3(0f, 0f, -40f), null);
        var ladder = Scene.Ladder(5);
        monster.transform.position = Foot;
        _manager.SendMessage("Update");
        Assert.True(Physics.GetIgnoreCollision(monster.GetCollider(), Scene.Ramps(ladder)[0]));

        Plugin.Settings.PrefabAdjustments.Value = "wood_stepladder=2,0,0";
        _manager.SendMessage("Update");
        Assert.Empty(Scene.Ramps(ladder));
        Touch(ladder, LocalPlayer(Foot));
        Assert.Equal(2f, Scene.Ramps(ladder)[0].size.x);

        Plugin.Settings.BetterLaddersEnabled.Value = false;
        _manager.SendMessage("Update");
        Assert.Empty(Scene.Ramps(ladder));
    }

    [Fact]
    public void J11_ShutdownUndoesEverything()
    {
        var core = Load();
        var ladder = Scene.Ladder(5);
        var player = LocalPlayer(Foot);
        foreach (var kind in new[] { LifecycleEventKind.ZnetDestroyed, LifecycleEventKind.RuntimeShutdown })
        {
            core.Lifecycle.Raise(kind);
            Assert.Empty(Scene.Ramps(ladder));
            Touch(ladder, player);
            Assert.Single(Scene.Ramps(ladder));
        }

        Object.Destroy(_manager.GetComponent<Plugin>());
        Assert.Empty(Scene.Ramps(ladder));
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
        Assert.Empty(core.Modules.Registered);
        Assert.Empty(core.Configuration.Settings);
        Assert.Empty(core.Compatibility.Rules);
        Assert.Empty(core.Lifecycle.Handlers);
    }

    [Fact]
    public void J12_ModCoreReportsTheConflictWithBetterLaddersContinued()
    {
        Load("BetterLaddersContinued=1.0.0");
        Assert.Contains("Conflict between melnoto.TrulySmoothLadders and BetterLaddersContinued (ladders): " +
            "Both mods replace vanilla ladder movement; remove one implementation.", _log.ToString());
    }
}
