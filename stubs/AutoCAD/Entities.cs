// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): the entity types (with
// attributes and images), their extents, curve parameters and block transforms, written from the
// plug-ins' calls. Not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RtException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1, LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9,
        LineWeight013 = 13, LineWeight015 = 15, LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30,
        LineWeight035 = 35, LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70,
        LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120, LineWeight140 = 140,
        LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211
    }

    public enum SegmentType { Line, Arc, Coincident, Point, Empty }
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }
    public enum HatchPatternType { PreDefined }
    [Flags] public enum HatchLoopTypes { Outermost = 1 }

    public abstract class Entity : DBObject
    {
        Database? _home;   // the database named by SetDatabaseDefaults before the entity is added
        public ObjectId LayerId { get; set; }
        public ObjectId LinetypeId { get; set; }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public double LinetypeScale { get; set; } = 1;
        public Transparency Transparency { get; set; }

        Database Home => Db ?? _home ?? HostApplicationServices.WorkingDatabase ?? throw new RtException(ErrorStatus.NotApplicable, "entity has no database");

        static string NameOf(ObjectId id, string def) => id.IsNull ? def : (id.Db!.Find(id.H) as SymbolTableRecord)?.Name ?? def;
        static ObjectId Named(Database db, ObjectId table, string name)
        {
            var id = db.Tbl<SymbolTable>(table).Lookup(name);
            return id.IsNull ? throw new RtException(ErrorStatus.KeyNotFound, "no such record: " + name) : id;
        }

        public string Layer { get => NameOf(LayerId, "0"); set => LayerId = Named(Home, Home.LayerTableId, value); }
        public string Linetype { get => NameOf(LinetypeId, "ByLayer"); set => LinetypeId = Named(Home, Home.LinetypeTableId, value); }
        public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }

        /// <summary>Current layer, ByLayer colour, linetype and lineweight of the database.</summary>
        public void SetDatabaseDefaults(Database db)
        {
            _home = db;
            LayerId = db.Clayer;
            LinetypeId = db.Tbl<SymbolTable>(db.LinetypeTableId).Lookup("ByLayer");
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            LineWeight = LineWeight.ByLayer;
            LinetypeScale = 1;
            Defaults(db);
        }

        /// <summary>The database's further settings for this kind (the text style for text).</summary>
        internal virtual void Defaults(Database db) { }

        /// <summary>The world box of the geometry, or null for an entity that has none.</summary>
        internal abstract Extents3d? Box();
        /// <summary>
        /// An entity with no geometry throws InvalidInput here, while AutoCAD reports
        /// eInvalidExtents for it.
        /// </summary>
        public Extents3d GeometricExtents => Box() ?? throw new RtException(ErrorStatus.InvalidInput, "entity has no extents");
        public Extents3d? Bounds => Box();

        internal override IEnumerable<ObjectId> Refs() { yield return LayerId; yield return LinetypeId; }

        internal override void Io(DwgText.Rec r)
        {
            LayerId = r.Ref("layer", DwgText.Kind.Layer, LayerId, "0", v => LayerId = v);
            LinetypeId = r.Ref("ltype", DwgText.Kind.Linetype, LinetypeId, "ByLayer", v => LinetypeId = v);
            Color = r.Color("color", Color, 256);
            LineWeight = (LineWeight)r.I("lw", (int)LineWeight, (int)LineWeight.ByLayer);
            LinetypeScale = r.D("ltscale", LinetypeScale, 1);
            var a = r.I("alpha", Transparency.IsByLayer ? -1 : Transparency.Alpha, -1);
            Transparency = a < 0 ? default : new Transparency((byte)a);
        }

        internal static Extents3d BoxOf(params Point3d[] pts)
        {
            var e = new Extents3d(pts[0], pts[0]);
            foreach (var p in pts) e.AddPoint(p);
            return e;
        }

        /// <summary>The box of c + u·cos t + v·sin t for t from a to b: the ends and the
        /// parameters where x, y or z turn.</summary>
        internal static Extents3d ArcBox(Point3d c, Vector3d u, Vector3d v, double a, double b)
        {
            var ts = new List<double> { a, b };
            foreach (var (p, q) in new[] { (u.X, v.X), (u.Y, v.Y), (u.Z, v.Z) })
                for (double t0 = Math.Atan2(q, p), k = -4; k <= 4; k++)
                {
                    double t = t0 + k * Math.PI;
                    if (t > a && t < b) ts.Add(t);
                }
            return BoxOf(ts.Select(t => c + u * Math.Cos(t) + v * Math.Sin(t)).ToArray());
        }
    }

    public abstract class Curve : Entity
    {
        public virtual bool Closed { get => false; set { } }
        public virtual double StartParam => 0;
        public abstract double EndParam { get; }
        public abstract Point3d GetPointAtParameter(double t);
        public virtual Point3d StartPoint { get => GetPointAtParameter(StartParam); set => throw new RtException(ErrorStatus.NotApplicable, "cannot move the start of a " + GetType().Name); }
        public virtual Point3d EndPoint { get => GetPointAtParameter(EndParam); set => throw new RtException(ErrorStatus.NotApplicable, "cannot move the end of a " + GetType().Name); }

        /// <summary>Arc length from the start; curves without a closed form sum 256 chords.</summary>
        public virtual double GetDistanceAtParameter(double t)
        {
            Check(t);
            double d = 0; var p = GetPointAtParameter(StartParam);
            // AutoCAD returns the exact arc length. Here, a curve without its own override, such
            // as Spline or Ellipse, sums 256 chords, which comes out slightly short on curved
            // stretches.
            for (int i = 1; i <= 256; i++) { var q = GetPointAtParameter(StartParam + (t - StartParam) * i / 256); d += p.DistanceTo(q); p = q; }
            return d;
        }

        /// <summary>Two axes across the normal: for a normal near Z, X and Y.</summary>
        static (Vector3d U, Vector3d V) Axes(Vector3d normal)
        {
            var n = normal.GetNormal();
            var u = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n)).GetNormal();
            return (u, n.CrossProduct(u));
        }
        internal static Point3d Round(Point3d c, Vector3d normal, double r, double t) { var (u, v) = Axes(normal); return c + u * (r * Math.Cos(t)) + v * (r * Math.Sin(t)); }
        internal static Extents3d RoundBox(Point3d c, Vector3d normal, double r, double a, double b) { var (u, v) = Axes(normal); return ArcBox(c, u * r, v * r, a, b); }

        protected void Check(double t)
        {
            if (t < StartParam - 1e-9 || t > EndParam + 1e-9) throw new RtException(ErrorStatus.InvalidInput, "parameter out of range");
        }

        internal override Extents3d? Box() => BoxOf(Enumerable.Range(0, 257).Select(i => GetPointAtParameter(StartParam + (EndParam - StartParam) * i / 256)).ToArray());
    }

    public sealed class Line : Curve
    {
        Point3d _s, _e;
        public Line() { }
        public Line(Point3d start, Point3d end) { _s = start; _e = end; }
        public override Point3d StartPoint { get => _s; set => _s = value; }
        public override Point3d EndPoint { get => _e; set => _e = value; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public double Length => _s.DistanceTo(_e);
        public override double EndParam => Length;
        public override Point3d GetPointAtParameter(double t) { Check(t); return Length == 0 ? _s : _s + (_e - _s) * (t / Length); }
        public override double GetDistanceAtParameter(double t) { Check(t); return t; }
        internal override Extents3d? Box() => BoxOf(_s, _e);

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            _s = r.P("from", _s); _e = r.P("to", _e);
            Normal = r.V("normal", Normal, Vector3d.ZAxis); Thickness = r.D("thickness", Thickness);
        }
    }

    public sealed class Circle : Curve
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public override bool Closed => true;
        public override double EndParam => 2 * Math.PI;
        public override Point3d GetPointAtParameter(double t) { Check(t); return Round(Center, Normal, Radius, t); }
        public override double GetDistanceAtParameter(double t) { Check(t); return Radius * t; }
        internal override Extents3d? Box() => RoundBox(Center, Normal, Radius, 0, EndParam);

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            Center = r.P("center", Center); Radius = r.D("r", Radius); Normal = r.V("normal", Normal, Vector3d.ZAxis);
        }
    }

    public sealed class Arc : Curve
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public override double StartParam => StartAngle;
        public override double EndParam => EndAngle > StartAngle ? EndAngle : EndAngle + 2 * Math.PI;
        public override Point3d GetPointAtParameter(double t) { Check(t); return Round(Center, Normal, Radius, t); }
        public override double GetDistanceAtParameter(double t) { Check(t); return Radius * (t - StartParam); }
        internal override Extents3d? Box() => RoundBox(Center, Normal, Radius, StartParam, EndParam);

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            Center = r.P("center", Center); Radius = r.D("r", Radius); Normal = r.V("normal", Normal, Vector3d.ZAxis);
            StartAngle = r.D("start", StartAngle); EndAngle = r.D("end", EndAngle);
        }
    }

    public sealed class Ellipse : Curve
    {
        public Point3d Center { get; set; }
        public Vector3d MajorAxis { get; set; } = Vector3d.XAxis;
        public double RadiusRatio { get; set; } = 1;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double StartAngle { get; set; }
        public double EndAngle { get; set; } = 2 * Math.PI;
        public Vector3d MinorAxis => Normal.GetNormal().CrossProduct(MajorAxis) * RadiusRatio;
        public override bool Closed => Math.Abs(EndParam - StartParam - 2 * Math.PI) < 1e-9;
        /// <summary>
        /// The parameter here is the angle itself. In AutoCAD, an ellipse's StartParam and EndParam
        /// are eccentric-anomaly values that differ from StartAngle and EndAngle whenever
        /// RadiusRatio is not 1.
        /// </summary>
        public override double StartParam => StartAngle;
        public override double EndParam => EndAngle > StartAngle ? EndAngle : EndAngle + 2 * Math.PI;
        public override Point3d GetPointAtParameter(double t) { Check(t); return Center + MajorAxis * Math.Cos(t) + MinorAxis * Math.Sin(t); }
        internal override Extents3d? Box() => ArcBox(Center, MajorAxis, MinorAxis, StartParam, EndParam);

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            Center = r.P("center", Center); MajorAxis = r.V("major", MajorAxis, Vector3d.XAxis); RadiusRatio = r.D("ratio", RadiusRatio, 1);
            Normal = r.V("normal", Normal, Vector3d.ZAxis); StartAngle = r.D("start", StartAngle); EndAngle = r.D("end", EndAngle, 2 * Math.PI);
        }
    }

    /// <summary>A clamped uniform B-spline over its control points, parameter 0 to 1.</summary>
    public sealed class Spline : Curve
    {
        readonly List<Point3d> _ctrl = new(), _fit = new();
        public int Degree { get; private set; } = 3;
        public int NumControlPoints => _ctrl.Count;
        public int NumFitPoints => _fit.Count;
        public Point3d GetControlPointAt(int i) => _ctrl[i];
        public Point3d GetFitPointAt(int i) => _fit[i];
        public override double EndParam => 1;

        public override Point3d GetPointAtParameter(double t)
        {
            Check(t);
            int n = _ctrl.Count, p = Math.Min(Degree, n - 1);
            if (n == 0) throw new RtException(ErrorStatus.InvalidInput, "spline has no control points");
            // The knots are always rebuilt as clamped and uniform on 0 to 1, and weights and fit
            // points play no part. AutoCAD evaluates the spline's own knot vector and weights, and
            // a spline made from fit points passes through them.
            var knots = Enumerable.Range(0, n + p + 1).Select(i => i <= p ? 0.0 : i >= n ? 1.0 : (double)(i - p) / (n - p)).ToArray();
            int k = p;
            while (k < n - 1 && t >= knots[k + 1]) k++;
            var d = Enumerable.Range(0, p + 1).Select(j => _ctrl[j + k - p]).ToArray();
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    double den = knots[j + 1 + k - r] - knots[j + k - p], a = den == 0 ? 0 : (t - knots[j + k - p]) / den;
                    d[j] = d[j - 1] + (d[j] - d[j - 1]) * a;
                }
            return d[p];
        }

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            Degree = r.I("degree", Degree, 3);
            r.Points("ctrl", _ctrl); r.Points("fit", _fit);
        }
    }

    /// <summary>Lightweight polyline: 2D vertices with bulges at an elevation.</summary>
    public sealed class Polyline : Curve
    {
        readonly List<(Point2d P, double Bulge, double W0, double W1)> _v = new();
        public Polyline() { }
        public Polyline(int vertices) { _v.Capacity = vertices; }
        public int NumberOfVertices => _v.Count;
        public override bool Closed { get; set; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public bool Plinegen { get; set; }
        public void AddVertexAt(int i, Point2d p, double bulge, double startWidth, double endWidth) => _v.Insert(i, (p, bulge, startWidth, endWidth));
        public Point2d GetPoint2dAt(int i) => _v[i].P;
        /// <summary>
        /// Normal is ignored, so the point is in world X and Y at Elevation. AutoCAD maps the
        /// vertex out of the polyline's object coordinate system given by its normal.
        /// </summary>
        public Point3d GetPoint3dAt(int i) => new(_v[i].P.X, _v[i].P.Y, Elevation);
        public double GetBulgeAt(int i) => _v[i].Bulge;
        public double ConstantWidth { get => _v.Count > 0 ? _v[0].W0 : 0; set { for (int i = 0; i < _v.Count; i++) _v[i] = (_v[i].P, _v[i].Bulge, value, value); } }

        public SegmentType GetSegmentType(int index)
        {
            if (_v.Count < 2) return _v.Count == 0 ? SegmentType.Empty : SegmentType.Point;
            if (index < 0 || index >= EndParam) throw new RtException(ErrorStatus.InvalidInput, "no segment " + index);
            return _v[index].P.GetDistanceTo(_v[(index + 1) % _v.Count].P) == 0 ? SegmentType.Coincident : _v[index].Bulge != 0 ? SegmentType.Arc : SegmentType.Line;
        }

        public LineSegment2d GetLineSegment2dAt(int index) => GetSegmentType(index) == SegmentType.Line
            ? new LineSegment2d(_v[index].P, _v[(index + 1) % _v.Count].P) : throw new RtException(ErrorStatus.InvalidInput, "segment " + index + " is not straight");
        public override double EndParam => Closed ? _v.Count : _v.Count - 1;

        /// <summary>Segment i as centre, radius and angles when it bulges.</summary>
        (Point3d C, double R, double A0, double Sweep)? ArcOf(int i)
        {
            double b = _v[i].Bulge;
            if (Math.Abs(b) < 1e-12) return null;
            var p = GetPoint3dAt(i); var q = GetPoint3dAt((i + 1) % _v.Count);
            double sweep = 4 * Math.Atan(b), chord = p.DistanceTo(q), r = chord / (2 * Math.Sin(Math.Abs(sweep) / 2));
            // The centre lies on the chord's bisector, left of p→q for a positive bulge.
            var mid = p + (q - p) * 0.5; var left = new Vector3d(-(q.Y - p.Y), q.X - p.X, 0).GetNormal();
            var c = mid + left * ((1 - b * b) / (4 * b) * chord);
            return (c, r, Math.Atan2(p.Y - c.Y, p.X - c.X), sweep);
        }

        public override Point3d GetPointAtParameter(double t)
        {
            Check(t);
            int i = Math.Min((int)Math.Floor(t), (int)EndParam - 1); double f = t - i;
            if (i < 0) return GetPoint3dAt(0);
            var a = ArcOf(i);
            if (a is { } arc)
            {
                double ang = arc.A0 + arc.Sweep * f;
                return new Point3d(arc.C.X + arc.R * Math.Cos(ang), arc.C.Y + arc.R * Math.Sin(ang), Elevation);
            }
            var p = GetPoint3dAt(i); var q = GetPoint3dAt((i + 1) % _v.Count);
            return p + (q - p) * f;
        }

        public override double GetDistanceAtParameter(double t)
        {
            Check(t);
            double d = 0;
            for (int i = 0; i < (int)Math.Ceiling(t - 1e-12); i++)
            {
                double f = Math.Min(1, t - i);
                d += ArcOf(i) is { } a ? a.R * Math.Abs(a.Sweep) * f : GetPoint3dAt(i).DistanceTo(GetPoint3dAt((i + 1) % _v.Count)) * f;
            }
            return d;
        }

        internal override Extents3d? Box()
        {
            if (_v.Count == 0) return null;
            var e = BoxOf(GetPoint3dAt(0));
            for (int i = 0; i < EndParam; i++)
            {
                e.AddPoint(GetPoint3dAt((i + 1) % _v.Count));
                if (ArcOf(i) is { } a)
                {
                    double a0 = Math.Min(a.A0, a.A0 + a.Sweep), a1 = Math.Max(a.A0, a.A0 + a.Sweep);
                    e.AddExtents(ArcBox(a.C, Vector3d.XAxis * a.R, Vector3d.YAxis * a.R, a0, a1));
                }
            }
            return e;
        }

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            Closed = r.B("closed", Closed); Elevation = r.D("elevation", Elevation); Plinegen = r.B("plinegen", Plinegen);
            Normal = r.V("normal", Normal, Vector3d.ZAxis);
            r.Rows("v", _v.Select(x => new[] { x.P.X, x.P.Y, x.Bulge, x.W0, x.W1 }), rows => { _v.Clear(); foreach (var x in rows) _v.Add((new Point2d(x[0], x[1]), x.Length > 2 ? x[2] : 0, x.Length > 3 ? x[3] : 0, x.Length > 4 ? x[4] : 0)); });
        }
    }

    public sealed class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        internal BlockReference() { }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId BlockTableRecord { get; set; }
        BlockTableRecord? Def => BlockTableRecord.IsNull ? null : BlockTableRecord.Db!.Find(BlockTableRecord.H) as BlockTableRecord;
        public string Name => Def?.Name ?? "";

        /// <summary>The attributes belong to the reference, not to the block it stands in.</summary>
        internal readonly List<ObjectId> AttIds = new();
        internal IEnumerable<AttributeReference> Attributes => AttIds.Select(i => Db!.Find(i.H)).OfType<AttributeReference>().Where(a => !a.IsErased);
        public AttributeCollection AttributeCollection => new(this);

        internal ObjectId Attach(AttributeReference a, long h = 0)
        {
            if (Db == null) throw new RtException(ErrorStatus.NotApplicable, "the block reference is not in a database");
            var id = Db.Add(a, h);
            a.OwnerId = ObjectId; AttIds.Add(id);
            return id;
        }

        internal override void Kill() { base.Kill(); foreach (var a in Attributes) a.Kill(); }

        /// <summary>Block coordinates to world: less the block's origin, scaled, rotated about
        /// Z, moved to the position.</summary>
        public Matrix3d BlockTransform
        {
            // Normal plays no part here. AutoCAD's BlockTransform also carries the reference's
            // normal (its object coordinate system), so the two agree only for a normal along Z.
            get => Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                   * Matrix3d.Scaling(ScaleFactors) * Matrix3d.Displacement(-(Def?.Origin ?? Point3d.Origin).GetAsVector());
            set
            {
                var cs = (value * Matrix3d.Displacement((Def?.Origin ?? Point3d.Origin).GetAsVector())).CoordinateSystem3d;
                Position = cs.Origin;
                Rotation = Math.Atan2(cs.Xaxis.Y, cs.Xaxis.X);
                double sx = cs.Xaxis.Length, sy = cs.Yaxis.Length * (cs.Xaxis.CrossProduct(cs.Yaxis).Z < 0 ? -1 : 1);
                // The Z scale is always set equal to the X scale, and Normal is left as it was.
                // AutoCAD takes all three scale factors and the normal from the matrix.
                ScaleFactors = new Scale3d(sx, sy, sx);
            }
        }

        /// <summary>The block's entities but its attribute definitions, and the visible attributes.</summary>
        internal override Extents3d? Box()
        {
            Extents3d? all = null;
            if (Def == null) return null;
            void add(Extents3d b) { if (all is { } a) { a.AddExtents(b); all = a; } else all = b; }
            foreach (var e in Def.Entities.Where(e => e is not AttributeDefinition))
                if (e.Box() is { } b) { b.TransformBy(BlockTransform); add(b); }
            foreach (var a in Attributes) if (a.Box() is { } b) add(b);
            return all;
        }

        internal override IEnumerable<ObjectId> Refs() => base.Refs().Append(BlockTableRecord);

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            BlockTableRecord = r.Ref("block", DwgText.Kind.Block, BlockTableRecord, "", v => BlockTableRecord = v);
            Position = r.P("at", Position); Rotation = r.D("rotation", Rotation);
            var s = r.V("scale", new Vector3d(ScaleFactors.X, ScaleFactors.Y, ScaleFactors.Z), new Vector3d(1, 1, 1));
            ScaleFactors = new Scale3d(s.X, s.Y, s.Z);
            Normal = r.V("normal", Normal, Vector3d.ZAxis);
        }
    }

    /// <summary>One line of text. Left-baseline, aligned and fitted text is placed by Position,
    /// any other justification by AlignmentPoint. Its box is height × width factor × characters
    /// wide and one height tall from the baseline (no descenders: TextBottom sits on the baseline).</summary>
    public class DBText : Entity
    {
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double Oblique { get; set; }
        public string TextString { get; set; } = "";
        public ObjectId TextStyleId { get; set; }
        internal bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;

        /// <summary>Where the baseline starts: Position, or worked out from AlignmentPoint.</summary>
        Point3d Start()
        {
            if (IsDefaultAlignment || HorizontalMode is TextHorizontalMode.TextAlign or TextHorizontalMode.TextFit) return Position;
            // Every character counts as one height × width factor wide. AutoCAD measures the
            // string with the text style's font, so justified positions and boxes here are
            // estimates that differ from AutoCAD's for most fonts.
            double w = Height * WidthFactor * TextString.Length;
            double dx = HorizontalMode switch { TextHorizontalMode.TextLeft => 0, TextHorizontalMode.TextRight => w, _ => w / 2 };
            double dy = HorizontalMode == TextHorizontalMode.TextMid || VerticalMode == TextVerticalMode.TextVerticalMid ? Height / 2 : VerticalMode == TextVerticalMode.TextTop ? Height : 0;
            return AlignmentPoint + new Vector3d(-dx, -dy, 0).TransformBy(Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin));
        }

        /// <summary>Puts Position where the justification places the text. Aligned text takes its
        /// height, fitted text its width factor, and both their angle from Position to AlignmentPoint.</summary>
        public void AdjustAlignment(Database db)
        {
            if (HorizontalMode is not (TextHorizontalMode.TextAlign or TextHorizontalMode.TextFit)) { Position = Start(); return; }
            var d = AlignmentPoint - Position; int n = Math.Max(1, TextString.Length);
            if (d.Length == 0) return;
            Rotation = Math.Atan2(d.Y, d.X);
            if (HorizontalMode == TextHorizontalMode.TextFit) WidthFactor = d.Length / (Height * n); else Height = d.Length / (WidthFactor * n);
        }

        // A multiline attribute: its MText is made from these and the text's own properties.
        internal bool IsMText;
        internal double MtWidth;
        internal AttachmentPoint MtAttach = AttachmentPoint.TopLeft;
        internal MText AsMText() => new() { Location = Position, TextHeight = Height, Rotation = Rotation, Contents = TextString, Width = MtWidth, Attachment = MtAttach, TextStyleId = TextStyleId, LayerId = LayerId, Color = Color };
        internal void FromMText(MText m)
        {
            IsMText = true; Position = m.Location; Height = m.TextHeight; Rotation = m.Rotation; TextString = m.Contents; MtWidth = m.Width; MtAttach = m.Attachment;
            if (!m.TextStyleId.IsNull) TextStyleId = m.TextStyleId;
        }

        internal override Extents3d? Box()
        {
            if (IsMText) return AsMText().Box();
            var e = new Extents3d(Point3d.Origin, new Point3d(Height * WidthFactor * TextString.Length, Height, 0));
            e.TransformBy(Matrix3d.Displacement(Start().GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin));
            return e;
        }

        internal override void Defaults(Database db) => TextStyleId = db.Textstyle;
        internal override IEnumerable<ObjectId> Refs() => base.Refs().Append(TextStyleId);

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            TextStyleId = r.Ref("style", DwgText.Kind.Style, TextStyleId, "Standard", v => TextStyleId = v);
            Position = r.P("at", Position); Height = r.D("height", Height, 2.5); Rotation = r.D("rotation", Rotation);
            WidthFactor = r.D("width", WidthFactor, 1); Oblique = r.D("oblique", Oblique); TextString = r.S("text", TextString);
            HorizontalMode = r.E("hmode", HorizontalMode, TextHorizontalMode.TextLeft); VerticalMode = r.E("vmode", VerticalMode, TextVerticalMode.TextBase);
            AlignmentPoint = r.P("align", AlignmentPoint);
            IsMText = r.B("mtext", IsMText); MtWidth = r.D("mwidth", MtWidth); MtAttach = r.E("attach", MtAttach, AttachmentPoint.TopLeft);
        }
    }

    /// <summary>An attribute's definition in a block: tag, prompt and default text. References to
    /// the block do not show it.</summary>
    public sealed class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
        public bool IsMTextAttributeDefinition { get => IsMText; set => IsMText = value; }
        /// <summary>A copy made from the definition; setting one makes the definition multiline.</summary>
        public MText MTextAttributeDefinition { get => AsMText(); set => FromMText(value); }
        /// <summary>The MText is made from the definition when asked for, so nothing is out of date.</summary>
        public void UpdateMTextAttributeDefinition() { }

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            Tag = r.S("tag", Tag); Prompt = r.S("prompt", Prompt); Constant = r.B("constant", Constant);
        }
    }

    /// <summary>An attribute of a block reference. It belongs to the reference: the block the
    /// reference is in does not list it, and it is copied and erased with the reference.</summary>
    public sealed class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool IsMTextAttribute => IsMText;
        /// <summary>A copy made from the attribute; setting one makes the attribute multiline.</summary>
        public MText MTextAttribute { get => AsMText(); set => FromMText(value); }
        /// <summary>The MText is made from the attribute when asked for, so nothing is out of date.</summary>
        public void UpdateMTextAttribute() { }

        /// <summary>Takes the definition's tag, text, justification and look, placed, scaled and
        /// turned by the block reference's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d blockTransform)
        {
            var x = Vector3d.XAxis.TransformBy(blockTransform); double k = x.Length;
            Tag = def.Tag; TextString = def.TextString;
            HorizontalMode = def.HorizontalMode; VerticalMode = def.VerticalMode; WidthFactor = def.WidthFactor; Oblique = def.Oblique;
            TextStyleId = def.TextStyleId; LayerId = def.LayerId; LinetypeId = def.LinetypeId; Color = def.Color; LineWeight = def.LineWeight;
            Position = def.Position.TransformBy(blockTransform); AlignmentPoint = def.AlignmentPoint.TransformBy(blockTransform);
            Height = def.Height * k; Rotation = def.Rotation + Math.Atan2(x.Y, x.X);
            IsMText = def.IsMText; MtWidth = def.MtWidth * k; MtAttach = def.MtAttach;
        }

        internal override void Io(DwgText.Rec r) { base.Io(r); Tag = r.S("tag", Tag); }
    }

    /// <summary>A block reference's attributes.</summary>
    public sealed class AttributeCollection : IEnumerable
    {
        readonly BlockReference _owner;
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public int Count => _owner.Attributes.Count();
        public ObjectId AppendAttribute(AttributeReference attribute) => _owner.Attach(attribute);
        public IEnumerator GetEnumerator() => _owner.Attributes.Select(a => a.ObjectId).ToList().GetEnumerator();
    }

    public sealed class MText : Entity
    {
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double Width { get; set; }
        public string Contents { get; set; } = "";
        public ObjectId TextStyleId { get; set; }
        /// <summary>Which point of the text's box Location is.</summary>
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public bool BackgroundFill { get; set; }
        public bool UseBackgroundColor { get; set; }
        public double BackgroundScaleFactor { get; set; } = 1.5;

        static readonly Regex Codes = new(@"\\[\\{}~P]|\\S([^;]*);|\\[ACcFfHhQqTtWp][^;]*;|\\[LlOoKkX]|[{}]");
        /// <summary>The contents without formatting codes; \P becomes a line break and a stack a/b.</summary>
        public string Text => Codes.Replace(Contents, m => m.Groups[1].Success ? Regex.Replace(m.Groups[1].Value, "[#^]", "/")
            : m.Value switch { "\\P" => "\n", "\\~" => " ", "\\\\" or "\\{" or "\\}" => m.Value.Substring(1), _ => "" });

        /// <summary>Lines 1.5 heights apart, each character one height wide, placed by the attachment.</summary>
        internal override Extents3d? Box()
        {
            var lines = Text.Split('\n');
            // AutoCAD measures MText with its style's font and its real line spacing. Here, a
            // character is one height wide and lines are 1.5 heights apart, so the box is only an
            // estimate.
            double w = Math.Max(Width, lines.Max(l => l.Length) * TextHeight), h = TextHeight * (1 + 1.5 * (lines.Length - 1));
            int a = (int)Attachment - 1;
            var e = new Extents3d(new Point3d(-w * (a % 3) / 2, h * (a / 3) / 2 - h, 0), new Point3d(w - w * (a % 3) / 2, h * (a / 3) / 2, 0));
            e.TransformBy(Matrix3d.Displacement(Location.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin));
            return e;
        }

        internal override void Defaults(Database db) => TextStyleId = db.Textstyle;
        internal override IEnumerable<ObjectId> Refs() => base.Refs().Append(TextStyleId);

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            TextStyleId = r.Ref("style", DwgText.Kind.Style, TextStyleId, "Standard", v => TextStyleId = v);
            Location = r.P("at", Location); TextHeight = r.D("height", TextHeight, 2.5); Rotation = r.D("rotation", Rotation);
            Width = r.D("width", Width); Contents = r.S("text", Contents); Attachment = r.E("attach", Attachment, AttachmentPoint.TopLeft);
            BackgroundFill = r.B("bgfill", BackgroundFill); UseBackgroundColor = r.B("bgcolor", UseBackgroundColor); BackgroundScaleFactor = r.D("bgscale", BackgroundScaleFactor, 1.5);
        }
    }

    /// <summary>The dimension kinds' base; the stand-in makes none of them.</summary>
    public abstract class Dimension : Entity { }

    /// <summary>A hatch over polygon loops; its bounds are those of the loops.</summary>
    public sealed class Hatch : Entity
    {
        readonly List<List<Point3d>> _loops = new();
        public string PatternName { get; set; } = "SOLID";
        public double PatternScale { get; set; } = 1;
        public double PatternAngle { get; set; }
        public int NumberOfLoops => _loops.Count;
        internal override Extents3d? Box() => _loops.Sum(l => l.Count) == 0 ? null : BoxOf(_loops.SelectMany(l => l).ToArray());
        /// <summary>
        /// The type is ignored and any name is accepted. AutoCAD looks a predefined name up in its
        /// pattern definitions and rejects one it does not know.
        /// </summary>
        public void SetHatchPattern(HatchPatternType type, string name) => PatternName = name;

        /// <summary>A loop along the boundary curves: a straight polyline's vertices, other curves sampled.</summary>
        public void AppendLoop(HatchLoopTypes type, ObjectIdCollection ids)
        {
            var pts = new List<Point3d>();
            foreach (ObjectId id in ids)
            {
                var c = id.Db?.Find(id.H) as Curve ?? throw new RtException(ErrorStatus.InvalidInput, "a loop is made of curves");
                pts.AddRange(c is Polyline pl && Enumerable.Range(0, pl.NumberOfVertices).All(i => pl.GetBulgeAt(i) == 0)
                    ? Enumerable.Range(0, pl.NumberOfVertices).Select(pl.GetPoint3dAt)
                    : Enumerable.Range(0, 64).Select(i => c.GetPointAtParameter(c.StartParam + (c.EndParam - c.StartParam) * i / 64)));
            }
            _loops.Add(pts);
            UpgradeOpen();
        }

        /// <summary>Checks that every loop encloses an area; the pattern's lines are not worked out.</summary>
        public void EvaluateHatch(bool all)
        {
            // AutoCAD's EvaluateHatch computes the pattern's lines over the loops. Here, it only
            // throws when there is no loop or a loop has fewer than three points.
            if (_loops.Count == 0 || _loops.Any(l => l.Count < 3)) throw new RtException(ErrorStatus.InvalidInput, "the hatch has no closed loop");
        }

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            PatternName = r.S("pattern", PatternName, "SOLID"); PatternScale = r.D("pscale", PatternScale, 1); PatternAngle = r.D("pangle", PatternAngle);
            var s = r.S("loops", string.Join("|", _loops.Select(l => string.Join(";", l.Select(p => DwgText.Num(p.X) + "," + DwgText.Num(p.Y))))));
            if (r.Reading) { _loops.Clear(); foreach (var l in s.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)) _loops.Add(DwgText.ParsePoints(l)); }
        }
    }

    public sealed class DBPoint : Entity
    {
        public Point3d Position { get; set; }
        internal override Extents3d? Box() => BoxOf(Position);
        internal override void Io(DwgText.Rec r) { base.Io(r); Position = r.P("at", Position); }
    }

    /// <summary>A picture: a rectangle from its corner along the width and height vectors,
    /// showing the file its definition names.</summary>
    public sealed class RasterImage : Entity
    {
        Point3d _at; Vector3d _u = Vector3d.XAxis, _v = Vector3d.YAxis;
        public ObjectId ImageDefId { get; internal set; }
        internal override Extents3d? Box() => BoxOf(_at, _at + _u, _at + _v, _at + _u + _v);

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            ImageDefId = r.Ref("def", DwgText.Kind.Image, ImageDefId, "", v => ImageDefId = v);
            _at = r.P("at", _at); _u = r.V("u", _u, Vector3d.XAxis); _v = r.V("v", _v, Vector3d.YAxis);
        }
    }

    /// <summary>An image file the drawing uses, kept by name in the image dictionary.</summary>
    public sealed class RasterImageDef : DBObject
    {
        internal string Name = "";
        public string SourceFileName { get; set; } = "";
        /// <summary>ObjectId.Null when the drawing has no image dictionary.</summary>
        public static ObjectId GetImageDictionary(Database db) => db.Images(false)?.ObjectId ?? ObjectId.Null;
        internal override void Io(DwgText.Rec r) { Name = r.S("name", Name); SourceFileName = r.S("file", SourceFileName); }
    }
}
