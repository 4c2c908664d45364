using System.Runtime.InteropServices;
namespace System.Windows.Forms;
/// <summary>
/// Fills, on net48, the DPI mode call that later Windows Forms has; only the member the launcher names.
/// </summary>
public enum HighDpiMode{DpiUnawareGdiScaled=4}
static class HighDpiModeApplication{
 [DllImport("user32.dll")]static extern bool SetProcessDpiAwarenessContext(IntPtr context);
 /// <summary>
 /// -5 is DPI_AWARENESS_CONTEXT_UNAWARE_GDISCALED; returns whether the process took the mode, and false off Windows.
 /// </summary>
 extension(Application){public static bool SetHighDpiMode(HighDpiMode mode)=>OperatingSystem.IsWindows()&&SetProcessDpiAwarenessContext(new IntPtr(-5));}
}
