using Microsoft.Win32;

namespace SynoFen.Core;

/// <summary>Opening at sign-in.</summary>
/// <remarks>Windows keeps this in HKCU, not in a file: each user has their own list of
/// what starts with their session.</remarks>
public static class Startup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>On the command line, the app started at sign-in gives itself away.</summary>
    public const string BackgroundArg = "--background";

    public static bool IsOn(string name = "")
    {
        // OpenSubKey returns null when the Run key does not exist yet, which counts as off. Use
        // disposes the key.
        var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key is not null && Use(key, k => k.GetValue(Name(name)) is string);
    }

    public static void Set(bool on, string exe, string name = "")
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        // The exe path is quoted so a path with spaces stays one argument.
        if (on) key.SetValue(Name(name), "\"" + exe + "\" " + BackgroundArg);
        else key.DeleteValue(Name(name), throwOnMissingValue: false);
    }

    /// <summary>
    /// An empty name means the app's own value name.
    /// </summary>
    private static string Name(string name) => name.Length > 0 ? name : Config.RunValueName;

    private static T Use<T>(RegistryKey key, Func<RegistryKey, T> f)
    {
        using (key)
        {
            return f(key);
        }
    }
}
