using System.Text.Json;

namespace LLHTester;
/// <summary>
/// KeyHex and Endpoint are stored exactly as read from the imported file.
/// </summary>
public record Invitation(int Schema, string ServerId, string Release, string InviteId, string PlayerId, string KeyHex, string Endpoint);
