/*
 * Simulation stages in declaration order, from Preparing through Done.
 */
namespace AntennaCore.OpenEms;

public enum SimulationPhase { Preparing, Setup, Excitation, Decay, PostProcessing, FarField, Done }
