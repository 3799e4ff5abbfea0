// Stand-in for ModCore (com.melnoto.modcore), the maker's companion mod, which no registry serves: a small working
// replacement written from TrulySmoothLadders' calls. It keeps modules, states, settings, rules and handlers in memory.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace MELNOTO.ModCore.API
{
    public enum ModuleRuntimeState { Running, Blocked, Faulted }
    public enum ModuleSide { ClientOnly }
    public enum ModuleRequirement { Optional }
    public enum CompatibilityRuleKind { Conflicts }
    public enum CompatibilitySeverity { Block }
    public enum ConfigScope { LocalOnly, Diagnostics }
    public enum ConfigRedaction { SafeDiagnostic }
    public enum LifecycleEventKind { RuntimeShutdown, ZnetDestroyed }

    public readonly record struct ModuleId(string Value)
    {
        public override string ToString() => Value;
    }

    public sealed record SemanticVersion(int Major, int Minor, int Patch)
    {
        public static bool TryParse(string text, out SemanticVersion version)
        {
            var parts = (text ?? "").Split('.');
            version = parts.Length == 3 && int.TryParse(parts[0], out int major) && int.TryParse(parts[1], out int minor) &&
                int.TryParse(parts[2], out int patch) ? new SemanticVersion(major, minor, patch) : null;
            return version != null;
        }
    }

    public sealed record ModuleDescriptor(ModuleId Id, string PluginGuid, string Name, SemanticVersion Version, int ProtocolVersion,
        ModuleSide Side, ModuleRequirement Requirement, int LoadOrder, int MinimumProtocol, int MaximumProtocol);

    public sealed record CompatibilityRule(string OwnerGuid, string OtherGuid, CompatibilityRuleKind Kind,
        CompatibilitySeverity Severity, string Message, string Topic);

    public sealed class ConfigSettingDescriptor(ModuleId owner, string section, string key, ConfigScope scope,
        Func<string> readValue, ConfigRedaction redaction)
    {
        public ModuleId Owner => owner;
        public string Name => section + "." + key;
        public string Value => readValue();
        public ConfigScope Scope => scope;
        public ConfigRedaction Redaction => redaction;
    }

    public interface ICoreServices
    {
        ModuleRegistry Modules { get; }
        ConfigurationRegistry Configuration { get; }
        CompatibilityRegistry Compatibility { get; }
        LifecycleEvents Lifecycle { get; }
        MetricsRegistry Metrics { get; }
    }

    public static class ModCoreApi
    {
        public static bool IsAvailable { get; internal set; }
        public static ICoreServices Services { get; internal set; }
    }

    public static class PluginConfigFiles
    {
        public static ConfigFile Attach(BaseUnityPlugin plugin, ConfigFile file) => file;
    }

    /// <summary>Undoes one registration, once.</summary>
    internal sealed class Registration(Action undo) : IDisposable
    {
        private Action _undo = undo;

        internal static Registration Add<T>(List<T> list, T item)
        {
            list.Add(item);
            return new Registration(() => list.Remove(item));
        }

        public void Dispose()
        {
            _undo?.Invoke();
            _undo = null;
        }
    }

    public sealed class ModuleRegistry
    {
        private readonly Dictionary<ModuleId, (ModuleRuntimeState State, string Reason)> _states = new();
        public List<ModuleDescriptor> Registered { get; } = new();

        public IDisposable Register(ModuleDescriptor module)
        {
            if (Registered.Exists(other => other.Id == module.Id)) throw new InvalidOperationException("Module " + module.Id + " is already registered.");
            return Registration.Add(Registered, module);
        }

        public void SetState(ModuleId id, ModuleRuntimeState state, string reason)
        {
            _states[id] = (state, reason);
            ModCorePlugin.Log.LogInfo("Module " + id + " is " + state + ": " + reason);
        }

        public (ModuleRuntimeState State, string Reason)? GetState(ModuleId id) => _states.TryGetValue(id, out var state) ? state : null;
    }

    public sealed class ConfigurationRegistry
    {
        public List<ConfigSettingDescriptor> Settings { get; } = new();
        public IDisposable Register(ConfigSettingDescriptor setting) => Registration.Add(Settings, setting);
    }

    public sealed class CompatibilityRegistry
    {
        public List<CompatibilityRule> Rules { get; } = new();

        public IDisposable Register(CompatibilityRule rule)
        {
            if (rule.Kind == CompatibilityRuleKind.Conflicts && Chainloader.PluginInfos.ContainsKey(rule.OtherGuid))
                ModCorePlugin.Log.LogWarning("Conflict between " + rule.OwnerGuid + " and " + rule.OtherGuid + " (" + rule.Topic + "): " + rule.Message);
            return Registration.Add(Rules, rule);
        }
    }

    public sealed class LifecycleEvents
    {
        public List<(ModuleId Owner, LifecycleEventKind Kind, Action Handler)> Handlers { get; } = new();

        public IDisposable Subscribe(ModuleId owner, LifecycleEventKind kind, Action handler) => Registration.Add(Handlers, (owner, kind, handler));

        public void Raise(LifecycleEventKind kind)
        {
            foreach (var subscription in Handlers.ToArray())
                if (subscription.Kind == kind) subscription.Handler();
        }
    }

    public sealed class MetricsRegistry
    {
        private readonly Dictionary<ModuleId, Dictionary<string, double>> _byOwner = new();
        public void RemoveOwner(ModuleId owner) => _byOwner.Remove(owner);
    }

    internal sealed class CoreServices : ICoreServices
    {
        public ModuleRegistry Modules { get; } = new();
        public ConfigurationRegistry Configuration { get; } = new();
        public CompatibilityRegistry Compatibility { get; } = new();
        public LifecycleEvents Lifecycle { get; } = new();
        public MetricsRegistry Metrics { get; } = new();
    }

    [BepInPlugin("com.melnoto.modcore", "ModCore", "0.5.0")]
    public sealed class ModCorePlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            ModCoreApi.Services = new CoreServices();
            ModCoreApi.IsAvailable = true;
        }

        private void OnDestroy()
        {
            ModCoreApi.Services.Lifecycle.Raise(LifecycleEventKind.RuntimeShutdown);
            ModCoreApi.IsAvailable = false;
        }
    }
}
