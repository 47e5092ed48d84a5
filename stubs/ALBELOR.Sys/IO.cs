// Stand-in for the ALBELOR framework's system helpers (ALBELOR.Sys): reading an embedded resource.
using System.Reflection;

namespace ALBELOR.Sys;

public static class IO
{
    /// <summary>The embedded resource of that name as text, or null when there is none.</summary>
    public static string? GetResourceString(Assembly assembly, string name)
    {
        using Stream? stream = assembly.GetManifestResourceStream(name);
        return stream == null ? null : new StreamReader(stream).ReadToEnd();
    }
}
