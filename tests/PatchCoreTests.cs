/*
 * Exercises the patch planner, the patch executor, path resolution, symlink handling, manifest
 * signature checks and API URL trust against real temporary directories. Each planner or executor
 * test writes a root with Write, describes the wanted state as a PatchManifest of Entry items, and
 * lets PatchPlanner.CreatePlan compare it with the disk. Executor tests then hand that plan, a
 * MemoryContentProvider keyed by "objects/" plus the relative path, and options to
 * PatchExecutor.ExecuteAsync. Signature tests sign bytes with a fresh RSA key and check how
 * ManifestSignatureVerifierCore answers tampered data, wrong hashes, malformed input and the dev
 * and requireSignature switches.
 */
using System.Security.Cryptography;
using System.Text;
using PelteTec.Contracts.Manifests;
using PelteTec.PatchCore;
using static PelteTec.Tests.TestSupport;

namespace PelteTec.Tests;

public class PatchCoreTests
{
    [Fact]
    public void Plan_decides_each_policy_from_the_files_on_disk()
    {
        var root = NewDirectory();
        Write(root, "same.bin", "same");
        Write(root, "changed.bin", "old");
        Write(root, "opt.bin", "opt");
        Write(root, "user.cfg", "edited by user");
        Write(root, "old.dll", "old");
        // One entry per case: same.bin matches the disk, changed.bin differs, missing.bin is
        // absent, opt.bin is optional, user.cfg is edited and preserved, new.cfg is preserved but
        // absent, old.dll exists and is deleted, and gone.dll is already gone.
        var manifest = new PatchManifest
        {
            Channel = "stable",
            Version = "1.0.0",
            Files =
            [
                Entry("same.bin", "same"), Entry("changed.bin", "new"), Entry("missing.bin", "x"),
                Entry("opt.bin", "opt", PatchFilePolicy.Optional), Entry("user.cfg", "default", PatchFilePolicy.PreserveUserEdited),
                Entry("new.cfg", "default", PatchFilePolicy.PreserveUserEdited), Entry("old.dll", "", PatchFilePolicy.Delete),
                Entry("gone.dll", "", PatchFilePolicy.Delete)
            ]
        };

        var plan = new PatchPlanner().CreatePlan(root, manifest);

        // Operations come back in manifest order, one per entry, so each position here lines up
        // with the entry list above.
        Assert.Equal(
            [PatchOperationType.Skip, PatchOperationType.Download, PatchOperationType.Download, PatchOperationType.Skip,
             PatchOperationType.Skip, PatchOperationType.Download, PatchOperationType.Delete, PatchOperationType.Skip],
            plan.Operations.Select(op => op.Type));
        // Downloads are changed.bin, missing.bin and new.cfg (3), the delete is old.dll (1), and
        // the skips are same.bin, opt.bin, user.cfg and gone.dll (4), which adds up to the eight
        // entries.
        Assert.Equal((3, 1, 4), (plan.DownloadCount, plan.DeleteCount, plan.SkipCount));
    }

    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("C:/Windows/win.ini")]
    [InlineData("a/../../b")]
    [InlineData("./a")]
    [InlineData("..\\a")]
    public void Manifest_paths_that_leave_the_root_are_rejected(string path)
    {
        // Both the resolver and the planner must throw, so a bad path stops the plan before any
        // operation is built; "./a" and "..\\a" show that a dot segment or a backslash separator
        // is refused as well.
        Assert.Throws<InvalidDataException>(() => PatchPathResolver.ResolveLocalPath(NewDirectory(), path));
        Assert.Throws<InvalidDataException>(() => new PatchPlanner().CreatePlan(NewDirectory(), new PatchManifest
        {
            Channel = "stable", Version = "1", Files = [Entry(path, "x")]
        }));
    }

    [Fact]
    public void A_symlinked_folder_is_not_a_safe_target()
    {
        var root = NewDirectory();
        var outside = NewDirectory();
        Write(outside, "secret.txt", "secret");
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), outside);
        var throughLink = Path.Combine(root, "link", "secret.txt");

        // The root itself is an accepted target and must not throw.
        SafeFileSystem.EnsureSafeTarget(root, root);
        Assert.Throws<InvalidDataException>(() => SafeFileSystem.EnsureSafeTarget(root, throughLink));
        Assert.Throws<InvalidDataException>(() => SafeFileSystem.SafeDeleteFile(root, throughLink));
        Assert.Throws<InvalidDataException>(() => SafeFileSystem.EnsureSafeTarget(root, Path.Combine(outside, "secret.txt")));
        // Enumeration does not descend through the link, and the link is the only thing in root,
        // so nothing is listed.
        Assert.Empty(SafeFileSystem.EnumerateFilesNoReparse(root));
        // The refused delete must leave the file behind the link in place.
        Assert.True(File.Exists(Path.Combine(outside, "secret.txt")));
    }

    [Fact]
    public void Signature_checks_hash_key_and_dev_rules()
    {
        using var rsa = RSA.Create(2048);
        var pem = rsa.ExportSubjectPublicKeyInfoPem();
        var bytes = Encoding.UTF8.GetBytes("{\"channel\":\"stable\"}");
        var hash = ManifestSignatureVerifierCore.ComputeSha256(bytes);
        var signed = new ManifestSignature
        {
            Algorithm = "RSA-SHA256",
            SignatureBase64 = Convert.ToBase64String(rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        };
        var changed = (byte[])bytes.Clone();
        // Flipping the low bit of byte 2 changes one character, so the data no longer matches the
        // signature even though the hash passed with it is recomputed to match.
        changed[2] ^= 1;
        var dev = new ManifestSignature { Algorithm = "dev" };

        // An upper-case hex hash is accepted, so the hash comparison ignores case.
        Assert.True(ManifestSignatureVerifierCore.Verify(bytes, hash.ToUpperInvariant(), signed, pem));
        Assert.False(ManifestSignatureVerifierCore.Verify(changed, ManifestSignatureVerifierCore.ComputeSha256(changed), signed, pem));
        // Sixty-four zeros has the length of a hex SHA-256 but the wrong value, so the check fails
        // on the hash alone.
        Assert.False(ManifestSignatureVerifierCore.Verify(bytes, new string('0', 64), signed, pem));
        // A SignatureBase64 that is not valid Base64 gives false rather than an exception.
        Assert.False(ManifestSignatureVerifierCore.Verify(bytes, hash, new ManifestSignature { Algorithm = "RSA-SHA256", SignatureBase64 = "%%" }, pem));
        Assert.False(ManifestSignatureVerifierCore.Verify(bytes, hash, signed, "not a pem"));
        Assert.False(ManifestSignatureVerifierCore.Verify(bytes, hash, dev, pem));
        Assert.True(ManifestSignatureVerifierCore.Verify(bytes, hash, dev, pem, allowDevSignature: true));
        // With no public key a real signature cannot be checked and fails, unless requireSignature
        // is turned off.
        Assert.False(ManifestSignatureVerifierCore.Verify(bytes, hash, signed, null));
        Assert.True(ManifestSignatureVerifierCore.Verify(bytes, hash, signed, null, requireSignature: false));
    }

    [Theory]
    [InlineData("https://patcher.fentatec.com/api/v1", true)]
    [InlineData("https://patcher.fentatec.com/api/v1/", true)]
    [InlineData("http://127.0.0.1:5080/api/v1", true)]
    [InlineData("https://localhost/api/v1", true)]
    [InlineData("http://[::1]:5080/api/v1", true)]
    [InlineData("http://patcher.fentatec.com/api/v1", false)]
    [InlineData("https://patcher.example.com/api/v1", false)]
    [InlineData("https://patcher.fentatec.com/other", false)]
    [InlineData("ftp://127.0.0.1/api/v1", false)]
    [InlineData("/api/v1", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void Only_the_release_api_or_a_loopback_server_is_trusted(string? url, bool allowed)
    {
        // Accepted are the release host over HTTPS under /api/v1, with or without a trailing
        // slash, and loopback hosts over HTTP or HTTPS; plain HTTP to the release host, another
        // host, another path, another scheme, a relative URL, empty and null are refused.
        Assert.Equal(allowed, ManifestTrustPolicy.IsAllowedApiBaseUrl(url));
    }

    [Fact]
    public async Task Executor_downloads_deletes_and_skips_with_progress()
    {
        var root = NewDirectory();
        Write(root, "same.bin", "same");
        Write(root, "old.dll", "old");
        Write(root, "data/changed.bin", "old");
        var manifest = new PatchManifest
        {
            Channel = "stable",
            Version = "1.0.0",
            Files = [Entry("same.bin", "same"), Entry("data/changed.bin", "new!"), Entry("data/deep/added.bin", "added"), Entry("old.dll", "", PatchFilePolicy.Delete)]
        };
        // Only the two files that need downloading are provided; same.bin is skipped and old.dll
        // deleted, so neither is fetched.
        var provider = new MemoryContentProvider(new() { ["objects/data/changed.bin"] = "new!", ["objects/data/deep/added.bin"] = "added" });
        var updates = new List<PatchDownloadProgressUpdate>();

        var result = await new PatchExecutor().ExecuteAsync(
            root,
            new PatchPlanner().CreatePlan(root, manifest),
            provider,
            new PatchExecutionOptions { MaxParallelDownloads = 2, Progress = new SyncProgress<PatchDownloadProgressUpdate>(u => { lock (updates) updates.Add(u); }) });

        // The plan holds two downloads, one delete and one skip, matching the 2, 1, 1 in the
        // result.
        Assert.Equal(new PatchExecutionResult(2, 1, 1), result);
        Assert.Equal("new!", Read(root, "data/changed.bin"));
        Assert.Equal("added", Read(root, "data/deep/added.bin"));
        Assert.False(File.Exists(Path.Combine(root, "old.dll")));
        // Total bytes are the lengths of "new!" (4) and "added" (5), so every update reports 9 as
        // the total and the final one reaches 9 downloaded.
        Assert.Equal(9, updates.Max(u => u.TotalBytesDownloaded));
        Assert.All(updates, u => Assert.Equal(9, u.TotalBytes));
        // Temporary files carrying TempSuffix must all be gone after a successful run, including
        // in the new nested folder.
        Assert.Empty(Directory.GetFiles(root, "*" + PatchExecutor.TempSuffix, SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Executor_keeps_the_old_file_when_a_download_does_not_match()
    {
        var root = NewDirectory();
        Write(root, "game.dll", "old");
        var manifest = new PatchManifest { Channel = "stable", Version = "1.0.0", Files = [Entry("game.dll", "new")] };
        // The provider serves "bad" while the manifest expects "new", so the downloaded bytes fail
        // verification.
        var provider = new MemoryContentProvider(new() { ["objects/game.dll"] = "bad" });

        await Assert.ThrowsAsync<InvalidDataException>(() => new PatchExecutor().ExecuteAsync(
            root, new PatchPlanner().CreatePlan(root, manifest), provider, new PatchExecutionOptions()));

        // The old file survives and no temporary file is left, so the replacement only happens
        // after the content is verified.
        Assert.Equal("old", Read(root, "game.dll"));
        Assert.False(File.Exists(Path.Combine(root, "game.dll" + PatchExecutor.TempSuffix)));
    }
}
