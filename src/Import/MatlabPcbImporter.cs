/*
 * Turns a MATLAB PCB Toolbox script into an AntennaProject and a list of warnings, converting
 * metre quantities to millimetre expression strings along the way. Statements splits the text into
 * statements and FindAssignment separates each into a left and right side. Import then sorts each
 * right side into local tables of primitive shapes, combined shapes, raw matrices, dielectric
 * layers, numeric parameters and members of the pcbStack object. Once every statement is read,
 * unresolvable parameters are pruned and the board outline, stackup, feeds and vias are built in
 * that order, since feeds and vias look up metal layers by MATLAB index in the stackup just built.
 * Unit conversion goes through ToMm, UnwrapScale and MetresToMm, and any expression that evaluates
 * to a constant is folded to a number by Format.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using AntennaCore.Expressions;
using AntennaCore.Geometry;
using AntennaCore.Model;

namespace AntennaCore.Import;

/// <summary>
/// Reads a MATLAB PCB Toolbox script into an <see cref="AntennaProject"/>.
///
/// The supported subset is intentionally small: a script is a sequence of assignments
/// (numeric expressions, rotate/dielectric wrappers, pcbStack objects and <c>antenna.*</c>
/// shapes); anything else is ignored.
/// </summary>
public static class MatlabPcbImporter
{
    public static ImportResult ImportFile(string path)
        => Import(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path));

    /// <summary>
    /// The project's name comes from the name argument, which ImportFile sets to the file name
    /// without its extension. The local functions at the end read the tables and the layerNames
    /// list filled during the import.
    /// </summary>
    public static ImportResult Import(string script, string name = "Imported")
    {
        var project = new AntennaProject { Name = name, Description = "Imported from MATLAB pcbStack script" };
        project.Feeds.Clear();                       // feeds come from FeedLocations only
        var result = new ImportResult { Project = project };
        var warn = result.Warnings;

        // All lookup tables are keyed by variable name with ordinal comparison, so names are
        // case-sensitive as in MATLAB. A name can sit in both primitives and composites when a
        // combination is assigned to a name that already holds a primitive.
        var primitives = new Dictionary<string, Primitive>(StringComparer.Ordinal);
        var composites = new Dictionary<string, List<Primitive>>(StringComparer.Ordinal);
        var matrices = new Dictionary<string, string>(StringComparer.Ordinal);
        var dielectrics = new Dictionary<string, (string? Eps, string? LossTangent, string? Thickness)>(StringComparer.Ordinal);
        // The pcbStack members below are stored as raw right-hand text and only read after the
        // whole script has been seen. A member assignment made before the object's own pcbStack
        // line has no effect.
        string? pcbobj = null;              // the pcbStack object variable
        string? boardShapeRef = null;
        List<string>? layerRefs = null;
        string? feedsExpr = null;
        string? viasExpr = null;
        string? boardThicknessExpr = null;
        string? viaDiamExpr = null;

        foreach (var rawStatement in Statements(script))
        {
            // Statements without a top-level '=' are skipped: bare calls, comparisons such as 'a
            // == b' and anything else the importer does not read.
            int eq = FindAssignment(rawStatement);
            if (eq < 0) continue;

            string lhs = rawStatement[..eq].Trim();
            string rhs = rawStatement[(eq + 1)..].Trim();
            // A dotted left side such as 'p.Center' or 'pcb.Layers' is a property assignment. Its
            // target must be the pcbStack variable or an already declared primitive; any other
            // target is dropped silently.
            if (lhs.Contains('.'))
            {
                string target = lhs[..lhs.IndexOf('.')];
                string member = lhs[(lhs.IndexOf('.') + 1)..];
                if (target == pcbobj)
                {
                    switch (member)
                    {
                        case "BoardShape": boardShapeRef = rhs; break;
                        // A cell list such as '{top, sub, gnd}' loses its braces and is split at
                        // top-level commas, giving the MATLAB layer order used for the 1-based
                        // indices in FeedLocations and ViaLocations.
                        case "Layers": layerRefs = SplitList(StripOuter(rhs)).Select(s => s.Trim()).Where(s => s.Length > 0).ToList(); break;
                        case "FeedLocations": feedsExpr = rhs; break;
                        case "ViaLocations": viasExpr = rhs; break;
                        case "BoardThickness": boardThicknessExpr = rhs; break;
                        case "ViaDiameter": viaDiamExpr = rhs; break;
                    }
                }
                else if (primitives.TryGetValue(target, out var prim))
                {
                    // Property text is stored unevaluated. AddShape converts it later, so a
                    // property may refer to parameters defined anywhere in the script.
                    prim.Props[member] = rhs;
                }
                continue;
            }
            if (!IsIdentifier(lhs)) continue;

            // Only the most recent pcbStack variable counts; arguments to the constructor are not
            // read.
            if (rhs == "pcbStack" || rhs.StartsWith("pcbStack(", StringComparison.Ordinal))
            {
                pcbobj = lhs;
            }
            else if (rhs.StartsWith("antenna.", StringComparison.Ordinal))
            {
                string type = rhs.Substring("antenna.".Length).TrimEnd(';', ' ');
                int paren = type.IndexOf('(');
                if (paren >= 0)
                {
                    warn.Add(lhs + ": constructor arguments ignored");
                    type = type[..paren];
                }
                var prim = new Primitive(lhs, type);
                primitives[lhs] = prim;
                // Redeclaring a name as a primitive drops any earlier combination of that name.
                // Otherwise MetalPrimitives, which checks composites first, would still return the
                // old combination.
                composites.Remove(lhs);
            }
            else if (rhs.StartsWith("rotate(", StringComparison.Ordinal))
            {
                // Substring(7, Length - 8) removes 'rotate(' and the final character, so
                // 'rotate(p, 45, [0 0 0], [0 0 1])' yields the arguments 'p', '45', '[0 0 0]' and
                // '[0 0 1]'.
                var args = SplitList(rhs.Substring(7, rhs.Length - 8));
                // A rotation is applied only when its source is a primitive and not currently a
                // combination.
                if (args.Count >= 2 && primitives.TryGetValue(args[0].Trim(), out var prim) && !composites.ContainsKey(args[0].Trim()))
                {
                    // A rotated copy under another name is a new shape; the source keeps its angle.
                    if (lhs != prim.Name)
                    {
                        var copy = new Primitive(lhs, prim.Type);
                        foreach (var (key, value) in prim.Props) copy.Props[key] = value;
                        copy.Rotations.AddRange(prim.Rotations);
                        // When the result has the same name as its source ('p = rotate(p, 30)'),
                        // the angle is appended to that primitive itself. Repeated rotations then
                        // accumulate and are summed in AddShape.
                        primitives[lhs] = prim = copy;
                        composites.Remove(lhs);
                    }
                    string angle = Simplify(args[1]);
                    // Zero angles are not recorded, so 'rotate(p, 0)' leaves the rotation list
                    // unchanged.
                    if (angle != "0") prim.Rotations.Add(angle);
                    // The axis warning is skipped when the third argument contains a minus sign or
                    // the text '1]', as in '[0 0 1]'. Any other third argument triggers the
                    // warning.
                    if (args.Count >= 3 && !args[2].Contains('-') && !args[2].Contains("1]"))
                        warn.Add(lhs + ": rotation axis assumed to be +z through the shape reference point");
                }
                else if (args.Count >= 2 && Simplify(args[1]) != "0")
                {
                    warn.Add(lhs + ": rotation of combined shapes is not supported (ignored)");
                }
            }
            else if (rhs.StartsWith("dielectric(", StringComparison.Ordinal))
            {
                // Substring(11, Length - 12) removes 'dielectric(' and the closing parenthesis.
                // The arguments are read as name/value pairs and a trailing unpaired argument is
                // ignored.
                var args = SplitList(rhs.Substring(11, rhs.Length - 12)).Select(a => a.Trim()).ToList();
                string? eps = null, tan = null, thickness = null;
                for (int i = 0; i + 1 < args.Count; i += 2)
                {
                    string propName = args[i].Trim('"', '\'');
                    string value = args[i + 1];
                    if (propName.Equals("EpsilonR", StringComparison.OrdinalIgnoreCase)) eps = Simplify(StripOuter(value));
                    else if (propName.Equals("LossTangent", StringComparison.OrdinalIgnoreCase)) tan = Simplify(StripOuter(value));
                    else if (propName.Equals("Thickness", StringComparison.OrdinalIgnoreCase)) thickness = ToMm(value).FirstOrDefault();
                }
                dielectrics[lhs] = (eps, tan, thickness);
            }
            else if (rhs.StartsWith('[') || rhs.StartsWith('{'))
            {
                // Matrices are kept as raw text so that LocationRows can resolve
                // 'pcb.FeedLocations = F' by looking up F.
                matrices[lhs] = rhs;                 // FeedLocations/ViaLocations matrix
            }
            else if (!Regex.IsMatch(rhs, @"^[A-Za-z_]\w*\s*\(") || IsMathCall(rhs))
            {
                var variables = ExpressionEvaluator.GetVariables(rhs);
                // A right side is shape algebra only when every identifier in it is a shape. 'a +
                // L' with L numeric fails this test and becomes a parameter, which
                // RemoveNonNumericParameters then drops because 'a' is not a parameter.
                bool isShapeAlgebra = variables.Count > 0 && variables.All(id => primitives.ContainsKey(id) || composites.ContainsKey(id));
                if (isShapeAlgebra)
                {
                    // e.g. Board = a - b, Combiner = plus + minus: combined conductor
                    var members = new List<Primitive>();
                    foreach (var (sign, id) in SplitShapeTerms(rhs))
                    {
                        // Combined shapes are flattened into their member primitives, so 'c = ab +
                        // d' with 'ab = a + b' stores [a, b, d].
                        var prims = composites.TryGetValue(id, out var c) ? c : [primitives[id]];
                        if (sign == '-') warn.Add(lhs + ": subtraction of " + id + " is not supported - shape kept without the cut-out");
                        else members.AddRange(prims);
                    }
                    composites[lhs] = members;
                }
                else if (!rhs.Contains('\'') && !rhs.Contains('"'))
                {
                    // MATLAB element-wise operators are rewritten as scalar ones, so 'w.*2'
                    // becomes 'w*2'. Right sides that contain quotes are string values and are not
                    // kept.
                    project.Parameters.Add(new Parameter { Name = lhs, Expression = rhs.Replace(".*", "*").Replace("./", "/").Replace(".^", "^") });
                }
            }
        }

        // Parameters that refer to undefined variables are dropped (and those depending on them).
        RemoveNonNumericParameters(project, warn);

        if (pcbobj == null)
            warn.Add("No pcbStack object found");

        // The board outline shapes go onto a layer named "Board". A reference that is missing or
        // unknown adds no shapes.
        foreach (var prim in MetalPrimitives(boardShapeRef))
            AddShape(project, prim, "Board", warn);

        // The stackup and layerNames grow together, one entry per layer reference, so position i-1
        // in both describes MATLAB layer i. MetalLayerName relies on this pairing.
        project.Stackup.Clear();
        var layerNames = new List<string>();              // per MATLAB index
        if (layerRefs != null)
        {
            foreach (var layerRef in layerRefs)
            {
                string layerName = layerRef == "Board" ? layerRef + "_" : layerRef;   // "Board" is already used for the board outline
                layerNames.Add(layerName);
                if (dielectrics.TryGetValue(layerRef, out var d))
                {
                    project.Stackup.Add(new StackLayer
                    {
                        Name = layerName,
                        Kind = StackKind.Dielectric,
                        Thickness = d.Thickness ?? "0.8",
                        EpsilonR = d.Eps ?? "4.4",
                        LossTangent = d.LossTangent ?? "0.02"
                    });
                }
                else
                {
                    project.Stackup.Add(new StackLayer { Name = layerName, Kind = StackKind.Metal });
                    foreach (var prim in MetalPrimitives(layerRef))
                        AddShape(project, prim, layerName, warn);
                }
            }
        }
        else
        {
            warn.Add("pcbobj.Layers not found; using a default two-layer stackup");
            // The default stackup leaves layerNames empty, so every feed and via layer index later
            // resolves to no metal layer and is reported in a warning.
            foreach (var l in AntennaProject.TwoLayerStackup("0.8", "4.4", "0.02")) project.Stackup.Add(l);
        }

        if (boardThicknessExpr != null && layerRefs != null)
        {
            // BoardThickness should agree with the dielectric layers; the layers win
            if (TryConstant(ToMm(boardThicknessExpr).FirstOrDefault() ?? "", out double boardThickness))
            {
                double layerSum = 0;
                // The sum is built inside the All predicate. All stops at the first non-constant
                // thickness, and then no warning is given. For example, two 0.8 mm layers against
                // 'BoardThickness = 0.0016' (1.6 mm) agree, while 0.002 (2 mm) produces the
                // warning.
                if (project.Stackup.Where(l => l.Kind == StackKind.Dielectric)
                    .All(l => TryConstant(l.Thickness, out double t) && (layerSum += t) >= 0)
                    && Math.Abs(layerSum - boardThickness) > 1e-6)
                    warn.Add($"BoardThickness {Format(boardThickness)} mm differs from the sum of the dielectric layers ({Format(layerSum)} mm); the layers are used");
            }
        }

        int n = 1;
        foreach (var (x, y, layers) in LocationRows(feedsExpr, matrices, warn))
        {
            var feed = new FeedDef { Name = $"Feed{n++}", Mode = FeedMode.Vertical, X = x, Y = y, Impedance = "50" };
            // Layer indices that are zero, out of range or dielectric become an empty layer name,
            // which is reported below.
            feed.Layer = MetalLayerName(layers.From) ?? "";
            // A 'To' index of 0 means the row carried only one layer number, because LocationRows
            // leaves unparsed indices at 0.
            if (layers.To > 0)
            {
                feed.ToLayer = MetalLayerName(layers.To) ?? "";
            }
            else
            {
                // one-element MATLAB feed: the port spans down to the next metal layer below
                // (or the closest one above when there is none below)
                feed.ToLayer = MetalLayerBelow(layers.From) ?? "";
                warn.Add($"{feed.Name}: MATLAB balanced feed on layer {layers.From} (delta gap) imported as a vertical port from " +
                         $"'{feed.Layer}' to the next metal layer '{feed.ToLayer}'. Check this matches how the antenna is really fed.");
            }
            if (feed.Layer == "" || feed.ToLayer == "") warn.Add($"{feed.Name}: layers ({layers.From}, {layers.To}) are not metal layers of the stackup");
            project.Feeds.Add(feed);
        }

        string viaDiameter = "";
        if (viaDiamExpr is not null)
        {
            // ViaDiameter is often written with the imperial/metric scale, e.g. '.08*25.4/1000'
            var (core, alreadyMm) = UnwrapScale(viaDiamExpr);
            var variables = ExpressionEvaluator.GetVariables(core);
            if (alreadyMm || TryConstant(core, out _))
            {
                // For '.08*25.4/1000' no scale is stripped but the whole expression is constant,
                // so ToMm gives 0.08*25.4/1000*1000 = 2.032. For 'd*0.001' the core 'd' is already
                // in millimetres and is kept as it is.
                viaDiameter = ToMm(viaDiamExpr).FirstOrDefault() ?? "";     // '25.4/1000' equals '.0254'
            }
            else
            {
                viaDiameter = MetresToMm(StripOuter(core));                 // variable expression in metres
                warn.Add("ViaDiameter '" + viaDiamExpr + "' uses design variables without .*0.001; taken to be in metres");
            }
            // The unit check runs only for constant diameters. A value of 0.008 taken as metres
            // becomes 8 mm and triggers the warning.
            if (variables.Count == 0 && TryConstant(viaDiameter, out double d) && d > 5)
                warn.Add("ViaDiameter is " + Format(d) + " mm - check the units");
        }
        n = 1;
        // Via numbering restarts at 1, and every via gets the same diameter string, which is empty
        // when no ViaDiameter was assigned.
        foreach (var (x, y, layers) in LocationRows(viasExpr, matrices, warn))
        {
            var via = new ViaDef
            {
                Name = $"Via{n++}",
                X = x,
                Y = y,
                FromLayer = MetalLayerName(layers.From) ?? "",
                ToLayer = MetalLayerName(layers.To) ?? "",
                Diameter = viaDiameter
            };
            if (via.FromLayer == "" || via.ToLayer == "") warn.Add($"{via.Name}: layers {layers} are not metal layers of the stackup");
            project.Vias.Add(via);
        }

        if (project.Feeds.Count == 0)
            warn.Add("No feed location found");

        return result;

        List<Primitive> MetalPrimitives(string? reference)
        {
            // Combinations are looked up before single primitives, which matches the clean-up done
            // when a name is redeclared as a primitive.
            if (reference is null) return [];
            reference = reference.Trim();
            if (composites.TryGetValue(reference, out var list)) return list;
            if (primitives.TryGetValue(reference, out var single)) return [single];
            warn.Add("Unknown shape '" + reference + "'");
            return [];
        }

        // Converts a 1-based MATLAB layer index into a stackup name, returning null for indices
        // outside 1..layerNames.Count and for dielectric layers.
        string? MetalLayerName(int matlabIndex) =>
            matlabIndex >= 1 && matlabIndex <= layerNames.Count &&
            project.Stackup[matlabIndex - 1].Kind == StackKind.Metal
                ? layerNames[matlabIndex - 1] : null;

        /// <summary>closest metal layer below a MATLAB layer index, else the closest above</summary>
        string? MetalLayerBelow(int matlabIndex)
        {
            // Searches higher indices first and then lower ones, so with layers [metal,
            // dielectric, metal] index 1 gives layer 3 and index 3 gives layer 1.
            for (int k = matlabIndex + 1; k <= layerNames.Count; k++)
                if (MetalLayerName(k) is { } up)
                    return up;
            for (int k = matlabIndex - 1; k >= 1; k--)
                if (MetalLayerName(k) is { } up)
                    return up;
            return null;
        }
    }

    // -- FeedLocations/ViaLocations: variable, literal matrix or embedded literal matrix --

    private static IEnumerable<(string X, string Y, (int From, int To) Layers)> LocationRows(
        string? reference, Dictionary<string, string> mats, List<string> warn)
    {
        if (reference is null) yield break;
        // The reference is either the name of a stored matrix or the literal matrix written
        // directly in the member assignment.
        string? matrix = mats.TryGetValue(reference.Trim(), out var m) ? m : reference;
        string body = StripOuter(matrix.Trim());
        foreach (var row in GeometryBuilder.SplitTopLevel(body, ';'))
        {
            if (string.IsNullOrWhiteSpace(row)) continue;
            // For each row, the X and Y strings come out in millimetres and the layer indices as
            // integers.
            var parts = SplitList(row).Where(p => p.Trim().Length > 0).ToList();
            List<string> xy;
            List<string> extra;
            // Two comma-separated parts are read as a location vector and a layer vector, e.g.
            // '[0.01 0], [1 3]' gives X "10", Y "0" and layers (1, 3).
            if (parts.Count == 2)                       // row given as a location vector and a layer vector
            {
                xy = ToMm(parts[0]);
                extra = SplitElements(StripOuter(parts[1].Trim()));
            }
            else
            {
                // A single part such as '0.01 0 1 3' is split at blanks. Three or more parts such
                // as '0.01, 0, 1, 3' are used as they are. In both cases the first two fields are
                // metres and the rest are layer indices.
                var fields = parts.Count == 1 ? SplitElements(StripOuter(parts[0])) : parts;
                if (fields.Count < 3) { warn.Add("Cannot read location row '" + row.Trim() + "'"); continue; }
                xy = [MetresToMm(fields[0]), MetresToMm(fields[1])];
                extra = fields.Skip(2).ToList();
            }
            if (xy.Count < 2) { warn.Add("Cannot read location row '" + row.Trim() + "'"); continue; }
            // An index that is missing or not an integer stays 0, which the callers treat as no
            // layer or, for feeds, as a one-element feed.
            _ = int.TryParse(extra.ElementAtOrDefault(0)?.Trim(), out int from);
            _ = int.TryParse(extra.ElementAtOrDefault(1)?.Trim(), out int to);
            yield return (xy[0], xy[1], (from, to));
        }
    }

    // -- geometry → native shapes --

    private static void AddShape(AntennaProject project, Primitive p, string layer, List<string> warn)
    {
        // Several rotations are added into one expression, so ["30", "60"] becomes '(30)+(60)',
        // which folds to "90".
        var rotations = p.Rotations.Count switch { 0 => "0", 1 => p.Rotations[0], _ => Simplify(string.Join("+", p.Rotations.Select(r => "(" + r + ")"))) };
        string name = p.Name;
        // Duplicate names get a numeric suffix: a second 'patch' becomes 'patch_2', then
        // 'patch_3', and so on. This happens when the same primitive is placed on several layers.
        for (int k = 2; project.Shapes.Any(x => x.Name == name); k++) name = $"{p.Name}_{k}";

        var shape = new ShapeDef { Name = name, Layer = layer, Rotation = rotations };
        switch (p.Type)
        {
            case "Rectangle":
            {
                // Prop returns an empty string for a missing property, ToMm then returns an empty
                // list, and the defaults apply: centre (0, 0), length 2, width 1 and radius 1 in
                // millimetres.
                var xy = ToMm(Prop("Center"));
                shape.Kind = ShapeKind.Rectangle;
                shape.X = xy.ElementAtOrDefault(0) ?? "0"; shape.Y = xy.ElementAtOrDefault(1) ?? "0";
                shape.Length = ToMm(Prop("Length")).FirstOrDefault() ?? "2";
                shape.Width = ToMm(Prop("Width")).FirstOrDefault() ?? "1";
                break;
            }
            case "Circle":
            {
                var xy = ToMm(Prop("Center"));
                shape.Kind = ShapeKind.Circle;
                shape.X = xy.ElementAtOrDefault(0) ?? "0"; shape.Y = xy.ElementAtOrDefault(1) ?? "0";
                shape.Radius = ToMm(Prop("Radius")).FirstOrDefault() ?? "1";
                break;
            }
            case "Triangle":
            {
                string inputType = Prop("InputType").Trim('"', '\'');
                shape.Kind = ShapeKind.Polygon;
                if (inputType.Equals("SAS", StringComparison.OrdinalIgnoreCase))
                {
                    // StartVertex, two Side lengths and the Angle between them (the first side along +x)
                    var start = ToMm(Prop("StartVertex"));
                    var side = ToMm(Prop("Side"));
                    string angle = Simplify(StripOuter(Prop("Angle")));
                    if (start.Count < 2 || side.Count < 2) { warn.Add(p.Name + ": incomplete SAS triangle"); return; }
                    // Builds vertices at StartVertex, at StartVertex plus Side(1) along +x, and at
                    // StartVertex plus Side(2) rotated by Angle in degrees. For start (0, 0),
                    // sides (10, 5) and angle 90, this gives '0, 0; 10, 0; 0, 5' once the cosine
                    // is folded through Format.
                    shape.Points = $"{start[0]}, {start[1]}; " +
                                   $"{Simplify($"({start[0]})+({side[0]})")}, {start[1]}; " +
                                   $"{Simplify($"({start[0]})+({side[1]})*cosd({angle})")}, {Simplify($"({start[1]})+({side[1]})*sind({angle})")}";
                }
                else if (p.Props.ContainsKey("Vertices"))
                {
                    // Triangles of any other input type that carry a Vertices property are treated
                    // as polygons.
                    shape.Points = VerticesToPoints(Prop("Vertices"));
                }
                else
                {
                    warn.Add(p.Name + ": triangle input type '" + inputType + "' not supported");
                    return;
                }
                break;
            }
            case "Polygon":
                shape.Kind = ShapeKind.Polygon;
                shape.Points = VerticesToPoints(Prop("Vertices"));
                break;
            default:
                warn.Add(p.Name + ": shape type antenna." + p.Type + " not supported");
                // Unsupported types return before Add, so such a primitive produces no shape and
                // no layer entry beyond the warning.
                return;
        }
        project.Shapes.Add(shape);

        string Prop(string key) => p.Props.TryGetValue(key, out var value) ? value : "";
    }

    /// <summary>Vertices matrix (one vertex per row) → "x, y; x, y; ..." in mm.</summary>
    private static string VerticesToPoints(string matrix)
    {
        // A trailing scale factor applies to the whole matrix, so '[0 0; 10 0]*1e-3' keeps its
        // numbers as millimetres, whereas '[0 0; 0.01 0]' is converted and gives '0, 0; 10, 0'.
        var (core, alreadyMm) = UnwrapScale(matrix);
        var rows = GeometryBuilder.SplitTopLevel(StripOuter(core), ';').Where(r => !string.IsNullOrWhiteSpace(r));
        return string.Join("; ", rows.Select(r =>
        {
            var e = SplitElements(r);
            // Only the first two elements of each row are used.
            string x = alreadyMm ? Simplify(e[0]) : MetresToMm(e[0]);
            string y = alreadyMm ? Simplify(e[1]) : MetresToMm(e[1]);
            return x + ", " + y;
        }));
    }

    /// <summary>Metre expression → "(&lt;expression&gt;)*1000"; fully numeric values become plain numbers.</summary>
    internal static List<string> ToMm(string? value)
    {
        // Examples: '[10 20]*0.001' gives ["10", "20"], '0.01' gives ["10"] and 'L' gives
        // ["(L)*1000"].
        if (string.IsNullOrWhiteSpace(value)) return [];
        var (core, alreadyMm) = UnwrapScale(value.Trim());
        return SplitElements(StripOuter(core)).Select(e => alreadyMm ? Simplify(e) : MetresToMm(e)).ToList();
    }

    /// <summary>'expr*0.001' or 'expr.*1e-3' → the inner expression plus an "already mm" marker.</summary>
    private static (string Core, bool AlreadyMm) UnwrapScale(string value)
    {
        // The lazy group together with the anchored end captures only the last scale factor, so
        // 'R*0.1e-2' gives ('R', true) and 'a*b*1e-3' gives ('a*b', true). A value without one of
        // these factors is returned trimmed with false.
        var match = Regex.Match(value.Trim(), @"^(.*?)\s*\.?\*\s*(0\.001|1e-3|1e-03|0\.1e-2)\s*$", RegexOptions.IgnoreCase);
        return match.Success ? (match.Groups[1].Value.Trim(), true) : (value.Trim(), false);
    }

    private static string MetresToMm(string expr)
    {
        expr = expr.Trim();
        // Constants are folded right away, so '0.0254' becomes "25.4". Anything else is wrapped in
        // parentheses to keep precedence, for example 'a+b' becomes '(a+b)*1000'.
        if (TryConstant(expr, out double v)) return Format(v * 1000);
        return "(" + expr + ")*1000";
    }

    internal static string Simplify(string expr)
    {
        expr = expr.Trim();
        return TryConstant(expr, out double v) ? Format(v) : expr;
    }

    private static bool TryConstant(string expr, out double value)
    {
        try
        {
            // The variable resolver throws, so any identifier makes the expression non-constant.
            // Results of NaN or infinity, such as '1/0', are rejected as well.
            value = ExpressionEvaluator.Evaluate(expr, n => throw new ExpressionException(n));
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
        catch (ExpressionException)
        {
            value = 0;
            return false;
        }
    }

    private static string Format(double v)
    {
        // Rounding to nine decimals removes binary noise: 0.1+0.2 gives 0.3 rather than
        // 0.30000000000000004. Values below 1e-12 print as 0, which also avoids "-0".
        double r = Math.Round(v, 9);
        if (Math.Abs(r) < 1e-12) r = 0;
        return r.ToString("G12", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A shape declared as antenna.Type. Its properties are stored as raw text under
    /// case-insensitive keys, and its rotations are a list of angle expressions in degrees that
    /// AddShape adds together.
    /// </summary>
    private sealed class Primitive(string name, string type)
    {
        public string Name { get; } = name;
        public string Type { get; } = type;
        public Dictionary<string, string> Props { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Rotations { get; } = [];
    }

    private static void RemoveNonNumericParameters(AntennaProject project, List<string> warn)
    {
        // several passes: dropping a parameter can make further parameters unresolvable
        bool removed = true;
        while (removed)
        {
            removed = false;
            // The set of defined names is rebuilt at the start of each pass. If 'c = a*2' is seen
            // while 'a = b' (with b undefined) is removed in the same pass, c survives that pass
            // and goes in the next one, so the loop runs until a pass removes nothing.
            var defined = project.Parameters.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
            foreach (var p in project.Parameters.ToList())
            {
                var variables = ExpressionEvaluator.GetVariables(p.Expression);
                if (variables.All(defined.Contains)) continue;
                project.Parameters.Remove(p);
                removed = true;
            }
        }
    }

    // -- script tokenising --

    private static bool IsMathCall(string rhs)
    {
        // Recognises a call to a function known to ExpressionEvaluator, which lets such a right
        // side be kept as a numeric parameter rather than skipped as an unknown call.
        var match = Regex.Match(rhs, @"^([A-Za-z_]\w*)\s*\(");
        return match.Success && ExpressionEvaluator.Functions.ContainsKey(match.Groups[1].Value);
    }

    private static bool IsIdentifier(string s) => Regex.IsMatch(s, @"^[A-Za-z_]\w*$");

    /// <summary>Terms of a shape combination/subtraction: "plus + minus + tab5 - tab6" → (+,plus),(+,minus),(+,tab5),(-,tab6).</summary>
    private static IEnumerable<(char Sign, string Id)> SplitShapeTerms(string rhs)
    {
        // A term without a sign counts as added, so 'a - b + c' gives (+, a), (-, b), (+, c).
        foreach (Match m in Regex.Matches(rhs, @"([+-]?)\s*([A-Za-z_]\w*)"))
            yield return (m.Groups[1].Value == "-" ? '-' : '+', m.Groups[2].Value);
    }

    internal static string StripOuter(string s)
    {
        s = s.Trim();
        // Strips brackets only when the first bracket closes at the very end, so '[[1 2]]' becomes
        // '1 2' while '(a)+(b)' stays as it is. The pair check in Matching maps any other opening
        // character to '}'.
        while (s.Length >= 2 && "([{".Contains(s[0]) && Matching(s[0]) == s[^1] && ClosesAtEnd(s))
            s = s[1..^1].Trim();
        return s;
    }

    private static char Matching(char open) => open switch { '(' => ')', '[' => ']', _ => '}' };

    private static bool ClosesAtEnd(string s)
    {
        int depth = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if ("([{".Contains(c)) depth++;
            else if (")]}".Contains(c)) depth--;
            // Depth falls back to 0 before the last character exactly when the outer bracket
            // closes early, as in '(a)+(b)' at index 2.
            if (depth == 0 && i < s.Length - 1) return false;
        }
        return true;
    }

    private static List<string> SplitList(string s) => GeometryBuilder.SplitTopLevel(s, ',');

    /// <summary>split a matrix row at commas, or else at top-level blanks keeping operator-joined terms together ('R*0.1e-2 0' → R*0.1e-2, 0)</summary>
    internal static List<string> SplitElements(string row)
    {
        var commaParts = SplitList(row).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        // A comma in the row decides the split on its own. Otherwise the row is split at blanks
        // outside brackets.
        if (commaParts.Count > 1) return commaParts;

        var tokens = new List<string>();
        var current = new StringBuilder();
        int depth = 0;
        foreach (char c in row.Trim())
        {
            if ("([{".Contains(c)) depth++;
            else if (")]}".Contains(c)) depth--;
            if (char.IsWhiteSpace(c) && depth == 0)
            {
                if (current.Length > 0) { tokens.Add(current.ToString()); current.Clear(); }
            }
            else current.Append(c);
        }
        if (current.Length > 0) tokens.Add(current.ToString());

        // rejoin operators separated by blanks with their operands
        var joined = new List<string>();
        for (int i = 0; i < tokens.Count; i++)
        {
            string t = tokens[i];
            bool isOperator = t is "*" or "/" or "^" or "+" or "-" or ".*" or "./" or ".^";
            // Pieces that start with '*', '/' or '^' are glued to the previous element, whereas a
            // leading '+' or '-' starts a new one. So '1 -2' stays two elements, while 'a + b c'
            // gives 'a+b' and 'c'.
            bool startsWithOperator = t.Length > 1 && t[0] is '*' or '/' or '^';
            bool prevEndsWithOperator = joined.Count > 0 && "+-*/^".Contains(joined[^1][^1]);
            if (joined.Count > 0 && (isOperator || startsWithOperator || prevEndsWithOperator))
                joined[^1] += t;
            else
                joined.Add(t);
        }
        return joined;
    }

    /// <summary>index of a top-level '=' that is not part of '==', '&lt;=', '&gt;=', '~='</summary>
    private static int FindAssignment(string stmt)
    {
        int depth = 0;
        for (int i = 0; i < stmt.Length; i++)
        {
            char c = stmt[i];
            if ("([{".Contains(c)) { depth++; continue; }
            if (")]}".Contains(c)) { depth--; continue; }
            if (c != '=' || depth != 0) continue;
            // The '=' is skipped when the character before it is one of '=', '<', '>', '~', '!' or
            // the character after it is '=', so 'a<=b' and 'a==b' have no assignment.
            bool partOfOperator = (i > 0 && "=<>~!".Contains(stmt[i - 1])) || (i + 1 < stmt.Length && stmt[i + 1] == '=');
            if (!partOfOperator) return i;
        }
        return -1;
    }

    /// <summary>
    /// Splits the script into top-level statements: at ';' and newlines outside of
    /// brackets, joining '...' continuation lines and dropping '%' comments (outside strings).
    /// </summary>
    private static IEnumerable<string> Statements(string script)
    {
        // join continuation lines first
        var lines = new List<string>();
        var current = new StringBuilder();
        foreach (var raw in script.Replace("\r", "").Split('\n'))
        {
            string line = StripComment(raw).TrimEnd();
            if (line.EndsWith("...", StringComparison.Ordinal))
            {
                // A line ending in '...' drops the dots and continues on the next line after a
                // blank.
                current.Append(line[..^3]).Append(' ');
                continue;
            }
            current.Append(line);
            // Inside [ ] or { } a newline ends a matrix row, not the statement.
            string text = current.ToString();
            // Brackets are counted on the whole joined text so far, so a matrix spread over
            // several lines stays one statement. Each line break inside it becomes a '; ' row
            // separator unless the line already ends with ';' or ','.
            if (text.Count(c => c is '[' or '{') > text.Count(c => c is ']' or '}'))
            {
                current.Append(line.EndsWith(';') || line.EndsWith(',') ? " " : "; ");
                continue;
            }
            lines.Add(text);
            current.Clear();
        }
        // Text still open at the end of the script, such as an unclosed matrix, is kept as a final
        // statement.
        if (current.Length > 0) lines.Add(current.ToString());

        foreach (var line in lines)
        {
            // Splitting at top-level semicolons separates 'a = 1; b = 2' but leaves the row
            // separators inside brackets alone.
            foreach (var stmt in GeometryBuilder.SplitTopLevel(line, ';'))
            {
                string s = stmt.Trim();
                if (s.Length > 0) yield return s;
            }
        }
    }

    private static string StripComment(string line)
    {
        bool inString = false;
        bool inChar = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"' && !inChar) inString = !inString;
            else if (c == '\'' && !inString)
            {
                // A quote directly after a letter, digit, ')', '.', ']' or another quote is
                // MATLAB's transpose operator, unless it closes an open character string. So in
                // "x' % c" the comment is still removed, while in "s = 'a%b'" the '%' is kept.
                bool transposeQuote = i > 0 && (char.IsLetterOrDigit(line[i - 1]) || line[i - 1] is ')' or '.' or ']' or '\'');
                if (!transposeQuote || inChar) inChar = !inChar;
            }
            else if (c == '%' && !inString && !inChar) return line[..i];
        }
        return line;
    }
}
