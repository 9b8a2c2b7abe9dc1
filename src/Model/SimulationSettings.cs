using System.Text.Json.Serialization;

namespace AntennaCore.Model;

/// <summary>Simulation controls — the one place a project's meshing and excitation live.</summary>
public class SimulationSettings
{
    public double FStartGHz { get; set; } = 2.0;
    public double FStopGHz { get; set; } = 3.0;
    public int FrequencyPoints { get; set; } = 401;

    /// <summary>
    /// The user's accuracy-for-speed control. Larger is faster and less accurate.
    /// </summary>
    public double FineResolution { get; set; } = 0.25;

    public double MinResolution { get; set; } = 0.05;

    /// <summary>Cells kept through the substrate.</summary>
    public int SubstrateCells { get; set; } = 4;
    public double GradingRatio { get; set; } = 1.3;

    /// <summary>
    /// How many wavelengths of air the box keeps at the lowest frequency — the
    /// buffer between the structure and the radiation boundary.
    /// </summary>
    public double AutoAirWavelengths { get; set; } = DefaultAutoAirWavelengths;

    /// <summary>
    /// Override for the auto-sized air box, in mm.
    /// </summary>
    public double AirMargin { get; set; }

    /// <summary>Padding ratio applied through auto-sizing.</summary>
    public const double DefaultAutoAirWavelengths = 0.5;

    public BoundaryType Boundary { get; set; } = BoundaryType.PML_8;
    public int Threads { get; set; } = 0;
    public int MaxTimesteps { get; set; } = 300000;
    public double EndCriteriaDb { get; set; } = -40;

    /// <summary>True while the quick profile is applied.</summary>
    [JsonIgnore]
    public bool IsQuick => AccurateSettings != null;

    /// <summary>
    /// Whether the solve computes the far field. Default on.
    /// </summary>
    public bool FarField { get; set; } = true;

    public bool CurrentDistribution { get; set; } = true;
    public double FarFieldStepDeg { get; set; } = 2.0;

    /// <summary>
    /// Frequency at which the far field is computed; 0 = mid-band.
    /// Independent from the sweep (<see cref="FStartGHz"/>/<see cref="FStopGHz"/>),
    /// which remains the S11 view.
    /// </summary>
    public double FarFieldGHz { get; set; }

    /// <summary>The far-field frequency in Hz, resolving <see cref="FarFieldGHz"/> 0 to mid-band.</summary>
    public double FarFieldFrequencyHz => (FarFieldGHz > 0 ? FarFieldGHz
        : 0.5 * (FStartGHz + FStopGHz)) * 1e9;

    /// <summary>
    /// The accurate profile captured when the user took <see cref="ApplyQuick"/>;
    /// null while those numbers run. A snapshot rather than a multiplier, so
    /// restoring it brings back exactly the numbers in force at capture.
    /// </summary>
    public AccuracySettings? AccurateSettings { get; set; }

    /// <summary>
    /// Whether the fast-build estimate is applied.
    /// </summary>
    public bool IsFast { get; set; }

    /// <summary>
    /// Drop to Quick, applied because the user asked for speed. The accurate
    /// numbers are captured first so <see cref="ApplyAccurate"/> restores them.
    /// </summary>
    public void ApplyQuick()
    {
        // Fast is built on top of Quick, so it is unwound first; otherwise the Quick captured
        // below would snapshot Fast's coarse numbers as if they were the accurate profile.
        if (IsFast)
        {
            ApplyAccurate();
        }

        // A second Quick must not recapture or rescale: the snapshot would then hold Quick numbers
        // and each call would coarsen the mesh another 1.6 times.
        if (IsQuick)
        {
            return;
        }

        // Capture the user's setup first.
        AccurateSettings = AccuracySettings.From(this);
        // Example: the default 0.25 becomes 0.4, and MinResolution 0.05 becomes 0.1.
        FineResolution = Math.Round(FineResolution * 1.6, 3);
        MinResolution = Math.Round(MinResolution * 2, 3);
        // Never below 2 cells through the substrate; the default 4 becomes 3.
        SubstrateCells = Math.Max(2, SubstrateCells - 1);
        AutoAirWavelengths = Math.Min(AutoAirWavelengths, 0.25);
        // Max keeps a looser criterion the user already had; -40 dB becomes -30 dB, while -25 dB
        // stays.
        EndCriteriaDb = Math.Max(EndCriteriaDb, -30);
        FarField = false;
    }

