using System;
using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound.Platforms.Windows.Helpers;

/// <summary>
/// Multimedia Class Scheduler Service (avrt.h): registers an audio thread so Windows schedules it
/// ahead of ordinary work, as WASAPI's event-driven samples do for their render and capture threads.
/// </summary>
internal static class AvrtNativeMethods
{
    /// <summary>MMCSS task of the WASAPI stream threads (HKLM\...\Multimedia\SystemProfile\Tasks).</summary>
    public const string ProAudioTask = "Pro Audio";

    /// <summary>
    /// Returns the MMCSS handle, or <see cref="IntPtr.Zero"/> on failure (the thread then simply keeps
    /// its normal priority).
    /// </summary>
    [DllImport("avrt.dll", EntryPoint = "AvSetMmThreadCharacteristicsW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr AvSetMmThreadCharacteristics(string taskName, ref uint taskIndex);

    [DllImport("avrt.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AvRevertMmThreadCharacteristics(IntPtr avrtHandle);
}
