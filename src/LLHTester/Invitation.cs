using System.Text.Json;
using System.Text.RegularExpressions;

namespace LLHTester;
/// <summary>
/// KeyHex and Endpoint are stored exactly as read from the imported file.
/// </summary>
public record Invitation(int Schema, string ServerId, string Release, string InviteId, string PlayerId, string KeyHex, string Endpoint);
public static partial class InvitationStore{
    /// <summary>
    /// ServerId and InviteId must be 32 lowercase hex characters, since Import builds the stored
    /// file name from them and Selected accepts only that form.
    /// </summary>
    static Invitation Read(string path){
        if(new FileInfo(path).Length>65536)throw new InvalidDataException("Invitation file is too large.");
        var invitation=JsonSerializer.Deserialize<Invitation>(File.ReadAllBytes(path))??throw new InvalidDataException("Invalid invitation.");
        static bool Hex(string? value)=>Regex.IsMatch(value??"",@"^[a-f0-9]{32}\z");
        if(invitation.Schema!=1||!Hex(invitation.ServerId)||!Hex(invitation.InviteId)||string.IsNullOrEmpty(invitation.Release)||string.IsNullOrEmpty(invitation.PlayerId)||string.IsNullOrEmpty(invitation.KeyHex)||string.IsNullOrEmpty(invitation.Endpoint))throw new InvalidDataException("Invalid invitation.");
        return invitation;
    }
}
