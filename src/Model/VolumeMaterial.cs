/*
 * Marks a volume's material as either metal or dielectric.
 */
namespace AntennaCore.Model;

public enum VolumeMaterial { Metal, Dielectric }
