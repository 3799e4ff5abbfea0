using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MELNOTO.TrulySmoothLadders.Core;

/// <summary>One explicit migration: GeneralTweaks' file is read only while the plugin has no settings file of its own.</summary>
internal static class LegacyLadderConfigRules
{
    private const string LegacyFileName = "MELNOTO.GeneralTweaks.cfg";
    private const string OwnFileName = Plugin.PluginGuid + ".cfg";

    internal static string FindImportSource(IEnumerable<string> cfgPaths)
    {
        var paths = cfgPaths.ToList();
        bool Named(string path, string name) => string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase);
        return paths.Any(path => Named(path, OwnFileName)) ? null : paths.FirstOrDefault(path => Named(path, LegacyFileName));
    }
}
