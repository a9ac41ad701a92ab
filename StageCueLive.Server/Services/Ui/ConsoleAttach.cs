/*
 * Attaches the process to its parent's console when it is started with the "--console" argument.
 */
using System.Runtime.InteropServices;

namespace StageCueLive.Server.Services.Ui;

internal static class ConsoleAttach
{
    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    public static void AttachIfRequested(string[] args)
    {
        // The match is exact and case-sensitive, so "--Console" is ignored.
        if (!args.Contains("--console"))
            return;

        try
        {
            if (AttachConsole(AttachParentProcess))
            {
                // Standard output and error are reopened after attaching and flush on every write,
                // so text shows up in the attached console at once. Any failure is ignored and the
                // program simply runs without console output.
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            }
        }
        catch
        {
        }
    }
}
