/*
 * Samples processor and memory load on Windows through two kernel32 calls, returning null
 * elsewhere. The constructor stores a baseline of idle and total processor times. Each Sample
 * compares fresh times with the stored pair and then replaces it, so CPU use covers the span since
 * the previous call.
 */
using System.Runtime.InteropServices;

namespace AntennaCore.OpenEms;

/// <summary>Current processor and memory load, for the status bar.</summary>
public sealed class SystemLoad
{
    private ulong _idle, _total;

    public SystemLoad()
    {
        if (OperatingSystem.IsWindows()) ReadTimes(out _idle, out _total);
    }

    private static void ReadTimes(out ulong idle, out ulong total)
    {
        GetSystemTimes(out var idleTime, out var kernel, out var user);
        idle = idleTime.Value;
        total = kernel.Value + user.Value;
    }

    /// <summary>CPU and memory use since the previous call, and the physical memory in gibibytes; null
    /// off Windows.</summary>
    public (double Cpu, double Memory, double UsedGiB, double TotalGiB)? Sample()
    {
        if (!OperatingSystem.IsWindows()) return null;
        ReadTimes(out var idle, out var total);
        // Kernel time includes idle time, so busy share is elapsed total minus elapsed idle over
        // elapsed total: 1000 ticks with 600 idle gives 40 percent, and no elapsed ticks gives 0
        // instead of dividing by zero.
        var cpu = total != _total
            ? 100.0 * ((total - _total) - (idle - _idle)) / (total - _total) : 0;
        _idle = idle;
        _total = total;

        // GlobalMemoryStatusEx needs the structure's size set before the call.
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (!GlobalMemoryStatusEx(ref status)) return null;
        const double gib = 1024.0 * 1024 * 1024;
        return (cpu, status.MemoryLoad, (status.TotalPhys - status.AvailPhys) / gib, status.TotalPhys / gib);
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    private struct FileTime
    {
        public uint Low, High;
        /// <summary>
        /// Joins the two 32-bit halves into one 64-bit tick count.
        /// </summary>
        public ulong Value => ((ulong)High << 32) | Low;
    }

    private struct MemoryStatus
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }
}
