using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

// The boxes are found by their titles, so only one updater may run at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh install folder holding the built updater, its updater.json and a launch target that
/// logs its folder and arguments, with a feed served on loopback for that folder alone.
/// </summary>
sealed class UpdaterRun : IDisposable
{
    public const string Release = "2026.12.1";
    public readonly string Folder = Directory.CreateTempSubdirectory("updater-test-").FullName;
    readonly HttpListener listener = new();
    readonly Dictionary<string, byte[]> served = [];
    Process? process;

    public UpdaterRun()
    {
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin", configuration, "net48/Updater.exe"), Path.Combine(Folder, "Updater.exe"));
        Write("target.sh", "#!/bin/sh\necho \"$(pwd) $*\" >> \"$(dirname \"$0\")/target.log\"\n");
        File.SetUnixFileMode(Path.Combine(Folder, "target.sh"), (UnixFileMode)0b111_101_101);
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var feed = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        listener.Prefixes.Add(feed);
        listener.Start();
        _ = ServeAsync();
        Settings(feed + "manifest.json");
    }

    public void Settings(string manifestUrl)
        => Write("updater.json", JsonSerializer.Serialize(new { manifestUrl, launchTarget = "target.sh", launchArguments = "-windowed -level 1" }));

    public void Write(string path, string text) => Write(path, System.Text.Encoding.UTF8.GetBytes(text));

    public void Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, path))!);
        File.WriteAllBytes(Path.Combine(Folder, path), bytes);
    }

    public string Read(string pattern, string path = "")
        => File.ReadAllText(Path.Combine(Directory.GetFileSystemEntries(Folder, pattern).Single(), path));

    /// <summary>Serves the bytes and returns their manifest entry.</summary>
    public object Serve(string path, byte[] bytes, long? size = null, string? sha256 = null, string? version = null)
    {
        served["files/" + path] = bytes;
        return new { path, url = "files/" + path, size = size ?? bytes.Length, sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(bytes)), version };
    }

    public void Manifest(object[] files, object? launcher = null, int schema = 1)
        => served["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new { schema, release = Release, launcher, files });

    /// <summary>Every file in the folder with its hash, to see that nothing changed.</summary>
    public Dictionary<string, string> Snapshot()
        => Directory.GetFiles(Folder, "*", SearchOption.AllDirectories).ToDictionary(path => path, path => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))));

    /// <summary>Runs the updater from another folder, answers the box with that title, if any, and waits for it to exit.</summary>
    public void Run(string? title = null, params string[] keys)
    {
        process = Process.Start(new ProcessStartInfo("mono", [Path.Combine(Folder, "Updater.exe")]) { WorkingDirectory = Path.GetTempPath() })!;
        if (title is not null) Answer(title, keys.Length > 0 ? keys : ["Return"]);
        Assert.True(process.WaitForExit(30000), "The updater did not exit.");
        // The launch target is started as the updater exits and logs a moment later.
        Thread.Sleep(1000);
    }

    public static void Answer(string title, params string[] keys)
    {
        using var xdotool = Process.Start(new ProcessStartInfo("timeout", ["30", "xdotool", "search", "--sync", "--onlyvisible", "--name", title, "windowfocus", "--sync", "key", .. keys]) { RedirectStandardError = true })!;
        var error = xdotool.StandardError.ReadToEnd();
        xdotool.WaitForExit();
        Assert.True(xdotool.ExitCode == 0, "No box titled " + title + " appeared. " + error);
    }

    async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            if (served.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var bytes))
                await context.Response.OutputStream.WriteAsync(bytes);
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        if (process is { HasExited: false }) process.Kill();
        listener.Close();
        Directory.Delete(Folder, recursive: true);
    }
}
