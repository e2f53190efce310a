/*
 * Checks a remote JSON release manifest, brings the files beside the executable up to the listed
 * sizes and SHA-256 hashes, then starts a configured launch target. Settings come from
 * updater.json or built-in defaults, and the manifest is fetched over HTTPS. If the manifest
 * offers a newer launcher, that build is downloaded to a temp file and started with
 * --replace-self, so the new copy can overwrite this executable after this process exits.
 * Otherwise changed files are downloaded into a per-run staging folder and verified, the user
 * confirms, backups are kept as the files are swapped in, and the release name is recorded before
 * launch.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

static class Program
{
    [STAThread]
    static async Task Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            // This mode is the second half of a self-update: BeginSelfUpdateAsync starts the
            // downloaded copy with exactly these three arguments, the path to overwrite and the
            // old process id. A bad id makes int.Parse throw, which lands in the catch below.
            if (args.Length == 3 && args[0] == "--replace-self")
            {
                await ReplaceSelfAsync(args[1], int.Parse(args[2]));
                return;
            }
            await RunAsync();
        }
        catch (Exception exception)
        {
            // Every failure ends the run with a message box showing only the message text,
            // including manifest errors, failed verification and a missing launch target.
            MessageBox.Show(exception.Message, "Alleto update required", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    static async Task RunAsync()
    {
        var root = AppContext.BaseDirectory;
        var settingsPath = Path.Combine(root, "updater.json");
        // A missing updater.json falls back to defaults, but a file that deserializes to null,
        // such as the literal null, is rejected.
        UpdaterSettings settings = File.Exists(settingsPath)
            ? JsonSerializer.Deserialize<UpdaterSettings>(await File.ReadAllTextAsync(settingsPath), JsonOptions)
                ?? throw new InvalidOperationException("updater.json is invalid.")
            : new("https://updates.example/manifest.json", "AlletoLauncherApp.exe", "");
        var manifestUri = RequireHttps(settings.ManifestUrl, "manifest URL");
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DaldeZa/1.0");

        ReleaseManifest manifest;
        try
        {
            using var stream = await client.GetStreamAsync(manifestUri);
            manifest = await JsonSerializer.DeserializeAsync<ReleaseManifest>(stream, JsonOptions)
                ?? throw new InvalidOperationException("The update manifest was empty.");
        }
        catch (Exception exception)
        {
            // Wraps any fetch or parse error so the user sees a connection hint followed by the
            // original message.
            throw new InvalidOperationException("Alleto could not verify the required release. Check your connection and try again.\n\n" + exception.Message, exception);
        }
        if (manifest.Schema != 1 || string.IsNullOrWhiteSpace(manifest.Release)) throw new InvalidOperationException("The update manifest schema is not supported.");
        if (manifest.Launcher is not null && IsNewer(manifest.Launcher.Version, CurrentVersion()))
        {
            if (MessageBox.Show($"Alleto {manifest.Release} is required before you can continue.\n\nUpdate the launcher now?", "Alleto update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                await BeginSelfUpdateAsync(client, manifestUri, manifest.Launcher);
            return;
        }

        // A fresh GUID-named folder per run keeps leftovers of earlier runs out of this one, and
        // the finally block removes it.
        var staging = Path.Combine(root, ".alleto-update", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var downloads = new List<(ManifestFile File, string Final, string Temporary)>();
            foreach (var file in manifest.Files)
            {
                var final = ResolveInside(root, file.Path);
                // A file counts as current only when it exists and matches both size and hash. The
                // cheap size check runs first, so a file of the wrong size is never hashed.
                var alreadyCurrent = File.Exists(final) && new FileInfo(final).Length == file.Size && await HashAsync(final) == NormalizeHash(file.Sha256);
                if (alreadyCurrent) continue;
                var temporary = ResolveInside(staging, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(temporary)!);
                // All files are downloaded and verified before the user is asked, so a declined
                // prompt or any failure leaves installed files untouched.
                await DownloadAndVerifyAsync(client, manifestUri, file, temporary);
                downloads.Add((file, final, temporary));
            }

            // With nothing to download no prompt is shown and the loop below does nothing, yet the
            // release marker is still written.
            if (downloads.Count > 0)
            {
                var total = downloads.Sum(item => item.File.Size);
                if (MessageBox.Show($"Alleto {manifest.Release} is available.\n\n{downloads.Count} file(s), {FormatBytes(total)}\n\nUpdate now? The launcher will verify every file before replacing it.", "Alleto update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                    return;
            }

            var backup = Path.Combine(root, ".alleto-backup", manifest.Release);
            foreach (var item in downloads)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(item.Final)!);
                if (File.Exists(item.Final))
                {
                    var old = ResolveInside(backup, item.File.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(old)!);
                    // File.Replace puts the verified temp file in place and moves the old file to
                    // the backup path in one call. A new file has nothing to back up and is simply
                    // moved.
                    File.Replace(item.Temporary, item.Final, old, ignoreMetadataErrors: true);
                }
                else File.Move(item.Temporary, item.Final);
            }
            await File.WriteAllTextAsync(Path.Combine(root, ".alleto-release"), manifest.Release + Environment.NewLine);
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        }

        // The launch target passes the same containment check as manifest paths, so it must be a
        // relative path under the executable folder.
        var target = ResolveInside(root, settings.LaunchTarget);
        if (!File.Exists(target))
            throw new InvalidOperationException(settings.LaunchTarget + " is missing. Install the Alleto project package beside this updater. The base Fortnite installation is not downloaded by Alleto.");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = target,
            Arguments = settings.LaunchArguments ?? "",
            WorkingDirectory = Path.GetDirectoryName(target)!,
            UseShellExecute = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal
        });
    }

    static async Task BeginSelfUpdateAsync(HttpClient client, Uri manifestUri, ManifestFile launcher)
    {
        var current = Environment.ProcessPath ?? throw new InvalidOperationException("Launcher path is unavailable.");
        // The helper gets a unique name in the temp folder because the running executable cannot
        // overwrite itself while in use.
        var helper = Path.Combine(Path.GetTempPath(), $"DaldeZa-{Guid.NewGuid():N}.exe");
        await DownloadAndVerifyAsync(client, manifestUri, launcher, helper);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = helper,
            ArgumentList = { "--replace-self", current, Environment.ProcessId.ToString() },
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }

    static async Task ReplaceSelfAsync(string target, int parentProcessId)
    {
        // Waits up to 30 seconds for the old launcher to exit. An ArgumentException means that
        // process is already gone.
        try { System.Diagnostics.Process.GetProcessById(parentProcessId).WaitForExit(30000); } catch (ArgumentException) { }
        // The helper copies its own executable over the old launcher path and then starts it, so
        // later runs use the new build.
        File.Copy(Environment.ProcessPath ?? throw new InvalidOperationException("Update helper path is unavailable."), target, overwrite: true);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = target,
            WorkingDirectory = Path.GetDirectoryName(target)!,
            UseShellExecute = true
        });
        await Task.CompletedTask;
    }

    static async Task DownloadAndVerifyAsync(HttpClient client, Uri manifestUri, ManifestFile file, string destination)
    {
        // file.Url is resolved against the manifest URI, so a relative entry like "files/a.dll"
        // loads from the manifest's folder, and absolute entries are still checked for HTTPS.
        var url = new Uri(manifestUri, file.Url);
        RequireHttps(url.ToString(), "file URL");
        using var source = await client.GetStreamAsync(url);
        using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
            await source.CopyToAsync(output);
        // Size is checked before the hash. On either mismatch the file is deleted before throwing,
        // so no unverified file stays at the destination.
        if (new FileInfo(destination).Length != file.Size)
        {
            File.Delete(destination);
            throw new InvalidOperationException("Update size verification failed for " + file.Path + ".");
        }
        var actual = await HashAsync(destination);
        if (actual != NormalizeHash(file.Sha256))
        {
            File.Delete(destination);
            throw new InvalidOperationException("Update verification failed for " + file.Path + ".");
        }
    }

    static string ResolveInside(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) throw new InvalidOperationException("The manifest contains an invalid file path.");
        // One separator is appended after trimming so the prefix test compares whole folder names:
        // root C:\app rejects C:\app2\x because the prefix is C:\app\. GetFullPath collapses ".."
        // first, so "..\x" also fails.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The manifest contains a path outside the Alleto folder.");
        return full;
    }

    static Uri RequireHttps(string value, string label)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            throw new InvalidOperationException("The " + label + " is invalid.");
        // Plain HTTP is allowed only for loopback hosts such as localhost, and every other URL
        // must be HTTPS.
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp))
            throw new InvalidOperationException("The " + label + " must use HTTPS.");
        return uri;
    }

    static async Task<string> HashAsync(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        // Convert.ToHexString yields uppercase hex, which is why NormalizeHash uppercases manifest
        // values before they are compared.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream));
    }

    static string NormalizeHash(string value)
    {
        // Dashes and surrounding spaces are dropped and case is ignored, and the result must be
        // exactly 64 hex digits, the length of a SHA-256 hash in hex.
        var normalized = value.Replace("-", "", StringComparison.Ordinal).Trim().ToUpperInvariant();
        if (normalized.Length != 64 || normalized.Any(character => !Uri.IsHexDigit(character))) throw new InvalidOperationException("The manifest contains an invalid SHA-256 value.");
        return normalized;
    }

    static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var index = 0;
        // Divides by 1024 until the value drops below 1024 or the unit reaches GB, e.g. 1536000
        // bytes gives 1500 KB, then "1.46 MB".
        while (value >= 1024 && index < units.Length - 1) { value /= 1024; index++; }
        return $"{value:0.##} {units[index]}";
    }

    static Version CurrentVersion()
        => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);

    static bool IsNewer(string candidate, Version current)
        => Version.TryParse(candidate, out var version) && version > current;

    /// <summary>
    /// Case-insensitive names and skipped comments apply to both updater.json and the manifest.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
}

/// <summary>
/// LaunchArguments may be absent from updater.json and then stays null, which RunAsync passes on as
/// an empty string.
/// </summary>
public sealed record UpdaterSettings(
    [property: JsonPropertyName("manifestUrl")] string ManifestUrl,
    [property: JsonPropertyName("launchTarget")] string LaunchTarget,
    [property: JsonPropertyName("launchArguments")] string LaunchArguments,
    [property: JsonPropertyName("backendUrl")] string? BackendUrl = null);

/// <summary>
/// RunAsync requires Schema to be 1 and Release to be non-blank. An absent Launcher skips the
/// self-update check.
/// </summary>
public sealed record ReleaseManifest(
    [property: JsonPropertyName("schema")] int Schema,
    [property: JsonPropertyName("release")] string Release,
    [property: JsonPropertyName("launcher")] ManifestFile? Launcher,
    [property: JsonPropertyName("files")] List<ManifestFile> Files);

/// <summary>
/// Path is relative to the target folder and Url may be relative to the manifest. Size is in bytes,
/// Sha256 is hex, and Version is compared only for the launcher entry.
/// </summary>
public sealed record ManifestFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("version")] string Version = "");
