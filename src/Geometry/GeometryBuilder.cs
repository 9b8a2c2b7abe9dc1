/*
 * Evaluates a parametric antenna project into concrete geometry. Parameters are evaluated first.
 * The stackup is laid out next, and then shapes, feeds, vias, holes and volumes are turned into an
 * EvaluatedModel in that order. Problems are collected as text in GeometryResult.Errors rather
 * than thrown. An expression that fails evaluates to NaN, and later steps use that to drop the
 * affected item. The stackup must exist before any layer height is looked up, because the layer
 * lookups and the default top and bottom metal layers come from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AntennaCore.Expressions;
using AntennaCore.Model;

namespace AntennaCore.Geometry
{
    /// <summary>Turns the parametric project into evaluated, buildable geometry.</summary>
    public static class GeometryBuilder
    {
        /// <summary>Segments for circles.</summary>
        public const int CircleSegments = 32;

        /// <summary>
        /// Always returns a result, even when errors were found, so callers should check Errors as
        /// well as the model contents. Items that fail validation are skipped or clamped one at a
        /// time, so one bad shape or feed does not stop the rest from being built.
        /// </summary>
        public static GeometryResult Build(AntennaProject project)
        {
            // Parameters with a blank name are ignored, and names are trimmed before they enter
            // the scope.
            var scope = new ParameterScope(project.Parameters
                .Where(p => !string.IsNullOrWhiteSpace(p.Name))
                .Select(p => new KeyValuePair<string, string>(p.Name.Trim(), p.Expression)));
            var values = scope.EvaluateAll();

            var result = new GeometryResult();
            // Every entry returned by EvaluateAll becomes an error line made from its Value.
            result.Errors.AddRange(values.Select(e => $"Parameter {e.Value}"));

            var model = new EvaluatedModel { ParameterValues = scope.Values };
            result.Model = model;

            // Wraps the scope so that a bad expression records an error tagged with the given
            // label and yields NaN instead of throwing. Most validity checks below test for NaN
            // for this reason.
            double Eval(string what, string expr)
            {
                try { return scope.Eval(expr); }
                catch (ExpressionException ex) { result.Errors.Add($"{what}: {ex.Message}"); return double.NaN; }
            }

            // Resolves a layer name to its z height, but only for metal layers. Dielectrics and
            // unknown names are reported and give null, which the callers treat as "skip this
            // item".
            double? Z(string owner, string layer)
            {
                var l = model.Layer(layer);
                if (l is not null && l.Kind == StackKind.Metal) return l.Z;
                result.Errors.Add($"{owner}: '{layer}' is not a metal layer of the stackup");
                return null;
            }

            // Must run before topLayer, bottomLayer and every Z call, since those read
            // model.Layers, which this fills.
            BuildStackup(project, model, Eval, result.Errors);

            // MetalLayers keeps stackup order, so the first one is the top and the last is the
            // bottom. With no metal layer both are empty strings, and any later Z lookup against
            // them reports an error.
            var topLayer = model.MetalLayers.FirstOrDefault()?.Name ?? "";
            var bottomLayer = model.MetalLayers.LastOrDefault()?.Name ?? "";

            foreach (var s in project.Shapes.Where(x => x.Enabled))
            {
                var label = string.IsNullOrEmpty(s.Name) ? $"{s.Layer} {s.Kind}" : s.Name;
                // "Board" is accepted as a pseudo-layer for the board outline. Any other layer
                // must be a metal layer of the evaluated stackup.
                if (s.Layer != "Board" && model.Layer(s.Layer) is not { Kind: StackKind.Metal })
                {
                    result.Errors.Add($"{label}: layer '{s.Layer}' is not Board or a metal layer");
                    continue;
                }

                if (s.Kind == ShapeKind.Meander)
                {
                    // A meander expands into several rectangles, so it is added as a range instead
                    // of going through BuildShape.
                    model.Shapes.AddRange(BuildMeander(s, label, Eval, result.Errors));
                    continue;
                }

                var poly = BuildShape(s, label, Eval, result.Errors);
                if (poly is not null) model.Shapes.Add(poly);
            }

            foreach (var f in project.Feeds)
            {
                // InPlaneBottom is stored as an ordinary InPlane feed. It only affects which layer
                // is taken by default when Layer is blank.
                var mode = f.Mode == FeedMode.InPlaneBottom ? FeedMode.InPlane : f.Mode;
                var layer = !string.IsNullOrWhiteSpace(f.Layer) ? f.Layer
                    : f.Mode == FeedMode.InPlaneBottom ? bottomLayer : topLayer;
                var pos = new Point2(Eval(f.Name + ".X", f.X), Eval(f.Name + ".Y", f.Y));
                Point2 stop;
                double z1, z2;
                if (mode == FeedMode.Vertical)
                {
                    // A vertical port has no in-plane extent, so Stop equals Start and the span is
                    // carried by Z1 and Z2 instead.
                    stop = pos;
                    var bLayer = string.IsNullOrWhiteSpace(f.ToLayer) ? bottomLayer : f.ToLayer;
                    var za = Z(f.Name, layer); var zb = Z(f.Name, bLayer);
                    if (za is null || zb is null) continue;
                    if (za == zb) result.Errors.Add($"{f.Name}: signal and ground layer are the same");
                    // Z1 is the ground (ToLayer) height and Z2 is the signal layer height. With
                    // equal heights the error is recorded, but the feed is still added.
                    z1 = zb.Value; z2 = za.Value;
                }
                else
                {
                    stop = new Point2(Eval(f.Name + ".X2", f.X2), Eval(f.Name + ".Y2", f.Y2));
                    var axial = Math.Abs(stop.X - pos.X) > 1e-9;
                    var lateral = Math.Abs(stop.Y - pos.Y) > 1e-9;
                    // Exactly one of the two offsets must be non-zero. For example, (0,0) to (2,0)
                    // passes. A diagonal line or a zero-length line gives equal flags and reports
                    // an error, yet the feed is still built.
                    if (axial == lateral) result.Errors.Add($"{f.Name}: in-plane port must be a non-zero axis-aligned line");
                    var z = Z(f.Name, layer);
                    if (z is null) continue;
                    z1 = z2 = z.Value;
                }
                model.Feeds.Add(new EvaluatedFeed
                {
                    Name = f.Name,
                    Mode = mode,
                    Start = pos,
                    Stop = stop,
                    Z1 = z1,
                    Z2 = z2,
                    Impedance = Eval(f.Name + ".Impedance", f.Impedance)
                });
            }
            // This checks the project's feed list, not model.Feeds, so feeds that were all skipped
            // above do not trigger this message.
            if (project.Feeds.Count == 0) result.Errors.Add("No feed defined");

            foreach (var v in project.Vias)
            {
                var za = Z(v.Name, string.IsNullOrWhiteSpace(v.FromLayer) ? topLayer : v.FromLayer);
                var zb = Z(v.Name, string.IsNullOrWhiteSpace(v.ToLayer) ? bottomLayer : v.ToLayer);
                if (za is null || zb is null) continue;
                // A blank diameter means 0. A negative or failed diameter is reported and then
                // clamped to 0, so the via is still kept.
                var d = string.IsNullOrWhiteSpace(v.Diameter) ? 0 : Eval(v.Name + ".Diameter", v.Diameter);
                if (d < 0 || double.IsNaN(d)) { result.Errors.Add($"{v.Name}: Diameter must be >= 0"); d = 0; }
                model.Vias.Add(new EvaluatedVia
                {
                    Name = v.Name,
                    Position = new Point2(Eval(v.Name + ".X", v.X), Eval(v.Name + ".Y", v.Y)),
                    Z1 = Math.Min(za.Value, zb.Value), Z2 = Math.Max(za.Value, zb.Value),
                    Diameter = d
                });
            }

            foreach (var h in project.Holes)
            {
                var d = Eval(h.Name + ".Diameter", h.Diameter);
                // Holes whose diameter is zero, negative or NaN are dropped without an extra
                // message. Only a failed expression has already been reported, by Eval.
                if (d <= 0 || double.IsNaN(d)) continue;
                model.Holes.Add(new EvaluatedHole
                {
                    Name = h.Name,
                    Position = new Point2(Eval(h.Name + ".X", h.X), Eval(h.Name + ".Y", h.Y)),
                    Diameter = d
                });
            }

            foreach (var vol in project.Volumes.Where(v => v.Enabled))
            {
                var label = string.IsNullOrEmpty(vol.Name) ? "Volume" : vol.Name;
                var cx = Eval(label + ".X", vol.X);
                var cy = Eval(label + ".Y", vol.Y);
                var cz = Eval(label + ".Z", vol.Z);
                var length = Eval(label + ".Length", vol.Length);
                var width = Eval(label + ".Width", vol.Width);
                var height = Eval(label + ".Height", vol.Height);
                var wall = string.IsNullOrWhiteSpace(vol.Wall) ? 0 : Eval(label + ".Wall", vol.Wall);
                // Defaults of εr 1 and tanδ 0 apply to every non-dielectric material. The
                // dielectric values are evaluated only for Dielectric volumes.
                double er = 1, tand = 0;
                if (vol.Material == VolumeMaterial.Dielectric)
                {
                    er = Eval(label + ".εr", vol.EpsilonR);
                    tand = string.IsNullOrWhiteSpace(vol.LossTangent) ? 0 : Eval(label + ".tanδ", vol.LossTangent);
                    // εr below 1 is reported but does not stop the volume from being built.
                    if (er < 1) result.Errors.Add($"{label}: εr must be at least 1");
                }
                // A NaN here means Eval has already logged the cause, so the volume is skipped
                // silently.
                if (new[] { cx, cy, cz, length, width, height, wall, er, tand }.Any(double.IsNaN)) continue;
                if (length <= 0 || width <= 0 || height <= 0)
                {
                    result.Errors.Add($"{label}: Length, Width and Height must be > 0");
                    continue;
                }
                if (wall < 0) { result.Errors.Add($"{label}: Wall must be >= 0"); continue; }
                // For example, a wall of 2 with height 4 fails (4 >= 4), so the floor and ceiling
                // would not overlap or cross.
                if (wall > 0 && 2 * wall >= Math.Min(length, Math.Min(width, height)))
                {
                    result.Errors.Add($"{label}: Wall must be less than half of the smallest size");
                    continue;
                }

                var minX = cx - length / 2; var maxX = cx + length / 2;
                var minY = cy - width / 2; var maxY = cy + width / 2;
                // Z is the bottom face, not the centre: the volume spans from cz to cz + height,
                // while X and Y are centred.
                var maxZ = cz + height;

                var boxes = new List<Box3>();
                if (wall > 0)
                {
                    // A hollow shell: floor, ceiling, then four walls between them.
                    boxes.Add(new Box3(minX, minY, cz, maxX, maxY, cz + wall));
                    boxes.Add(new Box3(minX, minY, maxZ - wall, maxX, maxY, maxZ));
                    // The two x-walls use the full y span. The two y-walls are trimmed in x by the
                    // wall thickness, so the six boxes do not overlap.
                    boxes.Add(new Box3(minX, minY, cz + wall, minX + wall, maxY, maxZ - wall));
                    boxes.Add(new Box3(maxX - wall, minY, cz + wall, maxX, maxY, maxZ - wall));
                    boxes.Add(new Box3(minX + wall, minY, cz + wall, maxX - wall, minY + wall, maxZ - wall));
                    boxes.Add(new Box3(minX + wall, maxY - wall, cz + wall, maxX - wall, maxY, maxZ - wall));
                }
                else
                {
                    boxes.Add(new Box3(minX, minY, cz, maxX, maxY, maxZ));
                }

                // For a shell, the footprints are the four side walls (everything after floor and
                // ceiling). A solid volume has no footprint list.
                var footprints = wall > 0 ? boxes.Skip(2).ToList() : null;
                model.Volumes.Add(new EvaluatedVolume
                {
                    Name = label, Material = vol.Material, EpsilonR = er, LossTangent = tand,
                    Boxes = boxes, Footprints = footprints
                });
            }

            return result;
        }

        /// <summary>
        /// Validation messages are independent of the layout below, so a stackup that has errors is
        /// still laid out.
        /// </summary>
        private static void BuildStackup(AntennaProject project, EvaluatedModel model, Func<string, string, double> eval, List<string> errors)
        {
            var layers = project.Stackup;
            if (!layers.Any(l => l.Kind == StackKind.Dielectric)) errors.Add("Stackup needs at least one dielectric layer");
            if (!layers.Any(l => l.Kind == StackKind.Metal)) errors.Add("Stackup needs at least one metal layer");
            foreach (var dup in layers.GroupBy(l => l.Name).Where(g => g.Count() > 1))
                errors.Add($"Stackup: layer name '{dup.Key}' is used more than once");
            if (layers.Any(l => l.Name == "Board")) errors.Add("Stackup: 'Board' is reserved for the board outline");
            for (int i = 1; i < layers.Count; i++)
                if (layers[i].Kind == StackKind.Metal && layers[i - 1].Kind == StackKind.Metal)
                    errors.Add($"Stackup: metal layers '{layers[i - 1].Name}' and '{layers[i].Name}' need a dielectric between them");

            var list = new List<EvaluatedLayer>();
            var z = 0.0;
            var index = layers.Count(l => l.Kind == StackKind.Metal);
            // Layers are stacked from the last entry upward, starting at z = 0. For example, [Top
            // metal, Core 1.6, Bottom metal] gives Bottom at 0, Core from 0 to 1.6, and Top at
            // 1.6.
            for (int i = layers.Count - 1; i >= 0; i--)
            {
                var ly = layers[i];
                if (ly.Kind == StackKind.Metal)
                {
                    // Metal layers have zero thickness: ZBottom equals ZTop equals the current z.
                    // MetalIndex counts down from the bottom, so the bottom metal layer gets the
                    // highest index and the topmost one gets 0.
                    list.Add(new EvaluatedLayer { Name = ly.Name, Kind = StackKind.Metal, ZBottom = z, ZTop = z, MetalIndex = --index });
                    continue;
                }
                var t = eval(ly.Name + " thickness", ly.Thickness);
                // A non-positive or NaN thickness is reported and treated as 0, so the layers
                // above keep a finite z.
                if (!(t > 0)) { errors.Add($"{ly.Name}: thickness must be > 0"); t = 0; }
                // Rounding to 9 decimals stops floating-point drift from building up as
                // thicknesses are summed.
                var top = Math.Round(z + t, 9);
                list.Add(new EvaluatedLayer
                {
                    Name = ly.Name, Kind = StackKind.Dielectric, ZBottom = z, ZTop = top,
                    EpsilonR = eval(ly.Name + " εr", ly.EpsilonR),
                    LossTangent = eval(ly.Name + " tanδ", ly.LossTangent)
                });
                z = top;
            }
            // The list was built bottom-up, and reversing it restores the project's top-first
            // order, which the top and bottom lookups in Build rely on.
            list.Reverse();
            model.Layers.AddRange(list);
        }

        public const int MaxMeanderFolds = 200;

        /// <summary>
        /// The meander is unrolled: every axis-parallel run is one rectangle in the
        /// trace layer.
        /// </summary>
        private static IEnumerable<EvaluatedShape> BuildMeander(ShapeDef s, string label, Func<string, string, double> eval, List<string> errors)
        {
            // This method is an iterator, so these evaluations and the error reports below run
            // only when the caller enumerates it. Build does that at once with AddRange.
            var cx = eval(label + ".X", s.X);
            var cy = eval(label + ".Y", s.Y);
            var pitch = eval(label + ".Pitch", Or(s.Pitch, "1"));
            var leg = eval(label + ".Length", s.Length);
            var width = eval(label + ".Width", s.Width);
            var foldsRaw = eval(label + ".Folds", Or(s.Folds, "1"));
            var rot = eval(label + ".Rotation", Or(s.Rotation, "0"));
            if (new[] { cx, cy, pitch, leg, width, foldsRaw, rot }.Any(double.IsNaN)) yield break;

            // Folds is rounded away from zero, so 2.5 becomes 3 and 0.4 becomes 0, which is then
            // rejected.
            var folds = (int)Math.Round(foldsRaw, MidpointRounding.AwayFromZero);
            if (folds is < 1 or > MaxMeanderFolds)
            {
                errors.Add($"{label}: Folds must be between 1 and {MaxMeanderFolds} (is {foldsRaw})"); yield break;
            }
            if (!(width > 0)) { errors.Add($"{label}: Width (trace width) must be > 0"); yield break; }
            // Pitch may be negative, which walks the meander in negative x. Only its magnitude is
            // compared with the trace width.
            if (Math.Abs(pitch) <= width) { errors.Add($"{label}: Pitch must be larger than the trace width, or the legs merge"); yield break; }
            // Leg length may be negative, which starts the first leg downward in y.
            if (leg == 0) { errors.Add($"{label}: Length (leg length) must not be 0"); yield break; }

            var origin = new Point2(cx, cy);
            // Normalises the rotation into [0, 360). The second test in axisRect catches values
            // just under a multiple of 90, such as 89.9999999999.
            var r = ((rot % 360) + 360) % 360;
            var axisRect = Math.Abs(r % 90) < 1e-9 || Math.Abs(r % 90 - 90) < 1e-9;
            var half = width / 2;
            var part = 1;

            // Pads the segment from (ax, ay) to (bx, by) by half the trace width on every side, so
            // neighbouring runs overlap at their joints. It then rotates the result about the
            // meander origin. Shapes are numbered label[1], label[2] and so on through the shared
            // part counter.
            EvaluatedShape Run(double ax, double ay, double bx, double by)
            {
                var pts = new[]
                {
                    new Point2(Math.Min(ax, bx) - half, Math.Min(ay, by) - half),
                    new Point2(Math.Max(ax, bx) + half, Math.Min(ay, by) - half),
                    new Point2(Math.Max(ax, bx) + half, Math.Max(ay, by) + half),
                    new Point2(Math.Min(ax, bx) - half, Math.Max(ay, by) + half)
                }.Select(p => p.Rotate(origin, rot)).ToList();
                return new EvaluatedShape
                {
                    Name = $"{label}[{part++}]",
                    Layer = s.Layer, Kind = ShapeKind.Rectangle, Polygon = pts,
                    IsAxisRect = axisRect, Origin = origin
                };
            }

            double x = cx, y = cy;
            // Each fold yields a run of pitch along x and then a leg along y, with the leg
            // direction alternating. With pitch 2, leg 5 and two folds from (0,0), the runs are
            // (0,0)-(2,0), (2,0)-(2,5), (2,5)-(4,5) and (4,5)-(4,0).
            for (int i = 0; i < folds; i++)
            {
                yield return Run(x, y, x + pitch, y);
                x += pitch;
                var dir = i % 2 == 0 ? leg : -leg;
                yield return Run(x, y, x, y + dir);
                y += dir;
            }
        }

        private static string Or(string value, string fallback) =>
            string.IsNullOrWhiteSpace(value) ? fallback : value;


        /// <summary>
        /// Returns null when the shape cannot be built: an unknown kind, a malformed polygon or a
        /// NaN coordinate. A rectangle or circle with a non-positive size is reported but still
        /// returned.
        /// </summary>
        private static EvaluatedShape? BuildShape(ShapeDef s, string label, Func<string, string, double> eval, List<string> errors)
        {
            var rot = eval(label + ".Rotation", string.IsNullOrWhiteSpace(s.Rotation) ? "0" : s.Rotation);
            List<Point2> poly;
            bool axisRect = false;

            switch (s.Kind)
            {
                case ShapeKind.Rectangle:
                {
                    var cx = eval(label + ".X", s.X);
                    var cy = eval(label + ".Y", s.Y);                    
                    var length = eval(label + ".Length", s.Length);
                    var width = eval(label + ".Width", s.Width);
                    var corners = new[]
                    {
                        new Point2(cx - length / 2, cy - width / 2),
                        new Point2(cx + length / 2, cy - width / 2),
                        new Point2(cx + length / 2, cy + width / 2),
                        new Point2(cx - length / 2, cy + width / 2)
                    };
                    // Rectangles rotate about their own centre. IsAxisRect is only set when the
                    // result stays aligned to the axes.
                    poly = corners.Select(p => p.Rotate(new Point2(cx, cy), rot)).ToList();
                    var r = ((rot % 360) + 360) % 360;
                    axisRect = Math.Abs(r % 90) < 1e-9 || Math.Abs(r % 90 - 90) < 1e-9;
                    if (!(length > 0) || !(width > 0)) errors.Add($"{label}: Length and Width must be > 0");
                    break;
                }
                case ShapeKind.Circle:
                {
                    var cx = eval(label + ".X", s.X);
                    var cy = eval(label + ".Y", s.Y);
                    var r = eval(label + ".Radius", s.Radius);
                    if (!(r > 0)) errors.Add($"{label}: Radius must be > 0");
                    // Circles ignore the rotation and are approximated by 32 vertices, placed
                    // counter-clockwise from angle 0 at steps of 2π/32.
                    poly = Enumerable.Range(0, CircleSegments)
                        .Select(i => 2 * Math.PI * i / CircleSegments)
                        .Select(a => new Point2(cx + r * Math.Cos(a), cy + r * Math.Sin(a)))
                        .ToList();
                    break;
                }
                case ShapeKind.Polygon:
                {
                    poly = [];
                    // X and Y are an optional offset added to every vertex, with 0 used when
                    // blank.
                    var ox = string.IsNullOrWhiteSpace(s.X) ? 0 : eval(label + ".X", s.X);
                    var oy = string.IsNullOrWhiteSpace(s.Y) ? 0 : eval(label + ".Y", s.Y);
                    // Points takes the form "x, y; x, y; ...". Splitting only at the top level
                    // keeps commas inside calls such as max(a, b) within one coordinate. Empty
                    // entries, for example from a trailing ';', are skipped.
                    foreach (var part in SplitTopLevel(s.Points, ';').Where(v => !string.IsNullOrWhiteSpace(v)).ToList())
                    {
                        var xy = SplitTopLevel(part, ',');
                        if (xy.Count != 2) { errors.Add($"{label}: vertex \"{part.Trim()}\" must be \"x, y\""); return null; }
                        poly.Add(new Point2(ox + eval(label + " vertex", xy[0]), oy + eval(label + " vertex", xy[1])));
                    }
                    if (poly.Count < 3) { errors.Add($"{label}: polygon needs at least 3 vertices"); return null; }
                    // A polygon rotates about its first vertex (after the offset), not about its
                    // centre.
                    if (rot != 0) { var o = poly[0]; poly = poly.Select(p => p.Rotate(o, rot)).ToList(); }
                    break;
                }
                default:
                    return null;
            }

            // A NaN vertex means an expression failed and was already reported by Eval, so the
            // shape is dropped without a second message.
            if (poly.Any(p => double.IsNaN(p.X) || double.IsNaN(p.Y))) return null;
            return new EvaluatedShape { Name = label, Layer = s.Layer, Kind = s.Kind, Polygon = poly, IsAxisRect = axisRect };
        }

        /// <summary>Splits on a separator that is not inside parentheses.</summary>
        public static List<string> SplitTopLevel(string text, char separator)
        {
            var parts = new List<string>();
            var depth = 0;
            var start = 0;
            // Every kind of bracket raises or lowers one shared depth, and brackets of different
            // kinds are not matched against each other. For example, "max(a,b), 3" split on ','
            // gives "max(a,b)" and " 3".
            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c is '(' or '[' or '{') depth++;
                else if (c is ')' or ']' or '}') depth--;
                else if (c == separator && depth == 0)
                {
                    parts.Add(text[start..i]);
                    start = i + 1;
                }
            }
            // The final part is always added, so empty text returns one empty string and a
            // trailing separator returns an empty last part. Parts are not trimmed.
            parts.Add(text[start..]);
            return parts;
        }
    }
}
