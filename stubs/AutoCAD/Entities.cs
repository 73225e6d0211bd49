// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): the entity types, with
// their extents, curve parameters and block transforms, written from the plug-ins' calls. Not
// Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;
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
        public short ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, value); }

        /// <summary>Current layer, ByLayer colour, linetype and lineweight of the database.</summary>
        public void SetDatabaseDefaults(Database db)
        {
            _home = db;
            LayerId = db.Clayer;
            LinetypeId = db.Tbl<SymbolTable>(db.LinetypeTableId).Lookup("ByLayer");
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            LineWeight = LineWeight.ByLayer;
            LinetypeScale = 1;
        }

        /// <summary>The world box of the geometry, or null for an entity that has none.</summary>
        internal abstract Extents3d? Box();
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
        public virtual Point3d StartPoint => GetPointAtParameter(StartParam);
        public virtual Point3d EndPoint => GetPointAtParameter(EndParam);

        /// <summary>Arc length from the start; curves without a closed form sum 256 chords.</summary>
        public virtual double GetDistanceAtParameter(double t)
        {
            Check(t);
            double d = 0; var p = GetPointAtParameter(StartParam);
            for (int i = 1; i <= 256; i++) { var q = GetPointAtParameter(StartParam + (t - StartParam) * i / 256); d += p.DistanceTo(q); p = q; }
            return d;
        }

        protected void Check(double t)
        {
            if (t < StartParam - 1e-9 || t > EndParam + 1e-9) throw new RtException(ErrorStatus.InvalidInput, "parameter out of range");
        }

        internal override Extents3d? Box() => BoxOf(Enumerable.Range(0, 257).Select(i => GetPointAtParameter(StartParam + (EndParam - StartParam) * i / 256)).ToArray());
    }

    public sealed class Line : Curve
    {
        Point3d _s, _e;
        public override Point3d StartPoint => _s;
        public override Point3d EndPoint => _e;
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

    public class Circle : Curve
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public override bool Closed => true;
        public override double EndParam => 2 * Math.PI;
        protected (Vector3d U, Vector3d V) Axes()
        {
            var n = Normal.GetNormal();
            var u = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n);
            u = u.GetNormal();
            return (u, n.CrossProduct(u));
        }
        public override Point3d GetPointAtParameter(double t) { Check(t); var (u, v) = Axes(); return Center + u * (Radius * Math.Cos(t)) + v * (Radius * Math.Sin(t)); }
        public override double GetDistanceAtParameter(double t) { Check(t); return Radius * (t - StartParam); }
        internal override Extents3d? Box() { var (u, v) = Axes(); return ArcBox(Center, u * Radius, v * Radius, StartParam, EndParam); }

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            Center = r.P("center", Center); Radius = r.D("r", Radius); Normal = r.V("normal", Normal, Vector3d.ZAxis);
        }
    }

    public sealed class Arc : Circle
    {
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public override bool Closed => false;
        public override double StartParam => StartAngle;
        public override double EndParam => EndAngle > StartAngle ? EndAngle : EndAngle + 2 * Math.PI;

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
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
        public Point3d GetPoint3dAt(int i) => new(_v[i].P.X, _v[i].P.Y, Elevation);
        public double GetBulgeAt(int i) => _v[i].Bulge;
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

        /// <summary>Block coordinates to world: less the block's origin, scaled, rotated about
        /// Z, moved to the position.</summary>
        public Matrix3d BlockTransform
        {
            get => Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                   * Matrix3d.Scaling(ScaleFactors) * Matrix3d.Displacement(-(Def?.Origin ?? Point3d.Origin).GetAsVector());
            set
            {
                var cs = (value * Matrix3d.Displacement((Def?.Origin ?? Point3d.Origin).GetAsVector())).CoordinateSystem3d;
                Position = cs.Origin;
                Rotation = Math.Atan2(cs.Xaxis.Y, cs.Xaxis.X);
                double sx = cs.Xaxis.Length, sy = cs.Yaxis.Length * (cs.Xaxis.CrossProduct(cs.Yaxis).Z < 0 ? -1 : 1);
                ScaleFactors = new Scale3d(sx, sy, sx);
            }
        }

        internal override Extents3d? Box()
        {
            Extents3d? all = null;
            if (Def == null) return null;
            foreach (var e in Def.Entities)
                if (e.Box() is { } b) { b.TransformBy(BlockTransform); if (all is { } a) { a.AddExtents(b); all = a; } else all = b; }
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

    public sealed class DBText : Entity
    {
        public Point3d Position { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public string TextString { get; set; } = "";
        public ObjectId TextStyleId { get; set; }

        /// <summary>Height × width factor × characters wide, turned by the rotation.</summary>
        internal override Extents3d? Box()
        {
            var m = Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin);
            var e = new Extents3d(Point3d.Origin, new Point3d(Height * WidthFactor * TextString.Length, Height, 0));
            e.TransformBy(m);
            return e;
        }

        internal override IEnumerable<ObjectId> Refs() => base.Refs().Append(TextStyleId);

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            TextStyleId = r.Ref("style", DwgText.Kind.Style, TextStyleId, "Standard", v => TextStyleId = v);
            Position = r.P("at", Position); Height = r.D("height", Height, 2.5); Rotation = r.D("rotation", Rotation);
            WidthFactor = r.D("width", WidthFactor, 1); TextString = r.S("text", TextString);
        }
    }

    public sealed class MText : Entity
    {
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double Width { get; set; }
        public string Contents { get; set; } = "";
        public ObjectId TextStyleId { get; set; }

        /// <summary>Lines split at \P hang down from the top-left location, 1.5 heights apart.</summary>
        internal override Extents3d? Box()
        {
            var lines = Contents.Split(new[] { "\\P" }, StringSplitOptions.None);
            double w = Math.Max(Width, lines.Max(l => l.Length) * TextHeight), h = TextHeight * (1 + 1.5 * (lines.Length - 1));
            var e = new Extents3d(new Point3d(0, -h, 0), new Point3d(w, 0, 0));
            e.TransformBy(Matrix3d.Displacement(Location.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin));
            return e;
        }

        internal override IEnumerable<ObjectId> Refs() => base.Refs().Append(TextStyleId);

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            TextStyleId = r.Ref("style", DwgText.Kind.Style, TextStyleId, "Standard", v => TextStyleId = v);
            Location = r.P("at", Location); TextHeight = r.D("height", TextHeight, 2.5); Rotation = r.D("rotation", Rotation);
            Width = r.D("width", Width); Contents = r.S("text", Contents);
        }
    }

    /// <summary>A hatch over polygon loops; its bounds are those of the loops.</summary>
    public sealed class Hatch : Entity
    {
        readonly List<List<Point3d>> _loops = new();
        public string PatternName { get; set; } = "SOLID";
        public double PatternScale { get; set; } = 1;
        public double PatternAngle { get; set; }
        public int NumberOfLoops => _loops.Count;
        internal override Extents3d? Box() => _loops.Sum(l => l.Count) == 0 ? null : BoxOf(_loops.SelectMany(l => l).ToArray());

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
}
