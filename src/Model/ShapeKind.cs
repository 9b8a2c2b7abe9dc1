/*
 * Lists shape kinds: rectangle, circle, polygon and meander.
 */
namespace AntennaCore.Model;

public enum ShapeKind { Rectangle, Circle, Polygon, Meander }
