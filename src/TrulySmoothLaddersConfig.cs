/*
 * Creates and exposes the plugin's four settings, stored in a BepInEx ConfigFile named after the
 * plugin GUID in the given directory. Load searches that directory's top-level .cfg files for a
 * legacy source and attaches the new file to the plugin through PluginConfigFiles. It binds the
 * entries, then copies the old BetterLadders value across when a source was found.
 * RegisterMetadata publishes each entry to the core configuration service with a live value
 * reader. It yields one registration handle per setting for the caller to keep or dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using MELNOTO.ModCore.API;
using MELNOTO.TrulySmoothLadders.Core;

namespace MELNOTO.TrulySmoothLadders
{
    /// <summary>
    /// User settings plus one explicit migration of GeneralTweaks' legacy BetterLadders values into a new TrulySmoothLadders file.
    /// </summary>
    internal sealed class TrulySmoothLaddersConfig
    {
        /// <summary>
        /// Kept so the legacy import can save the migrated value into the new file.
        /// </summary>
        private readonly ConfigFile _file;

        private TrulySmoothLaddersConfig(ConfigFile file)
        {
            _file = file;
            // Bind picks up a value already stored in the file, and the third argument is used
            // only when the key is missing.
            BetterLaddersEnabled = file.Bind("Movement", "BetterLadders", true,
                "Replace vanilla ladder auto-jump bouncing with smooth forward climbing.");
            AllowMonsterClimbing = file.Bind("Movement", "AllowMonsterClimbing", false,
                "Allow monsters to climb supported ladders. False blocks climbing; true restores normal climbing. Applies while BetterLadders is enabled, to monsters simulated by this client. Changes take effect immediately.");
            PrefabAdjustments = file.Bind("Movement", "PrefabAdjustments", "",
                "Optional runtime prefab=width,normalOffset,endMargin in metres; e.g. wood_ladder=1.3,0.42,0.35. " +
                "Width 0.5-3, offset 0-0.75, margin 0-1. Upper ends are capped at the highest tread plus 2 cm. " +
                "Changes rebuild ramps on next contact.");
            FitDiagnostics = file.Bind("Diagnostics", "FitDiagnostics", false,
                "Log each successful ramp fit and rejected ladder once, including measured geometry. No per-frame success logs.");
        }

        internal ConfigEntry<bool> BetterLaddersEnabled { get; }
        internal ConfigEntry<bool> AllowMonsterClimbing { get; }
        internal ConfigEntry<string> PrefabAdjustments { get; }
        internal ConfigEntry<bool> FitDiagnostics { get; }

        internal static TrulySmoothLaddersConfig Load(BepInEx.BaseUnityPlugin plugin, string configDirectory, BepInEx.Logging.ManualLogSource log)
        {
            // The directory must exist before GetFiles, which throws on a missing directory.
            if (!Directory.Exists(configDirectory)) Directory.CreateDirectory(configDirectory);
            // The candidates are the .cfg files at the top level only, listed before the new file
            // is created. A null result skips the import.
            var source = LegacyLadderConfigRules.FindImportSource(Directory.GetFiles(configDirectory, "*.cfg", SearchOption.TopDirectoryOnly));
            var path = Path.Combine(configDirectory, Plugin.PluginGuid + ".cfg");
            // The second argument is saveOnInit, so the new file is written to disk on creation.
            var managed = PluginConfigFiles.Attach(plugin, new ConfigFile(path, true, plugin.Info.Metadata));
            var configuration = new TrulySmoothLaddersConfig(managed);
            // The import must come after the constructor, because it overwrites the already bound
            // BetterLaddersEnabled entry.
            if (source != null) configuration.ImportLegacyGeneralTweaks(source, log);
            return configuration;
        }

        /// <summary>
        /// Being an iterator, this registers nothing until the caller enumerates it, and each step
        /// registers exactly one setting. FitDiagnostics uses the Diagnostics scope, while the
        /// other three use LocalOnly.
        /// </summary>
        internal IEnumerable<IDisposable> RegisterMetadata(ICoreServices services, ModuleId owner)
        {
            // The readers are delegates, so the service sees the current value each time it asks
            // rather than a snapshot taken at registration.
            yield return services.Configuration.Register(new ConfigSettingDescriptor(owner, AllowMonsterClimbing.Definition.Section, AllowMonsterClimbing.Definition.Key,
                ConfigScope.LocalOnly, delegate { return AllowMonsterClimbing.Value.ToString(); },
                redaction: ConfigRedaction.SafeDiagnostic));
            yield return services.Configuration.Register(new ConfigSettingDescriptor(owner, PrefabAdjustments.Definition.Section, PrefabAdjustments.Definition.Key,
                ConfigScope.LocalOnly, delegate { return PrefabAdjustments.Value; },
                redaction: ConfigRedaction.SafeDiagnostic));
            yield return services.Configuration.Register(new ConfigSettingDescriptor(owner, FitDiagnostics.Definition.Section, FitDiagnostics.Definition.Key,
                ConfigScope.Diagnostics, delegate { return FitDiagnostics.Value.ToString(); },
                redaction: ConfigRedaction.SafeDiagnostic));
            // BoxedValue is formatted with the invariant culture, so a bool yields True or False
            // whatever the user's locale.
            yield return services.Configuration.Register(new ConfigSettingDescriptor(owner, BetterLaddersEnabled.Definition.Section, BetterLaddersEnabled.Definition.Key,
                ConfigScope.LocalOnly, delegate { return Convert.ToString(BetterLaddersEnabled.BoxedValue, CultureInfo.InvariantCulture); },
                redaction: ConfigRedaction.SafeDiagnostic));
        }

        private void ImportLegacyGeneralTweaks(string path, BepInEx.Logging.ManualLogSource log)
        {
            try
            {
                // saveOnInit is false here, so opening the legacy file does not write it on load.
                var legacy = new ConfigFile(path, false);
                // Binding the same section and key reads the legacy stored value, with the current
                // setting as fallback. Legacy false yields false, and a missing key leaves the
                // current value unchanged.
                BetterLaddersEnabled.Value = legacy.Bind("Movement", "BetterLadders", BetterLaddersEnabled.Value).Value;
                // The save is explicit so the imported value reaches the new file immediately.
                _file.Save();
                log?.LogInfo("Imported the BetterLadders setting from " + Path.GetFileName(path) + " into " + Plugin.PluginGuid + ".cfg.");
            }
            catch (Exception error)
            {
                // Failures are logged and swallowed, so Load still returns a usable config, with
                // BetterLaddersEnabled left as it stood when the error occurred.
                log?.LogWarning("Could not import the GeneralTweaks BetterLadders setting; using the TrulySmoothLadders default. " + error.Message);
            }
        }
    }
}
