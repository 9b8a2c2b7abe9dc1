/*
 * Lists the two boundary condition choices, MUR and PML_8.
 */
namespace AntennaCore.Model;

public enum BoundaryType { MUR, PML_8 }
