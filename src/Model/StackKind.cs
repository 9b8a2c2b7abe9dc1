/*
 * Distinguishes metal from dielectric entries in a layer stack.
 */
namespace AntennaCore.Model;

public enum StackKind { Metal, Dielectric }
