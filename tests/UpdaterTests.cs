/*
 * Tests drive the built updater end to end through UpdaterRun, each in its own install folder with
 * its own loopback feed. A test writes the installed files, publishes a manifest of served files,
 * runs the updater and answers its box by title, then checks the folder's bytes, the backup, the
 * release marker and the launch log. Failure cases compare whole-folder hash snapshots taken
 * before and after the run.
 */
using System.Security.Cryptography;
using System.Text;

public class UpdaterTests
{
    static readonly byte[] Served = Encoding.UTF8.GetBytes("difficulty=hard\n");
    static readonly byte[] Stale = Encoding.UTF8.GetBytes("difficulty=easy\n");

    [Fact]
    public void YesReplacesChangedFilesKeepsBackupsWritesMarkerAndLaunches()
    {
        using var run = new UpdaterRun();
        var level = Encoding.UTF8.GetBytes("Level one.\n");
        run.Write("settings.ini", Stale);
        // The second hash is lowercase and dash-separated rather than Convert.ToHexString's form,
        // so the updater must accept that spelling too.
        run.Manifest([run.Serve("settings.ini", Served), run.Serve("data/level1.txt", level, sha256: BitConverter.ToString(SHA256.HashData(level)).ToLowerInvariant())]);

        // The trailing $ anchors the xdotool title match, and the default Return key picks Yes.
        run.Run("update available$");

        Assert.Equal(Served, File.ReadAllBytes(Path.Combine(run.Folder, "settings.ini")));
        Assert.Equal(level, File.ReadAllBytes(Path.Combine(run.Folder, "data/level1.txt")));
        // Read needs exactly one entry matching the pattern, so a single backup folder must hold
        // the old file under the release name.
        Assert.Equal(Stale, Encoding.UTF8.GetBytes(run.Read(".*-backup", UpdaterRun.Release + "/settings.ini")));
        Assert.Equal(UpdaterRun.Release + "\n", run.Read(".*-release"));
        // The updater runs with the temp folder as working directory, so this shows the target was
        // started in the install folder with the configured arguments.
        Assert.Equal(run.Folder + " -windowed -level 1\n", run.Read("target.log"));
    }

    [Fact]
    public void NoLeavesInstalledFilesAndDoesNotLaunch()
    {
        using var run = new UpdaterRun();
        run.Write("settings.ini", Stale);
        run.Manifest([run.Serve("settings.ini", Served), run.Serve("data/level1.txt", Served)]);
        var before = run.Snapshot();

        // Tab moves focus to the second button, No.
        run.Run("update available$", "Tab", "Return");

        // Staging leaves at most its empty parent folder behind, which holds no file.
        Assert.Equal(before, run.Snapshot());
    }

    [Fact]
    public void UpToDateLaunchesWithoutABox()
    {
        using var run = new UpdaterRun();
        run.Write("settings.ini", Served);
        run.Manifest([run.Serve("settings.ini", Served)]);

        // With no title nothing is answered, so a box would leave the updater running until the
        // 30-second wait fails.
        run.Run();

        Assert.Equal(run.Folder + " -windowed -level 1\n", run.Read("target.log"));
    }

    [Fact]
    public void NewerLauncherReplacesTheUpdaterAndRestartsIt()
    {
        using var run = new UpdaterRun();
        // Appending bytes changes the hash, so the served launcher differs from the installed one.
        var launcher = File.ReadAllBytes(Path.Combine(run.Folder, "Updater.exe")).Concat(Encoding.UTF8.GetBytes("newer")).ToArray();
        run.Manifest([], run.Serve("Updater.exe", launcher, version: "99.0"));

        run.Run("update available$");
        // The restarted updater is still older than the manifest's launcher, so it asks again.
        UpdaterRun.Answer("update available$", "Tab", "Return");

        Assert.Equal(launcher, File.ReadAllBytes(Path.Combine(run.Folder, "Updater.exe")));
    }

    [Fact]
    public void UnparseableLauncherVersionGoesOnWithTheFileUpdate()
    {
        using var run = new UpdaterRun();
        var installed = File.ReadAllBytes(Path.Combine(run.Folder, "Updater.exe"));
        // The launcher differs by one appended byte but its version cannot be parsed.
        run.Manifest([run.Serve("settings.ini", Served)], run.Serve("Updater.exe", [.. installed, 1], version: "next"));

        run.Run("update available$");

        Assert.Equal(Served, File.ReadAllBytes(Path.Combine(run.Folder, "settings.ini")));
        Assert.Equal(installed, File.ReadAllBytes(Path.Combine(run.Folder, "Updater.exe")));
    }

    [Fact]
    public void FailuresEndInTheErrorBoxAndChangeNothing()
    {
        // Size off by one, a wrong hash, a path leaving the folder, an unknown schema, a host
        // under the reserved .example domain, and a settings file holding JSON null.
        var cases = new Action<UpdaterRun>[]
        {
            run => run.Manifest([run.Serve("settings.ini", Served, size: Served.Length + 1)]),
            run => run.Manifest([run.Serve("settings.ini", Served, sha256: new string('0', 64))]),
            run => run.Manifest([run.Serve("../outside.ini", Served)]),
            run => run.Manifest([run.Serve("settings.ini", Served)], schema: 2),
            run => run.Settings("http://updates.example/manifest.json"),
            run => run.Write("updater.json", "null"),
        };
        foreach (var arrange in cases)
        {
            using var run = new UpdaterRun();
            run.Write("settings.ini", Stale);
            arrange(run);
            var before = run.Snapshot();

            run.Run("update required$");

            Assert.Equal(before, run.Snapshot());
        }

        // An empty manifest needs no update, so only the deleted launch target can raise this box.
        using var missingTarget = new UpdaterRun();
        missingTarget.Manifest([]);
        File.Delete(Path.Combine(missingTarget.Folder, "target.sh"));
        missingTarget.Run("update required$");
    }
}
