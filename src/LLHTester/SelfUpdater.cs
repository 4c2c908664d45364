/*
 * Fetches a signed launcher manifest, authenticates it with an RSA key and decides whether a newer
 * launcher must be installed. Prepare holds the root lock from Updater.Lock for the whole run and
 * downloads into a temporary folder that a finally block removes. The manifest sequence is checked
 * against this build's constant and against the last accepted manifest, which is kept as
 * required.json. The running executable is hashed; if it differs from the manifest, a verified
 * copy is found or installed under a directory named by sequence and hash. The receipt is replaced
 * only after the chosen binary verifies.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LLHTester;

/// <summary>
/// Signed game release metadata. Updater.Validate checks every field before it is used.
/// </summary>
public sealed record Release(int Schema, string Version, long Sequence,
   string ArchiveUrl, string ArchiveSHA256, long ArchiveBytes,
   string ArchiveRoot, string Executable, string BinarySHA256,
   string Protocol, string ServerRequiredProtocol,
   string ServerRequiredClientVersion, string ServerRelease);
/// <summary>
/// Record stored as current.json: the installation directory name plus the release installed in it.
/// </summary>
public sealed record Pointer(int Schema, string Installation, Release Release);

public sealed record LauncherRelease(int Schema, long Sequence,
   string Url, string SHA256, long Bytes);
public static class SelfUpdater
{
    /// <summary>
    /// This launcher's own release number. Published releases below it are refused, and a different
    /// binary at this same sequence is refused in Prepare.
    /// </summary>
    public const long Sequence = 2026102102;
    public const string ManifestUrl = "https://downloads.example/releases/windows-tester/launcher.json";
    /// <summary>
    /// Caps the launcher binary at 256 × 2^20 = 268,435,456 bytes.
    /// </summary>
    public const long MaxBytes = 256L << 20;
    /// <summary>
    /// Receipt format: the exact manifest bytes in Base64 plus the signature text, so a stored
    /// receipt is verified again with the public key on every read.
    /// </summary>
    private sealed record SignedLauncher(string Metadata, string Signature);

    private static void Require(bool ok, string message)
    {
        if (!ok) throw new InvalidDataException(message);
    }

    /// <summary>
    /// Size limits are checked before any cryptography, and parsing starts only after the signature
    /// verifies over the exact bytes. Top-level property names are compared ignoring case, and any
    /// repeat is refused, so each field has one value in the signed text.
    /// </summary>
    public static LauncherRelease Authenticate(byte[] bytes, string signature, string publicKey)
    {
        Require(bytes.Length <= 64 * 1024 && signature.Length <= 8192, "Launcher metadata is too large.");
        using var rsa = RSA.Create();
        rsa.FromXmlString(publicKey);
        // A "<D>" element is the private exponent in the RSA XML key format, so its presence means
        // a private key was supplied; keys under 2048 bits are also refused.
        Require(rsa.KeySize >= 2048 && !publicKey.Contains("<D>"), "Invalid launcher public key.");
        Require(rsa.VerifyData(bytes, Convert.FromBase64String(signature.Trim()),
           HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
           "Launcher signature did not verify.");
        using var document = JsonDocument.Parse(bytes);
        var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in document.RootElement.EnumerateObject())
            Require(fields.Add(field.Name), "Duplicate launcher field.");
        var release = JsonSerializer.Deserialize<LauncherRelease>(bytes)
         ?? throw new InvalidDataException("Missing launcher release.");
        // Fields absent from the JSON bind as null or zero and fail here: a missing SHA256 is
        // matched as "" and fails the 64-hex-digit pattern, and Bytes of 0 or above MaxBytes is
        // refused.
        Require(release.Schema == 1 && release.Sequence > 0 && release.Bytes > 0 &&
           release.Bytes <= MaxBytes && Regex.IsMatch(release.SHA256 ?? "", "^[a-fA-F0-9]{64}$"),
           "Invalid launcher release.");
        // Only the check matters here; Https throws unless the URL is absolute HTTPS with no user
        // info and no fragment.
        Updater.Https(release.Url);
        return release;
    }

    /// <summary>
    /// Example: a release at 2026102101 is refused outright; with a previous receipt at 2026102105,
    /// a release at 2026102103 is refused; at an equal sequence every record field must be equal.
    /// </summary>
    public static void CheckSequence(LauncherRelease release, LauncherRelease? previous)
    {
        Require(release.Sequence >= Sequence, "Published launcher is older than this launcher.");
        if (previous is not null)
        {
            Require(release.Sequence >= previous.Sequence, "Older launcher release refused.");
            if (release.Sequence == previous.Sequence)
                Require(release == previous, "Conflicting launcher release sequence.");
        }
    }

    /// <summary>
    /// Checks the downloaded file's size and hash, then places it at
    /// "&lt;sequence&gt;-&lt;lowercase hash&gt;/LLHTester.exe" under root. An existing file there
    /// is verified instead of overwritten. A new copy goes to a randomly named temporary file, is
    /// verified, then moved, so the final name only appears with matching contents.
    /// </summary>
    public static string Install(string root, LauncherRelease release, string downloaded)
    {
        Updater.NoLinks(root);
        Directory.CreateDirectory(root);
        Require(new FileInfo(downloaded).Length == release.Bytes &&
           Updater.Hash(downloaded).Equals(release.SHA256, StringComparison.OrdinalIgnoreCase),
           "Downloaded launcher is corrupt.");
        var path = Path.Combine(root,
           $"{release.Sequence}-{release.SHA256.ToLowerInvariant()}", "LLHTester.exe");
        Updater.NoLinks(path);
        if (File.Exists(path))
        {
            Verify(path, release);
            return path;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // File.Move without overwrite throws if the final path appeared in the meantime; the
        // finally block removes the temporary copy whenever the move did not happen.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.Copy(downloaded, temporary);
            Verify(temporary, release);
            File.Move(temporary, path);
        }
        finally
        { if (File.Exists(temporary)) File.Delete(temporary); }
        return path;
    }

    /// <summary>
    /// Hash returns uppercase hex while the manifest may use either case, hence the
    /// case-insensitive comparison.
    /// </summary>
    public static void Verify(string path, LauncherRelease release)
    {
        Updater.NoLinks(path);
        Require(File.Exists(path) && new FileInfo(path).Length == release.Bytes &&
           Updater.Hash(path).Equals(release.SHA256, StringComparison.OrdinalIgnoreCase),
           "Installed launcher needs a verified repair.");
    }

    /// <summary>
    /// Returns the path of a newer verified launcher to start, or null when the running executable
    /// already matches the published release.
    /// </summary>
    public static async Task<string?> Prepare(string root, string currentExe,
       string publicKey, CancellationToken token, Action<string> status)
    {
        using var guard = Updater.Lock(root);
        var stage = Path.Combine(root, ".download-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            status("Checking for a verified launcher update…");
            var manifest = Path.Combine(stage, "launcher.json");
            var signature = manifest + ".sig";
            // The manifest is capped at 64 KiB and its signature, fetched from the same URL plus
            // ".sig", at 8192 bytes, matching the limits in Authenticate.
            await Updater.Download(ManifestUrl, manifest, 64 * 1024, token);
            await Updater.Download(ManifestUrl + ".sig", signature, 8192, token);
            var bytes = await File.ReadAllBytesAsync(manifest, token);
            var encoded = await File.ReadAllTextAsync(signature, token);
            var release = Authenticate(bytes, encoded, publicKey);
            // The receipt holds the last accepted manifest; a receipt that fails the signature
            // check throws and stops the update.
            var receipt = Path.Combine(root, "required.json");
            Updater.NoLinks(receipt);
            LauncherRelease? previous = null;
            if (File.Exists(receipt))
            {
                Require(new FileInfo(receipt).Length < 128 * 1024, "Invalid launcher receipt.");
                var signed = JsonSerializer.Deserialize<SignedLauncher>(File.ReadAllBytes(receipt))
                 ?? throw new InvalidDataException("Invalid launcher receipt.");
                previous = Authenticate(Convert.FromBase64String(signed.Metadata), signed.Signature, publicKey);
            }
            CheckSequence(release, previous);
            string? path = null;
            // A differing hash is accepted only for a strictly newer release; at exactly Sequence
            // the published binary should be this one, so a mismatch is a conflict.
            if (!Updater.Hash(currentExe).Equals(release.SHA256, StringComparison.OrdinalIgnoreCase))
            {
                Require(release.Sequence > Sequence,
                   "Published launcher hash conflicts with this launcher version.");
                var candidate = Path.Combine(root,
                   $"{release.Sequence}-{release.SHA256.ToLowerInvariant()}", "LLHTester.exe");
                var usable = false;
                // Only a failed check is swallowed; I/O errors still propagate.
                try { Verify(candidate, release); usable = true; }
                catch (InvalidDataException) { }
                if (usable) path = candidate;
                else
                {
                    Updater.NoLinks(candidate);
                    // A candidate that failed verification is renamed aside with a random suffix
                    // rather than deleted, leaving the path free for Install.
                    if (File.Exists(candidate))
                        File.Move(candidate, candidate + ".corrupt-" + Guid.NewGuid().ToString("N"));
                    var download = Path.Combine(stage, "LLHTester.exe");
                    // The download limit equals the signed size, so a longer body stops early.
                    await Updater.Download(release.Url, download, release.Bytes, token, status);
                    path = Install(root, release, download);
                }
                Verify(path, release);
            }
            else Verify(currentExe, release);
            // The receipt is written to a new temporary file, flushed to disk, then moved over
            // required.json, so it is replaced whole; a failure above leaves the old receipt in
            // place.
            var pending = receipt + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var output = new FileStream(pending, FileMode.CreateNew,
                   FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(output,
                       new SignedLauncher(Convert.ToBase64String(bytes), encoded));
                    output.Flush(true);
                }
                File.Move(pending, receipt, overwrite: true);
            }
            finally { if (File.Exists(pending)) File.Delete(pending); }
            return path;
        }
        finally
        {
            // The link check runs before the recursive delete, so a linked staging path throws
            // instead of being deleted through.
            Updater.NoLinks(stage);
            Directory.Delete(stage, recursive: true);
        }
    }
}
