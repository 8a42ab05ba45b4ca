using System.Diagnostics;
using Microsoft.Win32;

namespace SynoFen.Core;

/// <summary>An installed copy of a product: its version, and the folder it is in where one is known.</summary>
public sealed class InstalledApp(string version, string? folder, bool isBeta, string? path, string? bundleId)
{
    public string Version { get; } = version;
    public string? Folder { get; } = folder;
}

/// <summary>What Windows knows of a desktop app: its entry in the list of installed programs, and its processes.</summary>
public static class Detection
{
    private const string UninstallKeys = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    /// <summary>The installed version and folder as the app's uninstall entry gives them, or <c>null</c>.</summary>
    public static InstalledApp? Find(CatalogueEntry entry) =>
        Read(entry, key => key.GetValue("DisplayVersion") is string version
            ? new InstalledApp(version, key.GetValue("InstallLocation") as string, isBeta: false, path: null, bundleId: null)
            : null);

    /// <summary>The command that removes the app, as its uninstall entry holds it.</summary>
    internal static string? UninstallCommand(CatalogueEntry entry) =>
        Read(entry, key => key.GetValue("UninstallString") as string);

    /// <summary>Whether one of the app's processes runs.</summary>
    public static bool IsRunning(CatalogueEntry entry)
    {
        var found = Processes(entry);
        foreach (var p in found) p.Dispose();
        return found.Length > 0;
    }

    /// <summary>The app's running processes; the caller disposes them.</summary>
    internal static Process[] Processes(CatalogueEntry entry) =>
        (entry.Processes ?? []).SelectMany(Process.GetProcessesByName).ToArray();

    /// <summary>The uninstall entry for the current user first, then for the machine, 64-bit and 32-bit.</summary>
    private static T? Read<T>(CatalogueEntry entry, Func<RegistryKey, T?> read) where T : class
    {
        foreach (var (hive, view) in new[] { (RegistryHive.CurrentUser, RegistryView.Default),
                     (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32) })
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var key = root.OpenSubKey(UninstallKeys + entry.UninstallKey);
            if (key is not null && read(key) is { } found) return found;
        }
        return null;
    }
}
