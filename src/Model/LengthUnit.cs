namespace AntennaCore.Model;

/// <summary>
/// These are the length units the user can pick.
/// </summary>
public enum LengthUnit { Mm, Inch, Mil }
