/*
 * Gives the process an explicit Windows AppUserModelID, which the shell uses to group its taskbar
 * windows.
 */
using System.Runtime.InteropServices;

namespace StageCueLive.Server.Services.Ui;

internal static class AppIdentity
{
    public const string AppUserModelId = "ElteVik.StageCueLive";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    /// <summary>
    /// The HRESULT result is ignored, and any exception, such as a missing shell32 entry point, is
    /// swallowed so startup continues.
    /// </summary>
    public static void SetAppUserModelId()
    {
        try
        {
            SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
        }
        catch
        {
        }
    }
}
