/*
 * Matching element kinds: series or shunt inductor, capacitor and resistor.
 */
namespace AntennaCore.OpenEms;

public enum MatchElementKind { SeriesL, SeriesC, SeriesR, ShuntL, ShuntC, ShuntR }
