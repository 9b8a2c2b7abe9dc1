using System;
using System.IO;

namespace AntennaCore.Licensing;

/// <summary>
/// Whether this PC has a licence or a trial running, and which.
/// </summary>
/// <remarks>
/// A licence found in the profile and valid for this PC is used; without one,
/// the 30-day trial is counted.
/// </remarks>
public static class Edition
{
    /// <summary>The edition of the student's licence, which may not compute on a GPU.</summary>
    public const string StudentEdition = "Student";

    private static bool _loaded;
    private static LicenseInfo? _license;
    private static string? _problem;
    private static TrialStatus? _trial;
    private static bool _checkedOnline;

    /// <summary>Where the use licence of this PC lies.</summary>
    public static string LicensePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "LW RF Studio", "licence.txt");

    /// <summary>The use licence of this PC, or <c>null</c>.</summary>
    public static LicenseInfo? License { get { Load(); return _license; } }

    /// <summary>
    /// Whether this PC may compute on a GPU: during the trial, and with any licence but a student's.
    /// </summary>
    public static bool GpuAllowed
    {
        get
        {
            var license = License;
            // Without a licence, GPU use depends only on whether the trial is still running.
            return license is null
                ? IsTrial
                : !string.Equals(license.Edition, StudentEdition, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Why the use licence could not be used, or <c>null</c>.</summary>
    public static string? Problem { get { Load(); return _problem; } }

    /// <summary>How the 30-day trial is going. <c>null</c> while there is a use licence.</summary>
    public static TrialStatus? TrialStatus { get { Load(); return _trial; } }

    /// <summary>Whether this PC has a use licence.</summary>
    public static bool IsLicensed => License is not null;

    /// <summary>Whether this PC has no use licence and its trial is still running.</summary>
    public static bool IsTrial => !IsLicensed && TrialStatus is { Active: true };

    /// <summary>A use licence, or a trial that has not run out.</summary>
    public static bool IsFull => IsLicensed || IsTrial;

    /// <summary>Which of the three situations this PC is in: Licensed, Trial or Expired.</summary>
    public static string Name => IsLicensed ? "Licensed" : IsTrial ? "Trial" : "Expired";

    private static void Load()
    {
        // Set before the work, so the state is loaded once per process. Later changes to the
        // licence file are seen only through Install or Revoke.
        if (_loaded) return;
        _loaded = true;
        // Uses the local date, the same one the trial and expiry checks count with.
        var today = DateOnly.FromDateTime(DateTime.Today);

        // A missing file leaves Problem null. A file that cannot be read or checked sets Problem,
        // and the trial is counted instead.
        if (File.Exists(LicensePath))
            try
            {
                _license = LicenseKeys.Verify(File.ReadAllText(LicensePath), MachineId.Current(), today);
            }
            catch (LicenseException ex) { _problem = ex.Message; }
            catch (IOException ex) { _problem = ex.Message; }

        // Without a use licence, the trial is counted.
        if (_license is null)
            _trial = Trial.Evaluate(new WindowsTrialStore(), MachineId.Current(), today);

        // When this variable is "1" and there is no licence, the trial is shown as having ended
        // yesterday.
        if (_license is null &&
            Environment.GetEnvironmentVariable("LWRFSTUDIO_SIMULATE_TRIAL_END") == "1")
            _trial = new TrialStatus(today.AddDays(-Trial.Days - 1), today.AddDays(-1), false, 0, null);
    }

    /// <summary>
    /// Tells the server once that this PC has started: a licence the server has
    /// revoked is set aside, and a trial the server has ended ends here too.
    /// The answer also tells whether a newer version is out.
    /// </summary>
    public static void CheckOnline()
    {
        // Runs once per process, even when the server gives no answer.
        if (_checkedOnline) return;
        _checkedOnline = true;
        var pcId = MachineId.Current();

        if (IsLicensed)
        {
            var answer = Online.Send(pcId, "start", true, "");
            NoteLatestVersion(answer);

            if (answer is { Revoked: true }) Revoke();
            return;
        }

        // A PC without a use licence: the server may have ended its trial.
        var answer2 = Online.Send(pcId, "start", false, "");
        NoteLatestVersion(answer2);
        // When the server does not say when the trial ended, today is used as its end.
        if (answer2 is { Blocked: true } other)
        {
            var end = other.TrialEnd ?? DateOnly.FromDateTime(DateTime.Today);
            _trial = new TrialStatus(end.AddDays(-Trial.Days), end, Active: false, DaysLeft: 0,
                Problem: "the trial of this PC ended on the server");
        }
    }

    /// <summary>The latest version of the program that is ready for download. null, when the program is up to date, or the net does not answer.</summary>
    public static string? NewerVersion { get; private set; }

    /// <summary>
    /// Notes the latest version the server names, and its release notes,
    /// when it is newer than this one.
    /// </summary>
    private static void NoteLatestVersion(OnlineAnswer? answer)
    {
        var latest = Environment.GetEnvironmentVariable("LWRFSTUDIO_SIMULATE_LATEST")
                     is { Length: > 0 } sim ? sim : answer?.LatestVersion ?? "";
        // If either version cannot be parsed, nothing is noted; only a strictly newer version is.
        if (!Version.TryParse(latest, out var seen) ||
            !Version.TryParse(Online.Version, out var mine) || seen <= mine) return;
        NewerVersion = latest;
        NewerVersionNotes = Environment.GetEnvironmentVariable("LWRFSTUDIO_SIMULATE_NOTES")
                             is { Length: > 0 } notes ? notes.Replace("|", "\n") : answer?.ReleaseNotes ?? "";
    }

    /// <summary>The release notes of the newer version, or "".</summary>
    public static string NewerVersionNotes { get; private set; } = "";

    /// <summary>Moves the revoked licence aside and leaves this PC without a licence and with its trial ended.</summary>
    private static void Revoke()
    {
        // Overwrites any licence moved aside earlier; when the move fails, the file stays, but
        // this process still treats the PC as unlicensed.
        try { File.Move(LicensePath, Path.ChangeExtension(LicensePath, ".revoked.txt"), true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        var today = DateOnly.FromDateTime(DateTime.Today);
        _license = null;
        _problem = "The licence of this PC was revoked. Contact vendor.example.";
        _trial = new TrialStatus(today.AddDays(-Trial.Days), today, Active: false, DaysLeft: 0,
            Problem: "the licence of this PC was revoked");
    }

    /// <summary>
    /// Checks a use licence for this PC and stores it in the profile.
    /// Throws when it cannot be used or when it is for another PC, so that the
    /// old one is left untouched.
    /// </summary>
    public static LicenseInfo Install(string text)
    {
        // Verify throws before anything is written, so an existing licence file is kept.
        var info = LicenseKeys.Verify(text, MachineId.Current(),
            DateOnly.FromDateTime(DateTime.Today));
        Directory.CreateDirectory(Path.GetDirectoryName(LicensePath)!);
        File.WriteAllText(LicensePath, text.Trim() + Environment.NewLine);
        _license = info;
        _problem = null;
        // Marks the state as loaded so a later Load does not read the file again and replace this
        // result.
        _loaded = true;
        return info;
    }

    /// <summary>The licence or trial of this PC, as one line of text.</summary>
    public static string Describe()
    {
        var license = License;
        if (license is not null)
            return $"Licensed to {license.Name} ({license.Email})" +
                   (license.Edition is "Full" or "" ? "" : ", " + license.Edition) +
                   (license.Expires is { } d ? $" until {d:yyyy-MM-dd}" : "");
        // End is the first day the trial no longer runs, so the last day shown is the day before
        // it.
        if (TrialStatus is { Active: true } t)
            return $"{Trial.Days}-day trial: {t.DaysLeft} day{(t.DaysLeft == 1 ? "" : "s")} left " +
                   $"(until {t.End.AddDays(-1):yyyy-MM-dd})";
        if (TrialStatus is { } e)
            return e.Problem is null
                ? $"No licence: the {Trial.Days}-day trial ended on {e.End:yyyy-MM-dd}"
                : "No licence: the trial ended (" + e.Problem + ")";
        return "No licence";
    }
}
