/*
 * Replaces launcher files in a target folder with staged copies from a source folder, driven by a
 * signed manifest. RunFromArgsAsync turns command-line switches into UpdaterRunOptions. RunAsync
 * then waits for the old launcher process to exit, checks the manifest's hash, signature and
 * channel, and backs up every listed target file. It then copies or deletes files by their
 * per-file policy and restarts the launcher. If copying or deleting throws, the backups are copied
 * back before failure is reported; outcomes are returned as the integer codes below and written as
 * JSON lines to a per-day log.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using PelteTec.Contracts.Manifests;
using PelteTec.PatchCore;

namespace PelteTec.Updater;

public sealed class LauncherUpdater
{
    /// <summary>
    /// Exit codes handed back to Program, which makes them the process exit code; any non-zero one
    /// makes the window show a failure message.
    /// </summary>
    public const int Success = 0;
    public const int ApplyFailed = 1;
    public const int InvalidArguments = 2;

    public static async Task<int> RunFromArgsAsync(
        string[] args,
        IProgress<UpdaterProgressUpdate>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The log path is created before validation, so even a bad command line leaves a record.
        var map = ParseArgs(args);
        var logPath = CreateLogPath();
        // Source, target and a numeric process ID are required; a missing, blank or non-integer
        // value returns InvalidArguments without touching any files.
        if (!TryGet(map, "--source", out var source) ||
            !TryGet(map, "--target", out var target) ||
            !TryGet(map, "--pid", out var pidText) ||
            !int.TryParse(pidText, out var pid))
        {
            Log(logPath, "updater_failed", "Updater", "Configuration");
            return InvalidArguments;
        }

        // Optional switches fall back to null, except the channel, which defaults to
        // launcher-stable. The manifest switches may be absent here because LoadAndVerifyManifest
        // rejects a run that lacks any of them.
        var options = new UpdaterRunOptions
        {
            SourceRoot = source,
            TargetRoot = target,
            ProcessId = pid,
            RestartPath = TryGet(map, "--restart", out var restart) ? restart : null,
            RestartArguments = DecodeArgs(map),
            ManifestPath = TryGet(map, "--manifest", out var manifestPath) ? manifestPath : null,
            ManifestSha256 = TryGet(map, "--manifest-sha256", out var manifestSha256) ? manifestSha256 : null,
            ManifestSignatureAlgorithm = TryGet(map, "--manifest-signature-algorithm", out var algorithm) ? algorithm : null,
            ManifestSignatureKeyId = TryGet(map, "--manifest-signature-key-id", out var keyId) ? keyId : null,
            ManifestSignatureBase64 = TryGet(map, "--manifest-signature-base64", out var signature) ? signature : null,
            ExpectedChannel = TryGet(map, "--channel", out var channel) ? channel : "launcher-stable",
            Progress = progress
        };

        return await new LauncherUpdater().RunAsync(options, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// All work runs synchronously on the calling thread before a completed task is returned, and
    /// the token is checked only once, at the start. Any exception ends in ApplyFailed rather than
    /// propagating, and only failures during copy and delete trigger a rollback.
    /// </summary>
    public Task<int> RunAsync(
        UpdaterRunOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();

        var source = Path.GetFullPath(options.SourceRoot);
        var target = Path.GetFullPath(options.TargetRoot);
        // Each run gets its own folder named backup- plus a UTC timestamp to the millisecond, so
        // runs do not share backup files.
        var backup = CreateBackupPath();
        var logPath = CreateLogPath();

        try
        {
            Log(logPath, "updater_start", "Updater");
            options.Progress?.Report(new UpdaterProgressUpdate("Waiting for launcher to close...", 1, 5));
            // Returns when the process exits, when the timeout passes, or at once if the ID names
            // no process; the update goes on in all three cases.
            WaitForProcessExit(options.ProcessId, options.WaitForExitTimeout);

            // The manifest is checked before anything is backed up, so a rejected manifest leaves
            // the target untouched. CreatePolicyMap also throws here if two entries normalise to
            // the same key, ignoring case, because ToDictionary rejects duplicate keys.
            var manifest = LoadAndVerifyManifest(options);
            var policies = CreatePolicyMap(manifest);
            options.Progress?.Report(new UpdaterProgressUpdate("Backing up current launcher...", 2, 5));
            // The backup must finish before the inner try, since the list it returns is what
            // RestoreBackup replays.
            var backedUpFiles = BackupManifestFiles(target, backup, manifest);

            try
            {
                options.Progress?.Report(new UpdaterProgressUpdate("Applying launcher files...", 3, 5));
                CopyManifestFiles(source, target, manifest, policies);
                options.Progress?.Report(new UpdaterProgressUpdate("Removing obsolete files...", 4, 5));
                ApplyDeletePolicies(target, manifest);
            }
            catch
            {
                // Such a failure is logged twice: once here as PatchApply, then as Unknown when
                // the rethrown exception reaches the outer catch.
                Log(logPath, "updater_failed", "Updater", "PatchApply");
                RestoreBackup(target, backedUpFiles, logPath);
                throw;
            }
            // A failed display-version update is only logged and does not fail the run.
            if (!UninstallRegistration.TryUpdateDisplayVersion(target, manifest.Version))
            {
                Log(logPath, "uninstall_entry_not_updated", "Updater");
            }
            options.Progress?.Report(new UpdaterProgressUpdate("Restarting launcher...", 5, 5));
            // Restart and backup cleanup run after the new files are in place. A throw from either
            // still reaches the outer catch and returns ApplyFailed, with no rollback.
            TryRestart(options, target, logPath);
            CleanupOldBackups(Path.GetDirectoryName(backup)!);
            Log(logPath, "completed", "Updater");
            return Task.FromResult(Success);
        }
        catch
        {
            Log(logPath, "updater_failed", "Updater", "Unknown");
            return Task.FromResult(ApplyFailed);
        }
    }

    /// <summary>
    /// Copies each listed file that exists in the target to the same relative spot under the backup
    /// folder, skipping paths already seen. Every listed path gets an entry, including ones absent
    /// from the target, whose Existed flag is false so a rollback knows to delete what the update
    /// created. Delete-policy files are backed up too, so removals can be undone.
    /// </summary>
    private static IReadOnlyList<BackupEntry> BackupManifestFiles(
        string target,
        string backup,
        PatchManifest manifest)
    {
        var entries = new List<BackupEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            var relative = PatchPathResolver.NormalizeManifestPath(file.Path);
            if (!seen.Add(relative))
            {
                continue;
            }

            var destination = PatchPathResolver.ResolveLocalPath(target, relative);
            var backupPath = PatchPathResolver.ResolveLocalPath(backup, relative);
            var existed = File.Exists(destination);
            if (existed)
            {
                SafeFileSystem.EnsureSafeTarget(target, destination);
                SafeFileSystem.SafeCreateDirectoryForFile(backup, backupPath);
                File.Copy(destination, backupPath, overwrite: true);
            }

            entries.Add(new BackupEntry(destination, backupPath, existed));
        }

        return entries;
    }

    /// <summary>
    /// Replays the backup list: files that existed are copied back over, and files that did not are
    /// deleted if the update created them. Each entry has its own try, so one failed restore is
    /// logged and the rest still run.
    /// </summary>
    private static void RestoreBackup(
        string target,
        IReadOnlyList<BackupEntry> entries,
        string logPath)
    {
        foreach (var entry in entries)
        {
            try
            {
                if (entry.Existed)
                {
                    SafeFileSystem.SafeCreateDirectoryForFile(target, entry.TargetPath);
                    File.Copy(entry.BackupPath, entry.TargetPath, overwrite: true);
                }
                else if (File.Exists(entry.TargetPath))
                {
                    SafeFileSystem.SafeDeleteFile(target, entry.TargetPath);
                }
            }
            catch
            {
                Log(logPath, "updater_restore_failed", "Updater", "Restore");
            }
        }
    }

    /// <summary>
    /// Reads switch-value pairs: a token starting with -- takes the next token as its value, later
    /// duplicates overwrite earlier ones, and keys match ignoring case. For example, --source a
    /// stray --pid leaves only source=a, since stray is not a switch and the final --pid has no
    /// value.
    /// </summary>
    private static Dictionary<string, string> ParseArgs(string[] args)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < args.Length; index++)
        {
            var current = args[index];
            if (!current.StartsWith("--", StringComparison.Ordinal) || index + 1 >= args.Length)
            {
                continue;
            }

            map[current] = args[++index];
        }

        return map;
    }

    /// <summary>
    /// Blank or whitespace values count as absent, so --target with an empty value fails the same
    /// way as no --target at all.
    /// </summary>
    private static bool TryGet(IReadOnlyDictionary<string, string> map, string key, out string value)
        => map.TryGetValue(key, out value!) && !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Any failure to find or wait on the process is ignored, and timing out does not stop the
    /// update.
    /// </summary>
    private static void WaitForProcessExit(int pid, TimeSpan timeout)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.WaitForExit(timeout);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Handles each manifest entry in order. Delete entries are skipped here, and
    /// PreserveUserEdited files already in the target are left as they are. A missing staged file
    /// is allowed only for Optional entries whose installed copy already has the manifest hash;
    /// every other entry must be staged, is hash-checked, and then overwrites the target.
    /// </summary>
    private static void CopyManifestFiles(
        string source,
        string target,
        PatchManifest manifest,
        IReadOnlyDictionary<string, PatchFilePolicy> policies)
    {
        foreach (var file in manifest.Files)
        {
            var relative = PatchPathResolver.NormalizeManifestPath(file.Path);
            if (policies.TryGetValue(relative, out var policy) && policy == PatchFilePolicy.Delete)
            {
                continue;
            }

            var sourcePath = PatchPathResolver.ResolveLocalPath(source, relative);
            var destination = PatchPathResolver.ResolveLocalPath(target, relative);
            if (policy == PatchFilePolicy.PreserveUserEdited && File.Exists(destination))
            {
                SafeFileSystem.EnsureSafeTarget(target, destination);
                continue;
            }

            if (!File.Exists(sourcePath))
            {
                if (policy == PatchFilePolicy.Optional)
                {
                    VerifyTargetAlreadyMatches(file, target, destination);
                    continue;
                }

                throw new InvalidDataException($"Required staged launcher file is missing for '{file.Path}'.");
            }

            SafeFileSystem.EnsureSafeTarget(source, sourcePath);
            SafeFileSystem.SafeCreateDirectoryForFile(target, destination);
            // The hash is checked after the destination folder is created but before the copy, so
            // a mismatching file never replaces the installed one.
            VerifyStagedFileHash(file, sourcePath);
            File.Copy(sourcePath, destination, overwrite: true);
        }
    }

    /// <summary>
    /// Reads the whole staged file into memory and compares its SHA-256 with the manifest value,
    /// ignoring case in the hex text. A manifest entry without a hash fails here.
    /// </summary>
    private static void VerifyStagedFileHash(PatchManifestFileEntry file, string stagedPath)
    {
        var expectedSha = RequireManifestSha256(file);
        var bytes = File.ReadAllBytes(stagedPath);
        var actualSha = ManifestSignatureVerifierCore.ComputeSha256(bytes);
        if (!string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Staged launcher file hash mismatch for '{file.Path}'.");
        }
    }

    /// <summary>
    /// Used when an Optional file is not staged: the installed copy must exist and match the
    /// manifest hash, otherwise the run fails as if the file were required.
    /// </summary>
    private static void VerifyTargetAlreadyMatches(
        PatchManifestFileEntry file,
        string targetRoot,
        string destination)
    {
        var expectedSha = RequireManifestSha256(file);
        if (!File.Exists(destination))
        {
            throw new InvalidDataException($"Required staged launcher file is missing for '{file.Path}'.");
        }

        SafeFileSystem.EnsureSafeTarget(targetRoot, destination);
        var bytes = File.ReadAllBytes(destination);
        var actualSha = ManifestSignatureVerifierCore.ComputeSha256(bytes);
        if (!string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Required staged launcher file is missing and target hash mismatch for '{file.Path}'.");
        }
    }

    private static string RequireManifestSha256(PatchManifestFileEntry file)
    {
        if (string.IsNullOrWhiteSpace(file.Sha256))
        {
            throw new InvalidDataException($"Manifest SHA-256 is required for '{file.Path}'.");
        }

        return file.Sha256;
    }

    /// <summary>
    /// All five manifest arguments and the manifest file must be present. The bytes checked are the
    /// UTF-8 encoding of the text as read, and the hash and signature must pass against the public
    /// key before the JSON is parsed. The channel must then equal ExpectedChannel exactly, case
    /// included.
    /// </summary>
    private static PatchManifest LoadAndVerifyManifest(UpdaterRunOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.ManifestPath) ||
            string.IsNullOrWhiteSpace(options.ManifestSha256) ||
            string.IsNullOrWhiteSpace(options.ManifestSignatureAlgorithm) ||
            string.IsNullOrWhiteSpace(options.ManifestSignatureKeyId) ||
            string.IsNullOrWhiteSpace(options.ManifestSignatureBase64) ||
            !File.Exists(options.ManifestPath))
        {
            throw new InvalidDataException("Verified manifest arguments are required.");
        }

        var manifestContent = File.ReadAllText(options.ManifestPath);
        var manifestBytes = Encoding.UTF8.GetBytes(manifestContent);
        var signature = new ManifestSignature
        {
            Algorithm = options.ManifestSignatureAlgorithm,
            KeyId = options.ManifestSignatureKeyId,
            SignatureBase64 = options.ManifestSignatureBase64
        };

        var publicKeyPem = ResolveManifestPublicKeyPem(options);
        if (!ManifestSignatureVerifierCore.Verify(
                manifestBytes,
                options.ManifestSha256,
                signature,
                publicKeyPem,
                requireSignature: true))
        {
            throw new InvalidDataException("Launcher manifest signature verification failed.");
        }

        var manifest = ManifestJsonSerializer.DeserializeManifest(manifestContent);
        if (!string.Equals(manifest.Channel, options.ExpectedChannel, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Launcher manifest channel is not allowed.");
        }

        return manifest;
    }

    private static string? ResolveManifestPublicKeyPem(UpdaterRunOptions options)
    {
        // The launcher's release key, compiled in as it is there; only a RunAsync caller can set
        // another.
        const string embeddedPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAo5+H949nJaxACAWdKeUQ
HvnhbSiohYnCOaKAG/MIsBvlRkVZk4yJJfKz95nhTbEuBgo45Vqq+9C7colbr0Tr
7jpyukEsr1Spas5WZz0wADp2m7i8m0x7SijURL+t7ZSohjdYuTUfo8CJuodBcUiG
U10rF3U4LFfzIl+N87RzSrUE6GqNTgvPog3sf5OePZn3a/K0+uM5fmFpIv7n0p9i
vfIfMaPG8sP6v1CK5TSnBFt2S0P8cLp/7C95C70GgW4dUU151lYZGuKNFqtZFoVF
S7ezL7VOxw0/fGkfYXHSEqeJEqg5zywKB2+J9ddKHJakThStgLCL9aTLoDyccuzp
S2n1zNU8EZ/6N6GpS0NQfVyTgmkndLZgnIBK0oGiKkoMSnvS3nsjQKtRi0H+ItEn
C5+NeewDwgZUBgbipo0g0XZuXeS31bAehcFVnqz355iofsiKSFORQYf0zP8XUH84
abbqr+WmUucqPASBdwL/lY0geW8+n1MQJa47LiYWSDeJCFBc9dPtfmX/uSKr9urB
kuyICAceRU4quROxAHdMphW8dPzaDs8FLx8Ec9WhW5AIrDPYFVm29MTWmDVj4nrn
1TFI/cpAYYHJfEhu5I8BAuAg2FRxffvGDJxn5ceDTgYcVicPmy4ZxYKe9rf64OVw
hG+RxEHHaVDb5HLk/IJ0N5kCAwEAAQ==
-----END PUBLIC KEY-----
""";

        return options.ManifestRsaPublicKeyPem ?? embeddedPublicKeyPem;
    }

    /// <summary>
    /// Keys use the same normalisation and case rule as the lookups in CopyManifestFiles.
    /// </summary>
    private static IReadOnlyDictionary<string, PatchFilePolicy> CreatePolicyMap(PatchManifest manifest)
        => manifest.Files.ToDictionary(
            file => PatchPathResolver.NormalizeManifestPath(file.Path),
            file => file.Policy,
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs after all copies and deletes each Delete-policy file present in the target; absent
    /// files are skipped.
    /// </summary>
    private static void ApplyDeletePolicies(string target, PatchManifest manifest)
    {
        foreach (var file in manifest.Files.Where(f => f.Policy == PatchFilePolicy.Delete))
        {
            var local = PatchPathResolver.ResolveLocalPath(target, file.Path);
            if (File.Exists(local))
            {
                SafeFileSystem.SafeDeleteFile(target, local);
            }
        }
    }

    /// <summary>
    /// Decodes --args64 as Base64 UTF-8 text with one argument per line, drops empty lines and
    /// quotes each one, so the lines a, blank and b c become "a" "b c". Missing or undecodable
    /// input gives an empty string, so the launcher restarts with no arguments.
    /// </summary>
    private static string DecodeArgs(Dictionary<string, string> argsMap)
    {
        if (!TryGet(argsMap, "--args64", out var encoded))
        {
            return string.Empty;
        }

        try
        {
            var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            var parts = decoded.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts.Select(Quote));
        }
        catch
        {
            return string.Empty;
        }
    }

    private static void TryRestart(UpdaterRunOptions options, string target, string logPath)
    {
        // With no restart path, or one that is not the expected launcher executable, the updater
        // finishes without starting anything.
        if (!TryResolveRestartPath(options.RestartPath, target, out var restartPath))
        {
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = restartPath,
            Arguments = options.RestartArguments,
            WorkingDirectory = Path.GetDirectoryName(restartPath) ?? target,
            UseShellExecute = false
        });
        Log(logPath, "updater_restart_started", "Updater");
    }

    /// <summary>
    /// Accepts only the executable with the fixed name directly under the target root, compared
    /// after full-path resolution and ignoring case on Windows, and only if that file exists.
    /// </summary>
    private static bool TryResolveRestartPath(string? restartPath, string target, out string resolved)
    {
        resolved = null!;
        if (string.IsNullOrWhiteSpace(restartPath))
        {
            return false;
        }

        var allowed = Path.GetFullPath(Path.Combine(target, "FentaTecLauncher.exe"));
        var candidate = Path.GetFullPath(restartPath);
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!string.Equals(candidate, allowed, comparison) || !File.Exists(candidate))
        {
            return false;
        }

        SafeFileSystem.EnsureSafeTarget(target, candidate);
        resolved = candidate;
        return true;
    }

    private static string CreateBackupPath()
    {
        // Backups live under the temp folder, and CleanupOldBackups later prunes this same root.
        var root = Path.Combine(Path.GetTempPath(), "PelteTecLauncher", "backups");
        Directory.CreateDirectory(root);
        return Path.Combine(root, "backup-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
    }

    private static string CreateLogPath()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelteTecLauncher",
            "logs");
        Directory.CreateDirectory(root);
        // One log file per UTC day, so repeated runs on the same day append to the same file.
        return Path.Combine(root, $"updater-{DateTime.UtcNow:yyyyMMdd}.log");
    }

    /// <summary>
    /// Keeps the five newest backup folders by creation time, the current run's included, and
    /// deletes the rest. A folder that cannot be deleted is left in place.
    /// </summary>
    private static void CleanupOldBackups(string backupRoot)
    {
        var root = new DirectoryInfo(backupRoot);
        if (!root.Exists)
        {
            return;
        }

        foreach (var old in root.EnumerateDirectories("backup-*")
                     .OrderByDescending(d => d.CreationTimeUtc)
                     .Skip(5))
        {
            try
            {
                old.Delete(recursive: true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Writes one JSON object per line, with level set to error exactly when an error code is
    /// given. Write failures are swallowed, so logging can never fail an update.
    /// </summary>
    private static void Log(
        string path,
        string eventName,
        string phase,
        string? errorCode = null)
    {
        try
        {
            var payload = new
            {
                timestampUtc = DateTimeOffset.UtcNow,
                level = errorCode is null ? "info" : "error",
                eventName,
                phase,
                errorCode
            };
            File.AppendAllText(path, JsonSerializer.Serialize(payload) + Environment.NewLine);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes inner quotes, so say "hi" becomes
    /// "say \"hi\"".
    /// </summary>
    private static string Quote(string value)
        => "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Existed records whether the target file was present before the update, which decides between
    /// copy-back and delete on rollback.
    /// </summary>
    private sealed record BackupEntry(
        string TargetPath,
        string BackupPath,
        bool Existed);
}
