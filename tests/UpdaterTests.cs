/*
 * Tests Updater and SelfUpdater end to end on temporary files. Manifests are signed with a test
 * RSA key, release archives are built as zips under a root folder R, and the public key and
 * archive paths are passed straight to the members. The path under test is Authenticate or
 * CheckSequence on the manifest, then Install into a releases root, then Current and GamePath or
 * Verify to read it back. Every refusal is expected as InvalidDataException. SelfUpdaterTests
 * borrows an UpdaterTests instance only for its folder and file helpers.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace LLHTester.Tests;

// The compiled-in key stays the publisher's; each test signs with its own key pair and passes the
// public half, as the members take it.
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// One 2048-bit key pair is made per process and shared by every test; Sign uses it unless
    /// another key is passed, hashing with SHA-256 and padding with PKCS#1 v1.5.
    /// </summary>
    internal static readonly RSA Key = new RSACryptoServiceProvider(2048);
    internal static string PublicKey => Key.ToXmlString(false);
    internal static string Sign(byte[] bytes, RSA? key = null) =>
        Convert.ToBase64String((key ?? Key).SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    /// <summary>
    /// Each test instance gets its own GUID-named folder, which Dispose deletes with its contents.
    /// </summary>
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "llh-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); }

    internal string Write(string name, byte[] bytes)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    string Zip(string name, params (string Name, byte[] Bytes, int Attributes)[] entries)
    {
        // An empty file is written first, since opening a zero-length file in Update mode starts a
        // new archive; each entry then gets the given external attributes.
        var path = Write(name, []);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Update);
        foreach (var (entryName, bytes, attributes) in entries)
        {
            var entry = zip.CreateEntry(entryName);
            entry.ExternalAttributes = attributes;
            using var stream = entry.Open();
            stream.Write(bytes, 0, bytes.Length);
        }
        return path;
    }

    // Builds a release archive with root R around the given game bytes, and the release naming it.
    (Release, string) Build(string version, long sequence, string game, string? serverRelease = null)
    {
        // The game bytes are also written as a loose file so their hash comes from Updater.Hash
        // itself; the build notice records that hash and the server release, s1 unless given.
        var exe = Updater.Hash(Write(version + ".exe", Encoding.UTF8.GetBytes(game)));
        var notice = JsonSerializer.SerializeToUtf8Bytes(new BuildNotice(1, version, "p1", serverRelease ?? "s1", exe));
        var archive = Zip(version + ".zip", ("R/", [], 0), ("R/" + Updater.GameExe, Encoding.UTF8.GetBytes(game), 0), ("R/TesterBuild.json", notice, 0));
        // The release carries the archive's real hash and length and repeats p1, the version and
        // s1, so it passes the checks unless a test changes one field.
        return (new Release(1, version, sequence, "https://example.test/game.zip", Updater.Hash(archive), new FileInfo(archive).Length,
           "R", Updater.GameExe, exe, "p1", "p1", version, "s1"), archive);
    }

    [Fact]
    public void Signed_release_installs_and_gives_the_verified_game()
    {
        var root = Path.Combine(Folder, "TesterReleases");
        var (built, archive) = Build("1.0", 1, "game one");
        var manifest = JsonSerializer.SerializeToUtf8Bytes(built);
        var release = Updater.Authenticate(manifest, Sign(manifest), PublicKey);
        var installed = Updater.Install(root, release, archive);
        // Install returns the pointer that Current then reports, and GamePath resolves that
        // pointer to the installed game file.
        Assert.Equal(installed, Updater.Current(root));
        Assert.Equal("game one", File.ReadAllText(Updater.GamePath(root, installed)));
        var (next, nextArchive) = Build("1.1", 2, "game two");
        Updater.Install(root, next, nextArchive);
        Assert.Equal("1.1", Updater.Current(root)!.Release.Version);
        // A second install at a higher sequence becomes current and leaves previous.json in the
        // root.
        Assert.True(File.Exists(Path.Combine(root, "previous.json")));
    }

    [Fact]
    public void Authenticate_refuses_changed_duplicate_or_weak_manifests()
    {
        var manifest = JsonSerializer.SerializeToUtf8Bytes(Build("1.0", 1, "game").Item1);
        var signature = Sign(manifest);
        var changed = (byte[])manifest.Clone();
        // Byte 10 is the 1 of "Schema":1, so flipping its low bit makes it 0 and the old signature
        // no longer matches.
        changed[10] ^= 1;
        Assert.Throws<InvalidDataException>(() => Updater.Authenticate(changed, signature, PublicKey));
        // The added key differs only in letter case, and Authenticate still refuses it even though
        // its signature is valid.
        var duplicate = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(manifest).Replace("{\"Schema\":1,", "{\"Schema\":1,\"schema\":1,"));
        Assert.Throws<InvalidDataException>(() => Updater.Authenticate(duplicate, Sign(duplicate), PublicKey));
        using var weak = new RSACryptoServiceProvider(1024);
        // The signature is valid for the 1024-bit key that is passed, so the refusal comes from
        // the key size alone.
        Assert.Throws<InvalidDataException>(() => Updater.Authenticate(manifest, Sign(manifest, weak), weak.ToXmlString(false)));
    }

    [Fact]
    public void Releases_must_match_the_server_and_never_go_back()
    {
        var (release, _) = Build("1.0", 5, "game");
        // Build makes these fields agree with the rest of the release, so changing either one on
        // its own makes Validate throw.
        Assert.Throws<InvalidDataException>(() => Updater.Validate(release with { ServerRequiredProtocol = "p2" }));
        Assert.Throws<InvalidDataException>(() => Updater.Validate(release with { ServerRequiredClientVersion = "0.9" }));
        // The installed pointer holds this release at sequence 5: a lower sequence is refused, and
        // so is the same sequence with a different server release.
        var installed = new Pointer(1, "1.0-" + Guid.NewGuid().ToString("N"), release);
        Assert.Throws<InvalidDataException>(() => Updater.CheckSequence(release with { Sequence = 4 }, installed));
        Assert.Throws<InvalidDataException>(() => Updater.CheckSequence(release with { ServerRelease = "s2" }, installed));
    }

    [Fact]
    public void Install_refuses_a_corrupt_archive_or_a_mismatched_build_notice()
    {
        var root = Path.Combine(Folder, "TesterReleases");
        var (release, archive) = Build("1.0", 1, "game");
        // An archive whose length or hash differs from the declared one is refused.
        Assert.Throws<InvalidDataException>(() => Updater.Install(root, release with { ArchiveBytes = release.ArchiveBytes + 1 }, archive));
        Assert.Throws<InvalidDataException>(() => Updater.Install(root, release with { ArchiveSHA256 = new string('0', 64) }, archive));
        // This archive's build notice names s0 while its release names s1, so the notice check
        // fails.
        var (other, otherArchive) = Build("1.0", 1, "game", serverRelease: "s0");
        Assert.Throws<InvalidDataException>(() => Updater.Install(root, other, otherArchive));
        // None of the refused installs leaves a current release behind.
        Assert.Null(Updater.Current(root));
    }

    [Theory]
    [InlineData("X/file.txt", 0)]
    [InlineData("R/../evil.txt", 0)]
    [InlineData("R/CON.txt", 0)]
    [InlineData("R/keys/tester.pfx", 0)]
    [InlineData("R/link", unchecked((int)0xA1FF0000))]
    public void Extract_refuses_unsafe_entries(string name, int attributes)
    {
        // Each archive starts with a valid game entry under R, so the refusal comes from the
        // second entry: one outside R, one with .., a reserved device name, a .pfx under keys, or
        // R/link with its given attributes.
        var archive = Zip("bad.zip", ("R/" + Updater.GameExe, [1], 0), (name, [1], attributes));
        Assert.Throws<InvalidDataException>(() => Updater.Extract(archive, Path.Combine(Folder, "stage"), "R"));
    }

    [Fact]
    public void GamePath_refuses_a_game_changed_after_install()
    {
        var root = Path.Combine(Folder, "TesterReleases");
        var (release, archive) = Build("1.0", 1, "game");
        var installed = Updater.Install(root, release, archive);
        // GamePath checks the game again when called, so one appended character makes it refuse.
        File.AppendAllText(Updater.GamePath(root, installed), "!");
        Assert.Throws<InvalidDataException>(() => Updater.GamePath(root, installed));
    }

    /// <summary>
    /// Answers every request from the given function, so Download runs without any network.
    /// </summary>
    sealed class Fixture(Func<Uri, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
           Task.FromResult(answer(request.RequestUri!));
    }

    [Fact]
    public async Task Download_writes_only_capped_https_answers()
    {
        Directory.CreateDirectory(Folder);
        Fixture ThreeBytes() => new Fixture(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) });
        var saved = Path.Combine(Folder, "ok");
        // Three bytes fit under the cap of 10 and are saved as sent.
        await Updater.Download("https://example.test/a", saved, 10, CancellationToken.None, null, ThreeBytes());
        Assert.Equal([1, 2, 3], File.ReadAllBytes(saved));
        // A 302 answer pointing at plain http must be refused.
        var redirect = new HttpResponseMessage(HttpStatusCode.Found);
        redirect.Headers.Location = new Uri("http://example.test/b");
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.Download("https://example.test/a", Path.Combine(Folder, "plain"), 10,
           CancellationToken.None, null, new Fixture(_ => redirect)));
        // The same three bytes against a cap of 2 must be refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.Download("https://example.test/a", Path.Combine(Folder, "big"), 2,
           CancellationToken.None, null, ThreeBytes()));
    }
}

/// <summary>
/// Reuses an UpdaterTests instance for its temporary folder, Write helper and disposal.
/// </summary>
public class SelfUpdaterTests : IDisposable
{
    readonly UpdaterTests files = new();
    public void Dispose() => files.Dispose();

    [Fact]
    public void Signed_launcher_installs_verified_and_refuses_older_or_conflicting_releases()
    {
        var downloaded = files.Write("download.exe", Encoding.UTF8.GetBytes("new launcher"));
        var sha = Updater.Hash(downloaded);
        // 12 is the byte length of "new launcher", and the sequence is one above the compiled-in
        // SelfUpdater.Sequence.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new LauncherRelease(1, SelfUpdater.Sequence + 1, "https://example.test/LLHTester.exe", sha, 12));
        var release = SelfUpdater.Authenticate(manifest, UpdaterTests.Sign(manifest), UpdaterTests.PublicKey);
        // With no known release, a newer sequence passes; an older one is refused, as is the same
        // sequence with a byte count that differs from the known release.
        SelfUpdater.CheckSequence(release, null);
        Assert.Throws<InvalidDataException>(() => SelfUpdater.CheckSequence(release with { Sequence = SelfUpdater.Sequence - 1 }, null));
        Assert.Throws<InvalidDataException>(() => SelfUpdater.CheckSequence(release with { Bytes = 13 }, release));
        var root = Path.Combine(files.Folder, "LauncherReleases");
        var path = SelfUpdater.Install(root, release, downloaded);
        // The install folder is named by sequence and lowercase hash, with the executable inside
        // it.
        Assert.Equal(Path.Combine(root, $"{release.Sequence}-{sha.ToLowerInvariant()}", "LLHTester.exe"), path);
        SelfUpdater.Verify(path, release);
        // The replacement has the same 12-byte length but different content, so Verify must catch
        // it by hash, not by size.
        File.WriteAllText(path, "New launcher");
        Assert.Throws<InvalidDataException>(() => SelfUpdater.Verify(path, release));
    }
}
