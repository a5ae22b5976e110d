// Stand-in for the ApplicationConfiguration class that the Windows Forms SDK generates on .NET 6 and
// later; the tray and the pairing app build for net48, where nothing generates it. Both link this file.
using System.Windows.Forms;

namespace ScreenTime;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
