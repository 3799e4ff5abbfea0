/*
 * BepInEx entry point that loads settings, registers with ModCore and applies the Harmony patches.
 * Awake registers the module, config metadata, a conflict rule and lifecycle cleanup before
 * checking for an older GeneralTweaks. If an older GeneralTweaks is found, the module is marked
 * Blocked and patching never happens. Update ticks LadderRampRuntime only after patching succeeds.
 * Shutdown undoes everything in one pass and runs from either the Awake failure path or OnDestroy.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MELNOTO.ModCore.API;
using MELNOTO.TrulySmoothLadders.Patches;

namespace MELNOTO.TrulySmoothLadders
{
    /// <summary>
    /// Entry point: config and ModCore bootstrap, ownership of GeneralTweaks 2.0, Harmony patching, and cleanup registration.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    [BepInDependency("com.melnoto.modcore", "0.5.0")]
    [BepInDependency(GeneralTweaksGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "melnoto.TrulySmoothLadders";
        public const string PluginName = "TrulySmoothLadders";
        public const string PluginVersion = "0.5.4";
        public const string ModCoreGuid = "com.melnoto.modcore";
        public const string GeneralTweaksGuid = "MELNOTO.GeneralTweaks";
        public const int ProtocolVersion = 1;

        /// <summary>
        /// Key used for module state, lifecycle subscriptions and metrics cleanup.
        /// </summary>
        public static readonly ModuleId ModuleId = new ModuleId("trulysmoothladders");

        private Harmony _harmony;
        private bool _runtimeActive;
        private bool _shutDown;
        /// <summary>
        /// Handles collected during registration; Shutdown disposes them in reverse order.
        /// </summary>
        private readonly List<System.IDisposable> _registrations = new List<System.IDisposable>();

        internal static ManualLogSource Log { get; private set; }
        /// <summary>
        /// Cleared on shutdown; the patches read it with a null-conditional and fall back to
        /// vanilla.
        /// </summary>
        internal static TrulySmoothLaddersConfig Settings { get; private set; }
        internal static ICoreServices Core { get; private set; }

        private void Awake()
        {
            Log = Logger;
            // Settings load before the ModCore check, so they exist even if initialization then
            // fails.
            Settings = TrulySmoothLaddersConfig.Load(this, Paths.ConfigPath, Logger);

            try
            {
                if (!ModCoreApi.IsAvailable) throw new System.InvalidOperationException("ModCore did not initialize before TrulySmoothLadders.");
                Core = ModCoreApi.Services;
                // Registration comes before the legacy check, so a blocked module is still
                // registered and can report its Blocked state.
                RegisterWithCore();

                if (TryGetLegacyLadderOwner(out var owner))
                {
                    var reason = "GeneralTweaks " + owner + " still contains smooth ladders; TrulySmoothLadders is paused to prevent duplicate ramps.";
                    Core.Modules.SetState(ModuleId, ModuleRuntimeState.Blocked, reason);
                    Logger.LogWarning(reason + " Update GeneralTweaks to 2.0.0 or newer.");
                    // Returning here skips Harmony patching, so _runtimeActive stays false and
                    // Update never ticks the runtime.
                    return;
                }

                _harmony = new Harmony(PluginGuid);
                _harmony.PatchAll(Assembly.GetExecutingAssembly());
                // Set only after PatchAll completes, so a throw during patching leaves ticking
                // off.
                _runtimeActive = true;
                Core.Modules.SetState(ModuleId, ModuleRuntimeState.Running, "Client-local smooth ladder ramps ready.");
                Game.isModded = true;
                Logger.LogInfo("TrulySmoothLadders " + PluginVersion + " loaded; protocol " + ProtocolVersion + ".");
            }
            catch (System.Exception error)
            {
                Logger.LogError("TrulySmoothLadders failed to initialize safely: " + error);
                // Core is null when ModCore was unavailable, so no state can be reported in that
                // case.
                if (Core != null) Core.Modules.SetState(ModuleId, ModuleRuntimeState.Faulted, error.Message);
                // Shutdown runs before the rethrow, undoing any partial registrations and patches;
                // the exception still reaches BepInEx.
                Shutdown();
                throw;
            }
        }

        private void Update()
        {
            if (_runtimeActive) LadderRampRuntime.Tick();
        }

        private void OnDestroy() { Shutdown(); }

        private void RegisterWithCore()
        {
            // A version string that does not parse throws into Awake's catch block.
            if (!SemanticVersion.TryParse(PluginVersion, out var version))
            {
                throw new System.InvalidOperationException("Invalid plugin version.");
            }

            var module = new ModuleDescriptor(
                ModuleId,
                PluginGuid,
                PluginName,
                version,
                ProtocolVersion,
                ModuleSide.ClientOnly,
                ModuleRequirement.Optional,
                0,
                1,
                1);
            _registrations.Add(Core.Modules.Register(module));
            // The config can yield several metadata registrations; each is tracked for disposal.
            foreach (var registration in Settings.RegisterMetadata(Core, ModuleId)) _registrations.Add(registration);

            // Declares a Block-severity conflict with the plugin id BetterLaddersContinued.
            _registrations.Add(Core.Compatibility.Register(new CompatibilityRule(
                PluginGuid,
                "BetterLaddersContinued",
                CompatibilityRuleKind.Conflicts,
                CompatibilitySeverity.Block,
                "Both mods replace vanilla ladder movement; remove one implementation.",
                "ladders")));

            // Both runtime shutdown and ZNet destruction clear every ramp; Shutdown also calls
            // DestroyAll directly.
            _registrations.Add(Core.Lifecycle.Subscribe(ModuleId, LifecycleEventKind.RuntimeShutdown,
                delegate { LadderRampRuntime.DestroyAll(); }));
            _registrations.Add(Core.Lifecycle.Subscribe(ModuleId, LifecycleEventKind.ZnetDestroyed,
                delegate { LadderRampRuntime.DestroyAll(); }));
        }

        private static bool TryGetLegacyLadderOwner(out System.Version version)
        {
            version = null;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(GeneralTweaksGuid, out var info)) return false;
            version = info.Metadata.Version;
            // Examples: GeneralTweaks 1.9.3 compares below 2.0.0 and returns true, while 2.0.0
            // compares equal and returns false. An absent plugin or a null version also returns
            // false.
            return version != null && version.CompareTo(new System.Version(2, 0, 0)) < 0;
        }

        private void Shutdown()
        {
            // Guard so a second call, from OnDestroy after a failed Awake, does nothing.
            if (_shutDown) return;
            _shutDown = true;
            _runtimeActive = false;

            // _harmony is null when patching never happened, such as in the blocked path.
            _harmony?.UnpatchSelf();
            _harmony = null;
            LadderRampRuntime.DestroyAll();
            // Reverse order releases later registrations, such as subscriptions and the rule,
            // before the module registration. Each dispose is caught separately, so one failure
            // does not stop the rest.
            for (int index = _registrations.Count - 1; index >= 0; index--)
            {
                try { _registrations[index].Dispose(); }
                catch (System.Exception error) { Logger?.LogWarning("Registration cleanup failed: " + error.Message); }
            }
            _registrations.Clear();
            // Statics are cleared last, after all cleanup that uses Core.
            if (Core != null) Core.Metrics.RemoveOwner(ModuleId);
            Core = null;
            Settings = null;
            Log = null;
        }
    }
}
