/*
 * Classifies an imported Gerber file as copper, outline, drill, or ignored.
 */
namespace AntennaCore.Import;

public enum GerberRole { Ignore, Copper, Outline, PlatedDrill, NonPlatedDrill }
