namespace AntennaCore.Model;

/// <summary>
/// A user-drawn dielectric block, in mm, with its own material outside the
/// substrate stack.
/// </summary>
public class VolumeDef
{
    public string Name { get; set; } = "Volume";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Dimensions are kept as text, so they may hold expressions rather than plain numbers.
    /// </summary>
    public string X { get; set; } = "0";
    public string Y { get; set; } = "0";
    public string Length { get; set; } = "5";
    public string Width { get; set; } = "5";
    public string Z { get; set; } = "0";
    public string Height { get; set; } = "2";

    /// <summary>Wall name for the structures page ("" = auto).</summary>
    public string Wall { get; set; } = "";

    /// <summary>
    /// Kept alongside EpsilonR and LossTangent below; this class alone does not say which one wins
    /// when both are set.
    /// </summary>
    public VolumeMaterial? Material { get; set; }

    public string EpsilonR { get; set; } = "3";
    public string LossTangent { get; set; } = "0.01";
}
