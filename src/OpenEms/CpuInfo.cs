using System.Runtime.InteropServices;

namespace AntennaCore.OpenEms;

/// <summary>
/// CPU detection for thread sizing.
/// </summary>
public static class CpuInfo
{
    /// <summary>
    /// Threads to use: one per performance core on hybrid CPUs, one per physical
    /// core on homogeneous ones; half the logical processors when detection fails.
    /// </summary>
    public static int PerformanceCores { get; } = Count();

    private static int Count()
    {
        // Used both when detection fails and when it yields zero or less.
        int fallback = Math.Max(1, Environment.ProcessorCount / 2);
        long? cores = OperatingSystem.IsWindows() ? CountWindows()
            : OperatingSystem.IsLinux() ? CountLinux("/sys/devices/system/cpu", ReadText("/sys/devices/cpu_core/cpus"))
            : OperatingSystem.IsMacOS() ? CountMac()
            : null;
        // Caps the detected count at the logical processor count, so a bad core count can never
        // ask for more threads than the machine schedules.
        return cores is > 0 ? (int)Math.Min(cores.Value, Environment.ProcessorCount) : fallback;
    }

    // --- Windows ---

    private const int RelationProcessorCore = 0;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(
        int relationshipType, nint buffer, ref uint returnedLength);

    /// <summary>
    /// Number of physical cores in the highest efficiency class (all cores when
    /// every core shares one class); null on error.
    /// </summary>
    private static int? CountWindows()
    {
        try
        {
            uint length = 0;
            // First call only sizes the buffer; its failure is expected here, and the required
            // byte count comes back in length.
            GetLogicalProcessorInformationEx(RelationProcessorCore, 0, ref length);
            if (length == 0) return null;
            nint buffer = Marshal.AllocHGlobal((int)length);
            try
            {
                if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buffer, ref length))
                    return null;
                // Variable-length records: Relationship, Size, Flags, EfficiencyClass, ...
                var classes = new List<byte>();
                for (long offset = 0; offset < length;)
                {
                    int relationship = Marshal.ReadInt32(buffer, (int)offset);
                    int size = Marshal.ReadInt32(buffer, (int)offset + 4);
                    if (relationship == RelationProcessorCore)
                        classes.Add(Marshal.ReadByte(buffer, (int)offset + 9));
                    // A zero or negative record size would otherwise loop forever on the same
                    // offset.
                    if (size <= 0) break;
                    offset += size;
                }
                if (classes.Count == 0) return null;
                // A higher efficiency class means faster cores, so cores in the top class are the
                // performance ones; with a single class every core matches.
                byte fastest = classes.Max();
                return classes.Count(c => c == fastest);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    // --- Linux ---

    /// <summary>
    /// <paramref name="performanceCpus"/> is the cpu list of the performance-core
    /// PMU (Intel hybrids); when it names known CPUs, only those count. Otherwise
    /// CPUs whose cpu_capacity is within 20% of the highest count; without
    /// cpu_capacity all CPUs do. Each physical core (package and core id) counts once.
    /// </summary>
    internal static int? CountLinux(string cpuDir, string? performanceCpus)
    {
        if (!Directory.Exists(cpuDir)) return null;
        var cpus = new List<(int Id, string Core, int Capacity)>();
        foreach (string dir in Directory.EnumerateDirectories(cpuDir, "cpu*"))
        {
            // Skips entries such as cpufreq or cpuidle that match "cpu*" but have no numeric
            // suffix.
            if (!int.TryParse(Path.GetFileName(dir)[3..], out int id)) continue;
            string topology = Path.Combine(dir, "topology");
            string? core = ReadText(Path.Combine(topology, "core_id"));
            // CPUs without topology (e.g. offline ones) are left out.
            if (core == null) continue;
            string package = ReadText(Path.Combine(topology, "physical_package_id")) ?? "0";
            // A missing or unparsable capacity becomes 0, so it never raises the maximum.
            int capacity = int.TryParse(ReadText(Path.Combine(dir, "cpu_capacity")), out int c) ? c : 0;
            cpus.Add((id, package + ":" + core, capacity));
        }
        if (cpus.Count == 0) return null;
        var performance = ParseCpuList(performanceCpus);
        // The PMU list is used only if it names at least one CPU found here, so a list that misses
        // every CPU falls back to capacity.
        if (performance.Count > 0 && cpus.Any(x => performance.Contains(x.Id)))
            cpus = cpus.Where(x => performance.Contains(x.Id)).ToList();
        else
        {
            int top = cpus.Max(x => x.Capacity);
            // Example: with top capacity 1024, CPUs of capacity 820 or more count; a top of 0
            // means no capacity data, and every CPU stays.
            if (top > 0) cpus = cpus.Where(x => x.Capacity >= 0.8 * top).ToList();
        }
        // Hyperthread siblings share a package:core key, so each physical core counts once.
        return cpus.Select(x => x.Core).Distinct().Count();
    }

    /// <summary>
    /// Parses a kernel cpu list ("0-3,8,10-11"); empty parts skip, a malformed
    /// part yields an empty set.
    /// </summary>
    internal static HashSet<int> ParseCpuList(string? list)
    {
        var result = new HashSet<int>();
        foreach (string part in (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var bounds = part.Split('-');
            // An empty or reversed range such as "5-3" adds nothing and does not reject the list.
            if (bounds.Length == 1 && int.TryParse(bounds[0], out int one)) result.Add(one);
            else if (bounds.Length == 2 && int.TryParse(bounds[0], out int from) && int.TryParse(bounds[1], out int to))
                for (int cpu = from; cpu <= to; cpu++) result.Add(cpu);
            else return new HashSet<int>();
        }
        return result;
    }

    // --- macOS ---

    [DllImport("libc")]
    private static extern int sysctlbyname(string name, out int value, ref nint size, nint newValue, nint newSize);

    /// <summary>
    /// hw.perflevel0.physicalcpu is the performance-core count on Apple silicon;
    /// hw.physicalcpu (all physical cores) is the fallback.
    /// </summary>
    private static int? CountMac()
    {
        try
        {
            foreach (string name in new[] { "hw.perflevel0.physicalcpu", "hw.physicalcpu" })
            {
                // Reset on each pass because the call overwrites size.
                nint size = sizeof(int);
                // A key that does not exist returns nonzero, which moves on to the next name.
                if (sysctlbyname(name, out int value, ref size, 0, 0) == 0 && value > 0)
                    return value;
            }
            return null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    private static string? ReadText(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
