/*
 * Starts the WinForms app on an STA thread and runs the pairing dialog until it closes.
 */
namespace ScreenTime.Pairing;

using ScreenTime.Core;
using ScreenTime.Shared;

internal static class Program
{
    [System.STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new PairingForm());
    }
}