    /// <summary>
    /// Fast Build estimate: coarser than Quick, for trends only. Not validated correctness.
    /// </summary>
    public void ApplyFastEstimate()
    {
        if (IsFast)
        {
            return;
        }

        // Quick's own captured numbers are the base: scaling the live fields
        // instead would compound on top of an earlier Quick.
        if (IsQuick)
        {
            // Restoring first makes Fast always start from the accurate numbers, so the scaling
            // below is applied once to an unscaled base.
            ApplyAccurate();
        }

        // ApplyQuick captures the snapshot and clears IsFast's guard path, so IsFast is set only
        // after it returns.
        ApplyQuick();
        IsFast = true;
        // Over Quick's 1.6 the total is 2.4 times: the default 0.25 becomes 0.6; MinResolution
        // 0.05 goes to 0.1 and then 0.15.
        FineResolution = Math.Round(FineResolution * 1.5, 3);
        MinResolution = Math.Round(MinResolution * 1.5, 3);
        SubstrateCells = 2;
        EndCriteriaDb = Math.Max(EndCriteriaDb, -20);
    }

    /// <summary>
    /// Restore the accurate numbers — from the captured snapshot when there is
    /// one, or the element-wise most-accurate merge with the defaults otherwise,
    /// where the far field re-engages.
    /// </summary>
    public void ApplyAccurate()
    {
        var saved = AccurateSettings;

        if (saved != null)
        {
            saved.ApplyTo(this);
        }
        else
        {
            // A fresh instance supplies the defaults, so this merge follows any change to the
            // property initialisers.
            var d = new SimulationSettings();
            // Smaller resolution is finer, hence Min; more cells, a wider air buffer and a lower
            // end criterion are the accurate side, hence Max, Max and Min below.
            FineResolution = Math.Min(FineResolution, d.FineResolution);
            MinResolution = Math.Min(MinResolution, d.MinResolution);
            SubstrateCells = Math.Max(SubstrateCells, d.SubstrateCells);
            AutoAirWavelengths = Math.Max(AutoAirWavelengths, d.AutoAirWavelengths);
            EndCriteriaDb = Math.Min(EndCriteriaDb, d.EndCriteriaDb);
            FarField = true;
        }

        // Clearing the snapshot is what makes IsQuick false, since IsQuick is derived from it.
        AccurateSettings = null;
        IsFast = false;
    }
}

/// <summary>
/// The physics controls of the accurate profile as one snapshot, copied from
/// and back to <see cref="SimulationSettings"/>.
/// </summary>
public class AccuracySettings
{
    public double FineResolution { get; set; }
    public double MinResolution { get; set; }
    public int SubstrateCells { get; set; }
    /// <summary>
    /// Defaults to the same 0.5 as the live setting, so a snapshot read without this field still
    /// restores the default air buffer.
    /// </summary>
    public double AutoAirWavelengths { get; set; } = SimulationSettings.DefaultAutoAirWavelengths;
    public double EndCriteriaDb { get; set; }
    public bool FarField { get; set; }

    public static AccuracySettings From(SimulationSettings s) => new()
    {
        FineResolution = s.FineResolution,
        MinResolution = s.MinResolution,
        SubstrateCells = s.SubstrateCells,
        AutoAirWavelengths = s.AutoAirWavelengths,
        EndCriteriaDb = s.EndCriteriaDb,
        FarField = s.FarField
    };

    /// <summary>
    /// Writes exactly the six controls captured by From; frequencies, boundary and threads are left
    /// as they stand.
    /// </summary>
    public void ApplyTo(SimulationSettings s)
    {
        s.FineResolution = FineResolution;
        s.MinResolution = MinResolution;
        s.SubstrateCells = SubstrateCells;
        s.AutoAirWavelengths = AutoAirWavelengths;
        s.EndCriteriaDb = EndCriteriaDb;
        s.FarField = FarField;
    }
}
