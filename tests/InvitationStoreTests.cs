/*
 * Exercises InvitationStore against a fresh temporary folder for each test. Invitations are
 * written as JSON files, imported into a Connections subfolder, then read back through Selected
 * and GameArgument. Import copies the file and also makes it the selection. Bad input raises
 * InvalidDataException, and a refused import leaves no Connections folder behind.
 */
using System.Text.Json;
using Xunit;

namespace LLHTester.Tests;

public class InvitationStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder,
    /// which Dispose deletes with everything under it.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "llh-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    string Connections => Path.Combine(folder, "Connections");

    /// <summary>
    /// The default server id is 32 lowercase hex digits; passing an uppercase one gives the file
    /// that Import refuses.
    /// </summary>
    string InvitationFile(string name, string serverId = "0123456789abcdef0123456789abcdef")
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(
           new Invitation(1, serverId, "r1", "fedcba9876543210fedcba9876543210", "player", "0A1b", "host.test:7777")));
        return path;
    }

    [Fact]
    public void Import_is_remembered_and_becomes_the_game_argument()
    {
        var first = InvitationStore.Import(Connections, InvitationFile("mine.llhinvite"));
        Assert.Equal(Path.GetFullPath(Connections), Path.GetDirectoryName(Path.GetFullPath(first)));
        Assert.Equal(first, InvitationStore.Selected(Connections));
        Assert.Equal("-LLHFriendClientFile=\"" + Path.GetFullPath(first).Replace('\\', '/') + "\"", InvitationStore.GameArgument(first));
        // Importing a file of the same name again gives a second, distinct stored path, and the
        // selection follows the newest import.
        var second = InvitationStore.Import(Connections, InvitationFile("mine.llhinvite"));
        Assert.NotEqual(first, second);
        Assert.Equal(second, InvitationStore.Selected(Connections));
    }

    [Fact]
    public void Malformed_invitations_and_selections_are_refused()
    {
        Assert.Throws<InvalidDataException>(() => InvitationStore.Import(Connections, InvitationFile("bad.llhinvite", "0123456789ABCDEF0123456789ABCDEF")));
        Assert.False(Directory.Exists(Connections));
        // The argument wraps the path in quotes, as the previous test checks, so a path holding a
        // quote is refused.
        Assert.Throws<InvalidDataException>(() => InvitationStore.GameArgument(Path.Combine(folder, "a\"b.llhinvite")));
        Directory.CreateDirectory(Connections);
        Assert.Null(InvitationStore.Selected(Connections));
        // With no selection file, a lone LiveServer.llhinvite is still found as the selection.
        var legacy = Path.Combine(Connections, "LiveServer.llhinvite");
        File.Copy(InvitationFile("legacy.llhinvite"), legacy);
        Assert.Equal(legacy, InvitationStore.Selected(Connections));
        // A selection file naming a path that climbs out of Connections with ../ makes Selected
        // throw rather than return it.
        File.WriteAllText(Path.Combine(Connections, "TesterSelection.json"), JsonSerializer.Serialize("../" + Path.GetFileName(legacy)));
        Assert.Throws<InvalidDataException>(() => InvitationStore.Selected(Connections));
    }
}
