using System.ComponentModel;
using System.Diagnostics;

namespace SynoFen.Core;

/// <summary>Why an install, update or removal did not happen, in a sentence for the user.</summary>
public sealed class InstallException(string message) : Exception(message);

/// <summary>Downloads a signed release, checks it, and runs its Inno Setup installer silently.</summary>
public sealed class Installer(HttpClient http, string downloadFolder)
{
    /// <summary>Inno Setup's switches: no windows, no questions, no restart.</summary>
    private const string Silent = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";

    /// <summary>Downloads a release's file, reporting progress from 0 to 1, and returns it once its size and SHA-256
    /// are those of the signed release.</summary>
    public async Task<string> DownloadAsync(string name, ReleaseInfo release, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        var url = new Uri(release.File);
        Net.EnsureAllowed(url);
        Directory.CreateDirectory(downloadFolder);
        var file = Path.Combine(downloadFolder, Path.GetFileName(url.LocalPath) is { Length: > 0 } leaf ? leaf : name);
        var part = file + ".part";
        progress?.Report(0);
        using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var target = File.Create(part);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                progress?.Report(Math.Min(1, done / (double)release.Size));
            }
        }
        if (new FileInfo(part).Length != release.Size
            || !Signing.Sha256Hex(part).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            Log.Write($"{name} {release.Version}: the download does not match the signed release");
            throw new InstallException($"The download of {name} {release.Version} is not the file that was published. Nothing was installed.");
        }
        File.Move(part, file, overwrite: true);
        return file;
    }

    /// <summary>Downloads the release, runs its installer silently, and records the installed code files.</summary>
    public async Task InstallAsync(CatalogueEntry entry, ReleaseInfo release, InstalledApp? installed,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var file = await DownloadAsync(entry.Name, release, progress, ct);
        progress?.Report(1);
        try
        {
            await RunAsync(file, Silent, $"The installer of {entry.Name} {release.Version}");
            Log.Write($"{entry.Name} {release.Version}: installed" + (installed is null ? "" : $" over {installed.Version}"));
            if (Detection.Find(entry) is { Folder: { Length: > 0 } folder } app)
                Integrity.Record(entry.Id, app.Version, [folder]);
        }
        finally { File.Delete(file); }
    }

    /// <summary>Asks each process of the app to close, as its own close button would. Whether all ended in time.</summary>
    public static async Task<bool> CloseAsync(CatalogueEntry entry, TimeSpan timeout)
    {
        var running = Detection.Processes(entry);
        try
        {
            foreach (var p in running) p.CloseMainWindow();
            using var wait = new CancellationTokenSource(timeout);
            try { await Task.WhenAll(running.Select(p => p.WaitForExitAsync(wait.Token))); }
            catch (OperationCanceledException) { }
            var closed = running.All(p => p.HasExited);
            Log.Write(entry.Name + (closed ? ": closed for the update" : ": did not close in time"));
            return closed;
        }
        finally { foreach (var p in running) p.Dispose(); }
    }

    /// <summary>Starts the app from its folder.</summary>
    public static void Open(CatalogueEntry entry, InstalledApp app)
    {
        var exe = Path.Combine(app.Folder ?? "", entry.Exe);
        if (app.Folder is null || !File.Exists(exe))
            throw new InstallException($"{entry.Name} was not found in its folder. Repair or install it again from its card.");
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = app.Folder })?.Dispose();
        Log.Write($"{entry.Name} {app.Version}: opened");
    }

    /// <summary>Runs the app's own uninstaller silently, then forgets its record.</summary>
    public static async Task UninstallAsync(CatalogueEntry entry, InstalledApp app)
    {
        var command = Detection.UninstallCommand(entry)
                      ?? throw new InstallException($"Windows has no uninstaller for {entry.Name}. Nothing was removed.");
        // The uninstaller's path comes first, in quotes when it holds a space; anything after it is its own.
        var end = command.StartsWith('"') ? command.IndexOf('"', 1) + 1 : command.IndexOf(' ') is > 0 and var space ? space : command.Length;
        await RunAsync(command[..end].Trim('"'), command[end..].Trim() + " " + Silent, $"The uninstaller of {entry.Name}");
        Integrity.Forget(entry.Id);
        Log.Write($"{entry.Name} {app.Version}: removed");
    }

    /// <summary>Starts SynoFen's own installer silently; SynoFen then quits so it can be replaced.</summary>
    public static void InstallSelf(string file)
    {
        Log.Write("SynoFen: starting the installer of the new version");
        try { Process.Start(new ProcessStartInfo(file, Silent) { UseShellExecute = true })?.Dispose(); }
        catch (Win32Exception ex) { throw new InstallException("The new SynoFen could not be started: " + ex.Message); }
    }

    /// <summary>Deletes downloads that did not finish.</summary>
    public void ClearPartial() => Delete("*.part");

    /// <summary>Empties the download folder.</summary>
    public void CleanDownloads() => Delete("*");

    private void Delete(string pattern)
    {
        if (!Directory.Exists(downloadFolder)) return;
        foreach (var file in Directory.GetFiles(downloadFolder, pattern))
        {
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Write($"{file}: not deleted ({ex.Message})"); }
        }
    }

    /// <summary>Runs a setup program and waits for it; a code other than 0 means it did not do its work.</summary>
    private static async Task RunAsync(string exe, string arguments, string what)
    {
        int code;
        try
        {
            using var setup = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = true })
                              ?? throw new InstallException(what + " did not start.");
            await setup.WaitForExitAsync();
            code = setup.ExitCode;
        }
        catch (Win32Exception ex) { throw new InstallException($"{what} did not start: {ex.Message}"); }
        if (code != 0) throw new InstallException($"{what} stopped with code {code}. Nothing was changed.");
    }
}
