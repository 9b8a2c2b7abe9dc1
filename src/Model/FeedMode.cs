/*
 * Lists four feed modes: Vertical, InPlane, InPlaneTop and InPlaneBottom.
 */
namespace AntennaCore.Model;

public enum FeedMode { Vertical, InPlane, InPlaneTop, InPlaneBottom }
