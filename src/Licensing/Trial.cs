using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace AntennaCore.Licensing;

/// <summary>
/// How the trial stands: its start, its end (the first day it no longer runs),
/// whether it is running, the days left, and why it ended early, if it did.
/// </summary>
public sealed record TrialStatus(DateOnly Start, DateOnly End, bool Active, int DaysLeft, string? Problem);

/// <summary>
/// The 30-day trial.
/// </summary>
/// <remarks>
/// The record that counts the days holds the date the trial started,
/// the latest date the program has been run on, and a mark tied to this PC.
/// A record whose mark does not agree counts as the trial ending, and so does
/// a clock set back more than a day before the latest run. When there is no
/// record yet, the trial starts on the day of the run.
/// </remarks>
public static class Trial
{
    /// <summary>The number of days a trial lasts.</summary>
    public const int Days = 30;

    private const string Version = "v1";

    /// <summary>The trial as it stands today, counting the days from its start.</summary>
    public static TrialStatus Evaluate(ITrialStore store, string machineId, DateOnly today)
    {
        // The store may return null for a copy that is missing, and blank or null entries are
        // dropped.
        var records = store.ReadAll().Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
        var seals = records.Select(r => Parse(r, machineId)).OfType<(DateOnly Start, DateOnly LastSeen)>().ToList();

        // Records exist but none verifies for this PC, so the trial ends. Having no records at all
        // instead starts a fresh trial today.
        if (records.Count > 0 && seals.Count == 0)
            return new TrialStatus(today, today, false, 0,
                "The trial record on this PC was changed or comes from another PC.");

        // The earliest start and the latest last-seen across all copies are used. Deleting one
        // copy or putting back an older one therefore cannot move the start later.
        var start = seals.Count > 0 ? seals.Min(v => v.Start) : today;
        var lastSeen = seals.Count > 0 ? seals.Max(v => v.LastSeen) : today;
        var end = start.AddDays(Days);

                // One day of slack is allowed for a clock set back slightly. With a last run on
                // the 10th, a run on the 9th passes and a run on the 8th ends the trial.
                if (today < lastSeen.AddDays(-1))
            return new TrialStatus(start, end, false, 0,
                    "The PC's date is earlier than the last time the program ran.");

        // The last-seen date never moves backwards. A failed write is ignored and the status is
        // still returned from what was read.
        try { store.WriteAll(Seal(machineId, start, today > lastSeen ? today : lastSeen)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { }

        // End is the first day the trial no longer runs. A trial starting on the 1st has End on
        // the 31st: the 30th leaves 1 day and the 31st leaves 0.
        var left = Math.Max(0, end.DayNumber - today.DayNumber);
        return new TrialStatus(start, end, left > 0, left, null);
    }

    /// <summary>Makes a new trial record: the date in it is the trial's start.</summary>
    public static string Seal(string machineId, DateOnly start, DateOnly lastSeen)
    {
        var body = $"{Version}|{start:yyyy-MM-dd}|{lastSeen:yyyy-MM-dd}";
        return body + "|" + Convert.ToBase64String(Mac(machineId, body));
    }

    private static (DateOnly Start, DateOnly LastSeen)? Parse(string record, string machineId)
    {
        var parts = record.Trim().Split('|');
        // The fields are version, start, last seen and mark; any version other than the current
        // one is rejected.
        if (parts.Length != 4 || parts[0] != Version) return null;
        var body = string.Join("|", parts[..3]);

        byte[] mac;
        try { mac = Convert.FromBase64String(parts[3]); }
        catch (FormatException) { return null; }
        // The comparison runs in fixed time, so the time taken does not show how many leading
        // bytes of the mark matched.
        if (!CryptographicOperations.FixedTimeEquals(mac, Mac(machineId, body))) return null;

        return DateOnly.TryParseExact(parts[1], "yyyy-MM-dd", out var s)
                && DateOnly.TryParseExact(parts[2], "yyyy-MM-dd", out var last) ? (s, last) : null;
    }

    // The mark is tied to this PC and to this program: a record copied from
    // another PC has the wrong mark on this one.
    private static byte[] Mac(string machineId, string body)
    {
        // Uses the same normalization as the licence check, so the same ID with different dashes
        // or case gives the same key.
        var id = new string(machineId.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        var key = SHA256.HashData(Encoding.UTF8.GetBytes($"LWRFStudio|trial|{id}|Zalritec AS"));
        return HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(body));
    }
}

/// <summary>
/// Keeps the trial record twice: in a file in the local profile, and in the
/// registry on Windows or in a second file in the roaming profile elsewhere.
/// </summary>
public sealed class WindowsTrialStore : ITrialStore
{
    private const string RegistryKeyPath = @"Software\Zalritec\LW RF Studio";
    private const string RegistryValue = "Trial";

    public static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "LW RF Studio", "trial.dat");

    public IReadOnlyList<string> ReadAll()
    {
        string? file = null, registry = null;

        try { if (File.Exists(FilePath)) file = File.ReadAllText(FilePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
                registry = key?.GetValue(RegistryValue) as string;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                                        or UnauthorizedAccessException or IOException) { }
        }

        if (!OperatingSystem.IsWindows())
        {
            try { if (File.Exists(SecondFilePath)) registry = File.ReadAllText(SecondFilePath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // Always two entries, either of which may be null.
        return new[] { file, registry };
    }

    private static string SecondFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "LW RF Studio", ".state");

    /// <summary>
    /// Writes the same record to both places. Exceptions propagate to Trial.Evaluate, which ignores
    /// the I/O and access ones.
    /// </summary>
    public void WriteAll(string record)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, record);

        if (!OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SecondFilePath)!);
            File.WriteAllText(SecondFilePath, record);
            return;
        }

        using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
        key.SetValue(RegistryValue, record);
    }
}
