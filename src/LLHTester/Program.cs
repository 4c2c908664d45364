/*
 * Configures GDI-scaled WinForms and checks an optional --handoff-ready token. [16..] drops the
 * 16-character prefix, and any value that is not 32 lowercase hex exits silently.
 */
using System.Text.RegularExpressions;
namespace LLHTester;
static class Program{[STAThread]static void Main(string[] args){
    Application.SetHighDpiMode(HighDpiMode.DpiUnawareGdiScaled);Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
    var ready=args.FirstOrDefault(a=>a.StartsWith("--handoff-ready="))?[16..];if(ready is not null&&!Regex.IsMatch(ready,"^[a-f0-9]{32}$"))return;Application.Run(new LauncherWindow(args.Contains("--preview"),ready,args.Contains("--launcher-check")));
}}
