/*
 * Names the three coordinate planes available for pattern cuts.
 */
namespace AntennaCore.OpenEms;

public enum PatternPlane { XY, XZ, YZ }
