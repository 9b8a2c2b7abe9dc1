/*
 * Parses the text of one Gerber (RS-274X) file into a GerberImage: copper outlines resolved from
 * dark and clear objects, a list of flashes carrying their .P, .N and aperture-function
 * attributes, and warnings that are not repeated. Read builds a Parser that walks the text once,
 * sending each %…% block to Extended and each *-terminated data word to Word. Both change shared
 * state: coordinate format, unit, current aperture, polarity, transforms, and the region and block
 * flags. Draws are buffered in _poly and only become objects in FlushDraw, so aperture selection,
 * polarity changes, step and repeat, aperture blocks and region starts flush first. At the end Run
 * flushes, closes any open region and, in image mode, Resolve folds the ordered objects into the
 * final copper.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>
/// One .gbr file: the copper its draws, flashes and regions plot, the flashes themselves with their
/// .P / .N attributes and the warnings the file raises.
/// </summary>
internal static class GerberReader
{
    /// <summary>Largest deviation of an arc from its chord (sagitta), in mm.</summary>
    public const double ArcTolerance = 0.005;

    /// <summary>Parses the text of one RS-274X file into its image.</summary>
    public static GerberImage Read(string text, bool image = true) => new Parser(image).Run(text);

    /// <summary>The file's own <c>TF.FileFunction</c> attribute (as <c>%TF…*%</c> or in a <c>G04 #@!</c>
    /// comment), if any.</summary>
    public static string? FileFunction(string text)
    {
        // Accepts both the extended-command form and the G04 comment form and captures up to the
        // first '*'; e.g. "%TF.FileFunction,Copper,L1,Top*%" gives "Copper,L1,Top", and null when
        // the attribute is absent.
        Match m = Regex.Match(text, @"(?:%|G04 #@! )TF\.FileFunction,([^*]*)\*");
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// Heuristic check on at most the first 20000 characters: a format statement with its X/Y digit
    /// counts, a unit statement or an aperture definition is enough; '.' does not match line
    /// breaks, so the FS part must sit on one line.
    /// </summary>
    public static bool IsGerber(string text) =>
        Regex.IsMatch(text.Length > 20000 ? text[..20000] : text,
                      @"%FS[LTD]?[AI]?.*?X\d\dY\d\d|%MO(MM|IN)\*%|%ADD\d+");

    /// <summary>
    /// Aperture geometry in mm, centred on the origin. Diameter &gt; 0 marks a round aperture,
    /// which FlushDraw strokes; Rect makes draws sweep the rectangle; W and H give flash sizes and
    /// the fallback stroke width.
    /// </summary>
    private sealed class Aperture
    {
        public double Diameter;                    // round: outer diameter (0 otherwise)
        public double W, H;                        // bounding box
        public bool Rect;                          // rectangle: swept along draws
        public PathsD Shape = [];                  // standard apertures
        /// <summary>
        /// Set only for apertures closed by ApertureBlock; such apertures keep an empty Shape, and
        /// FlushDraw refuses draws made with them.
        /// </summary>
        public List<(bool Dark, PathsD Paths)>? Block;       // aperture block (ABD)
        public List<GerberFlash>? BlockFlashes;              // the flashes inside the block, block-local
        public string? Function;
    }

    /// <summary>With <paramref name="image"/> = true the dark and clear objects are resolved into copper
    /// in plotted order; otherwise draws and region contours are kept as lines with their widths.</summary>
    private sealed class Parser(bool image)
    {
        /// <summary>
        /// Everything the parse produces accumulates here and is returned by Run.
        /// </summary>
        private readonly GerberImage _img = new();
        private readonly HashSet<string> _warned = [];

        // shared format
        private bool _trailingOmitted, _incremental;
        /// <summary>
        /// Digits before and after the implied decimal point, 3.4 until an FS command sets them.
        /// </summary>
        private int _xInt = 3, _xDec = 4, _yInt = 3, _yDec = 4;
        /// <summary>
        /// Every parsed coordinate and size is multiplied by this, so all stored geometry is in mm;
        /// MO or G70/G71 change it only for values read afterwards.
        /// </summary>
        private double _unit = 25.4;                       // mm per file unit

        // graphics state
        private PointD _pos = new(0, 0);
        /// <summary>
        /// _interp is 1 linear, 2 clockwise, 3 counter-clockwise; _lastOp is the D code reused when
        /// a word has coordinates but no D code.
        /// </summary>
        private int _interp = 1, _lastOp = 1;
        private bool _multiQuadrant;
        private bool _region, _dark = true;
        private bool _ended;
        private Aperture? _ap;
        private readonly Dictionary<int, Aperture> _apertures = [];
        private readonly Dictionary<string, List<string>> _macros = [];
        /// <summary>
        /// Attributes from TA and TO, read when an aperture is defined or a flash is made, and
        /// dropped by TD.
        /// </summary>
        private readonly Dictionary<string, string> _apAttr = [], _objAttr = [];   // TA/TO/TD scope
        /// <summary>
        /// The text after LM, such as "N", "X", "Y" or "XY"; Transform only checks whether it
        /// contains X or Y.
        /// </summary>
        private string _mirror = "N";
        private double _rotate, _scale = 1;

        // the dark/clear object list in plotted order (image only), the step & repeat / block stacks
        private List<(bool Dark, PathsD Paths)> _objects = [];
        /// <summary>
        /// One entry per open ABD: its aperture number, the object list to restore, and the flash
        /// count so the block's own flashes can be cut out when it closes. Nesting works because
        /// each ABD swaps in a fresh object list.
        /// </summary>
        private readonly Stack<(int N, List<(bool, PathsD)> Outer, int Flashes)> _blocks = [];
        /// <summary>
        /// An open step and repeat: grid counts, steps in mm, and the counts of objects, flashes
        /// and lines at its start, so everything appended since then is the block to copy.
        /// </summary>
        private (int X, int Y, double I, double J, int From, int Flashes, int Lines)? _repeat;

        // current plated draw, extended while successive blocks start where the previous ended
        private List<PointD>? _poly;
        /// <summary>
        /// The aperture the buffered draw started with, compared by reference in Draw to decide
        /// whether a new segment extends it.
        /// </summary>
        private Aperture? _polyAp;

        // current region
        private List<PointD>? _contour;
        /// <summary>
        /// Finished rings of the current region, turned into objects only when the region closes.
        /// </summary>
        private readonly List<PathD> _contours = [];

        /// <summary>
        /// Single pass over the text. A '%' opens an extended block that runs to the next '%'; any
        /// other character starts a data word that runs to the next '*'. Whitespace between them is
        /// skipped, and parsing stops after M02/M00.
        /// </summary>
        public GerberImage Run(string text)
        {
            int i = 0, n = text.Length;
            while (i < n && !_ended)
            {
                char c = text[i];
                if (c is '\n' or '\r' or ' ' or '\t') { i++; continue; }
                if (c == '%')
                {
                    // A missing terminator makes the block run to the end of the text, which also
                    // ends the loop.
                    int e = text.IndexOf('%', i + 1);
                    if (e < 0) e = n;
                    Extended(Clean(text, i + 1, e));
                    i = e + 1;
                }
                else
                {
                    int e = text.IndexOf('*', i);
                    if (e < 0) e = n;
                    Word(Clean(text, i, e));
                    i = e + 1;
                }
            }
            // A draw or region still pending at end of file or after M02 is emitted rather than
            // lost.
            FlushDraw();
            if (_region) CloseRegion();
            // Only image mode resolves polarity; in line mode Dark is left as GerberImage sets it.
            if (image) _img.Dark = Resolve(_objects);
            return _img;
        }

        /// <summary>
        /// Line breaks inside a command are removed, so a command split over several lines parses
        /// as one; spaces are kept.
        /// </summary>
        private static string Clean(string text, int from, int to) =>
            text[from..to].Replace("\r", "").Replace("\n", "");

        private void Warn(string message)
        {
            if (_warned.Add(message)) _img.Warnings.Add(message);   // one note per warning, per file
        }

        // extended commands: %…*…*%
        private void Extended(string block)
        {
            // A macro block holds one name and many statements, so it cannot go through the
            // per-command split below. Statements are stored as trimmed text and evaluated later,
            // per aperture, in Macro; a second definition with the same name replaces the first.
            if (block.StartsWith("AM"))
            {
                string[] parts = block.Split('*');
                _macros[parts[0][2..].Trim()] = parts.Skip(1).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
                return;
            }
            // Other blocks may hold several '*'-separated commands; each is dispatched on its
            // first two letters, and unknown codes are ignored.
            foreach (string p in block.Split('*', StringSplitOptions.RemoveEmptyEntries))
            {
                string cmd = p.Trim();
                if (cmd.Length < 2) continue;
                switch (cmd[..2])
                {
                    case "FS": Format(cmd); break;
                    // "MOMM" gives 1 mm per unit and anything else 25.4; stored values are not
                    // rescaled.
                    case "MO": _unit = cmd.StartsWith("MOMM") ? 1 : 25.4; break;
                    case "AD": DefineAperture(cmd); break;
                    // The pending draw is flushed first so it keeps the polarity it was drawn
                    // under; "LPC" means clear and any other LP dark.
                    case "LP": FlushDraw(); _dark = !cmd.StartsWith("LPC"); break;
                    // LM, LR and LS reach flashes through Transform; FlushDraw also multiplies
                    // draw widths by _scale as it stands when the flush runs.
                    case "LM": _mirror = cmd[2..]; break;
                    case "LR": _rotate = ParseDouble(cmd[2..]); break;
                    case "LS": _scale = ParseDouble(cmd[2..]); break;
                    case "SR": StepRepeat(cmd); break;
                    case "AB": ApertureBlock(cmd); break;
                    case "TF":
                        if (cmd.StartsWith("TF.FileFunction,")) _img.FileFunction = cmd["TF.FileFunction,".Length..].Trim();
                        else if (cmd.StartsWith("TF.FilePolarity,Negative"))
                            Warn("The file is a negative image (.FilePolarity Negative): copper may come out inverted");
                        break;
                    case "TA": Attribute(_apAttr, cmd); break;
                    case "TO": Attribute(_objAttr, cmd); break;
                    case "TD":
                        // A bare TD clears both scopes; "TD<name>" removes that name from both,
                        // whichever command set it.
                        if (cmd.Length == 2) { _apAttr.Clear(); _objAttr.Clear(); }
                        else { _apAttr.Remove(cmd[2..]); _objAttr.Remove(cmd[2..]); }
                        break;
                    case "IP":
                        if (cmd.StartsWith("IPNEG"))
                            Warn("Negative image polarity (IPNEG) is not supported: copper may come out inverted");
                        break;
                    case "IR": case "OF": case "SF": case "MI":
                        // The accepted forms are the identity ones (zero offset, unit scale, no
                        // mirror, zero rotation, or parameters left out) and are dropped without a
                        // note; e.g. "OFA0B0" passes silently while "IR90" or "MIA1" warns and is
                        // ignored.
                        if (!Regex.IsMatch(cmd, @"^(OF(A0)?(B0)?|SF(A1)?(B1)?|MI(A0)?(B0)?|IR0)$"))
                            Warn($"Deprecated image transformation '{cmd}' is not applied");
                        break;
                }
            }
        }

        /// <summary>
        /// E.g. "FSLAX46Y46" sets leading omission, absolute coordinates and 4 integer with 6
        /// decimal digits; the optional N, G, D and M digit groups are accepted and skipped.
        /// </summary>
        private void Format(string cmd)
        {
            Match m = Regex.Match(cmd, @"^FS([LTD]?)([AI]?)(?:N\d)?(?:G\d)?(?:D\d)?(?:M\d)?X(\d)(\d)Y(\d)(\d)");
            // Reads the single digit of a group; it is only called after the match has succeeded.
            int D(int g) => m.Groups[g].Value[0] - '0';
            if (!m.Success) { Warn($"Unreadable coordinate format '{cmd}'"); return; }
            // Only "T" pads coordinates on the right in Coord; "L", "D" or nothing leave them as
            // written.
            _trailingOmitted = m.Groups[1].Value == "T";
            _incremental = m.Groups[2].Value == "I";
            _xInt = D(3); _xDec = D(4); _yInt = D(5); _yDec = D(6);
        }

        /// <summary>
        /// The name runs from after the two-letter code to the first comma and the value is all the
        /// rest, so "TO.P,U1,3,VCC" stores ".P" = "U1,3,VCC". A later command with the same name
        /// replaces the value, and a name without a comma gets an empty value.
        /// </summary>
        private static void Attribute(Dictionary<string, string> into, string cmd)
        {
            int comma = cmd.IndexOf(',');
            string name = comma < 0 ? cmd[2..] : cmd[2..comma];
            into[name] = comma < 0 ? "" : cmd[(comma + 1)..];
        }

        /// <summary>Repeated blocks ("panels"): the block's objects stamped on a grid. A SR 1,1 closes.</summary>
        private void StepRepeat(string cmd)
        {
            // Flushing first puts the last draw of the block inside it before the copies are made.
            FlushDraw();
            // Closes the open repeat: whatever was appended to objects, flashes and lines since it
            // opened is copied once for every grid cell except (0,0).
            if (_repeat is { } r)
            {
                // Snapshots taken with ToList, because the loops below append to the same lists.
                var block = _objects.Skip(r.From).ToList();
                var flashes = _img.Flashes.Skip(r.Flashes).ToList();
                var lines = _img.Lines.Skip(r.Lines).ToList();
                var widths = _img.LineWidths.Skip(r.Lines).ToList();
                // E.g. X2 Y3 with steps 10 and 5 mm adds five copies at offsets (10,0), (0,5),
                // (10,5), (0,10) and (10,10).
                for (int yb = 0; yb < r.Y; yb++)
                    for (int xb = 0; xb < r.X; xb++)
                    {
                        if (xb == 0 && yb == 0) continue;          // the original
                        foreach (var (dark, paths) in block)
                            _objects.Add((dark, Clipper.TranslatePaths(paths, xb * r.I, yb * r.J)));
                        foreach (var f in flashes)
                            _img.Flashes.Add(f with { At = new PointD(f.At.x + xb * r.I, f.At.y + yb * r.J) });
                        foreach (var line in lines)
                            _img.Lines.Add([.. line.Select(q => new PointD(q.x + xb * r.I, q.y + yb * r.J))]);
                        // Widths are copied along with the lines so Lines and LineWidths stay
                        // index-aligned.
                        _img.LineWidths.AddRange(widths);
                    }
                _repeat = null;
            }
            // The same command may open the next repeat. A 1×1 grid, or a bare SR, only closes.
            Match m = Regex.Match(cmd, @"^SRX(\d+)Y(\d+)I([\d.]+)J([\d.]+)");
            if (m.Success && (int.Parse(m.Groups[1].Value) > 1 || int.Parse(m.Groups[2].Value) > 1))
            {
                _repeat = (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
                    ParseDouble(m.Groups[3].Value) * _unit, ParseDouble(m.Groups[4].Value) * _unit, _objects.Count, _img.Flashes.Count, _img.Lines.Count);
                Warn("The file uses step and repeat (a panel?): every copy is imported");
            }
        }

        /// <summary>An aperture block collects the objects drawn after <c>ABD…</c> under one aperture number.</summary>
        private void ApertureBlock(string cmd)
        {
            // The pending draw belongs to whatever object list is current, so it is flushed before
            // the list is swapped.
            FlushDraw();
            Match m = Regex.Match(cmd, @"^ABD(\d+)");
            // ABD saves the outer list and the flash count, then collects the block's objects in a
            // new empty list.
            if (m.Success) { _blocks.Push((int.Parse(m.Groups[1].Value), _objects, _img.Flashes.Count)); _objects = []; return; }
            // A bare AB closes the innermost open block; with none open it does nothing.
            if (_blocks.Count > 0)                         // closing AB
            {
                var (number, outer, flashes) = _blocks.Pop();
                // Flashes made inside the block are taken out of the image and kept in block
                // coordinates; Flash adds them back, offset, wherever the block aperture is
                // flashed.
                var inner = _img.Flashes.Skip(flashes).ToList();   // placed where the block is flashed
                _img.Flashes.RemoveRange(flashes, inner.Count);
                // The block aperture has no size fields and no standard shape: its geometry is
                // only the collected objects.
                _apertures[number] = new Aperture { Block = _objects, BlockFlashes = inner, Function = _apAttr.GetValueOrDefault(".AperFunction") };
                _objects = outer;
            }
        }

        /// <summary>
        /// Splits "ADD&lt;number&gt;&lt;template&gt;,&lt;p0&gt;X&lt;p1&gt;…" into number, template
        /// and parameters. P(i) returns parameter i in mm, or 0 when it is absent; e.g.
        /// "ADD10C,0.5" in an inch file gives a 12.7 mm circle.
        /// </summary>
        private void DefineAperture(string cmd)
        {
            Match m = Regex.Match(cmd, @"^ADD(\d+)([^,]+)(?:,(.*))?$");
            if (!m.Success) { Warn($"Unreadable aperture '{cmd}'"); return; }
            int number = int.Parse(m.Groups[1].Value);
            string template = m.Groups[2].Value.Trim();
            double[] raw = m.Groups[3].Success && m.Groups[3].Value.Length > 0
                ? m.Groups[3].Value.Split('X').Select(ParseDouble).ToArray() : [];
            double P(int i) => i < raw.Length ? raw[i] * _unit : 0;
            Aperture a = new() { Function = _apAttr.GetValueOrDefault(".AperFunction") };
            switch (template)
            {
                case "C":
                    a.Diameter = a.W = a.H = P(0);
                    // A zero diameter leaves the shape empty, so flashing it adds nothing.
                    a.Shape = a.Diameter > 0 ? [PcbGeometry.Circle(0, 0, a.Diameter / 2, Segments(a.Diameter / 2))] : [];
                    a.Shape = WithHole(a.Shape, P(1));
                    break;
                case "R":
                    // Rect makes draws sweep this rectangle in FlushDraw rather than stroke a
                    // circle.
                    a.W = P(0); a.H = P(1); a.Rect = true;
                    a.Shape = WithHole([PcbGeometry.Rect(0, 0, a.W, a.H, 0)], P(2));
                    break;
                case "O":
                    a.W = P(0); a.H = P(1);
                    a.Shape = WithHole(Obround(a.W, a.H), P(2));
                    break;
                case "P":
                    // The polygon's rotation and vertex count are taken unscaled; only its
                    // diameter and hole are converted to mm.
                    double diameter = P(0), rot = raw.Length > 2 ? raw[2] : 0;
                    // The vertex count is rounded, with at least 3, and 3 when it is missing.
                    int n = Math.Max(3, (int)Math.Round(raw.Length > 1 ? raw[1] : 3));
                    a.W = a.H = diameter;
                    a.Shape = WithHole([RegularPolygon(0, 0, diameter, n, rot)], P(3));
                    break;
                default:
                    // Any other template name is a macro. When it is unknown the aperture is not
                    // defined, so selecting it later gives a second warning.
                    if (!_macros.TryGetValue(template, out List<string>? prims))
                    {
                        Warn($"Aperture D{number} uses the undefined macro '{template}'");
                        return;
                    }
                    // Macro arguments are passed raw; Macro converts only the modifiers that are
                    // lengths.
                    a.Shape = Macro(prims, raw);
                    // Bounds of the macro shape give W and H, used for flash size and for the
                    // narrowest-width draw fallback; an empty shape gives 0×0.
                    var b = a.Shape.Count > 0 ? Clipper.GetBounds(a.Shape) : new RectD();
                    a.W = b.Width; a.H = b.Height;
                    break;
            }
            // Redefining a number replaces the earlier aperture.
            _apertures[number] = a;
        }

        /// <summary>Cuts a standard aperture's round hole out of its shape.</summary>
        private static PathsD WithHole(PathsD shape, double hole)
        {
            // A no-op when there is no hole or the shape is already empty.
            if (hole > 0 && shape.Count > 0)
                return PcbGeometry.Difference(shape, [PcbGeometry.Circle(0, 0, hole / 2)]);
            return shape;
        }

        /// <summary>
        /// An obround with equal sides is a circle; otherwise it is a segment of length |w−h| along
        /// the longer axis, stroked with the shorter side as width. E.g. 3×1 strokes x from −1 to 1
        /// at width 1.
        /// </summary>
        private static PathsD Obround(double w, double h)
        {
            if (w <= 0 || h <= 0) return [];
            if (Math.Abs(w - h) < 1e-9) return [PcbGeometry.Circle(0, 0, w / 2, Segments(w / 2))];
            double straight = Math.Abs(w - h) / 2;
            return w > h
                ? PcbGeometry.Stroke([new PointD(-straight, 0), new PointD(straight, 0)], h, true)
                : PcbGeometry.Stroke([new PointD(0, -straight), new PointD(0, straight)], w, true);
        }

        /// <summary>
        /// Vertices lie on a circle of half the diameter, starting at rotDeg and stepping 360/n
        /// degrees counter-clockwise; e.g. n = 4 at 0° gives (r,0), (0,r), (−r,0), (0,−r).
        /// </summary>
        private static PathD RegularPolygon(double cx, double cy, double diameter, int n, double rotDeg)
        {
            PathD p = new(n);
            for (int i = 0; i < n; i++)
            {
                double a = (rotDeg + 360.0 * i / n) * Math.PI / 180.0;
                p.Add(new PointD(cx + diameter / 2 * Math.Cos(a), cy + diameter / 2 * Math.Sin(a)));
            }
            return p;
        }

        // chord error within the arc tolerance
        private static int Segments(double r) =>
            r <= ArcTolerance ? 8 : Math.Clamp((int)Math.Ceiling(Math.PI / Math.Acos(1 - ArcTolerance / r)), 16, 180);

        // aperture macros
        private PathsD Macro(List<string> body, double[] args)
        {
            Dictionary<int, double> vars = [];                                 // $1, $2 , references its arguments
            // Call arguments become $1, $2, … in order.
            for (int i = 0; i < args.Length; i++) vars[i + 1] = args[i];
            PathsD shape = [];

            foreach (string raw in body)
            {
                if (raw[0] == '0' && (raw.Length == 1 || !char.IsDigit(raw[1]))) continue;   // comment (0 ...)

                // A "$n=expr" statement sets a variable, evaluated at once against the values
                // current at that point.
                Match assign = Regex.Match(raw, @"^\$(\d+)\s*=(.+)$");
                if (assign.Success) { vars[int.Parse(assign.Groups[1].Value)] = Eval(assign.Groups[2].Value, vars); continue; }

                // Every other statement is "code,modifier,…"; a non-numeric code is warned about
                // and skipped.
                string[] f = raw.Split(',');
                if (!int.TryParse(f[0].Trim(), out int code)) { Warn($"Unreadable macro statement '{raw}'"); continue; }

                // expressions are resolved as the primitive is read: a variable may be reassigned
                // between two primitives and the one before must keep its value
                double[] a = f.Skip(1).Select(s => Eval(s, vars)).ToArray();
                // M(k) is modifier k converted to mm, for lengths and positions; AM(k) stays
                // unscaled for exposure, counts and angles.
                double M(int k) => AM(k, a) * _unit;
                PathsD prim;
                bool union;                         // the primitive is added rather than cut out
                switch (code)
                {
                    case 1:                                                    // circle: exposure, diameter, centre, angle
                    {
                        prim = M(1) <= 0 ? [] : [PcbGeometry.Circle(M(2), M(3), M(1) / 2, Segments(M(1) / 2))];
                        // Rotate turns primitives about the macro origin, not about their own
                        // centres.
                        prim = Rotate(prim, AM(4, a));
                        // Exposure 0 cuts the primitive from what the earlier primitives built;
                        // any other value adds it.
                        union = AM(0, a) != 0;
                        break;
                    }
                    case 2: case 20:                                           // vector line: exposure, width, start, end, angle
                        prim = Rotate(LineRect(new PointD(M(2), M(3)), new PointD(M(4), M(5)), M(1)), AM(6, a));
                        union = AM(0, a) != 0;
                        break;
                    case 21:                                                   // centred rectangle
                        prim = Rotate([PcbGeometry.Rect(M(3), M(4), M(1), M(2), 0)], AM(5, a));
                        union = AM(0, a) != 0;
                        break;
                    case 22:                                                   // lower-left rectangle
                        // Modifiers give the lower-left corner; half the size is added to reach
                        // the centre Rect expects.
                        prim = Rotate([PcbGeometry.Rect(M(3) + M(1) / 2, M(4) + M(2) / 2, M(1), M(2), 0)], AM(5, a));
                        union = AM(0, a) != 0;
                        break;
                    case 4:                                                    // outline
                    {
                        // Modifier 1 counts the vertices after the start point, so pts+1 points
                        // are read and the rotation follows the last coordinate. E.g.
                        // "4,1,3,0,0,1,0,1,1,0,0,30" reads (0,0), (1,0), (1,1), (0,0), drops the
                        // repeated end to leave a triangle, and rotates it 30° from a[10].
                        int pts = (int)Math.Round(AM(1, a));
                        PathD o = new();
                        for (int i = 0; i <= pts; i++) o.Add(new PointD(M(2 + 2 * i), M(3 + 2 * i)));
                        if (o.Count > 1 && Math.Abs(o[0].x - o[^1].x) < 1e-9 && Math.Abs(o[0].y - o[^1].y) < 1e-9) o.RemoveAt(o.Count - 1);
                        prim = o.Count < 3 ? [] : [PcbGeometry.Positive(o)];
                        prim = Rotate(prim, AM(2 + 2 * (pts + 1), a));
                        union = AM(0, a) != 0;
                        break;
                    }
                    case 5:                                                    // regular polygon
                        // Modifiers: vertex count, centre x and y, diameter, rotation.
                        prim = Rotate([RegularPolygon(M(2), M(3), M(4), Math.Max(3, (int)Math.Round(AM(1, a))), 0)], AM(5, a));
                        union = AM(0, a) != 0;
                        break;
                    case 6:                                                    // moire: always added
                        prim = Rotate(Moire(M(0), M(1), M(2), M(3), M(4), (int)Math.Round(AM(5, a)), M(6), M(7)), AM(8, a));
                        union = true;
                        break;
                    case 7:                                                    // thermal: always added
                        prim = Rotate(Thermal(M(0), M(1), M(2), M(3), M(4)), AM(5, a));
                        union = true;
                        break;
                    default:
                        Warn($"Macro primitive {code} is not supported"); continue;
                }
                // An empty primitive would neither add nor cut anything.
                if (prim.Count == 0) continue;

                // Shapes combine one primitive at a time in statement order, so a clear primitive
                // only removes what earlier primitives added.
                shape = union ? PcbGeometry.Union([.. shape, .. prim]) : PcbGeometry.Difference(shape, prim);
            }
            return shape;
        }

        /// <summary>A macro primitive's k-th modifier, 0 when it is missing.</summary>
        private static double AM(int k, double[] args) => k < args.Length ? args[k] : 0;

        /// <summary>
        /// The endpoints are offset sideways by half the width; e.g. (0,0)→(2,0) at width 1 gives
        /// corners (0,0.5), (2,0.5), (2,−0.5), (0,−0.5). A zero-length segment or zero width gives
        /// nothing.
        /// </summary>
        private static PathsD LineRect(PointD a, PointD b, double width)
        {
            double dx = b.x - a.x, dy = b.y - a.y, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-12 || width <= 0) return [];
            double ox = -dy / len * width / 2, oy = dx / len * width / 2;
            return [PcbGeometry.Positive([new PointD(a.x + ox, a.y + oy), new PointD(b.x + ox, b.y + oy),
                                          new PointD(b.x - ox, b.y - oy), new PointD(a.x - ox, a.y - oy)])];
        }

        /// <summary>
        /// Ring i has outer radius od/2 − i·(thick+gap) and inner radius thickness lower; the loop
        /// stops when a radius reaches 0, and a ring with no room for a hole becomes a disc. E.g.
        /// od 10, thick 1, gap 1 and 3 rings give 5→4, 3→2 and a disc of radius 1.
        /// </summary>
        private static PathsD Moire(double cx, double cy, double od, double thick, double gap, int rings, double xThick, double xLen)
        {
            PathsD p = [];
            for (int i = 0; i < rings; i++)
            {
                double r = od / 2 - i * (thick + gap), r0 = r - thick;
                if (r <= 0) break;
                p.AddRange(r0 <= 0 ? [PcbGeometry.Circle(cx, cy, r, Segments(r))] :
                    PcbGeometry.Difference([PcbGeometry.Circle(cx, cy, r, Segments(r))], [PcbGeometry.Circle(cx, cy, r0, Segments(r0))]));
            }
            if (xThick > 0 && xLen > 0)
            {
                p.Add(PcbGeometry.Rect(cx, cy, xLen, xThick, 0));
                p.Add(PcbGeometry.Rect(cx, cy, xThick, xLen, 0));
            }
            return PcbGeometry.Union(p);
        }

        /// <summary>
        /// The ring, or a full disc when id ≤ 0, is cut by two crossing bars gap wide and 1.1·od
        /// long, so the bars cross it completely.
        /// </summary>
        private static PathsD Thermal(double cx, double cy, double od, double id, double gap)
        {
            if (od <= 0) return [];
            PathsD ring = id > 0
                ? PcbGeometry.Difference([PcbGeometry.Circle(cx, cy, od / 2, Segments(od / 2))],
                                         [PcbGeometry.Circle(cx, cy, id / 2, Segments(id / 2))])
                : [PcbGeometry.Circle(cx, cy, od / 2, Segments(od / 2))];
            if (gap <= 0) return ring;
            return PcbGeometry.Difference(ring,
                [PcbGeometry.Rect(cx, cy, od * 1.1, gap, 0), PcbGeometry.Rect(cx, cy, gap, od * 1.1, 0)]);
        }

        /// <summary>
        /// Counter-clockwise degrees about the origin; a near-zero angle returns the same instance.
        /// </summary>
        private static PathsD Rotate(PathsD paths, double deg)
        {
            if (Math.Abs(deg) < 1e-12) return paths;
            double a = deg * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
            return new PathsD(paths.Select(p => new PathD(p.Select(q => new PointD(q.x * c - q.y * s, q.x * s + q.y * c)))));
        }

        /// <summary>+ - * / X x parentheses $n and numbers; precedence as in Gerber and in C.</summary>
        private static double Eval(string text, Dictionary<int, double> vars)
        {
            // Recursive descent after removing spaces. Expr handles + and −, Term handles / and x
            // or X as multiply, and Factor handles unary signs, parentheses (a missing ')' is
            // tolerated), $n (0 when unset) and numbers. E.g. "$1x2+1" with $1 = 0.5 gives 2.
            string s = text.Replace(" ", "");
            int i = 0;
            double Expr() { double v = Term(); while (i < s.Length && (s[i] == '+' || s[i] == '-')) v = s[i++] == '+' ? v + Term() : v - Term(); return v; }
            double Term() { double v = Factor(); while (i < s.Length && (s[i] == '/' || s[i] == 'X' || s[i] == 'x')) v = s[i++] == '/' ? v / Factor() : v * Factor(); return v; }
            double Factor()
            {
                if (i >= s.Length) return 0;
                if (s[i] == '-') { i++; return -Factor(); }
                if (s[i] == '+') { i++; return Factor(); }
                if (s[i] == '(') { i++; double v = Expr(); if (i < s.Length && s[i] == ')') i++; return v; }
                if (s[i] == '$') { i++; int start = i; while (i < s.Length && char.IsDigit(s[i])) i++; return vars.GetValueOrDefault(int.Parse(s[start..i])); }
                int from = i;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                // This exception is not caught on its way up, so it ends Read.
                if (from == i) throw new InvalidDataException($"Unreadable macro expression '{text}'");
                return double.Parse(s[from..i], CultureInfo.InvariantCulture);
            }
            return Expr();
        }

        // data blocks
        private void Word(string w)
        {
            // Each data word is a run of letter-plus-number pairs. G codes and aperture selections
            // take effect as they are read, before the word's operation runs.
            if (w.Length == 0 || w.StartsWith("G04") || w.StartsWith("G4 ") || w == "G4") return;   // comment
            double? x = null, y = null, ii = null, jj = null;
            int? op = null;
            int p = 0;
            while (p < w.Length)
            {
                char letter = w[p++];
                int start = p;
                while (p < w.Length && (char.IsDigit(w[p]) || w[p] is '+' or '-' or '.')) p++;
                string code = w[start..p];
                // A letter without a number ends processing of the word.
                if (code.Length == 0) return;
                switch (letter)
                {
                    case 'G':
                        G(int.Parse(code, CultureInfo.InvariantCulture));
                        break;
                    case 'D':
                        int dv = int.Parse(code, CultureInfo.InvariantCulture);
                        // D10 and above select an aperture; lower values are the operation (1
                        // plot, 2 move, 3 flash).
                        if (dv >= 10) Select(dv); else op = dv;
                        break;
                    case 'X': x = Coord(code, _xInt, _xDec); break;
                    case 'Y': y = Coord(code, _yInt, _yDec); break;
                    case 'I': ii = Coord(code, _xInt, _xDec); break;
                    case 'J': jj = Coord(code, _yInt, _yDec); break;
                    case 'M':
                        if (code is "02" or "2" or "00" or "0") _ended = true;
                        break;
                    case 'E': case 'F': case 'H': case 'K': case 'L':
                        return;                                                    // rest of the block ignored
                    case 'N': break;                                               // sequence number
                    default: return;
                }
            }
            if (op is null && (x is not null || y is not null)) op = _lastOp;      // bare coordinates
            // A word with neither an operation nor coordinates, such as a bare G or an aperture
            // selection, changes nothing else.
            if (op is null) return;
            _lastOp = op.Value;
            // Incremental coordinates add to the current point; absolute ones keep the current
            // value for an omitted axis, so "X10D01" from (5,5) plots to (10,5).
            PointD to = _incremental
                ? new PointD(_pos.x + (x ?? 0), _pos.y + (y ?? 0))
                : new PointD(x ?? _pos.x, y ?? _pos.y);

            switch (op.Value)
            {
                case 1:                                                            // plot
                    var pts = _interp == 1 ? new List<PointD> { _pos, to } : ArcPoints(_pos, to, ii ?? 0, jj ?? 0, _interp == 3);
                    // Inside a region the contour starts at the current point and collects the
                    // plotted points; outside, they go to the buffered draw.
                    if (_region) { _contour ??= [_pos]; _contour.AddRange(pts.Skip(1)); }
                    else Draw(pts);
                    break;
                case 2:                                                            // move
                    // D02 ends the current contour or the current draw.
                    if (_region) CloseContour(); else FlushDraw();
                    break;
                case 3:                                                            // flash
                    if (_region) Warn("Flash inside a region is not allowed: ignored"); else Flash(to);
                    break;
            }
            // The current point moves for every operation, flashes included.
            _pos = to;
        }

        private void G(int g)
        {
            switch (g)
            {
                case 1: case 10: case 11: case 12: _interp = 1; break;             // linear: bare and deprecated notations
                case 2: _interp = 2; break;
                case 3: _interp = 3; break;
                // Draws made before G36 are flushed so they stay out of the region, and the
                // contour starts fresh.
                case 36: FlushDraw(); _region = true; _contour = null; break;
                case 37: CloseRegion(); break;
                case 74: _multiQuadrant = false; break;
                case 75: _multiQuadrant = true; break;
                // Legacy unit codes set the same value as MO.
                case 70: _unit = 25.4; break;                                      // inch (legacy)
                case 71: _unit = 1; break;                                         // mm
                case 90: _incremental = false; break;
                case 91: _incremental = true; break;
            }
        }

        private void Select(int d)
        {
            // The pending draw is flushed so it keeps the aperture it was made with.
            FlushDraw();
            // When the lookup fails, _ap becomes null, so later draws and flashes are warned about
            // and ignored.
            if (!_apertures.TryGetValue(d, out _ap))
                Warn($"Aperture D{d} is used but not defined");
        }

        /// <summary>Fixed or floating point: a literal decimal point wins over the declared count of
        /// decimals. Trailing omission (the "T" format class) restores the missing zeros: "X1" in
        /// format 23 is 10.</summary>
        private double Coord(string num, int intDigits, int decDigits)
        {
            // A number with a literal decimal point is read as written and the declared digit
            // counts are not used.
            if (num.Contains('.')) return ParseDouble(num) * _unit;
            bool neg = num.StartsWith('-');
            string digits = num.TrimStart('+', '-');
            // Leading omission needs no padding: "15000" in format 2.4 is 1.5. Trailing omission
            // pads to the full digit count first.
            if (_trailingOmitted) digits = digits.PadRight(intDigits + decDigits, '0');
            double v = long.Parse(digits, CultureInfo.InvariantCulture) / Math.Pow(10, decDigits);
            return (neg ? -v : v) * _unit;
        }

        /// <summary>
        /// Invariant culture, so '.' is the decimal separator whatever the system locale.
        /// </summary>
        private static double ParseDouble(string s) => double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>Points of an arc from <paramref name="a"/> to <paramref name="b"/>, both inclusive.
        /// Single-quadrant arcs span at most a quarter circle.</summary>
        private List<PointD> ArcPoints(PointD a, PointD b, double i, double j, bool ccw)
        {
            PointD c;
            double sweep;
            // Multi-quadrant arcs take the centre at start + (I,J); equal end points mean a full
            // circle.
            if (_multiQuadrant)
            {
                c = new PointD(a.x + i, a.y + j);
                sweep = Math.Abs(a.x - b.x) < 1e-9 && Math.Abs(a.y - b.y) < 1e-9 ? 2 * Math.PI : Arc(c);
            }
            else
            {
                if (Math.Abs(a.x - b.x) < 1e-9 && Math.Abs(a.y - b.y) < 1e-9) return [a, b];
                // four candidate centres: those giving at most a quarter turn (else the first one),
                // then the one closest to equidistant from both ends
                var candidates = new[] { (i, j), (-i, j), (i, -j), (-i, -j) }.Select(o => new PointD(a.x + o.Item1, a.y + o.Item2)).ToList();
                c = candidates.Where(q => Arc(q) <= Math.PI / 2 + 1e-6).DefaultIfEmpty(candidates[0])
                              .OrderBy(q => Math.Abs(Math.Sqrt((a.x - q.x) * (a.x - q.x) + (a.y - q.y) * (a.y - q.y)) -
                                                    Math.Sqrt((b.x - q.x) * (b.x - q.x) + (b.y - q.y) * (b.y - q.y)))).First();
                sweep = Arc(c);
            }
            // The radius is measured from the start point; b is appended as commanded even if it
            // lies at a different distance from the centre.
            double r = Math.Sqrt((a.x - c.x) * (a.x - c.x) + (a.y - c.y) * (a.y - c.y));
            if (r < 1e-9) return [a, b];
            // Angular step whose chord stays within ArcTolerance, at most 10°. E.g. r = 10 mm
            // gives 2·acos(0.9995) ≈ 0.0632 rad, so a quarter circle takes 25 segments; radii at
            // or below the tolerance use 45°.
            double step = r <= ArcTolerance ? Math.PI / 4 : Math.Min(Math.PI / 18, 2 * Math.Acos(1 - ArcTolerance / r));
            // At least one segment and at most 720.
            int n = Math.Clamp((int)Math.Ceiling(sweep / step), 1, 720);
            double a0 = Math.Atan2(a.y - c.y, a.x - c.x), dir = ccw ? sweep : -sweep;
            var pts = new List<PointD> { a };
            for (int k = 1; k < n; k++)
            {
                double t = a0 + dir * k / n;
                pts.Add(new PointD(c.x + r * Math.Cos(t), c.y + r * Math.Sin(t)));
            }
            pts.Add(b);
            return pts;

            // Sweep from a to b about q in the plotted direction, in [0, 2π).
            double Arc(PointD q)                                 // from a to b, in the plotted direction
            {
                double fa = Math.Atan2(a.y - q.y, a.x - q.x), fb = Math.Atan2(b.y - q.y, b.x - q.x);
                return Norm(ccw ? fb - fa : fa - fb);
            }
        }

        /// <summary>
        /// Maps any angle into [0, 2π); e.g. −π/2 becomes 3π/2.
        /// </summary>
        private static double Norm(double t) => ((t % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI);

        // current plated draw
        private void Draw(List<PointD> pts)
        {
            // successive blocks start where the previous one ended: the same tool, same joint,
            // but two separate regions would come out as two separate tracks
            if (_poly is not null && ReferenceEquals(_polyAp, _ap) && Near(_poly[^1], pts[0]))
            {
                // The new segment shares the same aperture object and starts at the buffered end,
                // so it extends the same polyline.
                _poly.AddRange(pts.Skip(1));
                return;
            }
            // Otherwise the previous draw is emitted and a new one starts from these points.
            FlushDraw();
            _poly = [.. pts];
            _polyAp = _ap;
        }

        private static bool Near(PointD a, PointD b) => Math.Abs(a.x - b.x) < 1e-9 && Math.Abs(a.y - b.y) < 1e-9;

        private void FlushDraw()
        {
            // _poly is cleared before any output, so a second flush emits nothing.
            if (_poly is null) return;
            var pts = _poly;
            var ap = _polyAp;
            _poly = null;

            // In line mode the width is the diameter, or else the smaller side, times the scale;
            // with no aperture it is 0. Lines and LineWidths are appended together.
            if (!image) { _img.Lines.Add(pts); _img.LineWidths.Add(ap is null ? 0 : (ap.Diameter > 0 ? ap.Diameter * _scale : Math.Min(ap.W, ap.H) * _scale)); return; }
            if (ap is null) { Warn("Draw without an aperture: ignored"); return; }
            if (ap.Block is not null) { Warn("Draw with an aperture block: ignored"); return; }

            double s = _scale;
            // Round apertures stroke the whole polyline in one call, so the joints come out
            // continuous.
            if (ap.Diameter > 0) { AddObject(_dark, PcbGeometry.Stroke(pts, ap.Diameter * s, true)); return; }
            if (ap.Rect)
            {
                PathsD swept = [];
                // A rectangle is swept one straight step at a time; the separate hulls merge later
                // in Resolve.
                for (int i = 0; i + 1 < pts.Count; i++) swept.Add(SweptRect(pts[i], pts[i + 1], ap.W * s, ap.H * s));
                AddObject(_dark, swept); return;
            }
            if (Math.Min(ap.W, ap.H) > 0)                          // other apertures: narrowest width
            {
                Warn("Draws with a non-round, non-rectangular aperture are taken as round (narrowest width)");
                AddObject(_dark, PcbGeometry.Stroke(pts, Math.Min(ap.W, ap.H) * s, true));
            }
        }

        /// <summary>The area a rectangle sweeps along one straight step: the convex hull of its corners
        /// at both ends.</summary>
        private static PathD SweptRect(PointD a, PointD b, double w, double h)
        {
            // The eight corners of the rectangle placed at both ends of the step; their hull is
            // the swept area.
            List<PointD> corners = new(8);
            foreach (var p in new[] { a, b })
                foreach (var (dx, dy) in new[] { (-w / 2, -h / 2), (w / 2, -h / 2), (w / 2, h / 2), (-w / 2, h / 2) })
                    corners.Add(new PointD(p.x + dx, p.y + dy));
            return ConvexHull(corners);
        }

        /// <summary>
        /// Monotone chain: points sorted by x, then y, build the lower hull, then the reversed list
        /// builds the upper hull. Collinear points are dropped (Cross ≤ 0), and the last point of
        /// each pass is removed because it starts the other. E.g. a 2×1 rectangle swept from (0,0)
        /// to (3,0) gives (−1,−0.5), (4,−0.5), (4,0.5), (−1,0.5).
        /// </summary>
        private static PathD ConvexHull(List<PointD> pts)
        {
            List<PointD> sorted = [.. pts.OrderBy(q => q.x).ThenBy(q => q.y)];
            static double Cross(PointD o, PointD q, PointD r) => (q.x - o.x) * (r.y - o.y) - (q.y - o.y) * (r.x - o.x);
            List<PointD> hull = [];
            for (int pass = 0; pass < 2; pass++)                   // lower hull, then upper hull
            {
                int from = hull.Count;
                foreach (PointD q in sorted)
                {
                    while (hull.Count >= from + 2 && Cross(hull[^2], hull[^1], q) <= 0) hull.RemoveAt(hull.Count - 1);
                    hull.Add(q);
                }
                hull.RemoveAt(hull.Count - 1);
                sorted.Reverse();
            }
            return new PathD(hull);
        }

        private void Flash(PointD at)
        {
            if (_ap is null) { Warn("Flash without an aperture: ignored"); return; }
            string? refDes = null, pin = null, pinName = null;
            // The .P value reads as reference designator, pin and optional pin name; an empty pin
            // name counts as none.
            if (_objAttr.TryGetValue(".P", out string? p))
            {
                string[] f = p.Split(',');
                refDes = f[0].Trim();
                pin = f.Length > 1 ? f[1].Trim() : null;
                pinName = f.Length > 2 && f[2].Trim().Length > 0 ? f[2].Trim() : null;
            }
            // A block aperture records no flash of its own: its inner flashes are transformed and
            // moved to the flash point.
            if (_ap.BlockFlashes is { } inner)
                foreach (var f in inner) _img.Flashes.Add(f with { At = Clipper.TranslatePaths(Transform([[f.At]]), at.x, at.y)[0][0] });
            else _img.Flashes.Add(new GerberFlash(at,
                Math.Max(_ap.Diameter, Math.Max(_ap.W, _ap.H)) * _scale,
                _ap.Diameter > 0, _objAttr.GetValueOrDefault(".N") is { Length: > 0 } n ? n : null, refDes, pin, pinName, _ap.Function));
            // In line mode flashes are listed but add no geometry.
            if (!image) return;

            if (_ap.Block is not null)
            {
                // Block objects drawn dark take the current polarity and those drawn clear the
                // opposite one, so a block flashed under LPC comes out inverted.
                foreach (var (dark, paths) in _ap.Block) AddObject(dark ? _dark : !_dark, Clipper.TranslatePaths(Transform(paths), at.x, at.y));
            }
            else AddObject(_dark, Clipper.TranslatePaths(Transform(_ap.Shape), at.x, at.y));
        }

        private PathsD Transform(PathsD paths)
        {
            // With no mirror, rotation or scaling the same instance is returned.
            if (_mirror == "N" && _rotate == 0 && _scale == 1) return paths;
            // The mirror is applied first, then rotation and scale together about the flash
            // origin.
            double mx = _mirror.Contains('X') ? -1 : 1, my = _mirror.Contains('Y') ? -1 : 1;
            double a = _rotate * Math.PI / 180, c = Math.Cos(a) * _scale, s = Math.Sin(a) * _scale;
            PathsD outPaths = new(paths.Select(path => new PathD(path.Select(q =>
            {
                double x = q.x * mx, y = q.y * my;
                return new PointD(x * c - y * s, x * s + y * c);
            }))));
            return mx * my < 0                                     // a mirror reverses the ring direction
                ? new PathsD(outPaths.Select(p => { PathD r = new(p); r.Reverse(); return r; }))
                : outPaths;
        }

        // regions (G36 ... G37)
        private void CloseContour()
        {
            // A contour with fewer than three points is dropped.
            if (_contour is { Count: >= 3 })
            {
                PathD ring = new(_contour);
                if (Near(ring[0], ring[^1])) ring.RemoveAt(ring.Count - 1);     // open: the ring closes itself
                if (ring.Count >= 3) _contours.Add(ring);
                // Line mode records the contour as a zero-width line with its point list
                // unchanged.
                if (!image) { _img.Lines.Add(_contour); _img.LineWidths.Add(0); }
            }
            _contour = null;
        }

        private void CloseRegion()
        {
            CloseContour();                                        // G37 may close the final contour without G02
            // Each ring becomes its own object with the polarity current at G37.
            foreach (var ring in _contours) AddObject(_dark, [PcbGeometry.Positive(ring)]);
            _contours.Clear();
            // Word stops routing plots to the contour once _region is false.
            _region = false;
        }

        private void AddObject(bool dark, PathsD paths)
        {
            // Empty geometry is not stored, so Resolve never gets empty groups.
            if (paths.Count > 0) _objects.Add((dark, paths));
        }

        /// <summary>Later dark objects add, later clear objects cut — in plotted order: the file's union.
        /// Consecutive objects of one polarity are merged in one operation.</summary>
        private static PathsD Resolve(List<(bool Dark, PathsD Paths)> objects)
        {
            // E.g. dark A, dark B, clear C, dark D gives (A ∪ B) − C, then ∪ D.
            PathsD drawn = [];
            int i = 0;
            while (i < objects.Count)
            {
                bool dark = objects[i].Dark;
                PathsD group = [];
                while (i < objects.Count && objects[i].Dark == dark) group.AddRange(objects[i++].Paths);
                drawn = dark ? PcbGeometry.Union([.. drawn, .. group])
                             : drawn.Count == 0 ? drawn : PcbGeometry.Difference(drawn, PcbGeometry.Union(group));
            }
            return drawn;
        }
    }
}
