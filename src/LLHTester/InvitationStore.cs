/*
 * Keeps each user's chosen invitation in the connections folder and turns it into the game's
 * command-line argument. Import checks the input with Read and writes a private copy named from
 * the server id, the invite id and a random guid. It then records that name in
 * TesterSelection.json by writing a temporary file and replacing or moving it over the selection.
 * Selected reads that name back, accepts only the three-part hex form and checks the file again.
 * With no selection it falls back to LiveServer.llhinvite, and returns null when that is absent
 * too.
 */
using System.Text.RegularExpressions;using System.Text.Json;
namespace LLHTester;
public static partial class InvitationStore {
    public static string? Selected(string connections) {
        Updater.NoLinks(connections);
        var selection=Path.Combine(connections,"TesterSelection.json");
        Updater.NoLinks(selection);
        if(File.Exists(selection)){
            // An oversized or malformed selection throws instead of returning null, so the caller
            // reports it rather than asking for a new invitation.
            if(new FileInfo(selection).Length>2048)throw new InvalidDataException("Invitation selection needs to be chosen again.");
            var name=JsonSerializer.Deserialize<string>(File.ReadAllBytes(selection))??"";
            // The name is limited to hex, underscores and the extension, so it has no separators
            // and Path.Combine cannot leave the connections folder.
            if(!Regex.IsMatch(name,@"^[a-f0-9]{32}_[a-f0-9]{32}_[a-f0-9]{32}\.llhinvite$"))throw new InvalidDataException("Invitation selection needs to be chosen again.");
            // Read is called only to check the file; it throws on an invalid invitation and its
            // result is discarded.
            var chosen=Path.Combine(connections,name);Read(chosen);return chosen;
        }
        var legacy=Path.Combine(connections,"LiveServer.llhinvite");
        if(!File.Exists(legacy))return null;Read(legacy);return legacy;
    }
    /// <summary>
    /// The path goes inside double quotes in one argument string, so quotes and control characters
    /// are rejected. Example: C:\Users\p\a.llhinvite becomes
    /// -LLHFriendClientFile="C:/Users/p/a.llhinvite".
    /// </summary>
    public static string GameArgument(string selected){var path=Path.GetFullPath(selected).Replace('\\','/');if(path.Contains('"')||path.Any(char.IsControl))throw new InvalidDataException("Invalid managed invitation path.");return "-LLHFriendClientFile=\""+path+"\"";}
    /// <summary>
    /// CreateNew throws if the file already exists. On Windows, inherited rules are removed and
    /// only the current user gets full control before any bytes are written.
    /// </summary>
    static void WritePrivate(string path,byte[] bytes){Updater.NoLinks(path);using(new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){}if(OperatingSystem.IsWindows()){var acl=new System.Security.AccessControl.FileSecurity();acl.SetAccessRuleProtection(true,false);acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User!,System.Security.AccessControl.FileSystemRights.FullControl,System.Security.AccessControl.AccessControlType.Allow));new FileInfo(path).SetAccessControl(acl);}File.WriteAllBytes(path,bytes);}
    public static string Import(string connections,string input){
        var invitation=Read(input);Updater.NoLinks(connections);Directory.CreateDirectory(connections);
        var name=invitation.ServerId+"_"+invitation.InviteId+"_"+Guid.NewGuid().ToString("N")+".llhinvite";var destination=Path.Combine(connections,name);
        WritePrivate(destination,JsonSerializer.SerializeToUtf8Bytes(invitation));
        var selection=Path.Combine(connections,"TesterSelection.json");
        // The selection is written to a temporary file first, so TesterSelection.json is swapped
        // in one step rather than rewritten in place.
        var temporary=Path.Combine(connections,Guid.NewGuid().ToString("N")+".tmp");WritePrivate(temporary,JsonSerializer.SerializeToUtf8Bytes(name));
        Updater.NoLinks(selection);if(File.Exists(selection))File.Replace(temporary,selection,null);else File.Move(temporary,selection);
        return destination;
    }
}
