using System.Runtime.InteropServices;

namespace StageCueLive.AudioEngine.Host;

/// <summary>
/// Opts the engine out of Windows Efficiency Mode. Windows applies it to processes with no
/// window - which this headless engine always is - putting it on slow cores, throttling its
/// timers, and reclaiming its memory. The MMCSS "Pro Audio" thread boost applies regardless.
/// </summary>
public static class PowerThrottling
{
    /// <summary>
    /// Information class value passed to SetProcessInformation for power throttling.
    /// </summary>
    private const int ProcessPowerThrottling = 4;
    private const uint ProcessPowerThrottlingCurrentVersion = 1;

    /// <summary>Let the process run at full speed, so it stays off the efficiency cores.</summary>
    private const uint ExecutionSpeed = 0b0001;

    /// <summary>Let Windows raise the system timer resolution for the process.</summary>
    private const uint IgnoreTimerResolution = 0b0100;

    /// <summary>
    /// True if at least one refusal was accepted. Non-Windows hosts, and Windows builds too old
    /// to know the class, return false.
    /// </summary>
    public static bool OptOut()
    {
        if (!OperatingSystem.IsWindows())
            return false;

        try
        {
            // Older Windows rejects the combined request, so fall back to asking about speed alone.
            return Set(ExecutionSpeed | IgnoreTimerResolution) || Set(ExecutionSpeed);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Too old to know the request class.
            return false;
        }
    }

    private static bool Set(uint controlMask)
    {
        var state = new ProcessPowerThrottlingState
        {
            Version = ProcessPowerThrottlingCurrentVersion,
            ControlMask = controlMask,
            StateMask = 0,
        };
        // Size must match the three-field struct exactly, or the call is rejected.
        return SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref state,
            (uint)Marshal.SizeOf<ProcessPowerThrottlingState>());
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(nint process, int informationClass,
        ref ProcessPowerThrottlingState information, uint size);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    /// <summary>
    /// Field order and 32-bit widths form the native layout; reordering or resizing them breaks the
    /// call.
    /// </summary>
    private struct ProcessPowerThrottlingState
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }
}
