/*
 * Runs LauncherUpdater end to end against a staged source folder and a target folder. Stage writes
 * the staged files and a manifest signed with ReleaseKey into the source, then builds
 * UpdaterRunOptions whose hash and signature match that manifest byte for byte. Tests then check
 * that a valid run waits for the given process, applies the manifest's policies, reports five
 * steps and restarts the new launcher with its arguments. The other tests check that bad
 * arguments, a wrong staged file, another channel, a bad or dev signature, or an unstaged optional
 * file that does not already match all end in ApplyFailed or InvalidArguments with the target
 * unchanged.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using PelteTec.Contracts.Manifests;
using PelteTec.Updater;
using static PelteTec.Tests.TestSupport;

namespace PelteTec.Tests;

public class UpdaterTests
{
    // Stands in for the launcher: records the arguments it was restarted with.
    private const string NewLauncher = "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/restarted.txt\"\n";

    // Signs the staged manifests; RunAsync callers hand its public key in.
    private static readonly RSA ReleaseKey = RSA.Create(2048);

    /// <summary>
    /// A staged update as SelfUpdateService leaves it, and the updater's options for it.
    /// </summary>
    private static (string Source, string Target, UpdaterRunOptions Options) Stage(
        PatchManifestFileEntry[] files, Dictionary<string, string> staged, string channel = "launcher-stable", int? pid = null,
        IProgress<UpdaterProgressUpdate>? progress = null)
    {
        var source = NewDirectory();
        var target = NewDirectory();
        foreach (var (path, content) in staged)
        {
            Write(source, path, content);
        }

        // The same serialized text is written to disk and then hashed and signed;
        // File.WriteAllText writes UTF-8 without a byte order mark, so the file's bytes equal
        // manifestBytes.
        var manifestRaw = ManifestJsonSerializer.SerializeManifest(new PatchManifest { Channel = channel, Version = "1.2.0", Files = files });
        File.WriteAllText(Path.Combine(source, "manifest.json"), manifestRaw);
        var manifestBytes = Encoding.UTF8.GetBytes(manifestRaw);
        // RestartArguments holds a quoted value with a space, which the restart test expects to
        // arrive as one argument.
        return (source, target, new UpdaterRunOptions
        {
            SourceRoot = source,
            TargetRoot = target,
            ProcessId = pid ?? int.MaxValue,
            RestartPath = Path.Combine(target, "FentaTecLauncher.exe"),
            RestartArguments = "\"--config\" \"my settings.json\"",
            ManifestPath = Path.Combine(source, "manifest.json"),
            ManifestSha256 = ManifestSignatureVerifierCore.ComputeSha256(manifestBytes),
            ManifestSignatureAlgorithm = "RSA-SHA256",
            ManifestSignatureKeyId = "manifest-main",
            ManifestSignatureBase64 = Convert.ToBase64String(ReleaseKey.SignData(manifestBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
            ManifestRsaPublicKeyPem = ReleaseKey.ExportSubjectPublicKeyInfoPem(),
            Progress = progress
        });
    }

    [Fact]
    public async Task Updater_applies_the_staged_launcher_and_restarts_it()
    {
        // A short-lived process stands in for the running launcher; its id is passed as pid and it
        // must have exited once RunAsync returns.
        using var launcher = Process.Start("sleep", "1");
        var steps = new List<UpdaterProgressUpdate>();
        var (source, target, options) = Stage(
            [Entry("FentaTecLauncher.exe", NewLauncher), Entry("lib/updater.dll", "new dll"), Entry("readme.txt", "same", PatchFilePolicy.Optional),
             Entry("user.cfg", "default", PatchFilePolicy.PreserveUserEdited), Entry("old.dll", "", PatchFilePolicy.Delete)],
            new() { ["FentaTecLauncher.exe"] = NewLauncher, ["lib/updater.dll"] = "new dll", ["user.cfg"] = "default" },
            pid: launcher.Id, progress: new SyncProgress<UpdaterProgressUpdate>(steps.Add));
        // The staged launcher is a shell script, so it needs the execute bit for the restart to
        // run it.
        File.SetUnixFileMode(Path.Combine(source, "FentaTecLauncher.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Write(target, "FentaTecLauncher.exe", "old launcher");
        Write(target, "lib/updater.dll", "old dll");
        Write(target, "readme.txt", "same");
        Write(target, "user.cfg", "edited");
        Write(target, "old.dll", "old");

        Assert.Equal(LauncherUpdater.Success, await new LauncherUpdater().RunAsync(options));

        Assert.True(launcher.HasExited);
        Assert.Equal(NewLauncher, Read(target, "FentaTecLauncher.exe"));
        Assert.Equal("new dll", Read(target, "lib/updater.dll"));
        // user.cfg is PreserveUserEdited, so the edited target copy wins over the staged default.
        Assert.Equal("edited", Read(target, "user.cfg"));
        Assert.False(File.Exists(Path.Combine(target, "old.dll")));
        // A successful run reports exactly steps 1 to 5, in order.
        Assert.Equal([1, 2, 3, 4, 5], steps.Select(s => s.Step));
        var restarted = Path.Combine(target, "restarted.txt");
        // The restarted script runs on its own, so the test polls up to 50 times at 100 ms, about
        // five seconds, for its output file.
        for (var wait = 0; wait < 50 && !File.Exists(restarted); wait++)
        {
            await Task.Delay(100);
        }

        // Each argument is printed on its own line, so the quoted "my settings.json" must survive
        // as a single argument with its space.
        Assert.Equal(["--config", "my settings.json"], File.ReadAllLines(restarted));
    }

    [Fact]
    public async Task Updater_refuses_missing_arguments()
    {
        // The first call lacks --target and the second gives a non-numeric --pid; both are refused
        // before any work.
        Assert.Equal(LauncherUpdater.InvalidArguments, await LauncherUpdater.RunFromArgsAsync(["--source", NewDirectory(), "--pid", "1"]));
        Assert.Equal(LauncherUpdater.InvalidArguments, await LauncherUpdater.RunFromArgsAsync(["--source", "a", "--target", "b", "--pid", "x"]));
    }

    [Fact]
    public async Task Updater_restores_the_target_when_a_staged_file_is_wrong()
    {
        var (_, target, options) = Stage(
            [Entry("a.dll", "new a"), Entry("b.dll", "new b")],
            new() { ["a.dll"] = "new a", ["b.dll"] = "tampered" });
        Write(target, "a.dll", "old a");
        Write(target, "b.dll", "old b");

        Assert.Equal(LauncherUpdater.ApplyFailed, await new LauncherUpdater().RunAsync(options));

        // a.dll was valid, yet it is restored too, so a failure on any file rolls back the whole
        // target.
        Assert.Equal(("old a", "old b"), (Read(target, "a.dll"), Read(target, "b.dll")));
    }

    [Fact]
    public async Task Updater_refuses_another_channel_or_a_bad_signature()
    {
        // The manifest is signed correctly but names a channel other than the default one Stage
        // uses, and that alone is refused.
        var (_, target, options) = Stage([Entry("a.dll", "new a")], new() { ["a.dll"] = "new a" }, channel: "launcher-beta");
        Write(target, "a.dll", "old a");
        Assert.Equal(LauncherUpdater.ApplyFailed, await new LauncherUpdater().RunAsync(options));

        // A RunAsync caller's own public key is checked the same way.
        (var source, target, options) = Stage([Entry("a.dll", "new a")], new() { ["a.dll"] = "new a" });
        Write(target, "a.dll", "old a");
        using var rsa = RSA.Create(2048);
        // The signature value here was not produced by the fresh key handed in, so verification
        // against that key fails.
        var badSignature = new UpdaterRunOptions
        {
            SourceRoot = source,
            TargetRoot = target,
            ProcessId = int.MaxValue,
            ManifestPath = options.ManifestPath,
            ManifestSha256 = options.ManifestSha256,
            ManifestSignatureAlgorithm = "RSA-SHA256",
            ManifestSignatureKeyId = "manifest-main",
            ManifestSignatureBase64 = "c2lnbmF0dXJl",
            ManifestRsaPublicKeyPem = rsa.ExportSubjectPublicKeyInfoPem()
        };
        Assert.Equal(LauncherUpdater.ApplyFailed, await new LauncherUpdater().RunAsync(badSignature));
        Assert.Equal("old a", Read(target, "a.dll"));

        // Started with arguments, the updater checks against its built-in key, so neither a dev
        // signature nor one by another key passes on a matching hash.
        foreach (var (algorithm, value) in new[] { ("dev", "ZGV2"), ("RSA-SHA256", options.ManifestSignatureBase64!) })
        {
            // The hash matches in both rounds, so the refusal comes from the signature check
            // alone.
            Assert.Equal(LauncherUpdater.ApplyFailed, await LauncherUpdater.RunFromArgsAsync(
            [
                "--source", source, "--target", target, "--pid", int.MaxValue.ToString(), "--manifest", options.ManifestPath!,
                "--manifest-sha256", options.ManifestSha256!, "--manifest-signature-algorithm", algorithm,
                "--manifest-signature-key-id", "manifest-main", "--manifest-signature-base64", value
            ]));
            Assert.Equal("old a", Read(target, "a.dll"));
        }
    }

    [Fact]
    public async Task Updater_needs_an_unstaged_optional_file_to_match_already()
    {
        // readme.txt is optional and not staged, and the target copy differs from the manifest, so
        // the run fails.
        var (_, target, options) = Stage([Entry("a.dll", "new a"), Entry("readme.txt", "current", PatchFilePolicy.Optional)], new() { ["a.dll"] = "new a" });
        Write(target, "a.dll", "old a");
        Write(target, "readme.txt", "outdated");

        Assert.Equal(LauncherUpdater.ApplyFailed, await new LauncherUpdater().RunAsync(options));

        // a.dll keeps its old content, so the optional file is checked before anything in the
        // target is changed or is rolled back afterwards.
        Assert.Equal("old a", Read(target, "a.dll"));
    }
}
